/*
 * Extends the main window with operations that rebuild the whole _pages list (interleaving A and B
 * sides, splitting every page in two), with snapshot-based undo and redo, with opening, saving and
 * closing books, and with sending books to the sync server. Operations that reshape the list call
 * PushUndo first, which records each page with its captured state and clears the redo stack. Long
 * work runs inside RunBusy with a cancellation token, and Undo, Redo and their buttons do nothing
 * while _cts is set. Sync results are copied back onto the open pages through the UI dispatcher.
 */
namespace ElbeBex.UI;

using Services;
using System.Threading;
using ElbeBex.Library;
using ElbeBex.Processing;

public partial class MainWindow
{
    // ------------------------------------------------------------------
    // Modos extras: intercalar frente/verso e recortar em lote
    // ------------------------------------------------------------------

    private async Task InterleaveSidesAsync(bool silencioso)
    {
        // Runs before any _settings value below is read, SideBReversed included.
        UiToSettings();
        var sideA = _pages.Where(p => p.Side == "A").ToList();
        var sideB = _pages.Where(p => p.Side == "B").ToList();
        // Pages with an empty Side are kept apart and appended after the interleaved run.
        var rest = _pages.Where(p => p.Side == "").ToList();
        // Both sides must be non-empty; in silent mode this returns without logging.
        if (sideA.Count == 0 || sideB.Count == 0)
        {
            if (!silencioso) Log("É preciso ter páginas do lado A e do lado B para intercalar.", error: true);
            return;
        }

        // With A1,A2,A3 and B held as b3,b2,b1, the flip gives the pairing A1,b1,A2,b2,A3,b3.
        if (_settings.SideBReversed) sideB.Reverse();

        // Silent mode skips this confirmation, so unequal counts are interleaved without asking.
        if (sideA.Count != sideB.Count && !silencioso &&
            !await Dialogs.Confirm(this, "Quantidades diferentes",
                $"Lado A: {sideA.Count} página(s); lado B: {sideB.Count}. Intercalar mesmo assim? (excedentes vão para o final)",
                "Sim", "Não"))
            return;

        PushUndo();
        var result = new List<ProcessedPage>();
        // With 3 A pages and 1 B page, m is 3 and the result is A1,B1,A2,A3: the leftover pages of
        // the longer side follow in their own order.
        int m = Math.Max(sideA.Count, sideB.Count);
        for (int i = 0; i < m; i++)
        {
            if (i < sideA.Count) result.Add(sideA[i]);
            if (i < sideB.Count) result.Add(sideB[i]);
        }
        result.AddRange(rest);
        _pages.Clear();
        _pages.AddRange(result);
        _activeSide = "";
        SetSide("");
        RefreshThumbs();
        if (!silencioso) Log($"Intercalado: {sideA.Count} anversos e {sideB.Count} versos. Confira a sequência e salve.");
    }

    private async Task BatchSplitAsync()
    {
        UiToSettings();
        if (_pages.Count == 0)
        {
            Log("Abra uma pasta ou digitalize antes de iniciar o recorte em lote.", error: true);
            return;
        }
        // Only rejected when there is neither a split direction nor auto-save; with None plus
        // auto-save the body below only saves.
        if (_settings.BatchSplit == SplitMode.None && !_settings.BatchAutoSave)
        {
            Log("Escolha o sentido do corte.", error: true);
            return;
        }

        await RunBusy(async ct =>
        {
            if (_settings.BatchSplit != SplitMode.None)
            {
                PushUndo();
                bool vertical = _settings.BatchSplit == SplitMode.Vertical;
                int n = _pages.Count;
                // Capacity is n * 2 because each source page yields exactly two halves.
                var result = new List<ProcessedPage>(n * 2);
                for (int i = 0; i < n; i++)
                {
                    // A cancel releases the halves made so far, which never reach _pages.
                    if (ct.IsCancellationRequested) foreach (var h in result) h.Dispose();
                    ct.ThrowIfCancellationRequested();
                    var src = _pages[i];
                    // The image work runs on the thread pool; the token passed to Task.Run only
                    // stops the task from starting if cancellation has already been requested.
                    var (first, second) = await Task.Run(() =>
                    {
                        // The source image is disposed when the lambda ends, and a and b are
                        // disposed after both ProcessedPage objects have been built from them.
                        using var img = src.GetImage();
                        var (a, b) = ImageOps.SplitHalf(img, vertical);
                        using (a)
                        using (b)
                            return (
                                new ProcessedPage(a, src.SourceIndex, src.Note + (vertical ? " | esquerda" : " | superior")) { Side = src.Side, Uid = src.Uid, ScannedBy = src.ScannedBy },
                                new ProcessedPage(b, src.SourceIndex, src.Note + (vertical ? " | direita" : " | inferior")) { Side = src.Side, ScannedBy = src.ScannedBy });
                    }, ct);
                    // Only the first half carries the source Uid; the second copies Side and
                    // ScannedBy but gets no Uid here.
                    result.Add(first);
                    result.Add(second);
                    SetProgress(i + 1, n);
                }
                // The source pages are released only once every half exists, so a cancel leaves
                // _pages whole.
                foreach (var p in _pages) p.Dispose();
                _pages.Clear();
                _pages.AddRange(result);
                RefreshThumbs();
                SetProgress(-1);
                // For example, 5 images become 10 sequential pages.
                Log($"{n} imagem(ns) recortada(s) em {result.Count} páginas sequenciais.");
            }

            // Auto-save runs after a split or on its own, under the same token, so cancelling the
            // split also skips the save.
            if (_settings.BatchAutoSave)
                await SavePagesAsync(_settings.BatchSaveFormat, _settings.AskWhereToSave, ct);
        });
    }

