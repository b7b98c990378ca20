/*
 * Implements the main window's commands: button enabling, busy/progress/log handling, folder-watch
 * scanning, update checks, file/PDF/folder import, reprocessing, saving and cropping. Most heavy
 * commands go through RunBusy, whose CancellationTokenSource in _cts marks the window busy and
 * makes a second concurrent call return at once; nested steps take the caller's token instead of
 * calling RunBusy again. Image work runs in Parallel.ForEachAsync or Task.Run; each worker fills
 * its own slot in an array, and the UI thread then appends the pages in input order with
 * AppendPage. SetProgress and Log repost themselves to the UI thread, so workers may call them
 * directly.
 */
using System.Diagnostics;
using System.Threading;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using ElbeBex.Processing;
using ElbeBex.Output;
using ElbeBex.Scanning;
using ElbeBex.Services;
using Point2f = OpenCvSharp.Point2f;

namespace ElbeBex.UI
{
    /// <summary>
    /// Janela principal: fonte (monitoramento de pasta/lote), opções de processamento, lista de páginas, pré-visualização
    /// e atalhos de edição. Toda a operação de imagem roda fora da UI thread e o progresso é enviado
    /// por um <see cref="IProgress{T}"/>.
    /// </summary>
    public partial class MainWindow : Window
    {
        private void UpdateEditButtons()
        {
            // Single-page edits need a current page and no running operation; while _cts is set,
            // every edit button stays disabled.
            var one = SelectedIndex >= 0 && _cts == null;
            // Moving pages and the size readout need a single unambiguous page, so they wait for
            // exactly one marked thumbnail.
            var exactlyOne = thumbs.Selection.SelectedIndexes.Count == 1 && _cts == null;
            btnDuplicate.IsEnabled = btnDelete.IsEnabled = btnRotR.IsEnabled = btnRotL.IsEnabled =
                btnSplitH.IsEnabled = btnSplitV.IsEnabled = btnTrimContent.IsEnabled = btnCrop.IsEnabled = one;
            btnDewarp.IsEnabled = btnEnhance.IsEnabled = btnDigitize.IsEnabled = one;
            // Up is only possible from the second page on, and Down only up to the one before
            // last.
            btnUp.IsEnabled = exactlyOne && SelectedIndex > 0;
            btnDown.IsEnabled = exactlyOne && SelectedIndex < _pages.Count - 1;
            // Adding a blank page needs at least one existing page, but no selection.
            btnBlank.IsEnabled = _pages.Count > 0 && _cts == null;
            // Indexing _pages with SelectedIndex relies on "exactlyOne" being true, so the size text is
            // only built when exactly one page is selected.
            lblPageInfo.Text = exactlyOne ? $"Página {SelectedIndex + 1} de {_pages.Count}  •  {_pages[SelectedIndex].Width} x {_pages[SelectedIndex].Height} px" :
                thumbs.Selection.SelectedIndexes.Count > 1 ? $"{thumbs.Selection.SelectedIndexes.Count} páginas selecionadas" : "";
            // Undo and redo buttons are refreshed on every call, so this method is the single
            // place that resyncs the whole edit bar.
            UpdateUndoButtons();
        }

        // ---------------------------------------------------------------- Execução e progresso

        /// <summary>Executa uma operação pesada fora da UI thread, bloqueando comandos concorrentes.</summary>
        private async Task RunBusy(Func<CancellationToken, Task> work)
        {
            // Re-entry guard: while one operation owns _cts, any further call returns without
            // running its work and without reporting anything.
            if (_cts != null) return;
            _cts = new CancellationTokenSource();
            SetBusy(true);
            try
            {
                // The work receives this token, so Cancel can stop it; cancellation and other
                // exceptions are handled below and never reach the caller.
                await work(_cts.Token);
            }
            catch (OperationCanceledException)
            {
                // Cancellation is only logged, with no dialog.
                Log("Cancelado.");
            }
            catch (Exception ex)
            {
                // Any other failure is logged as an error and also shown in a dialog.
                Log("Erro: " + ex.Message, true);
                await Dialogs.Info(this, "Erro", ex.Message, true);
            }
            finally
            {
                // _cts is cleared before SetBusy(false), so UpdateEditButtons (called from
                // SetBusy) already sees the window as idle and re-enables the edit buttons.
                _cts.Dispose();
                _cts = null;
                SetBusy(false);
            }
        }

        private void SetBusy(bool busy)
        {
            // These commands all start work of their own, so they are disabled as a group while
            // busy.
            foreach (var b in new[] { btnImport, btnOpenFolder, btnOpenPdf, btnBatchStart, btnReprocess, btnSaveJpg, btnSavePdf, btnClear, btnLibrary, btnSaveBook, btnCloseBook, btnSync }) b.IsEnabled = !busy;
            // The scan button stays enabled during monitoring, which runs inside RunBusy, so it
            // remains usable as the stop control.
            btnScan.IsEnabled = !busy || _monitoring;
            btnCancel.IsEnabled = busy;
            progress.IsVisible = busy;
            // Resets the bar to indeterminate when idle, so the next operation does not start from
            // a stale percentage.
            if (!busy) SetProgress(-1, 0);
            // The edit buttons depend on _cts, so they are recomputed on each busy change.
            UpdateEditButtons();
        }

