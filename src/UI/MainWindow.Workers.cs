/*
 * Background work for the main window: reloading and reprocessing a source, writing pages to disk,
 * converting page text into typed text, and opening or saving library books. Each heavy step runs
 * inside Task.Run. Progress and log messages are reported back to the window. The routines share
 * window state such as _pages, _book and _dirty. Every async routine here ends by calling
 * SetProgress(-1, 0).
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using OpenCvSharp;
using ElbeBex.Library;
using ElbeBex.Output;
using ElbeBex.Processing;
using ElbeBex.Services;

namespace ElbeBex.UI;

public partial class MainWindow : Avalonia.Controls.Window
{
    // ===== Reprocessamento =====

    /// <summary>Recarrega a fonte original com o DPI atual e passa de novo pelo pipeline.</summary>
    private List<ProcessedPage> ReprocessSource(int idx, Settings settings, IProgress<string> progressLog)
    {
        // The source is reloaded at the current PdfImportDpi, so a DPI change takes effect. The
        // using disposes the loaded image once the pipeline has produced its pages.
        using var src = _raw[idx].Load(settings.PdfImportDpi);
        return ScanPipeline.Process(src, idx, settings, progressLog);
    }

    // ===== Saída =====

    /// <summary>Grava as páginas na pasta escolhida, no formato pedido, mostrando o andamento.</summary>
    private async Task SaveOutputAsync(List<ProcessedPage> snapshot, string folder, string baseName, OutputFormat format, CancellationToken ct)
    {
        // Progress<T> runs this callback on the context captured when it is constructed, so
        // reports from the writer inside Task.Run reach SetProgress and Log through that context.
        var progressSave = new Progress<(int, int)>(p =>
        {
            SetProgress(p.Item1, p.Item2);
            Log($"Salvando página {p.Item1} de {p.Item2}...", false);
        });
        Log($"Salvando {snapshot.Count} página(s) em {format}...", false);
        // The token goes to Task.Run, which skips starting if it is already cancelled, and to Save
        // itself for checks during the write.
        var saved = await Task.Run(() => OutputWriter.Save(snapshot, _settings, folder, baseName, format, progressSave, ct), ct);
        SetProgress(-1, 0);
        // A single file is reported by name. Otherwise only the count is shown, for example
        // "Salvos 3 arquivos".
        Log(saved.Count == 1
            ? $"Salvo {Path.GetFileName(saved[0])} em {folder}"
            : $"Salvos {saved.Count} arquivos em {folder}", false);
    }

    // ===== Nato-digital =====

    /// <summary>Troca o texto das páginas por texto digitado (localmente ou pela IA), mantendo como imagem o que não der.</summary>
    private async Task DigitizeAsync(List<int> targets, bool useGemini, Digitize.Options opts, int cur, CancellationToken ct)
    {
        // These totals add up over all target pages for the final summary.
        var typed = 0;
        var kept = 0;
        var done = 0;
        foreach (var idx in targets)
        {
            // Cancellation is checked only between pages, so a page already in progress runs to
            // the end.
            ct.ThrowIfCancellationRequested();
            var pg = _pages[idx];
            (int Typed, int Kept) r;
            if (useGemini)
            {
                using var img = pg.GetImage();
                // A new client is created for each page and always uses the default model id from
                // settings.
                var blocks = await new GeminiClient(_settings).AnalyzeAsync(img, _settings.DefaultGeminiModel.Id, ct);
                // Handwriting is mapped to Assinatura unless TranscribeHandwriting is set. Any
                // unlisted kind becomes Outro.
                var conv = blocks.Select(b => new Digitize.Block
                {
                    Kind = b.Kind switch
                    {
                        GeminiClient.BlockKind.Texto => Digitize.BlockKind.Texto,
                        GeminiClient.BlockKind.Manuscrito => opts.TranscribeHandwriting ? Digitize.BlockKind.Manuscrito : Digitize.BlockKind.Assinatura,
                        GeminiClient.BlockKind.Assinatura => Digitize.BlockKind.Assinatura,
                        GeminiClient.BlockKind.Carimbo => Digitize.BlockKind.Carimbo,
                        GeminiClient.BlockKind.Imagem => Digitize.BlockKind.Imagem,
                        _ => Digitize.BlockKind.Outro
                    },
                    Text = b.Text,
                    Box = b.Box,
                    Align = b.Align,
                    Bold = b.Bold,
                    Paragraph = b.Paragraph
                }).ToList();
                // The worker fetches its own copy of the image. The result image is disposed right
                // after SetImage, and Pasted counts as kept.
                r = await Task.Run(() =>
                {
                    using var src = pg.GetImage();
                    var res = Digitize.BuildFromBlocks(src, conv, opts);
                    using (res.Image)
                    {
                        pg.SetImage(res.Image);
                        return (res.Typed, res.Pasted);
                    }
                }, ct);
            }
            else
            {
                r = await Task.Run(() =>
                {
                    using var src = pg.GetImage();
                    var res = Digitize.Build(src, opts);
                    using (res.Image)
                    {
                        pg.SetImage(res.Image);
                        // Kept is the number of words that were not typed. For example, 120 words
                        // with 100 typed gives 20 kept.
                        return (res.Typed, res.Words.Count - res.Typed);
                    }
                }, ct);
            }
            typed += r.Typed;
            kept += r.Kept;
            done++;
            // Progress counts pages, not words.
            SetProgress(done, targets.Count);
            Log($"Nato-digital: página {done} de {targets.Count}...", false);
        }
        // Thumbnails are refreshed once after the loop, with cur passed as the selection.
        RefreshThumbs(cur);
        SetProgress(-1, 0);
        Log($"Nato-digital em {done} página(s): {typed} palavra(s) digitada(s), {kept} mantida(s) como imagem. Confira o resultado.", false);
    }

    // ===== Biblioteca =====

    /// <summary>Abre um livro da biblioteca, substituindo o que estiver na tela.</summary>
    private async Task OpenBookAsync(Book book, CancellationToken ct)
    {
        // The current pages, side and undo history are cleared first, so undo cannot reach pages
        // from the previous book.
        ClearPages();
        _activeSide = "";
        SetSide("");
        ClearUndo();
        Log($"Abrindo {book.Title}...", false);
        var pl = new Progress<(int, int)>(p => SetProgress(p.Item1, p.Item2));
        var pages = await Task.Run(() => BookStore.LoadPages(book, pl), ct);
        foreach (var pg in pages)
            AppendPage(pg);
        // The first page is selected, or -1 when the book has no pages.
        RefreshThumbs(_pages.Count > 0 ? 0 : -1);
        SetProgress(-1, 0);
        // _book is assigned only after the pages are loaded. _dirty is cleared because the screen
        // now matches the store.
        _book = book;
        _dirty = false;
        UpdateBookUi();
        Log($"{book.Title} aberto: {_pages.Count} página(s) de {book.Sheets} folha(s).", false);
    }

    /// <summary>Grava as páginas no livro e, se possível, agenda o envio.</summary>
    private async Task PersistBookAsync(Book book, List<ProcessedPage> snapshot, IProgress<(int, int)> ps, CancellationToken ct)
    {
        Log($"Gravando {snapshot.Count} página(s) em {book.Title}...", false);
        await Task.Run(() => BookStore.SavePages(book, snapshot, ps), ct);
        // _dirty is cleared only after SavePages has finished.
        _dirty = false;
        SetProgress(-1, 0);
        UpdateBookUi();
        Log($"{book.Title}: {snapshot.Count} página(s) gravadas na biblioteca.", false);
        // When CanSync refuses, the reason is logged with the flag set to true.
        if (CanSync(book, out var reason))
            QueueSync(book);
        else
            Log($"{book.Title} gravado, mas NÃO enviado à API: {reason}", true);
    }
}
