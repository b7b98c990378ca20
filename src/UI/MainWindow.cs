/*
 * Runs the scanning session: processed pages live in _pages, and _items mirrors them as thumbnails
 * whose Index matches their position. The constructor fills the controls from settings loaded
 * once, wires every control to its handler and sets the current user. Opening the window starts a
 * delayed update check and imports any startup files. Closing can be cancelled to ask whether to
 * save an open book. AppendPage adds one page and RefreshThumbs rebuilds the whole list; both mark
 * the session dirty, and the thumbnail selection drives the preview through ShowSelected.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using SysPath = System.IO.Path;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using ElbeBex.Library;
using ElbeBex.Processing;
using ElbeBex.Scanning;

namespace ElbeBex.UI
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Files passed in at start; the Opened handler imports them once the window is shown.
        /// </summary>
        private readonly List<string> _startupFiles;
        /// <summary>
        /// Loaded once here. The collapse toggles write back and save at once; everything else is
        /// copied back by UiToSettings when the window closes.
        /// </summary>
        private readonly Settings _settings = Settings.Load();
        private readonly List<RawItem> _raw = new();
        /// <summary>
        /// Source of truth for the page order; every edit works on this list, and _items is rebuilt
        /// or appended to match it.
        /// </summary>
        private readonly List<ProcessedPage> _pages = new();
        private readonly ObservableCollection<PageItem> _items = new();
        /// <summary>
        /// Cancelled by the Cancel button, and by the Scan button while the folder is being
        /// watched.
        /// </summary>
        private CancellationTokenSource? _cts;
        private bool _monitoring;
        /// <summary>
        /// _dirty is set by AppendPage and RefreshThumbs and checked on close. _loadingUi is true
        /// only while SettingsToUi fills the controls.
        /// </summary>
        private bool _dirty, _loadingUi;
        private readonly List<string> _history = new();
        /// <summary>
        /// "" means big-book mode is off; the side buttons set "A" or "B".
        /// </summary>
        private string _activeSide = "";
        private Book? _book;
        private const int UndoLimit = 20;
        /// <summary>
        /// Each entry holds the saved states of the pages one action touched, so one undo step can
        /// restore several pages.
        /// </summary>
        private readonly Stack<List<(ProcessedPage, ProcessedPage.PageState)>> _undo = new();
        private readonly Stack<List<(ProcessedPage, ProcessedPage.PageState)>> _redo = new();
        private readonly CropCanvas preview = new();
        /// <summary>
        /// A semaphore with a single slot, so it admits one holder at a time.
        /// </summary>
        private readonly SemaphoreSlim _syncGate = new(1, 1);
        /// <summary>
        /// Set once the save prompt has been answered, so the Close() call made from the Closing
        /// handler passes straight through.
        /// </summary>
        private bool _closingConfirmed;

        /// <summary>
        /// Uses the Index stored on the selected item, not its list position; it is -1 when nothing
        /// is selected, so callers must range-check it.
        /// </summary>
        private int SelectedIndex => thumbs.SelectedItem is PageItem p ? p.Index : -1;

        /// <summary>
        /// With an empty list, no files are imported on open.
        /// </summary>
        public MainWindow() : this(new List<string>()) { }

        public MainWindow(List<string> startupFiles)
        {
            _startupFiles = startupFiles;
            InitializeComponent();
            Title = AppInfo.Title;
            lblVersion.Text = "v" + AppInfo.Version;
            // Restores both collapse states before any handler can change them.
            ApplyToolbarCollapse(toolbarScroll, btnToolbarToggle, _settings.ToolbarCollapsed);
            ApplyToolbarCollapse(editScroll, btnEditToggle, _settings.EditBarCollapsed);
            btnToolbarToggle.Click += (_, _) =>
            {
                _settings.ToolbarCollapsed = !_settings.ToolbarCollapsed;
                ApplyToolbarCollapse(toolbarScroll, btnToolbarToggle, _settings.ToolbarCollapsed);
                _settings.Save();
            };
            btnEditToggle.Click += (_, _) =>
            {
                _settings.EditBarCollapsed = !_settings.EditBarCollapsed;
                ApplyToolbarCollapse(editScroll, btnEditToggle, _settings.EditBarCollapsed);
                _settings.Save();
            };
            // Manual checks pass true; the automatic check in Opened passes false.
            lblVersion.PointerPressed += async (_ , _) => { await VerificarAtualizacaoAsync(true); };
            btnUpdate.Click += async (_, _) => { await VerificarAtualizacaoAsync(true); };
            previewHost.Content = preview;
            thumbs.ItemsSource = _items;

            SettingsToUi();
            Wire();
            UpdateEditButtons();

            // Uses SyncUserName when it is not empty and otherwise falls back to SyncUser; the
            // same name is then given to ProcessedPage.CurrentScanner.
            BookStore.CurrentUser = _settings.SyncUserName.Length > 0 ? _settings.SyncUserName : _settings.SyncUser;
            ProcessedPage.CurrentScanner = BookStore.CurrentUser;

            Opened += async (_, _) =>
            {
                if (_settings.UpdateAutoCheck)
                {
                    // Fire-and-forget, so the import of startup files does not wait for it. It
                    // waits 2.5 s on the thread pool and then runs the check on the UI thread.
                    _ = Task.Run(async () =>
                    {
                        await Task.Delay(2500);
                        await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() => VerificarAtualizacaoAsync(false));
                    });
                }
                Log(AppInfo.Title + " iniciado.");
                if (_startupFiles.Count > 0)
                    await ImportFilesAsync(_startupFiles);
            };
            Closing += async (_, e) =>
            {
                // The prompt appears only when a book is open, has unsaved changes, holds at least
                // one page and has not been answered yet. The close is cancelled first because the
                // handler awaits a dialog and cannot keep the close pending across that await.
                if (_book != null && _dirty && _pages.Count > 0 && !_closingConfirmed)
                {
                    e.Cancel = true;
                    var r = await Dialogs.YesNoCancel(this, "Livro aberto",
                        "Gravar as alterações em " + _book.Title + " antes de sair?", "Sim", "Não");
                    // Choosing Cancel leaves the window open with _closingConfirmed still false,
                    // so the next close asks again.
                    if (r == Answer.Cancel) return;
                    if (r == Answer.Yes)
                    {
                        // A failed save is reported, but the window still closes.
                        try { BookStore.SavePages(_book, _pages); }
                        catch (Exception ex) { await Dialogs.Info(this, "Erro ao gravar", ex.Message, true); }
                    }
                    // Close() raises Closing again; with the flag set, that second pass skips the
                    // prompt and reaches UiToSettings.
                    _closingConfirmed = true;
                    UiToSettings();
                    Close();
                    return;
                }
                UiToSettings();
            };
        }

        private void SettingsToUi()
        {
            _loadingUi = true;
            var s = _settings;
            // A blank watch folder defaults to the ScanSnap Home folder under the user's
            // Documents, but only if that folder exists; otherwise it stays blank.
            if (string.IsNullOrWhiteSpace(s.WatchFolder))
            {
                string scanSnap = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Documents", "ScanSnap Home");
                if (Directory.Exists(scanSnap)) s.WatchFolder = scanSnap;
            }
            txtWatch.Text = s.WatchFolder;
            chkWatchSub.IsChecked = s.WatchSubfolders;
            chkImportExisting.IsChecked = s.ImportExistingFiles;
            chkContinuous.IsChecked = s.ContinuousWatch;
            // The enum values are used directly as combo indexes, so the item order in each combo
            // must match its enum.
            cbBatch.SelectedIndex = (int)s.OnBatchDone;
            chkDeleteWatched.IsChecked = s.DeleteWatchedFileAfterImport;
            chkSideBRev.IsChecked = s.SideBReversed;
            cbBatchSplit.SelectedIndex = (int)s.BatchSplit;
            chkBatchSub.IsChecked = s.BatchIncludeSubfolders;
            chkBatchProcess.IsChecked = s.BatchProcessOnLoad;
            chkBatchAutoSave.IsChecked = s.BatchAutoSave;
            cbBatchFormat.SelectedIndex = (int)s.BatchSaveFormat;
            chkBypass.IsChecked = s.BypassProcessing;
            cbPageMode.SelectedIndex = (int)s.PageMode;
            chkAutoCrop.IsChecked = s.AutoCrop;
            chkPerspective.IsChecked = s.PerspectiveCorrection;
            chkDeskew.IsChecked = s.Deskew;
            chkTrim.IsChecked = s.TrimBorders;
            chkLight.IsChecked = s.NormalizeLighting;
            chkGutter.IsChecked = s.RemoveGutterShadow;
            // The clamps keep saved values inside the ranges of the numeric boxes. For example, a
            // TrimMaxPercent of 60 shows as 45, and a BlankThresholdPercent of 0.01 shows as 0.05.
            nudTrimMax.Value = (decimal)Math.Clamp(s.TrimMaxPercent, 0, 45);
            nudMargin.Value = Math.Clamp(s.MarginPx, 0, 100);
            nudMinArea.Value = (decimal)Math.Clamp(s.MinPageAreaPercent, 1, 50);
            cbColor.SelectedIndex = (int)s.ColorMode;
            nudBlank.Value = (decimal)Math.Clamp(s.BlankThresholdPercent, 0.05, 5);
            nudQuality.Value = Math.Clamp(s.JpegQuality, 30, 100);
            txtOut.Text = s.OutputFolder;
            txtPrefix.Text = s.FilePrefix;
            chkAskWhere.IsChecked = s.AskWhereToSave;
            _loadingUi = false;
            // Runs after _loadingUi is cleared, so the processing controls follow the bypass state
            // just loaded.
            UpdateProcessingControls();
        }

        /// <summary>Liga cada controle à ação que já existe para ele.</summary>
        private void Wire()
        {
            // While the folder is watched, the Scan button is the one that stops the watch loop.
            btnScan.Click += async (_, _) => { if (_monitoring) _cts?.Cancel(); else await ScanAsync(); };
            btnCancel.Click += (_, _) => _cts?.Cancel();
            btnImport.Click += async (_, _) =>
            {
                var files = await Dialogs.PickFiles(this, "Importar imagens ou PDF");
                if (files.Count > 0) await ImportFilesAsync(files);
            };
            btnOpenFolder.Click += async (_, _) => await OpenFolderAsync();
            btnOpenPdf.Click += async (_, _) => await OpenPdfAsync();
            btnReprocess.Click += async (_, _) => await ReprocessAsync();
            btnBatchStart.Click += async (_, _) => await BatchSplitAsync();
            // The "ask where" box is read at click time, so changing it applies to the next save
            // without saving settings.
            btnSaveJpg.Click += async (_, _) => await SavePagesAsync(OutputFormat.Jpeg, chkAskWhere.IsChecked == true);
            btnSavePdf.Click += async (_, _) => await SavePagesAsync(OutputFormat.Pdf, chkAskWhere.IsChecked == true);
            btnClear.Click += (_, _) => { ClearPages(); ClearUndo(); };
            btnLibrary.Click += async (_, _) => await OpenLibraryAsync();
            btnSync.Click += async (_, _) =>
            {
                var w = new SyncWindow(_settings);
                await w.ShowDialog(this);
                // SyncAllBooksAsync runs only after the sync dialog has closed and only if the
                // dialog asked for it.
                if (w.SyncAllRequested) await SyncAllBooksAsync();
            };
            btnLicense.Click += async (_, _) => await AbrirLicencaAsync(null);
            btnSaveBook.Click += async (_, _) => await SaveBookAsync();
            btnCloseBook.Click += async (_, _) => await CloseBookAsync();
            btnWatch.Click += async (_, _) => { if (await Dialogs.PickFolder(this, "Pasta monitorada", txtWatch.Text) is { } f) txtWatch.Text = f; };
            btnOut.Click += async (_, _) => { if (await Dialogs.PickFolder(this, "Pasta de saída", txtOut.Text) is { } f) txtOut.Text = f; };
            btnWatchTest.Click += async (_, _) =>
            {
                // Copies the controls into the settings first, so the diagnosis checks the folder
                // as typed, not the one last saved.
                UiToSettings();
                await Dialogs.Info(this, "Pasta monitorada", FolderWatchScanSource.Diagnose(_settings));
            };
            btnSideA.Click += (_, _) => SetSide("A");
            btnSideB.Click += (_, _) => SetSide("B");
            btnSideOff.Click += (_, _) => SetSide("");
            btnInterleave.Click += async (_, _) => await InterleaveSidesAsync();
            btnUndo.Click += (_, _) => Undo();
            btnRedo.Click += (_, _) => Redo();
            btnCrop.Click += (_, _) => StartCrop();
            btnCropApply.Click += (_, _) => ApplyCrop();
            btnCropApplySel.Click += async (_, _) => await ApplyCropToManyAsync(true);
            btnCropCancel.Click += (_, _) => SetCropMode(CropKind.None);
            btnCropStraight.Click += (_, _) => preview.StraightenEdges();
            // Both apply buttons stay disabled until the canvas holds a crop selection.
            preview.SelectionChanged += (_, _) => btnCropApply.IsEnabled = btnCropApplySel.IsEnabled = preview.HasSelection;
            btnZoomIn.Click += (_, _) => preview.ZoomStep(true);
            btnZoomOut.Click += (_, _) => preview.ZoomStep(false);
            btnZoomFit.Click += (_, _) => preview.ZoomFit();
            btnZoom100.Click += (_, _) => preview.ZoomTo(1);
            // A zoom of 0 or less means fit-to-window and shows "ajustado"; a zoom of 1.5 shows
            // "150%".
            preview.ZoomChanged += (_, _) => lblZoom.Text = preview.Zoom > 0 ? $"{preview.Zoom * 100:0}%" : "ajustado";
            btnSplitV.Click += (_, _) => SplitSelected(true);
            btnSplitH.Click += (_, _) => SplitSelected(false);
            btnRotL.Click += (_, _) => RotateSelected(false);
            btnRotR.Click += (_, _) => RotateSelected(true);
            btnUp.Click += (_, _) => MoveSelected(-1);
            btnDown.Click += (_, _) => MoveSelected(1);
            btnDuplicate.Click += (_, _) => DuplicateSelected();
            btnDelete.Click += (_, _) => DeleteSelected();
            btnBlank.Click += async (_, _) => await RemoveBlankPagesAsync();
            btnTrimContent.Click += async (_, _) => await TrimToContentAsync();
            btnDewarp.Click += async (_, _) => await DewarpAsync();
            btnEnhance.Click += async (_, _) => await EnhanceTextAsync();
            btnDigitize.Click += async (_, _) => await DigitizeAsync();
            chkBypass.IsCheckedChanged += (_, _) => UpdateProcessingControls();
            thumbs.SelectionChanged += (_, _) => { ShowSelected(); UpdateEditButtons(); };

            MenuItem Item(string header, Action act, string? keys = null)
            {
                // InputGesture only shows the shortcut in the menu; the KeyDown handler below is
                // what reacts to the keys.
                var m = new MenuItem { Header = header, InputGesture = keys != null ? KeyGesture.Parse(keys) : null };
                m.Click += (_, _) => act();
                return m;
            }
            thumbs.ContextMenu = new ContextMenu
            {
                ItemsSource = new[]
                {
                    Item("Duplicar", DuplicateSelected, "Ctrl+D"),
                    Item("Exportar (JPG ou PDF)...", async () => await ExportSelectedAsync()),
                    Item("Mover para a página nº...", async () => await MoveSelectedToPromptAsync()),
                    Item("Excluir", DeleteSelected, "Delete")
                }
            };
            // ⌘ on the Mac, Ctrl elsewhere, as the buttons' tips say. Keys a text box uses arrive
            // here already handled, so they never reach the pages.
            KeyDown += (_, e) =>
            {
                // Control and Meta both count, so either modifier triggers undo and duplicate.
                // Delete acts only while the delete button is enabled.
                var ctrl = e.KeyModifiers.HasFlag(KeyModifiers.Control) || e.KeyModifiers.HasFlag(KeyModifiers.Meta);
                if (ctrl && e.Key == Key.Z) Undo();
                else if (ctrl && e.Key == Key.D) DuplicateSelected();
                else if (e.Key == Key.Delete && btnDelete.IsEnabled) DeleteSelected();
            };
        }

        // ---------------------------------------------------------------- Páginas

        private List<int> SelectedIndices => thumbs.Selection.SelectedIndexes.OrderBy(x => x).ToList();

        private void AppendPage(ProcessedPage pg)
        {
            // An empty side means big-book mode is off, and a page that already has a side keeps it.
            if (_activeSide != "" && pg.Side == "") pg.Side = _activeSide;
            // Any page added counts as an unsaved change.
            _dirty = true;
            _pages.Add(pg);
            // The label and Index come from the page's new last position, so the existing items
            // need no rebuild.
            _items.Add(new PageItem(pg, PageLabel(_pages.Count - 1)) { Index = _pages.Count - 1 });
            lblCount.Text = _pages.Count == 1 ? "1 página" : $"{_pages.Count} páginas";
            UpdateSideLabel();
            // The book panel is refreshed only while a book is open.
            if (_book != null) UpdateBookUi();
        }

        /// <summary>"Página N" and, in big-book mode, the side mark counted on that side, e.g. "Página 3  [A2]".</summary>
        private string PageLabel(int i)
        {
            var p = _pages[i];
            // Counts the pages on the same side up to and including i. With sides A, B, A, the
            // page at index 1 reads "Página 2  [B1]".
            return p.Side == "" ? $"Página {i + 1}" : $"Página {i + 1}  [{p.Side}{_pages.Take(i + 1).Count(q => q.Side == p.Side)}]";
        }

        private void SelectPage(int index)
        {
            // An out-of-range index is ignored without changing the selection.
            if (index < 0 || index >= _pages.Count) return;
            // Setting the index raises SelectionChanged, which updates the preview; ScrollIntoView
            // then brings the thumbnail into view.
            thumbs.SelectedIndex = index;
            thumbs.ScrollIntoView(index);
            UpdateEditButtons();
        }

        /// <summary>Redesenha miniaturas, contagem e páginas sem reprocessar nada.</summary>
        private void RefreshThumbs(int select = -1)
        {
            // Callers use this after reorders and deletions, so the rebuild also marks the session
            // dirty.
            _dirty = true;
            _items.Clear();
            // Index is reassigned from the loop position, so the indices stay contiguous after
            // moves or deletions.
            for (int i = 0; i < _pages.Count; i++) _items.Add(new PageItem(_pages[i], PageLabel(i)) { Index = i });
            lblCount.Text = _pages.Count == 1 ? "1 página" : $"{_pages.Count} páginas";
            UpdateSideLabel();
            if (_book != null) UpdateBookUi();
            // Rebuilding the list drops the selection; selecting again shows the page through SelectionChanged.
            if (select >= 0 && select < _pages.Count) SelectPage(select);
            else { ShowSelected(); UpdateEditButtons(); }
        }

        /// <summary>Mostra a página selecionada na pré-visualização.</summary>
        private void ShowSelected()
        {
            var idx = SelectedIndex;
            // The canvas disposes the bitmap it held when it is given another.
            if (idx >= 0 && idx < _pages.Count)
            {
                // The page's stored encoded bytes are decoded again on every display; the Bitmap
                // reads the stream in its constructor, so the stream can be disposed when the
                // block ends.
                using var ms = new MemoryStream(_pages[idx].EncodedData);
                preview.Image = new Bitmap(ms);
            }
            else preview.Image = null!;
            // Any crop in progress is dropped whenever the shown page changes or nothing is
            // selected.
            if (preview.CropMode) SetCropMode(CropKind.None);
        }
    }
}