        private void SetProgress(int done, int total = 0)
        {
            // Parallel workers report from thread-pool threads, so the call is reposted onto the
            // UI thread before any control is touched, at the priority awaits resume with, so it
            // lands before the code that runs once the workers are done.
            if (!Dispatcher.UIThread.CheckAccess())
            {
                // Returning after the post keeps worker threads from touching controls.
                Dispatcher.UIThread.Post(() => SetProgress(done, total), DispatcherPriority.Normal);
                return;
            }
            // A negative done or a total of zero means the count is unknown, so the bar switches
            // to indeterminate and the percent label is cleared.
            if (done < 0 || total <= 0)
            {
                progress.IsIndeterminate = true;
                lblPercent.Text = "";
                return;
            }
            // Worked example: 1 of 3 gives 33.33, rounded to 33; 2 of 3 gives 66.67, rounded to
            // 67.
            var pct = (int)Math.Round(100.0 * done / total);
            progress.IsIndeterminate = false;
            // Only the bar value is clamped to 0..100; the label shows the rounded value as
            // computed.
            progress.Value = Math.Clamp(pct, 0, 100);
            lblPercent.Text = pct + "%";
        }

        /// <summary>
        /// Progress&lt;T&gt; captures the synchronization context it is created on; each message
        /// ends in Log, which reposts to the UI thread anyway.
        /// </summary>
        private IProgress<string> Progress() => new Progress<string>(m => Log(m));

        /// <summary>Grava o log; pode ser chamado de qualquer thread.</summary>
        private void Log(string msg, bool error = false)
        {
            // Same marshalling as SetProgress: a call from a worker is reposted and returns.
            if (!Dispatcher.UIThread.CheckAccess())
            {
                Dispatcher.UIThread.Post(() => Log(msg, error), DispatcherPriority.Normal);
                return;
            }
            _history.Add($"[{DateTime.Now:HH:mm:ss}] {msg}");
            // The history keeps at most 500 lines; the 501st entry drops the oldest one.
            if (_history.Count > 500) _history.RemoveAt(0);
            lblStatus.Text = msg;
            // The icon color picks one of three states: error first, then busy (an operation owns
            // _cts), otherwise idle.
            lblStatusIcon.Foreground = new SolidColorBrush(Color.Parse(error ? "#EA580C" : (_cts != null ? "#2563EB" : "#16A34A")));
        }

        // ---------------------------------------------------------------- ScanSnap SV600

        private async Task ScanAsync()
        {
            // Copies the current UI values into _settings before any of them are read below.
            UiToSettings();
            // The source is created outside RunBusy so the finally block disposes it even when
            // RunBusy returns without running the work.
            var source = new FolderWatchScanSource();
            try
            {
                await RunBusy(async ct =>
                {
                    // With continuous watch the loop below keeps acquiring until cancelled;
                    // without it, the do-while runs once.
                    bool loop = _settings.ContinuousWatch;
                    if (loop)
                    {
                        SetMonitoring(true);
                        Log("Monitorando a pasta: use o botão Scan do SV600. Clique em Parar monitoramento para encerrar.");
                    }
                    do
                    {
                        // Blocks until the source delivers images or the token is cancelled;
                        // cancellation surfaces in RunBusy as "Cancelado.".
                        var mats = await source.AcquireAsync(_settings, Progress(), ct);
                        if (mats.Count == 0)
                        {
                            if (!loop) Log("Nenhuma imagem recebida.");
                            // In a do-while, continue jumps to the loop condition, so single-shot
                            // mode ends here and monitoring mode waits again.
                            continue;
                        }
                        // Processing uses the same token, so Stop also interrupts a batch that is
                        // half processed.
                        await AddRawAndProcessAsync(mats, ct);
                        // What happens after each batch is chosen by OnBatchDone: save as JPEG or
                        // PDF and clear, or otherwise keep the pages.
                        switch (_settings.OnBatchDone)
                        {
                            case BatchAction.SaveJpegAndClear:
                                // outer: ct is passed because this runs inside RunBusy already; a
                                // second RunBusy would return at once since _cts is set, and
                                // nothing would be saved. The list is cleared only once the pages
                                // are written.
                                if (await SavePagesAsync(OutputFormat.Jpeg, ask: false, outer: ct)) ClearPages();
                                break;
                            // Same as the JPEG case, with PDF output; a failed or cancelled save
                            // leaves the pages in the list.
                            case BatchAction.SavePdfAndClear:
                                if (await SavePagesAsync(OutputFormat.Pdf, ask: false, outer: ct)) ClearPages();
                                break;
                            // With an open book the pages are written to it on the same token;
                            // without one they stay in the list for manual saving.
                            default:
                                if (_book != null)
                                    await SaveBookAsync(ct);
                                else
                                    Log($"{_pages.Count} página(s) na lista. Organize e clique em Salvar JPG ou Salvar PDF.");
                                break;
                        }
                    } while (loop && !ct.IsCancellationRequested);
                });
                // Runs after RunBusy has returned, whether the work finished, was cancelled or
                // failed, so the badge and button always leave monitoring mode.
                SetMonitoring(false);
            }
            finally
            {
                // The finally disposes the source even when RunBusy itself throws.
                source?.Dispose();
            }
        }

