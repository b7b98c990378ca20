/*
 * Brings pages into the main form's page list from a TWAIN scanner, a watched folder, chosen
 * files, one PDF or a pair of A/B PDFs, or a whole folder, and can split or reprocess them
 * afterwards. Most entry points call UiToSettings first and then run their work inside RunBusy,
 * which hands them a cancellation token. File loading goes through LoadFilesStreamingAsync, which
 * reads files in parallel into per-index slots and then appends them to _raw and _pages in input
 * order in a single pass. Scanned images go through AddRawAndProcessAsync, which registers each
 * raw Mat in _raw before processing it. The shared state is _settings, _raw, _pages, _twain,
 * _activeSide and _monitoring.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using OpenCvSharp;
using ElbeBex.Library;
using ElbeBex.Processing;
using ElbeBex.Scanning;
using Size = System.Drawing.Size;

namespace ElbeBex.UI;

public sealed partial class MainForm : Form
{
    // ---------------- TWAIN ----------------

    private async Task RefreshTwainSourcesAsync()
    {
        try
        {
            // The TWAIN source is created lazily with the form's Handle and then kept in _twain,
            // so ScanAsync reuses this same instance.
            _twain ??= new TwainScanSource(Handle);
            // Sources are listed on a thread-pool thread, and the combo box is only filled after
            // the await.
            var names = await Task.Run(() => _twain.ListSources());
            cbTwainSource.Items.Clear();
            foreach (var n in names)
            {
                cbTwainSource.Items.Add(n);
            }

            // The selection prefers the saved source name, compared without case. Failing that, it
            // takes the first name containing "Snap", and then the first entry. For example, with
            // names ["WIA-X", "SnapTwain"] and no saved match, idx becomes 1. With an empty list,
            // idx stays -1 and nothing is selected.
            var idx = names.FindIndex(n => string.Equals(n, _settings.TwainSourceName, StringComparison.OrdinalIgnoreCase));
            if (idx < 0)
            {
                idx = names.FindIndex(n => n.Contains("Snap", StringComparison.OrdinalIgnoreCase));
            }

            if (idx < 0 && names.Count > 0)
            {
                idx = 0;
            }

            if (idx >= 0)
            {
                cbTwainSource.SelectedIndex = idx;
            }

            Log(names.Count == 0
                ? "Nenhuma fonte TWAIN encontrada. Use o modo 'Pasta do ScanSnap Home' ou instale o SnapTwain."
                : "Fontes TWAIN: " + string.Join(", ", names));
        }
        catch (Exception ex)
        {
            // Any failure is logged as an error and not rethrown, including one from creating the
            // source, so the form keeps running without TWAIN.
            Log("TWAIN indisponível: " + ex.Message, true);
        }
    }

    // ---------------- SCAN ----------------

    private async Task ScanAsync()
    {
        UiToSettings();
        // UiToSettings has already run, so every _settings read below sees the values that were on
        // screen.
        var twain = _settings.Source == ScanSourceKind.Twain;

        // TWAIN reuses the shared _twain. Folder mode gets a new FolderWatchScanSource on each
        // call, and it is disposed at the end of the method.
        IScanSource source = twain
            ? (_twain ??= new TwainScanSource(Handle))
            : new FolderWatchScanSource();

        await RunBusy(async ct =>
        {
            // Only folder mode with ContinuousWatch loops. A TWAIN scan acquires exactly once.
            var loop = !twain && _settings.ContinuousWatch;
            if (loop)
            {
                SetMonitoring(true);
                Log("Monitorando a pasta: use o botão Scan do SV600. Clique em Parar monitoramento para encerrar.");
            }

            do
            {
                var raws = await source.AcquireAsync(_settings, Progress(), ct);
                if (raws.Count == 0)
                {
                    if (!loop)
                    {
                        Log("Nenhuma imagem recebida.");
                    }

                    // Inside a do-while, continue jumps to the while condition. A watching loop
                    // therefore goes back to waiting for the next batch, while a single pass
                    // simply ends.
                    continue;
                }

                // The batch is registered and processed first; the post-batch action below then
                // works on the updated _pages.
                await AddRawAndProcessAsync(raws, ct);

                // pós-lote
                if (_settings.OnBatchDone == BatchAction.SaveJpegAndClear && !twain)
                {
                    // The list is cleared only once the pages are written.
                    if (await SavePagesAsync(OutputFormat.Jpeg, false, ct)) ClearPages();
                }
                else if (_settings.OnBatchDone == BatchAction.SavePdfAndClear && !twain)
                {
                    // Save-and-clear only applies to the folder source. A TWAIN batch always skips
                    // these two branches and goes on to the book or list case.
                    if (await SavePagesAsync(OutputFormat.Pdf, false, ct)) ClearPages();
                }
                else if (_book != null)
                {
                    // When an open _book exists and no save-and-clear action ran, the new pages go
                    // to SaveBookAsync.
                    await SaveBookAsync(ct);
                }
                else
                {
                    Log($"{_pages.Count} página(s) na lista. Organize e clique em Salvar JPG ou Salvar PDF.");
                }
            }
            while (loop && !ct.IsCancellationRequested);
        });

        // This runs after RunBusy returns, so the monitoring badge and the button are reset even
        // when the loop was stopped by cancellation.
        SetMonitoring(false);
        if (source is FolderWatchScanSource fw)
        {
            // Only the folder source is disposed here. The TWAIN source stays in _twain for later
            // scans and source refreshes.
            fw.Dispose();
        }
    }

    private void SetMonitoring(bool on)
    {
        // _monitoring, the badge and the blink timer are switched together, so they always show
        // the same state.
        _monitoring = on;
        lblMonitorBadge.Visible = on;
        // The header layout callback is optional and is skipped when it is null.
        _layoutHeader?.Invoke();

        if (on)
        {
            blink.Start();
        }
        else
        {
            blink.Stop();
        }

        // The wait cursor is cleared in both states, so the form stays usable during a watch that
        // can run for a long time inside RunBusy.
        UseWaitCursor = false;
        Cursor = Cursors.Default;

        if (on)
        {
            btnScan.Text = "Parar monitoramento";
            if (btnScan is RoundButton r) { r.Accent = Theme.Danger; r.Invalidate(); }
            // While monitoring, the scan button doubles as the stop control, so it is kept enabled
            // with the danger accent.
            btnScan.Enabled = true; // permite clicar para parar
        }
        else
        {
            if (btnScan is RoundButton r) { r.Accent = Theme.Primary; r.Invalidate(); }
            // The text set for monitoring is not reset in this method. UpdateSourceControls is
            // called instead.
            UpdateSourceControls();
        }
    }

    // ---------------- IMPORT ----------------

    private async Task ImportFilesAsync(IEnumerable<string> files)
    {
        UiToSettings();
        // The enumerable is materialised before RunBusy, so it is read only once and on the
        // calling thread.
        var list = files.ToList();
        await RunBusy(async ct =>
        {
            var added = await LoadFilesStreamingAsync(list, process: true, ct);
            // A result of zero also covers files that all failed; each of those failures has
            // already been logged by the loader.
            if (added == 0)
            {
                Log("Nenhuma imagem válida.", true);
                return;
            }

            Log($"{_pages.Count} página(s) na lista.");
        });
    }

    /// <summary>
    /// Carrega arquivos em paralelo (limitado aos núcleos), processamento e miniaturas
    /// Para preservar a ordem estável, os arquivos são montados em fatias e anexados no fim.
    /// </summary>
    private async Task<int> LoadFilesStreamingAsync(List<string> files, bool process, CancellationToken ct)
    {
        // The settings reference and the progress reporter are captured once, and every parallel
        // worker uses these same objects.
        var settings = _settings;
        var progressLog = Progress();
        // "usar no app" = a imagem segue inalterada (mesmo pixel) até virar JPG/PDF
        var bypass = !process || settings.BypassProcessing;

        // There is one slot per input index, and each worker writes only its own index. No locking
        // is needed, and the assembly loop can restore file order whatever order the workers
        // finish in.
        var slots = new List<ProcessedPage>[files.Count];
        var rawSlots = new List<RawItem>[files.Count];
        var done = 0;
        var sw = Stopwatch.StartNew();
        Log($"Lendo {files.Count} arquivo(s)...");

        // Parallelism is the core count minus one, with a minimum of 1. For example, 8 cores give
        // 7 workers and 1 core gives 1.
        var opt = new ParallelOptions
        {
            CancellationToken = ct,
            MaxDegreeOfParallelism = Math.Max(1, Environment.ProcessorCount - 1)
        };

        await Parallel.ForEachAsync(Enumerable.Range(0, files.Count), opt, async (i, token) =>
        {
            var path = files[i];
            var part = new List<ProcessedPage>();
            var rawsPart = new List<RawItem>();
            try
            {
                // Caminho rápido: carrega o arquivo inteiro e, ocioso, mantém assim
                if (bypass && ImageLoader.LoadEncoded(path) is { } whole)
                {
                    // Fast path: with bypass on and LoadEncoded returning a value, the file's
                    // encoded data becomes a single page with PageIndex 0. A null result falls
                    // through to the PDF or decoding branches.
                    rawsPart.Add(new RawItem { Path = path, PageIndex = 0 });
                    part.Add(new ProcessedPage(whole.Data, whole.Encoded, -1, "original"));
                }
                else if (Path.GetExtension(path).Equals(".pdf", StringComparison.OrdinalIgnoreCase))
                {
                    // PDF pages are extracted at PdfImportDpi, and each page object is disposed
                    // once it has been turned into list entries.
                    foreach (var page in PdfImages.Extract(path, settings.PdfImportDpi, progressLog))
                    {
                        using (page)
                        {
                            rawsPart.Add(new RawItem { Path = path, PageIndex = page.PageIndex });
                            // In bypass mode an embedded JPEG is kept as its bytes without
                            // decoding; the continue skips the decode below.
                            if (page.Jpeg != null && bypass)
                            {
                                part.Add(new ProcessedPage(page.Jpeg, false, -1, $"PDF pág. {page.PageIndex + 1}"));
                                continue;
                            }

                            // The extracted Image is preferred. Only when it is null are the JPEG
                            // bytes decoded.
                            using var m = page.Image ?? Cv2.ImDecode(page.Jpeg!, ImreadModes.Color);
                            if (process && !bypass)
                            {
                                // The pipeline can return several pages for one input, hence
                                // AddRange.
                                part.AddRange(ScanPipeline.Process(m, -1, settings, progressLog));
                            }
                            else
                            {
                                part.Add(new ProcessedPage(m, -1, $"PDF pág. {page.PageIndex + 1}"));
                            }
                        }
                    }
                }
                else
                {
                    // Other formats can yield several Mats, one per page, and each is disposed
                    // after its page is built.
                    var mats = ImageLoader.Load(path, settings.PdfImportDpi);
                    for (var p = 0; p < mats.Count; p++)
                    {
                        using var mat = mats[p]; // TIFF multi-página: 1 linha na lista por página
                        rawsPart.Add(new RawItem { Path = path, PageIndex = p });
                        if (process)
                        {
                            part.AddRange(ScanPipeline.Process(mat, -1, settings, progressLog));
                        }
                        else
                        {
                            part.Add(new ProcessedPage(mat, -1, "original"));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A failing file is only logged. Its lists are still stored below, so pages
                // produced before the failure are kept and the other files continue loading.
                Log($"Falha ao ler {Path.GetFileName(path)}: {ex.Message}", true);
            }

            slots[i] = part;
            rawSlots[i] = rawsPart;
            var d = Interlocked.Increment(ref done);
            SetProgress(d, files.Count);
            // Progress is logged every fifth file and on the last one. For example, 12 files log
            // at 5, 10 and 12.
            if (d % 5 == 0 || d == files.Count)
            {
                Log($"Lidos {d} de {files.Count}...");
            }

            await Task.CompletedTask;
        });

        // monta na ordem original dos arquivos (paralelismo não mexe na sequência)
        var added = 0;
        // Assembly runs only after every worker has finished, in file order; BeginUpdate batches
        // the thumbnail changes.
        thumbs.BeginUpdate();
        for (var i = 0; i < files.Count; i++)
        {
            if (rawSlots[i] != null)
            {
                _raw.AddRange(rawSlots[i]!);
            }

            // A slot that no worker filled is null and is treated as empty.
            foreach (var p in slots[i] ?? [])
            {
                AppendPage(p);
                added++;
            }
        }
        thumbs.EndUpdate();

        SetProgress(-1, 0);

        if (added > 0)
        {
            // The last appended page is selected, so the view ends on the newest page.
            SelectPage(_pages.Count - 1);
        }

        Log($"{added} página(s) carregadas em {sw.Elapsed.TotalSeconds:0.0} s.");
        // The count is of pages appended, not files, so one PDF can add many.
        return added;
    }

    // ---------------- PDF ----------------

    private async Task OpenPdfAsync()
    {
        UiToSettings();
        // The mode is -1 for cancel, 0 for a single PDF and 1 for the A/B pair.
        var mode = AskPdfMode();
        if (mode < 0)
        {
            return;
        }

        if (mode == 0)
        {
            using var dlg = new OpenFileDialog { Multiselect = true, Filter = "PDF|*.pdf", Title = "Abrir PDF — cada página vira uma imagem" };
            if (dlg.ShowDialog(this) != DialogResult.OK)
            {
                return;
            }

            var arquivos = dlg.FileNames.ToList();
            await RunBusy(async ct =>
            {
                // When BypassProcessing is on, process is false here, which makes the loader's
                // bypass true as well.
                var total = await LoadFilesStreamingAsync(arquivos, process: !_settings.BypassProcessing, ct);
                Log(total == 0 ? "Nenhuma página válida no PDF." : $"{total} página(s) importadas do PDF; {_pages.Count} na lista.", total == 0);
            });
            return;
        }

        // Livro grande salvo em dois PDFs: A (anversos) e B (versos). Os PDFs podem ter
        // paginação diferente — cada um vira imagens em sequência independente e depois
        // são intercalados pareando pelo índice (A1, B1, A2, B2...).
        using var dlgA = new OpenFileDialog { Filter = "PDF|*.pdf", Title = "PDF A — anversos (frente das folhas)" };
        if (dlgA.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        var pdfA = dlgA.FileName;
        using var dlgB = new OpenFileDialog { Filter = "PDF|*.pdf", Title = "PDF B — versos (costas das folhas)" };
        if (dlgB.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        var pdfB = dlgB.FileName;
        // The paths are compared without case, so the same file picked twice is refused.
        if (string.Equals(pdfA, pdfB, StringComparison.OrdinalIgnoreCase))
        {
            MessageBox.Show(this, "Escolha dois arquivos diferentes para o lado A e o lado B.", "Abrir PDF", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // SideBReversed is read after AskPdfMode has stored the checkbox value, and it is used
        // here for the log text.
        var reverso = _settings.SideBReversed;
        await RunBusy(async ct =>
        {
            // antes holds the page count before loading, so the final log can report how many
            // pages were added.
            var antes = _pages.Count;
            // A is loaded completely before B. _activeSide is switched between the loads, so the
            // pages arrive as an A block followed by a B block before interleaving.
            SetSideSilent("A");
            var na = await LoadFilesStreamingAsync([pdfA], process: !_settings.BypassProcessing, ct);
            SetSideSilent("B");
            var nb = await LoadFilesStreamingAsync([pdfB], process: !_settings.BypassProcessing, ct);
            SetSideSilent("");

            // If either side is empty, nothing is interleaved, but any pages already loaded stay
            // in the list with their side set.
            if (na == 0 || nb == 0)
            {
                Log("Um dos PDFs não trouxe páginas — nada foi intercalado.", true);
                return;
            }

            Log($"PDF A: {na} página(s); PDF B: {nb} página(s). Intercalando...");
            // InterleaveSides is called with silencioso set to true.
            InterleaveSides(silencioso: true);
            Log($"Livro montado: {na} anverso(s) e {nb} verso(s) intercalados{(reverso ? " (lado B invertido)" : "")}; {_pages.Count - antes} página(s) adicionadas.");
        });
        // RunBusy ends a cancel or an error itself, so the side is cleared here as well: the pages
        // that come later must not be marked A or B.
        SetSideSilent("");
    }

    /// <summary>Pergunta ao abrir um PDF (única vs. dois lados). Retorna 0 (uma), 1 (A+B) ou -1 (cancelou).</summary>
    private int AskPdfMode()
    {
        // escolha stays -1 unless Continuar is clicked.
        var escolha = -1;
        using var dlg = new Form
        {
            Text = "Abrir PDF",
            Width = 520,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false,
            StartPosition = FormStartPosition.CenterParent,
            BackColor = Theme.Bg,
            Font = Theme.BaseFont,
            ShowInTaskbar = false,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink
        };
        var grid = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(20, 16, 20, 16), Width = 510 };
        grid.Controls.Add(new Label { Text = "Como está organizado o material?", Font = Theme.BoldFont, AutoSize = true, Margin = new Padding(0, 0, 0, 10) });
        var rbUm = new RadioButton { Text = "Livro único — um PDF com as páginas já na ordem", AutoSize = true, Checked = true, MaximumSize = new Size(460, 0) };
        var rbAB = new RadioButton { Text = "Livro grande em dois PDFs — A (anversos) e B (versos), para intercalar", AutoSize = true, MaximumSize = new Size(460, 0) };
        var chkRev = new CheckBox { Text = "PDF B começa pela última folha (digitalizado de trás para a frente)", AutoSize = true, Checked = _settings.SideBReversed, Margin = new Padding(24, 4, 0, 0), MaximumSize = new Size(440, 0) };
        // The radio handler runs when rbUm is checked or unchecked, so the reversed checkbox is
        // enabled only while the A/B option is checked. It starts disabled because rbUm starts
        // checked.
        rbUm.CheckedChanged += (_, _) => chkRev.Enabled = rbAB.Checked;
        chkRev.Enabled = false;
        grid.Controls.Add(rbUm);
        grid.Controls.Add(rbAB);
        grid.Controls.Add(chkRev);
        var nota = Theme.Caption("No modo A/B, o app abre primeiro o PDF dos anversos, depois o dos versos, e monta a sequência A1, B1, A2, B2...");
        nota.MaximumSize = new Size(460, 0);
        nota.Margin = new Padding(0, 10, 0, 0);
        grid.Controls.Add(nota);
        var ok = Theme.Solid("Continuar", Theme.Primary, 120, 34);
        var cancel = Theme.Outline("Cancelar", Theme.Neutral, 110, 34);
        var botoes = new FlowLayoutPanel { AutoSize = true, WrapContents = false, FlowDirection = FlowDirection.RightToLeft, Width = 470, Margin = new Padding(0, 16, 0, 0) };
        botoes.Controls.Add(cancel);
        botoes.Controls.Add(ok);
        grid.Controls.Add(botoes);
        // Continuar writes the choice and SideBReversed into _settings at once, even when the
        // single-PDF mode is chosen. Cancelar leaves _settings untouched.
        ok.Click += (_, _) => { escolha = rbAB.Checked ? 1 : 0; _settings.SideBReversed = chkRev.Checked; dlg.DialogResult = DialogResult.OK; dlg.Close(); };
        cancel.Click += (_, _) => { dlg.DialogResult = DialogResult.Cancel; dlg.Close(); };
        dlg.AcceptButton = ok;
        dlg.CancelButton = cancel;
        dlg.Controls.Add(grid);
        // Closing by Esc or by the window's close box also gives a non-OK result, which means -1.
        if (dlg.ShowDialog(this) != DialogResult.OK)
        {
            return -1;
        }

        // The main form's checkbox is synced with the stored value before _settings is saved.
        chkSideBRev.Checked = _settings.SideBReversed;
        _settings.Save();
        return escolha;
    }

    /// <summary>Atualiza o lado sem logar nem redesenhar thumbs — para importações em sequência.</summary>
    private void SetSideSilent(string side)
    {
        // Loaders can call this from a worker thread, so the call is marshalled to the UI thread
        // with Invoke, which waits for it to finish.
        if (InvokeRequired)
        {
            Invoke(() => SetSideSilent(side));
            return;
        }

        _activeSide = side;              // entra em quem é criado depois
        UpdateSideLabel();
    }

    // ---------------- BATCH SPLIT ----------------

    private async Task OpenFolderAsync()
    {
        UiToSettings();
        using var dlg = new FolderBrowserDialog
        {
            Description = "Pasta com as imagens a carregar",
            SelectedPath = Directory.Exists(_settings.BatchLastFolder) ? _settings.BatchLastFolder : ""
        };
        if (dlg.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        // The chosen folder is saved before the files are listed.
        _settings.BatchLastFolder = dlg.SelectedPath;
        _settings.Save();
        var option = _settings.BatchIncludeSubfolders
            ? SearchOption.AllDirectories
            : SearchOption.TopDirectoryOnly;
        // Unsupported files are dropped. Sorting by directory first keeps each folder's files
        // together, then they are ordered by name with NaturalComparer within it.
        var files = Directory.GetFiles(dlg.SelectedPath, "*.*", option)
            .Where(ImageLoader.IsSupported)
            .OrderBy(f => Path.GetDirectoryName(f), NaturalComparer.Instance)
            .ThenBy(f => Path.GetFileName(f), NaturalComparer.Instance)
            .ToList();
        if (files.Count == 0)
        {
            Log("Nenhuma imagem (JPG, PNG, BMP, TIFF, PDF) encontrada na pasta.", true);
            return;
        }

        await RunBusy(async ct =>
        {
            // In folder loading, BatchProcessOnLoad decides whether the pipeline runs.
            var added = await LoadFilesStreamingAsync(files, process: _settings.BatchProcessOnLoad, ct);
            if (added == 0)
            {
                Log("Nenhuma imagem válida.", true);
                return;
            }

            Log($"{_pages.Count} página(s) carregadas. Escolha o sentido do corte e clique em Iniciar recorte em lote.");
        });
    }

    private async Task BatchSplitAsync()
    {
        UiToSettings();
        if (_pages.Count == 0)
        {
            Log("Abra uma pasta ou digitalize antes de iniciar o recorte em lote.", true);
            return;
        }
        // With no split mode, the batch can still run if BatchAutoSave is on; the run then only
        // saves.
        if (_settings.BatchSplit == SplitMode.None && !_settings.BatchAutoSave)
        {
            Log("Escolha o sentido do corte (vertical ou horizontal).", true);
            return;
        }



        await RunBusy(async ct =>
        {
            if (_settings.BatchSplit != SplitMode.None)
            {
                // The undo snapshot is taken before _pages is replaced.
                PushUndo();
                var vertical = _settings.BatchSplit == SplitMode.Vertical;
                var total = _pages.Count;
                var result = new List<ProcessedPage>(total * 2);
                for (var i = 0; i < total; i++)
                {
                    // A cancel releases the halves made so far, which never reach _pages.
                    if (ct.IsCancellationRequested) foreach (var h in result) h.Dispose();
                    // A cancel throws here, and RunBusy ends the run.
                    ct.ThrowIfCancellationRequested();
                    var src = _pages[i];
                    // The split runs on the thread pool. The source image and both halves are
                    // disposed when the lambda returns, after the two ProcessedPage objects have
                    // been built from them.
                    var (left, right) = await Task.Run(() =>
                    {
                        using var image = src.GetImage();
                        var (a, b) = ImageOps.SplitHalf(image, vertical);
                        using var _ = a;
                        using var __ = b;
                        // Both halves keep SourceIndex, Side and ScannedBy, but only the left or
                        // top half keeps Uid. For example, 3 pages become 6, ordered p1 left, p1
                        // right, p2 left, and so on.
                        return (
                            new ProcessedPage(a, src.SourceIndex, src.Note + (vertical ? " | esquerda" : " | superior")) { Side = src.Side, Uid = src.Uid, ScannedBy = src.ScannedBy },
                            new ProcessedPage(b, src.SourceIndex, src.Note + (vertical ? " | direita" : " | inferior")) { Side = src.Side, ScannedBy = src.ScannedBy });
                    }, ct);
                    result.Add(left);
                    result.Add(right);
                    SetProgress(i + 1, total);
                    if ((i + 1) % 5 == 0 || i + 1 == total)
                    {
                        Log($"Recortando {i + 1} de {total}...");
                    }
                }

                // _pages is replaced all at once only after every page has been split, and the
                // source pages are released only then, so a cancelled run leaves _pages whole.
                foreach (var p in _pages) p.Dispose();
                _pages.Clear();
                _pages.AddRange(result);
                // The thumbnails are rebuilt from the new list, and the first page is selected.
                RefreshThumbs(select: 0);
                SetProgress(-1, 0);
                Log($"{total} imagem(ns) recortada(s) em {result.Count} páginas sequenciais" + (vertical ? " (esquerda, direita)." : " (superior, inferior)."));
            }

            // lote → JPG/PDF (usa o caminho atual em SavePagesAsync)
            if (_settings.BatchAutoSave)
            {
                // Auto-save runs after the optional split, and AskWhereToSave decides whether a
                // save location is asked for.
                await SavePagesAsync(_settings.BatchSaveFormat, _settings.AskWhereToSave, ct);
            }
        });
    }

    // ---------------- REPROCESS ----------------

    private async Task ReprocessAsync()
    {
        // The check is on _raw rather than _pages, since reprocessing works from the raw items.
        if (_raw.Count == 0)
        {
            Log("Nada para reprocessar.", true);
            return;
        }

        UiToSettings();
        // ReprocessPagesAsync is passed to RunBusy as the work delegate, so it receives RunBusy's
        // token.
        await RunBusy(ReprocessPagesAsync);
    }

    private async Task AddRawAndProcessAsync(List<Mat> raws, CancellationToken ct)
    {
        var progressLog = Progress();
        // start is the first _raw index of this batch. Raw i is passed to the pipeline as source
        // index start + i; for example, with 4 existing raws, a batch of 2 gets indices 4 and 5.
        var start = _raw.Count;
        foreach (var r in raws)
        {
            // The raw Mats are stored in _raw before processing, so the indices passed to the
            // pipeline already point at them.
            _raw.Add(new RawItem { Mat = r });
        }

        var slots = new List<ProcessedPage>[raws.Count];
        var done = 0;
        var opt = new ParallelOptions { CancellationToken = ct, MaxDegreeOfParallelism = Math.Max(1, Environment.ProcessorCount - 1) };
        // Each worker fills only its own slot, and SetProgress is called as each image finishes.
        await Parallel.ForEachAsync(Enumerable.Range(0, raws.Count), opt, async (i, _) =>
        {
            slots[i] = ScanPipeline.Process(raws[i], start + i, _settings, progressLog);
            var d = Interlocked.Increment(ref done);
            SetProgress(d, raws.Count);
            await Task.CompletedTask;
        });

        thumbs.BeginUpdate();
        // Pages are appended in acquisition order, whatever order the workers finished in.
        foreach (var s in slots)
        {
            foreach (var p in s)
            {
                AppendPage(p);
            }
        }

        thumbs.EndUpdate();
        SetProgress(-1, 0);
        // The last appended page is selected.
        SelectPage(_pages.Count - 1);
    }
}
