/*
 * Runs the main form's long operations in the background: reprocessing raw pages, exporting to a
 * folder, opening a library book and saving it back, plus two handlers for the thumbnail column
 * width. Heavy work runs on the thread pool through Task.Run, while Progress<T> callbacks update
 * SetProgress and Log. Each operation is an async lambda with a fault-only continuation on the
 * synchronization context current at the call, which clears progress and reports the error.
 * OpenBook and SaveToLibrary share _book, _dirty and _pages: opening replaces the page list and
 * clears the dirty flag, and saving writes deep copies of the pages.
 */
using OpenCvSharp;
using ElbeBex.Library;
using ElbeBex.Output;
using ElbeBex.Processing;
using ElbeBex.Scanning;

namespace ElbeBex.UI;

public sealed partial class MainForm : Form
{
    private void ThumbsSplitterMouseUp(object? sender, MouseEventArgs e)
    {
        // A mouse-up with no drag in progress, or before the root layout exists, is ignored.
        if (!_thumbsDragging || _root == null)
        {
            return;
        }
        _thumbsDragging = false;
        thumbsSplitter.Capture = false;
        // Column 4 of _root already holds the width reached during the drag, and ApplyThumbsWidth
        // commits it.
        ApplyThumbsWidth((int)_root.ColumnStyles[4].Width);
    }

    /// <summary>
    /// Puts the thumbnail column back to a width of 200.
    /// </summary>
    private void ResetThumbsWidth(object? sender, EventArgs e) => ApplyThumbsWidth(200);

    private void SaveEditBarState(CollapsibleBar editBar)
    {
        _settings.EditBarCollapsed = editBar.Collapsed;
        _settings.Save();
    }

    /// <summary>
    /// Every task starts at once and is returned unawaited, so the caller collects the results.
    /// Each task gets its own idx from its loop iteration. The loaded Mat is disposed once
    /// ScanPipeline.Process returns, and one raw image may yield several pages.
    /// </summary>
    private List<Task<List<ProcessedPage>>> ReprocessRaw(IEnumerable<int> indices, Settings settings, IProgress<string> progressLog)
    {
        var jobs = new List<Task<List<ProcessedPage>>>();
        foreach (int idx in indices)
        {
            jobs.Add(Task.Run(() =>
            {
                using Mat raw = _raw[idx].Load(settings.PdfImportDpi);
                return ScanPipeline.Process(raw, idx, settings, progressLog);
            }));
        }
        return jobs;
    }

    private void SaveToFolder(List<ProcessedPage> pagesSnapshot, OutputFormat format, string folder, string baseName)
    {
        var progressSave = new Progress<(int done, int total)>(p =>
        {
            SetProgress(p.done, p.total);
            Log($"Salvando página {p.done} de {p.total}...", false);
        });
        Func<CancellationToken, Task> save = async ct =>
        {
            Log($"Salvando {pagesSnapshot.Count} página(s) em {format}...", false);
            // The token is CancellationToken.None, so this export is never cancelled.
            List<string> files = await Task.Run(() => OutputWriter.Save(pagesSnapshot, _settings, folder, baseName, format, progressSave, ct), ct);
            SetProgress(-1, 0);
            Log(files.Count == 1 ? $"Salvo {Path.GetFileName(files[0])} em {folder}" : $"Salvos {files.Count} arquivos em {folder}", false);
        };
        // A faulted save resets the progress and is reported, on the UI thread's context.
        _ = save(CancellationToken.None).ContinueWith(t =>
        {
            SetProgress(-1, 0);
            Log("Erro ao salvar: " + t.Exception!.GetBaseException().Message, true);
            MessageBox.Show(this, t.Exception!.GetBaseException().Message, "Erro ao salvar", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }, CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.FromCurrentSynchronizationContext());
    }

    private void OpenBook(Book book)
    {
        Func<CancellationToken, Task> open = async ct =>
        {
            // The current pages, side and undo history are cleared before loading starts, so even
            // a failed load leaves the form empty.
            ClearPages();
            _activeSide = "";
            SetSide("");
            ClearUndo();
            Log($"Abrindo {book.Title}...", false);
            var progressLoad = new Progress<(int done, int total)>(p => SetProgress(p.done, p.total));
            List<ProcessedPage> loaded = await Task.Run(() => BookStore.LoadPages(book, progressLoad), ct);
            foreach (ProcessedPage page in loaded)
            {
                AppendPage(page);
            }
            // Selects the first thumbnail, or -1 when the book has no pages.
            RefreshThumbs(_pages.Count > 0 ? 0 : -1);
            SetProgress(-1, 0);
            // _book is set only after every page has been appended, so a fault before this point
            // leaves it null through the continuation.
            _book = book;
            _dirty = false;
            UpdateBookUi();
            Log($"{book.Title} aberto: {_pages.Count} página(s) de {book.Sheets} folha(s). Digitalize, organize e clique em Salvar no livro.", false);
        };
        // A faulted load has already cleared the pages, so the previous book is left closed too
        // (no later save can overwrite it with no pages), and the failure is reported.
        _ = open(CancellationToken.None).ContinueWith(t =>
        {
            _book = null;
            SetProgress(-1, 0);
            UpdateBookUi();
            Log("Falha ao abrir o livro: " + t.Exception!.GetBaseException().Message, true);
        }, CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.FromCurrentSynchronizationContext());
    }

    // Gravar na biblioteca um livro recém-criado, ou o livro aberto.
    private void SaveToLibrary(bool ask)
    {
        if (_book == null)
        {
            CreateBook();
            return;
        }
        Book book = _book;
        // The hash is compared with both UploadedHash and SyncedHash to choose the label shown in
        // the publish confirmation.
        string hash = ComputeUploadHash(book.Id);
        if (ask && !ConfirmPublish(book.Title, PublishCardTitle(book), PublishKindLabel(hash != book.UploadedHash, hash != book.SyncedHash)))
        {
            Log("Salvamento cancelado.", false);
            return;
        }
        List<ProcessedPage> snapshot = _pages.Select(p => p.CloneDeep()).ToList();
        // The book counts as saved from this snapshot on: an edit made while the write runs sets
        // _dirty again and stays flagged, and a failed write flags it back below.
        _dirty = false;
        // PushUndo runs after the snapshot is taken, so the copy that is written matches the pages
        // at this moment.
        PushUndo();
        var progressSave = new Progress<(int done, int total)>(p => SetProgress(p.done, p.total));
        Func<CancellationToken, Task> save = async ct =>
        {
            Log($"Gravando {snapshot.Count} página(s) em {book.Title}...", false);
            await Task.Run(() => BookStore.SavePages(book, snapshot, progressSave), ct);
            SetProgress(-1, 0);
            UpdateBookUi();
            Log($"{book.Title}: {snapshot.Count} página(s) gravadas na biblioteca.", false);
            // A sync is queued only after the write succeeds, and a book that cannot sync is
            // reported as an error with its reason.
            if (CanSync(book, out string syncReason))
            {
                QueueSync(book);
            }
            else
            {
                Log($"{book.Title} gravado, mas NÃO enviado à API: {syncReason}", true);
            }
        };
        _ = save(CancellationToken.None).ContinueWith(
            t => { _dirty = true; UpdateBookUi(); Log("Falha ao gravar no livro: " + t.Exception!.GetBaseException().Message, true); },
            CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.FromCurrentSynchronizationContext());
    }
}