        // ---------------------------------------------------------------- Licença e atualizações

        private async Task AbrirLicencaAsync(string? aviso)
        {
            // The license window is modal; its Licenciado result is read only after it closes.
            var w = new LicenseWindow(false, aviso);
            await w.ShowDialog(this);
            if (!w.Licenciado)
            {
                await Dialogs.Info(this, "Licença", "O BookScan não está licenciado neste computador e será encerrado.");
                // The close is marked as already confirmed before Close() is called, so the window
                // can be closed without a further question.
                _closingConfirmed = true;
                Close();
            }
        }

        /// <summary>Consulta o portal em segundo plano; com <paramref name="manual"/>, sempre informa o resultado.</summary>
        private async Task VerificarAtualizacaoAsync(bool manual)
        {
            // The update check is called with CancellationToken.None, so it cannot be interrupted
            // from the window.
            UpdateClient.Info? info;
            try
            {
                info = await new UpdateClient(_settings).VerificarAsync(CancellationToken.None);
            }
            catch
            {
                // Any failure of the query is treated the same as no answer.
                info = null;
            }
            if (info == null)
            {
                // Automatic checks stay silent when the portal cannot be reached; only a manual
                // check reports it.
                if (manual) await Dialogs.Info(this, "Atualizações", "Não foi possível consultar o portal de downloads agora. Verifique a conexão.", true);
                return;
            }
            // The header badge is shown whenever a newer version is published, even if that
            // version is being skipped.
            btnUpdate.IsVisible = info.TemNova;
            if (info.TemNova) btnUpdate.Content = "Atualizar para " + info.Publicada;
            if (!info.TemNova)
            {
                if (manual) await Dialogs.Info(this, "Atualizações", "Você já está na versão mais recente (" + info.Atual + ").");
                return;
            }
            // A skipped version only suppresses the automatic prompt; a manual check still asks.
            if (!manual && _settings.UpdateSkipVersion == info.Publicada)
            {
                Log("Versão " + info.Publicada + " disponível — clique no selo do cabeçalho para atualizar.");
                return;
            }
            // Three answers: Yes updates now, Cancel postpones, and No stores the version as
            // skipped.
            var r = await Dialogs.Ask(this, "Nova versão disponível",
                $"EvvoTro BookScan {info.Publicada} está disponível (você está na {info.Atual}).\n\n" +
                "A atualização abre o Terminal com o instalador oficial, que fecha o BookScan, atualiza e o reabre. " +
                "Livros, configurações e a licença são mantidos.",
                new[] { ("Atualizar agora", Answer.Yes), ("Depois", Answer.Cancel), ("Ignorar esta versão", Answer.No) });
            // The skipped version is saved at once so it survives a restart.
            if (r == Answer.No)
            {
                _settings.UpdateSkipVersion = info.Publicada;
                _settings.Save();
                return;
            }
            // Cancel, or any answer other than Yes, leaves everything as it is.
            if (r != Answer.Yes) return;
            // Não arriscar o sistema aberto: grava o livro antes de o instalador matar o BookScan.
            var gravar = _book != null && _dirty;
            if (gravar)
                gravar = await Dialogs.Confirm(this, "Atualização", "Há alterações não gravadas em " + _book!.Title + ". Gravar antes de atualizar?", "Sim", "Não");
            // The book is saved without a token, awaited before the installer starts.
            if (gravar) await SaveBookAsync();
            try
            {
                // Failures while starting the installer are shown in a dialog and leave the app
                // running.
                UpdateClient.RodarScriptUnix(info);
                Log("Atualização para " + info.Publicada + " em andamento no Terminal — o BookScan será reaberto.");
                // Settings are written after the installer starts, so current values are stored
                // before the app is closed.
                _settings.Save();
            }
            catch (Exception ex)
            {
                await Dialogs.Info(this, "Atualização", ex.Message, true);
            }
        }

        private void SetMonitoring(bool on)
        {
            // _monitoring is read by SetBusy to keep the scan button enabled during monitoring.
            _monitoring = on;
            monitorBadge.IsVisible = on;
            btnScan.Content = on ? "Parar monitoramento" : "Monitorar pasta";
            // The two style classes are swapped, so exactly one of "primary" and "danger" is set
            // at a time.
            btnScan.Classes.Remove(on ? "primary" : "danger");
            btnScan.Classes.Add(on ? "danger" : "primary");
            // Re-enabled explicitly, because SetBusy(true) may have turned it off before
            // monitoring began.
            btnScan.IsEnabled = true;
        }

