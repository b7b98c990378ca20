/*
 * Manages the form's page list: the thumbnail context menu, exporting selected pages to JPG or
 * PDF, a single-job busy wrapper with cancellation, progress and status logging, front/back (A/B)
 * side tagging and interleaving, thumbnail rebuilding and reprocessing from raw sources. State is
 * shared through `_pages` (processed pages), `_raw` (their sources), `_activeSide`, `_dirty` and
 * `_cts`. `_cts` is non-null exactly while `RunBusy` is running a job, and the menu and export
 * code check it to refuse new work. `Log` and `SetProgress` may be called from worker threads and
 * re-post themselves to the UI thread.
 */
using ElbeBex.Processing;
using ElbeBex.Output;

namespace ElbeBex.UI;

public sealed partial class MainForm : Form
{
    /// <summary>
    /// Rebuilds the context menu from scratch on every call, so labels and counts always match the
    /// current selection; it does nothing when no page is selected or a job is running.
    /// </summary>
    private void ShowThumbMenu(Point screen)
    {
        var sel = SelectedIndices;
        if (sel.Count == 0 || _cts != null) return;
        if (preview.CropMode) SetCropMode(CropKind.None, null);
        thumbMenu.Items.Clear();
        // Page numbers shown to the user are 1-based, e.g. selected index 4 of 12 pages gives
        // "Página 5 de 12".
        var head = new ToolStripLabel(sel.Count == 1 ? $"Página {sel[0] + 1} de {_pages.Count}"
            : $"{sel.Count} páginas selecionadas")
        { Font = Theme.BoldFont, ForeColor = Theme.Muted, Margin = new Padding(6, 4, 6, 4) };
        thumbMenu.Items.Add(head);
        thumbMenu.Items.Add(new ToolStripSeparator());
        thumbMenu.Items.Add(new ToolStripMenuItem(sel.Count == 1 ? "Duplicar imagem" : $"Duplicar {sel.Count} imagens",
            null, (_, _) => DuplicateSelected()) { ShortcutKeyDisplayString = "Ctrl+D" });
        thumbMenu.Items.Add(new ToolStripMenuItem(sel.Count == 1 ? "Exportar imagem (JPG ou PDF)..." : $"Exportar {sel.Count} imagens (JPG ou PDF)...",
            null, async (_, _) => await ExportSelectedAsync()));
        thumbMenu.Items.Add(new ToolStripSeparator());
        thumbMenu.Items.Add(new ToolStripMenuItem(sel.Count == 1 ? "Excluir imagem" : $"Excluir {sel.Count} imagens",
            null, (_, _) => DeleteSelected()) { ForeColor = Theme.Danger, ShortcutKeyDisplayString = "Delete" });
        thumbMenu.Show(screen);
    }