    // ------------------------------------------------------------------
    // Desfazer / refazer
    // ------------------------------------------------------------------

    /// <summary>Guarda de uma vez a ORDEM e o estado (rotação/recorte/ajustes) das páginas.</summary>
    private List<(ProcessedPage Page, ProcessedPage.PageState State)> Snapshot() =>
        _pages.Select(p => (p, p.Capture())).ToList();

    private void PushUndo()
    {
        // The new snapshot goes on top first, and the trim below drops the oldest entry.
        _undo.Push(Snapshot());
        if (_undo.Count > UndoLimit)
        {
            // With UndoLimit 3 and 4 entries, arr is [newest, x, y, oldest]; the loop from index 2
            // down to 0 pushes y, x, newest, so the oldest is dropped and the newest stays on top.
            var arr = _undo.ToArray(); // [0] é o mais recente
            _undo.Clear();
            for (int i = arr.Length - 2; i >= 0; i--) _undo.Push(arr[i]); // preserva a pilha, sem o mais antigo
        }
        // A fresh action makes the redo history meaningless, so it is discarded.
        _redo.Clear();
        UpdateUndoButtons();
    }

    private void ClearUndo()
    {
        _undo.Clear();
        _redo.Clear();
        UpdateUndoButtons();
    }

    private void Undo()
    {
        // Ignored when there is nothing to undo or while a busy operation holds _cts.
        if (_undo.Count == 0 || _cts != null) return;
        // Sair do modo recorte antes de desfazer: a imagem mudará abaixo da área escolhida.
        if (preview.CropMode) SetCropMode(CropKind.None);
        // The current state goes to the redo stack before the snapshot is applied, so Redo can
        // return to it.
        _redo.Push(Snapshot());
        Apply(_undo.Pop());
        Log("Ação desfeita.");
    }

    private void Redo()
    {
        if (_redo.Count == 0 || _cts != null) return;
        if (preview.CropMode) SetCropMode(CropKind.None);
        _undo.Push(Snapshot());
        Apply(_redo.Pop());
        Log("Ação refeita.");
    }

    private void Apply(List<(ProcessedPage Page, ProcessedPage.PageState State)> snap)
    {
        // The list is rebuilt only from the snapshot, in the snapshot's order.
        _pages.Clear();
        foreach (var (p, s) in snap)
        {
            p.Restore(s);
            _pages.Add(p);
        }
        // The selection is clamped to the new list: SelectedIndex 7 with 5 pages selects 4, -1
        // selects 0, and an empty list passes -1.
        RefreshThumbs(_pages.Count > 0 ? Math.Min(Math.Max(SelectedIndex, 0), _pages.Count - 1) : -1);
        UpdateUndoButtons();
    }

    private void UpdateUndoButtons()
    {
        // Both buttons stay disabled while a busy operation runs, matching the guard in Undo and
        // Redo.
        btnUndo.IsEnabled = _undo.Count > 0 && _cts == null;
        btnRedo.IsEnabled = _redo.Count > 0 && _cts == null;
    }

    // ------------------------------------------------------------------
    // Livros
    // ------------------------------------------------------------------