        // ---------------------------------------------------------------- Processamento de lote

        /// <summary>
        /// Processa as imagens recebidas e as acrescenta à lista de páginas. As imagens são
        /// independentes e a CPU é usada ao máximo com Parallel.ForEachAsync; as páginas
        /// resultantes entram na ordem original.
        /// </summary>
        private async Task AddRawAndProcessAsync(List<OpenCvSharp.Mat> raws, CancellationToken ct)
        {
            // The settings reference is read once on the UI thread and shared by all workers.
            var settings = _settings;
            var progressLog = Progress();
            // New raw entries go after the existing ones, so input i gets source index start + i;
            // with 10 stored items and 3 new images, they become 10, 11 and 12.
            int start = _raw.Count;
            foreach (var m in raws) _raw.Add(new RawItem { Mat = m });

            // One slot per input image: workers write only their own index, so results keep input
            // order whatever order they finish in.
            var slots = new List<ProcessedPage>[raws.Count];
            int done = 0;
            // One core is left free for the UI; on a single-core machine the limit is still 1.
            var po = new ParallelOptions { CancellationToken = ct, MaxDegreeOfParallelism = Math.Max(1, Environment.ProcessorCount - 1) };
            await Parallel.ForEachAsync(Enumerable.Range(0, raws.Count), po, async (i, _) =>
            {
                slots[i] = ScanPipeline.Process(raws[i], start + i, settings, progressLog);
                // Interlocked gives each worker a distinct count, so the bar counts up to
                // raws.Count without lost updates.
                SetProgress(Interlocked.Increment(ref done), raws.Count);
                // Only turns the synchronous body into the async delegate that ForEachAsync
                // expects.
                await Task.CompletedTask;
            });
            // Pages are appended on the UI thread only after every worker has finished; one image
            // can yield several pages.
            foreach (var pages in slots)
                foreach (var pg in pages) AppendPage(pg);

            SetProgress(-1, 0);
            // Selects the last page, that is the newest one appended.
            SelectPage(_pages.Count - 1);
        }

        // ---------------------------------------------------------------- Importação

        private async Task ImportFilesAsync(IEnumerable<string> files)
        {
            UiToSettings();
            // The sequence is materialized before RunBusy, so the list is enumerated once, on the
            // UI thread.
            var list = files.ToList();
            await RunBusy(async ct =>
            {
                int n = await LoadFilesAsync(list, process: true, ct);
                // Zero loaded pages is logged as an error.
                Log(n == 0 ? "Nenhuma imagem válida." : $"{_pages.Count} página(s) na lista.", n == 0);
            });
        }