    private async Task ExportSelectedAsync()
    {
        var sel = SelectedIndices;
        if (sel.Count == 0 || _cts != null) return;
        // Copies the current UI values into `_settings` before they are used for the default file
        // name and by the writer.
        UiToSettings();
        // Uses the first and last selected indices, e.g. prefix "livro" with indices 2..6 gives
        // "livro_pag003-007"; a single index 0 gives "livro_pag001".
        var defaultName = (_book != null ? _book.FileBaseName : _settings.FilePrefix)
            + (sel.Count == 1 ? $"_pag{sel[0] + 1:000}" : $"_pag{sel[0] + 1:000}-{sel[^1] + 1:000}");
        using var dlg = new SaveFileDialog
        {
            Title = sel.Count == 1 ? $"Exportar a página {sel[0] + 1}" : $"Exportar {sel.Count} páginas",
            Filter = "Imagem JPG (*.jpg)|*.jpg|Documento PDF (*.pdf)|*.pdf",
            FilterIndex = 1,
            FileName = defaultName,
            InitialDirectory = Directory.Exists(_settings.OutputFolder) ? _settings.OutputFolder
                : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            AddExtension = true,
            OverwritePrompt = true
        };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;

        // PDF is chosen either through the second filter or by a typed ".pdf" extension, so a
        // ".pdf" name under the JPG filter still produces a PDF.
        bool pdf = dlg.FilterIndex == 2 || Path.GetExtension(dlg.FileName).Equals(".pdf", StringComparison.OrdinalIgnoreCase);
        var folder = Path.GetDirectoryName(dlg.FileName)!;
        var name = Path.GetFileNameWithoutExtension(dlg.FileName);
        // The page objects are gathered here on the UI thread, before the background task starts.
        var pages = sel.Select(i => _pages[i]).ToList();

        await RunBusy(async ct =>
        {
            Log($"Exportando {(pages.Count == 1 ? "a página" : pages.Count + " páginas")}"
                + $" em {(pdf ? "PDF" : "JPG")}...");
            var saved = await Task.Run(() =>
            {
                if (pdf)
                {
                    var pdfPath = Path.Combine(folder, name + ".pdf");
                    // The dialog has already asked to confirm overwriting, so an existing PDF at
                    // that path is deleted before writing.
                    if (File.Exists(pdfPath)) File.Delete(pdfPath);
                    return OutputWriter.Save(pages, _settings, folder, name, OutputFormat.Pdf, null, ct);
                }
                // A single JPG is written to exactly the chosen path; several pages go through
                // `Save`, whose returned list of written files is what gets logged.
                if (pages.Count == 1)
                {
                    var jpgPath = Path.Combine(folder, name + ".jpg");
                    OutputWriter.SaveSingleJpeg(pages[0], _settings, jpgPath);
                    return new List<string> { jpgPath };
                }
                return OutputWriter.Save(pages, _settings, folder, name, OutputFormat.Jpeg, null, ct);
            }, ct);
            Log(saved.Count == 1 ? "Exportado: " + saved[0] : $"{saved.Count} arquivos exportados em {folder}");
        });
    }

    private void ClearPages()
    {
        // Disposes both processed pages and raw sources; `RefreshThumbs` then sees an empty list
        // and also releases the preview image.
        DisposeImages();
        RefreshThumbs();
    }