    private async Task OpenLibraryAsync()
    {
        var w = new LibraryWindow(_settings, _book?.Id);
        await w.ShowDialog(this);
        // Independentemente do livro escolhido, os que ficaram sem vínculo serão enviados agora.
        if (w.BooksToSync.Count > 0 && _settings.SyncEnabled)
        {
            // The books are copied to a list before the busy operation enumerates them.
            var moved = w.BooksToSync.ToList();
            await RunBusy(async ct =>
            {
                foreach (var b in moved)
                    await SyncBookAsync(b, ct);
            });
        }
        if (w.SelectedBook == null) return;
        // Choosing the book that is already open only logs a message.
        if (_book != null && w.SelectedBook.Id == _book.Id)
        {
            Log($"{_book.Title} já está aberto.");
            return;
        }
        // If the user cancels the close or the save fails, the current book stays open and nothing
        // else is loaded.
        if (!await CloseBookAsync()) return;
        await RunBusy(ct => OpenBookAsync(w.SelectedBook, ct));
    }

    private async Task LoadBookAsync(Book book)
    {
        await RunBusy(async ct =>
        {
            // Loading happens off the UI thread; _book is assigned only after LoadPages returns,
            // so a failed load leaves the previous book in place.
            var loaded = await Task.Run(() => BookStore.LoadPages(book), ct);
            _book = book;
            ClearPages(); // fecha o livro anterior
            _pages.AddRange(loaded);
            ClearUndo();
            RefreshThumbs();
            // A freshly loaded book starts with no unsaved changes.
            _dirty = false;
            UpdateBookUi();
            SetProgress(-1);
            Log($"Aberto: {book.Title} — {loaded.Count} página(s).");
        });
    }

    private async Task<bool> SaveBookAsync(CancellationToken? outer = null)
    {
        if (_book == null) return false;
        var book = _book;
        // The persisted list is a copy of the pages in their order at call time.
        var snapshot = _pages.ToList();
        // Progress<T> posts its callback to the context captured here, so the progress updates run
        // there.
        var ps = new Progress<(int done, int total)>(p =>
        {
            SetProgress(p.done, p.total);
            Log($"Gravando página {p.done} de {p.total} no livro...");
        });
        try
        {
            // With an outer token the save runs inside the caller's busy operation; otherwise it
            // opens its own RunBusy.
            if (outer != null)
                await PersistBookAsync(book, snapshot, ps, outer.Value);
            else
                await RunBusy(ct => PersistBookAsync(book, snapshot, ps, ct));
            return true;
        }
        catch (Exception ex)
        {
            // Every exception, cancellation included, is logged and turned into false, which
            // CloseBookAsync treats as "do not close".
            Log("Erro ao gravar no livro: " + ex.Message, error: true);
            return false;
        }
    }

    /// <summary>
    /// Pergunta sobre alterações não gravadas, libera as páginas e zera os controles.
    /// Retorna false se o usuário cancelar (ou se a gravação falhar) — nada é fechado.
    /// </summary>
    private async Task<bool> CloseBookAsync()
    {
        // With no book open there is nothing to close, so it counts as success.
        if (_book == null) return true;
        if (_dirty)
        {
            var ans = await Dialogs.YesNoCancel(this, "Fechar livro",
                "Gravar as alterações em " + _book.Title + " antes de fechar?",
                "Sim", "Não");
            if (ans == Answer.Cancel) return false;
            // Answering No closes without saving, and the changes are discarded.
            if (ans == Answer.Yes && !await SaveBookAsync()) return false;
        }
        // The title is kept before _book is cleared so the log line can still name the book.
        var titulo = _book.Title;
        _book = null;
        _dirty = false;
        ClearPages();
        ClearUndo();
        UpdateBookUi();
        Log(titulo + " fechado.");
        return true;
    }

    /// <summary>
    /// The checks run in order and the first failure sets motivo; on success motivo is empty.
    /// </summary>
    private bool CanSync(Book book, out string motivo)
    {
        if (!_settings.SyncEnabled) { motivo = "a sincronização está desativada (botão Sincronização)."; return false; }
        if (_settings.Projects.Count == 0) { motivo = "nenhum projeto cadastrado nesta estação — entre com seu usuário em Sincronização."; return false; }
        if (string.IsNullOrEmpty(book.Cns)) { motivo = "o livro não está vinculado a nenhum projeto (Biblioteca → Mover para projeto...)."; return false; }
        if (_settings.ProjectByCns(book.Cns) == null) { motivo = "o projeto CNS " + book.Cns + " do livro não está cadastrado/liberado nesta estação."; return false; }
        if (!_settings.IsLoggedIn) { motivo = "você não está conectado à API (Sincronização → Entrar)."; return false; }
        motivo = "";
        return true;
    }

