/*
 * Handles the editing side of the main window: saving pages as images or a PDF, the per-page tools
 * (crop, reorder, selection-driven button states), undo/redo, and opening, saving, closing and
 * syncing books. Every page change goes through the shared _pages list, and each edit calls
 * PushUndo before it modifies a page, so Undo and Redo can swap whole snapshots. Long work runs
 * through RunBusy or a caller-supplied token. While _cts is set, the edit and undo buttons are
 * disabled. Book loading replaces _pages and clears history. Saving rebuilds the book metadata
 * from a copy of the list, and server sync runs one book at a time behind _syncGate.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using OpenCvSharp.Extensions;
using ElbeBex.Library;
using ElbeBex.Processing;
using ElbeBex.Scanning;
using ElbeBex.Services;
using Button = System.Windows.Forms.Button;
using Control = System.Windows.Forms.Control;
using Label = System.Windows.Forms.Label;
using Timer = System.Windows.Forms.Timer;
using TrackBar = System.Windows.Forms.TrackBar;

namespace ElbeBex.UI;

/// <summary>Janela principal: visualizador e editor de páginas.</summary>
public sealed partial class MainForm : Form
{
    /// <summary>
    /// Saves the current pages as images or a PDF. With ask, the operator picks the target first,
    /// and that choice becomes the new default output folder in the settings. With outer, false
    /// means nothing was written.
    /// </summary>
    private async Task<bool> SavePagesAsync(OutputFormat format, bool ask, CancellationToken? outer = null)
    {
        // With no pages, nothing is written, no dialog opens and the settings are left untouched.
        if (_pages.Count == 0) { Log("Nada para salvar.", warn: true); return false; }
        // Settings are copied from the UI first, so the output folder and the file prefix reflect
        // what the operator last typed.
        UiToSettings();
        var folder = _settings.OutputFolder;
        // nome base: o do livro, ou um nome com a data/hora
        var baseName = _book?.FileBaseName ?? $"{_settings.FilePrefix}_{DateTime.Now:yyyyMMdd_HHmmss}";

        // Only the interactive path changes the target. Otherwise the saved OutputFolder and the
        // computed base name are used as they are.
        if (ask)
        {
            if (format == OutputFormat.Pdf)
            {
                using var dlg = new SaveFileDialog
                {
                    Title = "Salvar PDF",
                    Filter = "PDF|*.pdf",
                    FileName = baseName + ".pdf",
                    InitialDirectory = Directory.Exists(folder) ? folder : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                    OverwritePrompt = true,
                    AddExtension = true,
                };
                if (dlg.ShowDialog(this) != DialogResult.OK)
                {
                    Log("Salvamento cancelado.");
                    return false;
                }
                // The folder and the base name both come from the chosen file, so later exports
                // use the operator's file name without the .pdf extension.
                folder = Path.GetDirectoryName(dlg.FileName)!;
                baseName = Path.GetFileNameWithoutExtension(dlg.FileName);
                // o SaveFileDialog já confirmou a sobrescrita → apagar o anterior antes de gravar
                var prev = Path.Combine(folder, baseName + ".pdf");
                // The old PDF is removed so the exporter starts from an empty path. The dialog's
                // OverwritePrompt has already asked the operator to confirm.
                if (File.Exists(prev)) File.Delete(prev);
            }
            else
            {
                using var dlg = new FolderBrowserDialog
                {
                    Description = $"Pasta onde salvar as {_pages.Count} imagens ({format})",
                    SelectedPath = Directory.Exists(folder) ? folder : "",
                    UseDescriptionForTitle = true,
                };
                if (dlg.ShowDialog(this) != DialogResult.OK)
                {
                    Log("Salvamento cancelado.");
                    return false;
                }
                folder = dlg.SelectedPath;
            }
            // The chosen folder is persisted and shown in txtOut, so the next save without ask
            // targets it.
            _settings.OutputFolder = folder;
            txtOut.Text = folder;
            _settings.Save();
        }

        // The exporter works on this copy, so pages added or removed during the save do not change
        // what is written.
        var pagesSnapshot = _pages.ToList(); // cópia da lista para usar durante o salvamento
        var progressSave = new Progress<(int d, int t)>(p => SetProgress(p.d, p.t));
        try
        {
            // When the caller passes a token, it is already inside a busy operation, so the work
            // runs under that token directly. Otherwise RunBusy supplies the token.
            if (outer != null) await SaveFinishAsync(outer.Value);
            else await RunBusy(SaveFinishAsync);
            return true;
        }
        catch (OperationCanceledException) { Log("Salvamento cancelado."); }
        catch (Exception ex)
        {
            Log("Erro ao salvar: " + ex.Message, warn: true);
            MessageBox.Show(this, ex.Message, "Erro ao salvar", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        // Reached after cancellation or an error. Cancellation is only logged, while other errors
        // are also shown in a message box.
        return false;

        // This is a local function, so both call paths share folder, baseName, format and the
        // snapshot. It runs synchronously and returns a completed task.
        Task SaveFinishAsync(CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            int n = ImageExporter.SaveAll(pagesSnapshot, folder, baseName, format, this.Dpi(), ct, progressSave);
            Log($"{n} imagem(ns) salva(s) em {folder} ({format}).");
            return Task.CompletedTask;
        }
    }

    // ---------- operações de página ----------
    private int SelectedIndex => thumbs.SelectedIndex;
    /// <summary>
    /// Sorted ascending so that bulk operations visit pages in document order, whatever order they
    /// were selected in.
    /// </summary>
    private List<int> SelectedIndices => thumbs.SelectedIndices.OrderBy(x => x).ToList();

    /// <summary>Habilita os botões conforme o que está selecionado.</summary>
    private void UpdateEditButtons()
    {
        // SelectedIndex is the first selected thumbnail or a negative value, so "any" covers both
        // single and multiple selections.
        bool any = SelectedIndex >= 0 && _cts == null;  // há pelo menos uma selecionada (e nada em curso)
        bool one = thumbs.SelectedIndices.Count == 1 && _cts == null; // exatamente uma (ações que não são em massa)
        btnCrop.Enabled = any;
        btnSplitV.Enabled = btnSplitH.Enabled = any;
        // Adding a blank page needs no selection, only at least one page.
        btnBlank.Enabled = _pages.Count > 0 && _cts == null;
        btnRotL.Enabled = btnRotR.Enabled = btnDelete.Enabled = btnDuplicate.Enabled = btnTrimContent.Enabled = btnDewarp.Enabled = btnEnhance.Enabled = btnDigitize.Enabled = any;
        // Moving pages needs a single selection. For example, with 3 pages, index 0 disables Up
        // and index 2 disables Down.
        btnUp.Enabled = one && SelectedIndex > 0;
        btnDown.Enabled = one && SelectedIndex < _pages.Count - 1;
        if (one)
        {
            var p = _pages[SelectedIndex];
            // The page number is shown one-based, so index 0 appears as "Página 1 de N".
            lblPageInfo.Text = $"Página {SelectedIndex + 1} de {_pages.Count}  •  {p.Width} x {p.Height} px";
        }
        else
            lblPageInfo.Text = thumbs.SelectedIndices.Count > 1 ? $"{thumbs.SelectedIndices.Count} páginas selecionadas" : "";
    }

    /// <summary>
    /// Shows the selected page in the preview and clears the preview when nothing valid is
    /// selected.
    /// </summary>
    private void ShowSelected()
    {
        var idx = SelectedIndex;
        // The previous bitmap is disposed only after the new one is assigned, so the control never
        // holds a disposed image.
        var old = preview.Image;
        if (idx >= 0 && idx < _pages.Count)
        {
            // The Mat is disposed right after conversion. The preview keeps only the Bitmap made
            // from it.
            using var mat = _pages[idx].GetImage();
            preview.Image = mat.ToBitmap();
        }
        else
            preview.Image = null;
        old?.Dispose();
        // Crop points belong to the page that was shown before, so crop mode is left whenever the
        // selection changes.
        if (preview.CropMode) SetCropMode(CropKind.None);
    }

    /// <summary>
    /// “Recortar” → entra no modo de corte, detecta automaticamente a área da página (como quadrilátero ou, se falhar,
    /// como retângulo) e sugere essa área: o operador mexe nos cantos só quando precisar.
    /// </summary>
    private void StartCrop()
    {
        var idx = SelectedIndex;
        if (idx < 0) return;
        System.Drawing.PointF[]? suggestion = null;
        try
        {
            using var m = _pages[idx].GetImage();
            // Only the largest detected region is used, as the page outline when several are
            // found.
            var region = PageDetector.Detect(m, _settings.MinPageAreaPercent).OrderByDescending(r => r.Area).FirstOrDefault();
            if (region != null)
            {
                // The free-form quad is suggested only when it passes the plausibility check.
                // Otherwise the region's axis-aligned bounds are used instead.
                if (region.Quad != null && PageDetector.IsPlausibleQuad(region.Quad))
                    suggestion = region.Quad.Select(p => new System.Drawing.PointF(p.X, p.Y)).ToArray(); // detecção em formato livre
                else
                {
                    var b = region.Bounds; // falhou o formato livre: cai no retângulo da área
                    // The four corners run clockwise from top-left: (X,Y), (Right,Y),
                    // (Right,Bottom), (X,Bottom).
                    suggestion = new[] { new System.Drawing.PointF(b.X, b.Y), new System.Drawing.PointF(b.Right, b.Y),
                                         new System.Drawing.PointF(b.Right, b.Bottom), new System.Drawing.PointF(b.X, b.Bottom) };
                }
            }
        }
        catch { /* sem sugestão → o operador marca a área */ }
        // Crop mode opens even without a suggestion, so the operator can mark the area by hand.
        SetCropMode(CropKind.Quad, suggestion);
        Log(suggestion != null
            ? "Corte: a área da página foi detectada automaticamente — ajuste os pontos se precisar e clique em Aplicar."
            : "Corte: arraste sobre a imagem para marcar a área ou mova os pontos; depois clique em Aplicar.");
    }

    /// <summary>
    /// Turns crop mode on or off and swaps the visible buttons. Turning it off always works, but
    /// turning it on needs a selected page.
    /// </summary>
    private void SetCropMode(CropKind kind, System.Drawing.PointF[]? suggestion = null)
    {
        bool on = kind != CropKind.None;
        if (on && SelectedIndex < 0) return; // não há página para cortar → mantém os botões/modo como estão
        preview.SetCropMode(kind, suggestion);
        btnCropApply.Visible = btnCropCancel.Visible = btnCropApplySel.Visible = btnCropStraight.Visible = on;
        // Apply buttons stay disabled until the preview reports a selection.
        btnCropApply.Enabled = btnCropApplySel.Enabled = preview.HasSelection;
        btnCrop.Visible = !on;
        // enquanto corta, deixa largo o espaço: esconde os botões extras (só voltam ao sair do modo)
        btnSplitV.Visible = btnSplitH.Visible = btnRotL.Visible = btnRotR.Visible = btnUp.Visible
            = btnDown.Visible = btnDuplicate.Visible = btnDelete.Visible = btnBlank.Visible = btnTrimContent.Visible = btnDewarp.Visible = btnEnhance.Visible = btnDigitize.Visible = !on;
        if (on) Log("Corte: arraste os pontos para ajustar, arraste sobre a imagem para marcar uma área nova, clique na borda adiciona ponto e o botão direito remove. Ao aplicar, a página é endireitada.");
    }

    /// <summary>
    /// Applies the crop to the selected page. A mesh selection takes priority over a plain
    /// rectangle.
    /// </summary>
    private void ApplyCrop()
    {
        var idx = SelectedIndex;
        if (idx < 0) return;
        var mesh = preview.MeshSelection;
        if (mesh != null)
        {
            // corte livre: endireita a página inteira → vira retângulo
            if (!PageDetector.IsPlausibleQuad(mesh.CornerPoints()))
            {
                // The check runs before PushUndo, so a rejected crop leaves no empty undo entry.
                Log("Área de corte muito distorcida: ajuste os cantos para formar algo próximo de um retângulo.", warn: true);
                return;
            }
            PushUndo();
            using var m = _pages[idx].GetImage();
            // The warp maps the marked area to a rectangle, so the stored page takes the warped
            // image's size.
            using var warped = MeshWarp.Warp(m, mesh);
            _pages[idx].SetImage(warped);
            SetCropMode(CropKind.None);
            RefreshThumbs(idx);
            Log($"Página {idx + 1}: corte livre aplicado e endireitada ({warped.Width} x {warped.Height} px).");
            return;
        }
        // With neither a mesh nor a rectangle selected, nothing happens and no undo entry is
        // recorded.
        if (preview.Selection is not Rectangle r) return;
        PushUndo();
        using (var m = _pages[idx].GetImage())
        using (var cropped = ImageOps.CropRect(m, new OpenCvSharp.Rect(r.X, r.Y, r.Width, r.Height)))
        {
            _pages[idx].SetImage(cropped);
            Log($"Página {idx + 1} recortada para {cropped.Width} x {cropped.Height} px.");
        }
        SetCropMode(CropKind.None);
        RefreshThumbs(idx);
    }

    // ---------- desfazer / refazer ----------
    /// <summary>Cópia leve do conjunto de páginas com o estado de cada uma.</summary>
    private List<(ProcessedPage Page, ProcessedPage.PageState State)> Snapshot()
        => _pages.Select(p => (p, p.Capture())).ToList();

    /// <summary>Registra o estado atual como “desfazível” (chame ANTES de cada operação que mexe nas páginas).</summary>
    private void PushUndo()
    {
        // Each entry is a full snapshot of the page list, so undoing also restores deletions and
        // reordering, not just pixel changes.
        _undo.Push(Snapshot());
        while (_undo.Count > UndoLimit) // mantém só as últimas N ações
        {
            // The trim relies on ToArray listing the newest entry first, as Stack<T> does.
            // Rebuilding from index Length-2 down to 0 drops only the oldest snapshot and leaves
            // the newest on top.
            var keep = _undo.ToArray(); _undo.Clear();
            for (int i = keep.Length - 2; i >= 0; i--) _undo.Push(keep[i]);
        }
        // A new action starts a new branch of history, so the redo entries no longer apply.
        _redo.Clear(); // uma ação nova invalida o “refazer”
        UpdateUndoButtons();
    }

    /// <summary>Abrir/fechar livro → histórico anterior não serve; zera tudo.</summary>
    private void ClearUndo()
    {
        _undo.Clear();
        _redo.Clear();
        UpdateUndoButtons();
    }

    private void Undo()
    {
        // History is not touched while a busy operation holds _cts.
        if (_undo.Count == 0 || _cts != null) return;
        if (preview.CropMode) SetCropMode(CropKind.None);
        // The current state goes onto the opposite stack before restoring, so Undo and Redo can
        // alternate without losing either state.
        _redo.Push(Snapshot());
        Apply(_undo.Pop());
        Log("Ação desfeita (Ctrl+Y refaz).");
    }

    private void Redo()
    {
        if (_redo.Count == 0 || _cts != null) return;
        if (preview.CropMode) SetCropMode(CropKind.None);
        _undo.Push(Snapshot());
        Apply(_redo.Pop());
        Log("Ação refeita.");
    }

    /// <summary>
    /// Restores a snapshot into the same page objects and rebuilds _pages in the snapshot's order.
    /// </summary>
    private void Apply(List<(ProcessedPage Page, ProcessedPage.PageState State)> snap)
    {
        _pages.Clear();
        foreach (var (page, state) in snap)
        {
            page.Restore(state);
            _pages.Add(page);
        }
        // The previous selection is kept but clamped to the new range. For example, index 7 with 5
        // pages becomes 4, and no selection (-1) becomes 0.
        RefreshThumbs(_pages.Count > 0 ? Math.Min(Math.Max(SelectedIndex, 0), _pages.Count - 1) : -1);
        UpdateUndoButtons();
    }

    private void UpdateUndoButtons()
    {
        btnUndo.Enabled = _undo.Count > 0 && _cts == null;
        btnRedo.Enabled = _redo.Count > 0 && _cts == null;
    }

    /// <summary>Esvazia a tela SEM apagar o histórico.</summary>
    private void ClearPagesKeepUndo()
    {
        // Pages are disposed here while the undo and redo stacks still hold references to them.
        foreach (var p in _pages) p.Dispose();
        _pages.Clear();
        RefreshThumbs(-1);
    }

    /// <summary>Envio ao servidor em segundo plano; nunca derruba a janela.</summary>
    private void QueueSync(Book book)
    {
        // Runs on the thread pool and is not awaited. _syncGate lets only one sync run at a time,
        // and Release in finally frees the gate even if the sync throws.
        _ = Task.Run(async () =>
        {
            await _syncGate.WaitAsync();
            // No token is passed, so a queued sync cannot be cancelled from the busy UI.
            try { await SyncBookAsync(book, CancellationToken.None); }
            finally { _syncGate.Release(); }
        });
    }

    /// <summary>Envia o livro ao servidor (sobe as páginas pendentes). Com <paramref name="force"/> mostra o resultado numa mensagem.</summary>
    private async Task SyncBookAsync(Book book, CancellationToken ct, bool force = false)
    {
        try
        {
            var sync = new SyncClient(_settings);
            var log = Progress();
            var prg = new Progress<(int done, int total)>(p => SetProgress(p.done, p.total));
            Log($"Sincronizando {book.Title} com o servidor...");
            // Returns how many pages were uploaded now and how many the server holds in total.
            var (sent, total) = await sync.SyncBookAsync(book, log, prg, ct);
            // Server-assigned identifiers are copied back before the success message, so a later
            // book save keeps them.
            AdoptServerIds(book);
            SetProgress(-1, 0);
            Log($"{book.Title} sincronizado: {total} página(s) no servidor ({sent} enviada(s) agora).");
            if (force) MessageBox.Show(this,
                $"{book.Title}\n\n{total} página(s) no servidor, {sent} enviada(s) agora (as demais já estavam lá).",
                "Sincronização concluída", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (OperationCanceledException) { throw; }
        catch (SyncClient.LoginRequiredException e)
        {
            SetProgress(-1, 0);
            // A missing login is reported without a message box, even when force is set.
            Log($"Sincronização de {book.Title}: {e.Message} (Sincronização → Entrar)", warn: true);
        }
        catch (Exception e)
        {
            SetProgress(-1, 0);
            Log($"Sincronização de {book.Title} falhou: {e.Message}", warn: true);
            if (force) MessageBox.Show(this, e.Message, "Falha ao sincronizar", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>Copia do livro sincronizado o uid e o digitalizador para as páginas já carregadas.</summary>
    private void AdoptServerIds(Book book)
    {
        // This can be reached from the background sync task, so the call is moved to the UI thread
        // before _pages is read.
        if (InvokeRequired) { BeginInvoke(() => AdoptServerIds(book)); return; }
        // The result is ignored if another book, or none, was opened while the sync was running.
        if (_book == null || _book.Id != book.Id) return;
        // File names are matched case-insensitively. Two names that differ only in case make
        // ToDictionary throw, which SyncBookAsync reports as a failed sync.
        var byFile = book.Pages.ToDictionary(p => p.File, p => p, StringComparer.OrdinalIgnoreCase);
        foreach (var p in _pages)
            if (p.StoredFile != null && byFile.TryGetValue(p.StoredFile, out var bp))
            {
                // Empty server values do not overwrite what the page already has.
                if (bp.Uid.Length > 0) p.Uid = bp.Uid;
                if (bp.ScannedBy.Length > 0) p.ScannedBy = bp.ScannedBy;
            }
    }

    // ---------- Biblioteca / Livros ----------
    private async Task SyncAllBooksAsync()
    {
        // Only books whose Cns maps to a registered project are included. Unlinked books are
        // silently skipped.
        var books = BookStore.ListAll().Where(b => _settings.ProjectByCns(b.Cns) != null).ToList();
        if (books.Count == 0) { Log("Nenhum livro vinculado a um projeto para sincronizar (use 'Mover para projeto...' na biblioteca).", warn: true); return; }
        await RunBusy(async ct =>
        {
            int n = 0;
            foreach (var b in books)
            {
                // Cancellation is checked between books. Within a book, the token is passed on to
                // SyncBookAsync.
                ct.ThrowIfCancellationRequested();
                n++;
                Log($"Livro {n} de {books.Count}: {b.Title}");
                await SyncBookAsync(b, ct);
            }
            Log($"Sincronização concluída: {books.Count} livro(s).");
        });
    }

    private async Task OpenLibraryAsync()
    {
        using var f = new LibraryForm(_book?.Id, _settings) { Icon = Icon };
        var result = f.ShowDialog(this);
        // Books the dialog queued for sync are uploaded first, whatever the dialog result was, and
        // only when sync is enabled.
        if (f.BooksToSync.Count > 0 && _settings.SyncEnabled)
        {
            var moved = f.BooksToSync.ToList();
            await RunBusy(async ct =>
            {
                foreach (var b in moved) await SyncBookAsync(b, ct);
            });
        }
        if (result != DialogResult.OK || f.SelectedBook == null) return;
        var book = f.SelectedBook;
        // Reopening the same book is skipped, so its unsaved changes are not discarded.
        if (_book != null && book.Id == _book.Id) { Log($"{_book.Title} já está aberto."); return; }
        // If the operator cancels the close or the save fails, the current book stays open.
        if (!await CloseBookAsync()) return; // operador desistiu de fechar/gravar
        await LoadBookAsync(book);
    }

    /// <summary>
    /// Loads every page image of a book. The current pages are replaced only after all images are
    /// read, so cancelling midway leaves the open book intact.
    /// </summary>
    private async Task LoadBookAsync(Book book)
    {
        await RunBusy(ct =>
        {
            var loaded = new List<ProcessedPage>();
            int idx = 0, total = book.Pages.Count;
            foreach (var bp in book.Pages)
            {
                ct.ThrowIfCancellationRequested();
                idx++;
                var path = BookStore.FilePathOf(book, bp)!;
                ProcessedPage pp;
                using (var m = OpenCvSharp.Cv2.ImRead(path, OpenCvSharp.ImreadModes.Unchanged))
                {
                    // Unreadable or empty files are skipped, so _pages can end up shorter than
                    // book.Pages. The progress counter still advances for every entry.
                    if (m.Empty()) continue;
                    // The Mat is cloned because the one from ImRead is disposed when the using
                    // block ends.
                    pp = new ProcessedPage("binary", m.Clone()) { Origin = PageOrigin.OldFinal, SourcePath = path, StoredFile = bp.File };
                }
                pp.Watermark = bp.Watermark;
                pp.ChangedFlag = bp.Alterada;
                pp.Uid = bp.Uid;
                loaded.Add(pp);
                SetProgress(idx, total);
            }
            // History and the current pages are cleared only after loading succeeded, just before
            // the new pages are adopted.
            ClearUndo(); // livro novo carregado → o histórico antigo não se aplica mais
            ClearPages();
            SetProgress(-1, 0);
            _pages.AddRange(loaded);
            _book = book;
            _dirty = false;
            _layoutHeader?.Invoke();
            RefreshThumbs(0);
            UpdateBookUi();
            SetCropMode(CropKind.None);
            Log($"{book.Title} aberto: {_pages.Count} de {book.ExpectedPages} página(s).");
            return Task.CompletedTask;
        });
    }

    /// <summary>Grava alterações do livro em disco (rotações/exclusão). Devolve false se falhou.</summary>
    private async Task<bool> SaveBookAsync(CancellationToken? outer = null)
    {
        // Returns false without doing anything when no book is open.
        if (_book == null) return false;
        var book = _book;
        var snapshot = _pages.ToList(); // cópia da lista para usar durante a gravação
        var progressSave = new Progress<(int d, int t)>(p => SetProgress(p.d, p.t));
        try
        {
            // Same token handling as SavePagesAsync. Here, though, cancellation is caught by the
            // general handler, so it is logged as an error and returns false.
            if (outer != null) await SaveFinishAsync(outer.Value);
            else await RunBusy(SaveFinishAsync);
            return true;
        }
        catch (Exception ex)
        {
            Log("Erro ao gravar no livro: " + ex.Message, warn: true);
            return false;
        }

        Task SaveFinishAsync(CancellationToken ct)
        {
            int gravadas = 0;
            for (int i = 0; i < snapshot.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                // File names come from the page's position, so reordered or deleted pages are
                // written under new names that follow the current order.
                string file = BookStore.FileNameFor(book, i);
                string path = Path.Combine(book.Folder, file);
                using var m = snapshot[i].GetImage();
                // A zero width means no physical size is recorded. Only corrected pages get a
                // width in millimetres.
                double pageMm = snapshot[i].Corrected ? ImageOps.PageWidthMm(m.Width) : 0;   // página já corrigida: tamanho real em mm no metadado
                // Book pages are always written as PNG at 300 dpi, regardless of the export
                // settings.
                ImageExporter.SaveFile(m, path, OutputFormat.Png, 300, pageMm: pageMm);
                gravadas++;
                SetProgress(gravadas, snapshot.Count);
            }
            // mantém o estado/dpi/origem de cada página nos metadados do livro → reabre exatamente como está
            book.Pages = snapshot.Select((p, i) => new BookPage
            {
                File = BookStore.FileNameFor(book, i),
                State = p.State,
                Dpi = p.Dpi,
                Origin = p.Origin.ToString(),
                Uid = p.Uid,
                Qr = p.Qr,
                ScannedAt = p.ScannedAt,
                ScannedAtBefore = p.ScannedAtBefore,
                ScannedAtUnknown = p.ScannedAtUnknown,
                Issuer = p.Issuer,
                Signer = p.Signer,
                Watermark = p.Watermark,
                Alterada = p.Changed,
                Itens = p.Itens,
                Observacao = p.Observation,
            }).ToList();
            // The metadata is saved only after every image was written, so a failure midway leaves
            // the previous metadata on disk.
            BookStore.Save(book);
            Log($"Livro gravado em disco ({gravadas} página(s)).");
            return Task.CompletedTask;
        }
    }

    /// <summary>Fecha o livro aberto (gravando ou descartando alterações conforme escolha do operador). Devolve false se o operador desistiu.</summary>
    private async Task<bool> CloseBookAsync()
    {
        // With no open book there is nothing to close, so the method succeeds.
        if (_book == null) return true;
        if (_dirty)
        {
            var r = MessageBox.Show(this, $"Gravar as alterações em {_book.Title} antes de fechar?", "Fechar livro",
                MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
            if (r == DialogResult.Cancel) return false;
            // The Yes button saves first, and a failed save keeps the book open. The No button
            // discards the changes.
            if (r == DialogResult.Yes && !await SaveBookAsync()) return false;
        }
        string name = _book.Title;
        _book = null;
        _dirty = false;
        ClearPages();
        ClearUndo(); // histórico deste livro não se aplica ao próximo
        UpdateBookUi();
        Log($"{name} fechado.");
        return true;
    }

    /// <summary>O livro está vinculado a um projeto liberado nesta estação e estamos conectados à API?</summary>
    private bool CanSync(Book book, out string motivo)
    {
        // The checks run in order and the first failure sets motivo. On success, motivo is empty.
        if (!_settings.SyncEnabled) { motivo = "a sincronização está desativada (botão Sincronização)."; return false; }
        if (_settings.Projects.Count == 0) { motivo = "nenhum projeto cadastrado nesta estação — entre com seu usuário em Sincronização."; return false; }
        if (string.IsNullOrEmpty(book.Cns)) { motivo = "o livro não está vinculado a nenhum projeto (Biblioteca → Mover para projeto...)."; return false; }
        if (_settings.ProjectByCns(book.Cns) == null) { motivo = $"o projeto CNS {book.Cns} do livro não está cadastrado/liberado nesta estação."; return false; }
        if (!_settings.IsLoggedIn) { motivo = "você não está conectado à API (Sincronização → Entrar)."; return false; }
        motivo = "";
        return true;
    }

    private void UpdateBookUi()
    {
        bool has = _book != null;
        btnSaveBook.Visible = btnCloseBook.Visible = has;
        lblBook.Visible = has;
        if (has)
        {
            // This renders, for example, "Title • 12 de 20 pág. (10 folhas F/V)". A duplex book
            // shows F/V, and unsaved changes add "não gravado" and switch the colour to warning.
            lblBook.Text = $"  {_book!.Title}  •  {_pages.Count} de {_book.ExpectedPages} pág. ({_book.Sheets} folhas {(_book.Duplex ? "F/V" : "só frente")}){(_dirty ? "  •  não gravado" : "")}  ";
            lblBook.BackColor = _dirty ? Theme.Warning : Theme.Primary;
        }
        _layoutHeader?.Invoke();
        // The window title follows the open book and falls back to the app title alone.
        Text = has ? AppInfo.Title + " — " + _book!.Title : AppInfo.Title;
    }

    // ---------- em massa ----------
    private async Task ApplyCropToManyAsync(bool onlySelected)
    {
        if (!preview.HasSelection) return;
        // Targets are the sorted selection or every page. A rectangle selection is used when
        // present, and the mesh is used only when there is no rectangle.
        var targets = onlySelected ? SelectedIndices : Enumerable.Range(0, _pages.Count).ToList();
        if (targets.Count == 0) return;
        OpenCvSharp.Rect? rect = preview.Selection is Rectangle r ? new OpenCvSharp.Rect(r.X, r.Y, r.Width, r.Height) : null;
        var mesh = preview.MeshSelection; // corte livre: o mesmo em todas as páginas
        if (rect == null && mesh == null) return;
        if (mesh != null && !PageDetector.IsPlausibleQuad(mesh.CornerPoints()))
        { Log("Área de corte muito distorcida: ajuste os cantos.", warn: true); return; }
        // The same pixel coordinates are applied to every target, as the prompt tells the
        // operator.
        if (MessageBox.Show(this,
            $"Aplicar este corte em {targets.Count} página(s)?\n\nO corte usa as mesmas coordenadas (em pixels) da página atual; páginas de tamanho diferente " +
            "recebem o corte limitado às suas bordas.", "Aplicar corte", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;

        // One undo entry covers the whole batch. If it is cancelled midway, pages already cropped
        // stay cropped until Ctrl+Z.
        PushUndo();
        // The selection is read before leaving crop mode, so the thumbnail list can reselect the
        // same page afterwards.
        int cur = SelectedIndex;
        SetCropMode(CropKind.None);
        await RunBusy(async ct =>
        {
            int done = 0;
            foreach (int i in targets)
            {
                ct.ThrowIfCancellationRequested();
                var page = _pages[i];
                // Each page is processed off the UI thread, and the token also stops pages that
                // have not started yet.
                await Task.Run(() =>
                {
                    using var m = page.GetImage();
                    using var cropped = rect.HasValue
                        ? ImageOps.CropRect(m, rect.Value)
                        : MeshWarp.Warp(m, mesh!);
                    page.SetImage(cropped);
                }, ct);
                done++;
                SetProgress(done, targets.Count);
                // Progress is logged every 5 pages. For example, 12 targets give log lines at 5
                // and 10, then the final summary.
                if (done % 5 == 0) Log($"Cortando {done} de {targets.Count}...");
            }
            RefreshThumbs(cur);
            SetProgress(-1, 0);
            Log($"Corte aplicado em {done} página(s). Ctrl+Z desfaz.");
        });
    }
}