    // ---------------- Execução ----------------
    private async Task RunBusy(Func<CancellationToken, Task> work)
    {
        // Only one job runs at a time: a second call while `_cts` is set returns immediately
        // without running its work.
        if (_cts != null) return;
        _cts = new CancellationTokenSource();
        SetBusy(true);
        try
        {
            // The work receives this source's token, so cancelling `_cts` reaches any
            // `ThrowIfCancellationRequested` or `Task.Run` that uses it.
            await work(_cts.Token);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is logged as a normal status rather than shown as an error.
            Log("Cancelado.");
        }
        catch (Exception ex)
        {
            // Any other failure is logged as a warning and also shown in a modal message box.
            Log("Erro: " + ex.Message, warn: true);
            MessageBox.Show(this, ex.Message, "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            // Always runs, so `_cts` returns to null (the idle signal the other methods check) and
            // the buttons are re-enabled even after an error.
            _cts.Dispose();
            _cts = null;
            SetBusy(false);
        }
    }

    private void SetProgress(int done, int total)
    {
        // Progress can be reported from worker threads; the call is posted to the UI thread and
        // the current call returns.
        if (InvokeRequired) { BeginInvoke(() => SetProgress(done, total)); return; }
        // A negative `done` or non-positive `total` means the progress is unknown, which gives a
        // marquee bar and an empty percent label.
        if (done < 0 || total <= 0)
        {
            progress.Style = ProgressBarStyle.Marquee;
            lblPercent.Text = "";
        }
        else
        {
            // For example, done 1 of total 3 gives 33.33, rounded to 33%.
            var pct = (int)Math.Round(100.0 * done / total);
            progress.Style = ProgressBarStyle.Continuous;
            progress.Maximum = 100;
            // Clamping keeps `Value` within 0..`Maximum`, because a `ProgressBar` throws for
            // values outside that range.
            progress.Value = Math.Clamp(pct, 0, 100);
            lblPercent.Text = $"{pct}%";
        }
    }

    private void SetBusy(bool busy)
    {
        UpdateUndoButtons();
        btnImport.Enabled = btnOpenFolder.Enabled = btnOpenPdf.Enabled = btnBatchStart.Enabled =
            btnReprocess.Enabled = btnSaveJpg.Enabled = btnSavePdf.Enabled = btnClear.Enabled = !busy;
        btnLibrary.Enabled = btnSync.Enabled = btnCloseBook.Enabled =
            btnSaveBook.Enabled = !busy;
        // Scanning stays available during a busy job when monitoring is on.
        btnScan.Enabled = !busy || _monitoring;
        btnCancel.Enabled = busy;
        progress.Visible = busy;
        // When idle the bar is reset to marquee, so the next job starts without a stale
        // percentage.
        if (!busy) SetProgress(-1, 0);
        UseWaitCursor = busy && !_monitoring;
        UpdateEditButtons();
    }

    /// <summary>
    /// `Progress&lt;T&gt;` captures the synchronization context it is created on, so when it is
    /// created on the UI thread its callbacks run there.
    /// </summary>
    private IProgress<string> Progress() => new Progress<string>(m => Log(m));

    private void Log(string msg, bool warn = false)
    {
        if (InvokeRequired) { BeginInvoke(() => Log(msg, warn)); return; }
        // The history keeps at most 500 timestamped entries; the oldest entry is dropped first.
        _history.Add($"[{DateTime.Now:HH:mm:ss}] {msg}");
        if (_history.Count > 500) _history.RemoveAt(0);
        lblStatus.Text = msg;
        // Warnings get the warning color; otherwise the color is the primary color while a job
        // runs and the success color when idle.
        lblStatusIcon.ForeColor = warn ? Theme.Warning : _cts != null ? Theme.Primary : Theme.Success;
    }

    // ---------------- Páginas ----------------
    private void AppendPage(ProcessedPage pg)
    {
        // An empty side means big-book mode is off, and a page that already has a side keeps it.
        if (_activeSide != "" && pg.Side == "") pg.Side = _activeSide;   // marca pelo lado ativo (livro grande frente/verso)
        _dirty = true;                                  // página nova/alterada → livro de biblioteca aberto pede salvar
        _pages.Add(pg);
        // The label is built after the add, so `_pages.Count - 1` is the new page's index.
        thumbs.Add(ThumbBitmap(pg), PageLabel(_pages.Count - 1), pg.Note);
        lblCount.Text = _pages.Count == 1 ? "1 página" : $"{_pages.Count} páginas";
        UpdateSideLabel();
        if (_book != null) UpdateBookUi();
    }

    /// <summary>
    /// Texto da etiqueta da página na miniatura: "Página N" + (livro grande) a marca do lado
    /// contada sobre aquele lado — ex.: "Página 3  [A2]".
    /// </summary>
    private string PageLabel(int i)
    {
        var p = _pages[i];
        if (p.Side == "") return $"Página {i + 1}";
        // Counts pages with the same side up to and including `i`; for example, with sides A, B,
        // A, index 2 gives "Página 3  [A2]".
        int n = 0;
        for (int k = 0; k <= i; k++) if (_pages[k].Side == p.Side) n++;
        return $"Página {i + 1}  [{p.Side}{n}]";
    }

    private void SetSide(string side)
    {
        _activeSide = side;
        // `Tag` holds the button's base color: green for the active side, its normal color
        // otherwise. `BackColor` is then set from it.
        btnSideA.Tag = side == "A" ? Theme.Success : Theme.Primary;
        btnSideA.BackColor = (Color)btnSideA.Tag;
        btnSideB.Tag = side == "B" ? Theme.Success : Theme.Info;
        btnSideB.BackColor = (Color)btnSideB.Tag;
        UpdateSideLabel();
        Log(side switch
        {
            "A" => "Lado A ativo: as próximas páginas serão marcadas como anverso (A1, A2, ...).",
            "B" => "Lado B ativo: as próximas páginas serão marcadas como verso (B1, B2, ...).",
            _ => "Modo livro grande desligado."
        });
    }

    private void UpdateSideLabel()
    {
        var a = _pages.Count(p => p.Side == "A");
        var b = _pages.Count(p => p.Side == "B");
        var ativo = _activeSide == "" ? "Nenhum lado ativo" : $"Digitalizando o lado {_activeSide}";
        lblSides.Text = $"{ativo}   •   A: {a}  |  B: {b}";
        // Highlights a mismatch only when both sides have pages, e.g. A: 10 and B: 9 turns
        // warning-colored, while A: 10 and B: 0 does not.
        lblSides.ForeColor = a > 0 && b > 0 && a != b ? Theme.Warning : Theme.Muted;
    }

    /// <summary>
    /// Reordena as páginas alternando A1, B1, A2, B2...; as páginas sem lado vão para o final.
    /// </summary>
    private void InterleaveSides() => InterleaveSides(false);

    private void InterleaveSides(bool silencioso)
    {
        // Uses the synchronous `Invoke`, so a caller on a worker thread waits until the reorder
        // has finished.
        if (InvokeRequired) { Invoke(() => InterleaveSides(silencioso)); return; }
        // Silent mode skips reading the UI and neither logs nor asks, using `_settings` as they
        // are.
        if (!silencioso) UiToSettings();
        var anv = _pages.Where(p => p.Side == "A").ToList();
        var ver = _pages.Where(p => p.Side == "B").ToList();
        var indef = _pages.Where(p => p.Side == "").ToList();
        if (anv.Count == 0 || ver.Count == 0)
        {
            if (!silencioso) Log("É preciso ter páginas do lado A e do lado B para intercalar.", warn: true);
            return;
        }
        // When side B was scanned in reverse order, reversing it pairs the last-scanned B page
        // with A1.
        if (_settings.SideBReversed) ver.Reverse();
        if (anv.Count != ver.Count && !silencioso)
        {
            var ok = MessageBox.Show(this,
                $"O lado A tem {anv.Count} página(s) e o lado B tem {ver.Count}. Falta ou sobra alguma digitalização.\n\n" +
                "Intercalar mesmo assim? (as páginas excedentes ficam no final)",
                "Quantidades diferentes", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
            if (ok != DialogResult.Yes) return;
        }
        // The undo snapshot is taken only after every early return, so a refused interleave leaves
        // no undo entry.
        PushUndo();
        var novo = new List<ProcessedPage>(_pages.Count);
        // The loop runs over the longer side; for example, with A=3 and B=2 the result is
        // A1,B1,A2,B2,A3, then the pages with no side.
        int n = Math.Max(anv.Count, ver.Count);
        for (int i = 0; i < n; i++)
        {
            if (i < anv.Count) novo.Add(anv[i]);
            if (i < ver.Count) novo.Add(ver[i]);
        }
        novo.AddRange(indef);
        _pages.Clear();
        _pages.AddRange(novo);
        _activeSide = "";
        SetSideSilent("");
        // Rebuilds every label, since the side counts depend on the new order, and selects the
        // first page.
        RefreshThumbs(0);
        if (!silencioso)
            Log($"Intercalado: {anv.Count} anversos e {ver.Count} versos"
                + (_settings.SideBReversed ? " (lado B invertido)." : ".")
                + " Confira a sequência e salve.");
    }

    private static Bitmap ThumbBitmap(ProcessedPage pg)
    {
        // A page with no stored thumbnail gets a 1x1 placeholder, so the thumbnail list always
        // gets an image.
        if (pg.Thumb == null) return new Bitmap(1, 1);
        using var ms = new MemoryStream(pg.Thumb);
        using var bmp = new Bitmap(ms);
        // A GDI+ bitmap loaded from a stream needs that stream for its whole lifetime; copying
        // lets both the stream and the loaded bitmap be disposed here.
        return new Bitmap(bmp);   // cópia para soltar o stream
    }

    private void SelectPage(int index)
    {
        // Out-of-range indices are ignored, so `SelectPage(_pages.Count - 1)` on an empty list
        // does nothing.
        if (index < 0 || index >= _pages.Count) return;
        thumbs.Select(index, false);
        thumbs.EnsureVisible(index);
        UpdateEditButtons();
    }

    /// <summary>Redesenha miniaturas, contagem e páginas sem reprocessar nada.</summary>
    private void RefreshThumbs(int select = -1)
    {
        // Every refresh marks the open book as changed, as reorders and deletions also go through
        // here.
        _dirty = true;
        thumbs.BeginUpdate();
        thumbs.Clear();
        for (int i = 0; i < _pages.Count; i++)
            thumbs.Add(ThumbBitmap(_pages[i]), PageLabel(i), _pages[i].Note);
        thumbs.EndUpdate();
        lblCount.Text = _pages.Count == 1 ? "1 página" : $"{_pages.Count} páginas";
        UpdateSideLabel();
        if (_book != null) UpdateBookUi();
        // An invalid or default `select` leaves the selection to the list; only an empty list also
        // clears the preview.
        if (select >= 0 && select < _pages.Count)
        {
            thumbs.Select(select, false);
            thumbs.EnsureVisible(select);
        }
        else if (_pages.Count == 0)
        {
            var old = preview.Image;
            preview.Image = null;
            // The image is detached from the control before it is disposed, so the control never
            // holds a disposed image.
            old?.Dispose();
        }
        ShowSelected();
        UpdateEditButtons();
    }

    private void DisposeImages()
    {
        foreach (var p in _pages) p.Dispose();
        _pages.Clear();
        foreach (var r in _raw) r.Dispose();
        _raw.Clear();
    }

    // ---------------- Ações (digitalizar/importar/reprocessar) ----------------
    private async Task DoReprocess(CancellationToken ct)
    {
        // Processed pages are rebuilt from _raw; the raw sources are kept and only the derived
        // pages are disposed. A rebuilt page keeps the side (A/B) of the page its raw entry gave.
        var sides = _pages.Where(p => p.SourceIndex >= 0).DistinctBy(p => p.SourceIndex).ToDictionary(p => p.SourceIndex, p => p.Side);
        // Only the derived pages are disposed; `_raw` is kept as the input for the rebuilding loop
        // below.
        foreach (var old in _pages) old.Dispose();
        _pages.Clear();
        // The display is cleared first, so pages appear one by one as `AppendPage` adds them.
        RefreshThumbs();
        var prog = Progress();
        for (int idx = 0; idx < _raw.Count; idx++)
        {
            // Cancellation is checked between raw entries and is also passed to `Task.Run`.
            ct.ThrowIfCancellationRequested();
            Log($"Reprocessando {idx + 1} de {_raw.Count}...");
            // A new processor is created for each raw entry with the current settings, and one raw
            // entry can yield several pages.
            var results = await Task.Run(() => new PageProcessor(_settings).Process(_raw[idx], prog), ct);
            // `idx` is the raw index looked up in `sides`; raw entries with no earlier page get an
            // empty side, which `AppendPage` may then replace with the active side.
            foreach (var pg in results) { pg.Side = sides.GetValueOrDefault(idx, ""); AppendPage(pg); }
        }
        SelectPage(_pages.Count - 1);
        Log($"Reprocessado: {_pages.Count} página(s).");
    }

    /// <summary>
    /// Lists at most 30 numbers and appends "..." when there are more; for example, 35 items show
    /// the first 30 followed by "...".
    /// </summary>
    internal static string FormatIndexList(List<int> l)
        => string.Join(", ", l.Take(30)) + (l.Count > 30 ? "..." : "");

    internal static string FormatPageList(List<int> l)
        => string.Join(", ", l.Take(30)) + (l.Count > 30 ? "..." : "");
}