        /// <summary>
        /// Carrega arquivos de imagem (ou PDF) e, conforme <paramref name="process"/>, passa cada página
        /// pelo pipeline. Cada arquivo é processado em uma tarefa e as páginas são acrescentadas na ordem original.
        /// </summary>
        private async Task<int> LoadFilesAsync(List<string> files, bool process, CancellationToken ct)
        {
            // As in batch processing, settings and the progress sink are captured once for all
            // workers.
            var settings = _settings;
            var progressLog = Progress();
            var slots = new List<ProcessedPage>[files.Count];
            var rawSlots = new List<RawItem>[files.Count];
            int done = 0;
            var sw = Stopwatch.StartNew();

            Log($"Lendo {files.Count} arquivo(s)...");
            // Processing is skipped when the caller asks for no processing or the settings turn it
            // off.
            bool bypass = !process || settings.BypassProcessing;
            // Arquivos são independentes: cada um vira uma tarefa e a CPU é usada ao máximo (igual ao
            // processamento de lote); as páginas são montadas por arquivo na ordem original.
            var po = new ParallelOptions { CancellationToken = ct, MaxDegreeOfParallelism = Math.Max(1, Environment.ProcessorCount - 1) };
            await Parallel.ForEachAsync(Enumerable.Range(0, files.Count), po, async (i, _) =>
            {
                var path = files[i];
                var list = new List<ProcessedPage>();
                var raws = new List<RawItem>();
                try
                {
                    // Caminho rápido sem processamento: o arquivo codificado entra direto como página.
                    if (bypass && ImageLoader.LoadEncoded(path) is { } enc)
                    {
                        // A fast-path file counts as one raw entry with page index 0; its page
                        // gets source index -1.
                        raws.Add(new RawItem { Path = path, PageIndex = 0 });
                        list.Add(new ProcessedPage(enc.data, enc.isPng, -1, "original"));
                    }
                    else if (Path.GetExtension(path).Equals(".pdf", StringComparison.OrdinalIgnoreCase))
                    {
                        // PDF pages are extracted at PdfImportDpi and handled one at a time; each
                        // extracted page is disposed by the using below.
                        foreach (var pImg in PdfImages.Extract(path, settings.PdfImportDpi, progressLog))
                        {
                            using (pImg)
                            {
                                raws.Add(new RawItem { Path = path, PageIndex = pImg.PageIndex });
                                // With bypass, a page that has an embedded JPEG keeps those bytes
                                // as is.
                                if (pImg.Jpeg != null && bypass)
                                {
                                    // Caminho rápido: JPEG da página, sem decodificar.
                                    list.Add(new ProcessedPage(pImg.Jpeg, false, -1, $"PDF pág. {pImg.PageIndex + 1}"));
                                    continue;
                                }
                                // A rendered image is used when present; otherwise the JPEG bytes
                                // are decoded to a color Mat.
                                using var mat = pImg.Image ?? OpenCvSharp.Cv2.ImDecode(pImg.Jpeg!, OpenCvSharp.ImreadModes.Color);
                                // Processing needs process to be set and processing not turned
                                // off; otherwise the page is kept unprocessed.
                                if (process && !bypass)
                                    list.AddRange(ScanPipeline.Process(mat, -1, settings, progressLog));
                                else
                                    list.Add(new ProcessedPage(mat, -1, $"PDF pág. {pImg.PageIndex + 1}"));
                            }
                        }
                    }
                    else
                    {
                        // Other files may yield several images, each counted as a raw entry with
                        // its own page index.
                        var mats = ImageLoader.Load(path, settings.PdfImportDpi);
                        for (int p = 0; p < mats.Count; p++)
                        {
                            using var mat = mats[p];
                            raws.Add(new RawItem { Path = path, PageIndex = p });
                            // This branch only checks process: when the fast path above did not
                            // apply, the image goes through the pipeline even when
                            // BypassProcessing is on.
                            if (process)
                                list.AddRange(ScanPipeline.Process(mat, -1, settings, progressLog));
                            else
                                list.Add(new ProcessedPage(mat, -1, "original"));
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A failure only affects this file: pages read before the error stay in its
                    // slot and the other files continue.
                    Log($"Falha ao ler {Path.GetFileName(path)}: {ex.Message}", true);
                }
                // Slots are filled after the catch, so a file that failed still gets a list,
                // possibly empty.
                slots[i] = list;
                rawSlots[i] = raws;
                int n = Interlocked.Increment(ref done);
                SetProgress(n, files.Count);
                // Log lines are limited to every fifth file and the last one; with 12 files, lines
                // appear at 5, 10 and 12.
                if (n % 5 == 0 || n == files.Count) Log($"Lidos {n} de {files.Count}...");
                await Task.CompletedTask;
            });
            // The loop may be over before this thread has shown the workers' posted lines: yielding lets them land
            // first, so they don't overwrite the lines that follow.
            await Task.Yield();

            int total = 0;
            for (int i = 0; i < files.Count; i++)
            {
                // Null checks cover slots that were never filled.
                if (rawSlots[i] != null) _raw.AddRange(rawSlots[i]!);
                if (slots[i] != null)
                    foreach (var page in slots[i]!)
                    {
                        AppendPage(page);
                        total++;
                    }
            }
            SetProgress(-1, 0);
            // The selection only moves when something was added.
            if (total > 0) SelectPage(_pages.Count - 1);
            Log($"{total} página(s) carregadas em {sw.Elapsed.TotalSeconds:0.0} s.");
            return total;
        }

        // ---------------------------------------------------------------- PDF

        private async Task OpenPdfAsync()
        {
            UiToSettings();
            // Three answers: Yes for a single book, No for two PDFs (A and B), and Cancel.
            var mode = await Dialogs.Ask(this, "Abrir PDF",
                "Como está organizado o material?\n\nLivro único: um PDF com as páginas já na ordem.\n" +
                "Livro grande em dois PDFs: o app abre primeiro o PDF dos anversos (A), depois o dos versos (B), e monta a sequência A1, B1, A2, B2...",
                new[] { ("Livro único", Answer.Yes), ("Dois PDFs (A e B)", Answer.No), ("Cancelar", Answer.Cancel) });
            if (mode == Answer.Cancel) return;
            if (mode == Answer.Yes)
            {
                // In single-book mode several PDFs may be picked; each is loaded as one file, in
                // the order returned by the dialog.
                var arquivos = await Dialogs.PickFiles(this, "Abrir PDF — cada página vira uma imagem");
                if (arquivos.Count == 0) return;
                await RunBusy(async ct =>
                {
                    var total = await LoadFilesAsync(arquivos, process: !_settings.BypassProcessing, ct);
                    Log(total == 0 ? "Nenhuma página válida no PDF." : $"{total} página(s) importadas do PDF; {_pages.Count} na lista.", total == 0);
                });
                return;
            }

            // Os PDFs podem ter paginação diferente: cada um vira imagens em sequência e depois
            // são intercalados pareando pelo índice.
            var pdfA = (await Dialogs.PickFiles(this, "PDF A — anversos (frente das folhas)")).FirstOrDefault();
            if (pdfA == null) return;
            var pdfB = (await Dialogs.PickFiles(this, "PDF B — versos (costas das folhas)")).FirstOrDefault();
            if (pdfB == null) return;
            // Comparison ignores case, so the same path picked twice with different casing is
            // still rejected.
            if (string.Equals(pdfA, pdfB, StringComparison.OrdinalIgnoreCase))
            {
                await Dialogs.Info(this, "Abrir PDF", "Escolha dois arquivos diferentes para o lado A e o lado B.", true);
                return;
            }
            // Read before RunBusy; here it only changes the final log text.
            var reverso = _settings.SideBReversed;
            await RunBusy(async ct =>
            {
                // The count before loading lets the final message report only the pages this
                // command added.
                var antes = _pages.Count;
                // O lado ativo marca as páginas de cada PDF; A entra inteiro antes de B.
                _activeSide = "A";
                var na = await LoadFilesAsync([pdfA], process: !_settings.BypassProcessing, ct);
                _activeSide = "B";
                var nb = await LoadFilesAsync([pdfB], process: !_settings.BypassProcessing, ct);
                _activeSide = "";
                // When either side is empty, nothing is interleaved, and the pages already loaded
                // stay in the list.
                if (na == 0 || nb == 0)
                {
                    Log("Um dos PDFs não trouxe páginas — nada foi intercalado.", true);
                    return;
                }
                Log($"PDF A: {na} página(s); PDF B: {nb} página(s). Intercalando...");
                // Runs in silent mode, so the log line below is the report for the whole command.
                await InterleaveSidesAsync(silencioso: true);
                Log($"Livro montado: {na} anverso(s) e {nb} verso(s) intercalados{(reverso ? " (lado B invertido)" : "")}; {_pages.Count - antes} página(s) adicionadas.");
            });
            // RunBusy ends a cancel or an error itself, so the side is cleared here as well: the
            // pages that come later must not be marked A or B.
            _activeSide = "";
            // Refreshes the side label after _activeSide has been cleared.
            UpdateSideLabel();
        }

        /// <summary>Carrega todas as imagens de uma pasta (imagens e PDF) e aplica o processamento.</summary>
        private async Task OpenFolderAsync()
        {
            UiToSettings();
            // The dialog opens in the last folder used for a batch.
            var folder = await Dialogs.PickFolder(this, "Pasta com as imagens a carregar", _settings.BatchLastFolder);
            if (folder == null) return;
            // The folder is stored before the scan, even if it turns out to hold no supported
            // files.
            _settings.BatchLastFolder = folder;
            _settings.Save();
            var option = _settings.BatchIncludeSubfolders ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
            // Ordem natural e estável: pasta por pasta, e dentro de cada uma por nome.
            var files = Directory.GetFiles(folder, "*.*", option)
                .Where(ImageLoader.IsSupported)
                .OrderBy(f => Path.GetDirectoryName(f) ?? "", NaturalComparer.Instance)
                .ThenBy(f => Path.GetFileName(f), NaturalComparer.Instance)
                .ToList();
            // An empty folder is reported as an error and RunBusy is never entered.
            if (files.Count == 0)
            {
                Log("Nenhuma imagem (JPG, PNG, BMP, TIFF, PDF) encontrada na pasta.", true);
                return;
            }
            await RunBusy(async ct =>
            {
                // Whether the files are processed on load comes from BatchProcessOnLoad.
                if (await LoadFilesAsync(files, _settings.BatchProcessOnLoad, ct) > 0)
                    Log($"{_pages.Count} página(s) carregadas. Escolha o sentido do corte e clique em Iniciar recorte em lote.");
            });
        }

        /// <summary>Reprocessa todas as páginas (ex.: depois de mudar as configurações).</summary>
        private async Task ReprocessAsync()
        {
            // Reprocessing starts from the raw entries, so with none there is nothing to rebuild.
            if (_raw.Count == 0) { Log("Nada para reprocessar.", true); return; }
            UiToSettings();
            await RunBusy(async ct =>
            {
                var settings = _settings;
                var progressLog = Progress();
                // A rebuilt page keeps the side (A/B) of the page its raw entry gave before.
                var sides = _pages.Where(p => p.SourceIndex >= 0).DistinctBy(p => p.SourceIndex).ToDictionary(p => p.SourceIndex, p => p.Side);
                // Raw entries are reprocessed from their stored Mat, or reloaded from their file.
                var result = new List<ProcessedPage>?[_raw.Count];
                int done = 0;
                var po = new ParallelOptions { CancellationToken = ct, MaxDegreeOfParallelism = Math.Max(1, Environment.ProcessorCount - 1) };
                await Parallel.ForEachAsync(Enumerable.Range(0, _raw.Count), po, async (i, _) =>
                {
                    // Reprocessing runs on worker threads, one task per raw entry.
                    result[i] = ReprocessSource(i, settings, progressLog);
                    SetProgress(Interlocked.Increment(ref done), _raw.Count);
                    await Task.CompletedTask;
                });
                // The list is cleared only after every worker has finished, so a cancel or error
                // during the parallel step leaves the current pages untouched.
                ClearPagesKeepUndo();
                foreach (var r in result)
                    if (r != null)
                        foreach (var p in r) { p.Side = sides.GetValueOrDefault(p.SourceIndex, ""); AppendPage(p); }
                SetProgress(-1, 0);
                // Selects the first page after the list is rebuilt.
                SelectPage(0);
                Log($"{_pages.Count} página(s) reprocessadas a partir de {_raw.Count} imagens originais.");
            });
        }

        // ---------------------------------------------------------------- Salvar

        /// <summary>Grava as páginas na pasta de saída; com <paramref name="ask"/>, pergunta antes o destino; com <paramref name="outer"/>, falso se nada foi gravado.</summary>
        private async Task<bool> SavePagesAsync(OutputFormat format, bool ask, CancellationToken? outer = null)
        {
            string folder, baseName;
            List<ProcessedPage> snapshot;
            // The local function reads snapshot, folder and baseName when it runs, after they are
            // assigned below.
            Task Work(CancellationToken ct) => SaveOutputAsync(snapshot, folder, baseName, format, ct);

            // An empty list is reported as an error and returns false.
            if (_pages.Count == 0) { Log("Nada para salvar.", true); return false; }
            UiToSettings();
            folder = _settings.OutputFolder;
            // An open book supplies the base name; otherwise it is the prefix followed by a
            // yyyyMMdd_HHmmss timestamp.
            baseName = _book != null
                ? _book.FileBaseName
                : $"{_settings.FilePrefix}_{DateTime.Now:yyyyMMdd_HHmmss}";
            if (ask)
            {
                if (format == OutputFormat.Pdf)
                {
                    var file = await Dialogs.SaveFile(this, "Salvar PDF", baseName + ".pdf", "pdf", folder);
                    if (file == null) { Log("Salvamento cancelado."); return false; }
                    folder = Path.GetDirectoryName(file)!; baseName = Path.GetFileNameWithoutExtension(file)!;
                    var target = Path.Combine(folder, baseName + ".pdf");
                    // Any existing file with the chosen name is deleted before the new PDF is
                    // written.
                    if (File.Exists(target)) File.Delete(target);
                }
                else
                {
                    // JPEG output asks only for a folder; the file names come from baseName.
                    var picked = await Dialogs.PickFolder(this, $"Pasta onde salvar as {_pages.Count} imagens", folder);
                    if (picked == null) { Log("Salvamento cancelado."); return false; }
                    folder = picked;
                }
                // "Salvar como" define o local padrão da exportação: a próxima gravação usa a mesma pasta.
                _settings.OutputFolder = folder;
                txtOut.Text = folder;
                _settings.Save();
            }
            // The copy fixes the page list being written, so later changes to _pages do not alter
            // this save.
            snapshot = _pages.ToList();
            try
            {
                // Nested calls run on the caller's token and let their exceptions reach the
                // catches below; a top-level call goes through RunBusy.
                if (outer.HasValue)
                    await Work(outer.Value);
                else
                    await RunBusy(Work);
                // Reports success so callers may clear the list.
                return true;
            }
            catch (OperationCanceledException)
            {
                Log("Salvamento cancelado.");
            }
            catch (Exception ex)
            {
                Log("Erro ao salvar: " + ex.Message, true);
                await Dialogs.Info(this, "Erro ao salvar", ex.Message, true);
            }
            return false;
        }

        // ---------------------------------------------------------------- Recorte

        private void StartCrop()
        {
            // Cropping works on the current page only.
            int i = SelectedIndex;
            if (i < 0) return;
            // Sugere a área detectada.
            Point2f[]? suggestion = null;
            try
            {
                // GetImage returns a Mat that this method disposes.
                using var m = _pages[i].GetImage();
                // Of all detected page areas, the largest one is suggested.
                var page = PageDetector.Detect(m, _settings.MinPageAreaPercent)
                    .OrderByDescending(r => r.Area).FirstOrDefault();
                if (page != null)
                {
                    // The detected quad is used when plausible; otherwise the bounding box
                    // corners, ordered top-left, top-right, bottom-right, bottom-left.
                    suggestion = page.Quad != null && PageDetector.IsPlausibleQuad(page.Quad)
                        ? page.Quad
                        : new[]
                        {
                            new Point2f(page.Bounds.X, page.Bounds.Y),
                            new Point2f(page.Bounds.Right, page.Bounds.Y),
                            new Point2f(page.Bounds.Right, page.Bounds.Bottom),
                            new Point2f(page.Bounds.X, page.Bounds.Bottom),
                        };
                }
            }
            catch
            {
                /* sugestão é opcional */
            }
            // Crop mode opens with or without a suggestion.
            SetCropMode(CropKind.Quad, suggestion);
            Log(suggestion != null
                ? "Corte: área detectada automaticamente — ajuste os pontos se precisar e clique em Aplicar."
                : "Corte: arraste sobre a imagem ou mova os pontos e clique em Aplicar.");
        }

        private void SetCropMode(CropKind kind, Point2f[]? suggestion = null)
        {
            bool crop = kind != CropKind.None;
            // Entering crop mode needs a selected page; leaving it (CropKind.None) is always
            // allowed.
            if (crop && SelectedIndex < 0) return;
            preview.SetCropMode(kind, suggestion);
            btnCropApply.IsVisible = btnCropApplySel.IsVisible = btnCropCancel.IsVisible = crop;
            btnCropStraight.IsVisible = crop;
            // The apply buttons are enabled only when the preview already has a selection at
            // entry.
            btnCropApply.IsEnabled = btnCropApplySel.IsEnabled = preview.HasSelection;
            btnCrop.IsVisible = !crop;
            // The other edit buttons are hidden while cropping, so their commands cannot run
            // during crop mode.
            foreach (var b in new[] { btnSplitV, btnSplitH, btnRotL, btnRotR, btnUp, btnDown, btnDuplicate, btnDelete, btnBlank, btnTrimContent, btnDewarp, btnEnhance, btnDigitize })
                b.IsVisible = !crop;
            if (crop) Log("Corte: arraste os pontos, arraste sobre a imagem para marcar outra área, clique na borda adiciona ponto e o botão direito remove.");
        }

        private void ApplyCrop()
        {
            int i = SelectedIndex;
            if (i < 0) return;
            // A mesh selection is checked first; the rectangle path below runs only without one.
            var mesh = preview.MeshSelection;
            if (mesh != null)
            {
                // The check comes before PushUndo, so a rejected crop leaves no undo entry.
                if (!PageDetector.IsPlausibleQuad(mesh.CornerPoints()))
                {
                    Log("Área de corte muito distorcida: ajuste os cantos.", true);
                    return;
                }
                // The undo state is pushed before the image changes, so Ctrl+Z restores the
                // uncropped page.
                PushUndo();
                using (var src = _pages[i].GetImage())
                using (var warped = MeshWarp.Warp(src, mesh))
                    _pages[i].SetImage(warped);
                SetCropMode(CropKind.None);
                RefreshThumbs(i);
                Log($"Página {i + 1}: corte livre aplicado e endireitada.");
                return;
            }
            // Without a rectangle selection there is nothing to apply.
            if (preview.Selection is not { } r) return;
            PushUndo();
            using (var src = _pages[i].GetImage())
            using (var cropped = ImageOps.CropRect(src, r))
                _pages[i].SetImage(cropped);
            SetCropMode(CropKind.None);
            RefreshThumbs(i);
            Log($"Página {i + 1} recortada.");
        }

        /// <summary>Aplica a área de corte atual nas páginas marcadas (ou em todas) usando as mesmas coordenadas em pixels.</summary>
        private async Task ApplyCropToManyAsync(bool onlySelected)
        {
            if (!preview.HasSelection) return;
            // Either the marked pages or every page, by index.
            var targets = onlySelected ? SelectedIndices : Enumerable.Range(0, _pages.Count).ToList();
            OpenCvSharp.Rect? rect = preview.Selection;
            var mesh = preview.MeshSelection;
            if (rect == null && mesh == null) return;
            // Only a mesh is checked for distortion; a plain rectangle is not.
            if (mesh != null && !PageDetector.IsPlausibleQuad(mesh.CornerPoints()))
            {
                Log("Área de corte muito distorcida: ajuste os cantos.", true);
                return;
            }
            // Asks for confirmation before any change; No leaves all pages as they are.
            if (!await Dialogs.Confirm(this, "Aplicar corte",
                    $"Aplicar este corte em {targets.Count} página(s)? As mesmas coordenadas (em pixels) são usadas em todas.",
                    "Sim", "Não"))
                return;
            // One undo step is pushed before the loop, not one per page.
            PushUndo();
            // The current index is saved so the same thumbnail can be refreshed after the loop.
            int cur = SelectedIndex;
            SetCropMode(CropKind.None);
            await RunBusy(async ct =>
            {
                int done = 0;
                foreach (var i in targets)
                {
                    // Checked before each page: pages cropped before a cancel stay cropped.
                    ct.ThrowIfCancellationRequested();
                    var pg = _pages[i];
                    // Pages are cropped one after another, each on the thread pool; a rectangle is
                    // used when there is one, otherwise the mesh.
                    await Task.Run(() =>
                    {
                        using var src = pg.GetImage();
                        using var cropped = rect != null ? ImageOps.CropRect(src, rect.Value) : MeshWarp.Warp(src, mesh!);
                        pg.SetImage(cropped);
                    }, ct);
                    // Runs after the await returns to the UI context, so a plain increment is
                    // enough.
                    SetProgress(++done, targets.Count);
                }
                // Only the thumbnail at the saved index is refreshed here.
                RefreshThumbs(cur);
                SetProgress(-1, 0);
                Log($"Corte aplicado em {done} página(s). Ctrl+Z desfaz.");
            });
        }
    }
}