    private void UpdateBookUi()
    {
        bool have = _book != null;
        bookBadge.IsVisible = btnCloseBook.IsVisible = btnSaveBook.IsVisible = have;
        if (have)
        {
            // For example: "Livro  •  40 de 100 pág. (50 folhas F/V)  •  não gravado" while
            // unsaved.
            lblBook.Text = $"{_book!.Title}  •  {_pages.Count} de {_book.ExpectedPages} pág. ({_book.Sheets} folhas {(_book.Duplex ? "F/V" : "só frente")}){(_dirty ? "  •  não gravado" : "")}";
            // The badge uses one colour while there are unsaved changes and another once saved.
            bookBadge.Background = new Avalonia.Media.SolidColorBrush(
                Avalonia.Media.Color.Parse(_dirty ? "#EA580C" : "#2563EB"));
        }
        Title = have ? AppInfo.Title + " — " + _book!.Title : AppInfo.Title;
    }

    // ------------------------------------------------------------------
    // Sincronização com o servidor (API EvvoTroBook)
    // ------------------------------------------------------------------

    private void QueueSync(Book book) => _ = Task.Run(async () =>
    {
        // Each queued sync waits for _syncGate, and the finally block releases it even when the
        // sync throws.
        await _syncGate.WaitAsync();
        // Queued syncs get CancellationToken.None, so they cannot be cancelled.
        try { await SyncBookAsync(book, CancellationToken.None); }
        finally { _syncGate.Release(); }
    });

    /// <summary>
    /// Envia ao servidor o que ainda não tiver ido: página nova, página regravada ou reordenada.
    /// </summary>
    private async Task SyncBookAsync(Book book, CancellationToken ct, bool force = false)
    {
        try
        {
            var client = new SyncClient(_settings);
            var ps = new Progress<(int done, int total)>(p => SetProgress(p.done, p.total));
            Log($"Sincronizando {book.Title} com o servidor...");
            var (sent, total) = await client.SyncBookAsync(book, Progress(), ps, ct);

            // Grava o uid e o papel atribuídos pelo servidor no livro em memória.
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                // The server values are copied only if the same book is still open when the posted
                // action runs.
                if (_book == null || _book.Id != book.Id) return;
                // Pages are matched by stored file name ignoring case; names that differ only in
                // case would make ToDictionary throw.
                var byFile = book.Pages.ToDictionary(p => p.File, p => p, StringComparer.OrdinalIgnoreCase);
                foreach (var pg in _pages)
                    if (pg.StoredFile != null && byFile.TryGetValue(pg.StoredFile, out var bp))
                    {
                        // Empty server values never overwrite what the page already holds.
                        if (bp.Uid.Length > 0) pg.Uid = bp.Uid;
                        if (bp.ScannedBy.Length > 0) pg.ScannedBy = bp.ScannedBy; // o servidor é a fonte da verdade
                    }
            });
            SetProgress(-1);
            Log($"{book.Title} sincronizado: {total} página(s) no servidor ({sent} enviada(s) agora).");
            if (force)
                await Dialogs.Info(this, "Sincronização concluída",
                    $"{book.Title}\n\n{total} página(s) no servidor, {sent} enviada(s) agora.");
        }
        catch (OperationCanceledException) { throw; }
        catch (SyncClient.LoginRequiredException lex)
        {
            SetProgress(-1);
            Log($"Sincronização de {book.Title}: {lex.Message} (Sincronização → Entrar)", error: true);
        }
        catch (Exception ex)
        {
            SetProgress(-1);
            Log($"Sincronização de {book.Title} falhou: {ex.Message}", error: true);
            if (force)
                await Dialogs.Info(this, "Falha ao sincronizar", ex.Message, isError: true);
        }
    }

    private async Task SyncAllBooksAsync()
    {
        // Only books whose Cns maps to a project registered in the settings are included.
        var books = BookStore.ListAll().Where(b => _settings.ProjectByCns(b.Cns) != null).ToList();
        if (books.Count == 0)
        {
            Log("Nenhum livro vinculado a um projeto para sincronizar.", error: true);
            return;
        }
        await RunBusy(async ct =>
        {
            int i = 0;
            foreach (var b in books)
            {
                // Cancellation is checked between books, so the book in progress is handled by
                // SyncBookAsync itself.
                ct.ThrowIfCancellationRequested();
                // The pre-increment numbers books from 1, as in "Livro 1 de 3".
                Log($"Livro {++i} de {books.Count}: {b.Title}");
                await SyncBookAsync(b, ct);
            }
            Log($"Sincronização concluída: {books.Count} livro(s).");
        });
    }
}
