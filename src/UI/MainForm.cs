/*
 * Declares the state and controls of the main window, and its constructor. The state covers pages
 * as they arrive and after processing, the open book and its unsaved flag, the undo and redo
 * stacks, the active side, the cancellation source and the sync gate. Buttons, labels, combo boxes
 * and option boxes are created in their field initializers. The constructor loads the settings
 * first, then builds the layout, fills the combos, copies the settings into the controls, attaches
 * the handlers and sets the edit buttons, in that order. It ends by choosing one user string and
 * using it as the signature in two static places.
 */
using System.Drawing.Drawing2D;
using ElbeBex.Library;
using ElbeBex.Processing;
using ElbeBex.Scanning;
using ElbeBex.Services;

namespace ElbeBex.UI;

public sealed partial class MainForm : Form
{
    // ---------------------------------------------------------------- estado
    private readonly Settings _settings;
    /// <summary>
    /// Stores the caller's list reference as is, without copying it.
    /// </summary>
    private readonly List<string> _startupFiles;

    /// <summary>
    /// These lists are readonly, so each one lives as long as the form and can only be emptied or
    /// refilled in place, never replaced.
    /// </summary>
    private readonly List<RawItem> _raw = new();
    private readonly List<ProcessedPage> _pages = new();
    private readonly List<string> _history = new();

    /// <summary>
    /// These start as null or false and hold nothing until a cancellable job, a scan source or
    /// folder monitoring is started.
    /// </summary>
    private CancellationTokenSource? _cts;
    private TwainScanSource? _twain;
    private bool _monitoring;

    // Livro aberto na Biblioteca (null = folha "sem destino").
    private Book? _book;
    /// <summary>
    /// Nullable delegate, so any call has to guard against null, for example with ?.Invoke().
    /// </summary>
    private Action? _layoutHeader;
    private bool _dirty; // há alterações no livro não salvas
    private bool _fecharSemPerguntar;

    // Desfazer / refazer: cada passo guarda os estados anteriores de algumas
    // páginas (referência imutável ao ProcessedPage.State original). O stack
    // de undo limita a 20 passos.
    private readonly Stack<List<(ProcessedPage page, ProcessedPage.PageState before)>> _undo = new();
    /// <summary>
    /// One undo step is a list of (page, earlier state) pairs, so a single action that changes
    /// several pages is undone as one unit by writing each stored state back to its page.
    /// </summary>
    private readonly Stack<List<(ProcessedPage page, ProcessedPage.PageState before)>> _redo = new();
    /// <summary>
    /// Stack&lt;T&gt; has no built-in capacity, so the 20-step limit is kept only by code that
    /// checks this constant when pushing.
    /// </summary>
    private const int UndoLimit = 20;

    // Lado ativo da sessão: "A" (anverso), "B" ou "" (único).
    private string _activeSide = "";

    // ---------------------------------------------------------------- topo
    private readonly Label lblTitle = new()
    {
        Text = "EvvoTro BookScan",
        Font = new Font("Segoe UI Semibold", 14F),
        ForeColor = Color.White,
        AutoSize = true
    };

    /// <summary>
    /// The text is "v" followed by AppInfo.Version, so a version of 1.2.3 reads v1.2.3.
    /// </summary>
    private readonly Label lblVersion = new()
    {
        Text = "v" + AppInfo.Version,
        Font = Theme.SmallFont,
        ForeColor = Theme.HeaderText,
        AutoSize = true
    };

    private readonly Button btnUpdate = Theme.Solid("Atualização disponível", Theme.Accent, 190, 34);
    /// <summary>
    /// Null until update information has been stored; it pairs with btnUpdate, whose text announces
    /// an available update.
    /// </summary>
    private UpdateClient.Info? _update;

    private readonly Label lblSub = new()
    {
        Text = "EvvoTro LTDA  •  Digitalização e tratamento de páginas — ScanSnap SV600",
        Font = Theme.BaseFont,
        ForeColor = Theme.HeaderText,
        AutoSize = true
    };

    /// <summary>
    /// Starts hidden and empty. With AutoSize and padding of 10 by 6, the colored badge grows with
    /// whatever text is set later.
    /// </summary>
    private readonly Label lblBook = new()
    {
        Text = "",
        Font = Theme.BoldFont,
        ForeColor = Color.White,
        BackColor = Theme.Primary,
        AutoSize = true,
        Visible = false,
        Padding = new Padding(10, 6, 10, 6)
    };

    // Pisca enquanto a pasta monitorada estiver observando o scanner.
    private readonly Label lblMonitorBadge = new()
    {
        Text = "  ●  MONITORANDO A PASTA — aguardando o botão Scan do SV600  ",
        Font = Theme.BoldFont,
        ForeColor = Color.White,
        BackColor = Theme.Success,
        AutoSize = true,
        Visible = false,
        Padding = new Padding(4, 6, 4, 6)
    };

    /// <summary>
    /// Ticks every 650 ms. A Windows Forms timer raises Tick on the UI thread, so its handler can
    /// change the monitor badge directly without Invoke.
    /// </summary>
    private readonly System.Windows.Forms.Timer blink = new() { Interval = 650 };

    /// <summary>
    /// AutoSize is off and the label fills its container. Long status text is therefore clipped to
    /// the free width instead of pushing the other controls aside.
    /// </summary>
    private readonly Label lblStatus = new()
    {
        Text = "Pronto",
        Font = Theme.BaseFont,
        ForeColor = Theme.Text,
        AutoSize = false,
        TextAlign = ContentAlignment.MiddleLeft,
        Dock = DockStyle.Fill
    };

    /// <summary>
    /// A fixed 28 px glyph docked to the left of the status text; its color is the only part that
    /// is meant to vary.
    /// </summary>
    private readonly Label lblStatusIcon = new()
    {
        Text = "●",
        Font = new Font("Segoe UI", 12F),
        ForeColor = Theme.Success,
        AutoSize = false,
        Width = 28,
        TextAlign = ContentAlignment.MiddleCenter,
        Dock = DockStyle.Left
    };

    /// <summary>
    /// Sized at 28 px high, to fit the status row rather than the 40 px main toolbar.
    /// </summary>
    private readonly Button btnHistory = Theme.Outline("Histórico", Theme.Neutral, 100, 28);

    /// <summary>
    /// Marquee style animates with no fixed end and ignores Value, so it only signals that work is
    /// running. The exact percentage belongs to lblPercent.
    /// </summary>
    private readonly ProgressBar progress = new()
    {
        Style = ProgressBarStyle.Marquee,
        Visible = false,
        Width = 140,
        Height = 8,
        Dock = DockStyle.Right,
        MarqueeAnimationSpeed = 25
    };

    // Percentual real (OCR em lote) — aparece ao lado da barra indeterminada.
    private readonly Label lblPercent = new()
    {
        Text = "",
        Font = Theme.BoldFont,
        ForeColor = Theme.Primary,
        AutoSize = false,
        Width = 52,
        TextAlign = ContentAlignment.MiddleRight,
        Dock = DockStyle.Right
    };

    // Biblioteca, sincronização do livro no servidor e licença.
    private readonly Button btnLibrary = Theme.Solid("Biblioteca", Theme.Header, 120, 40);
    /// <summary>
    /// Together with btnLibrary, these are the book and server buttons. They are 40 px high, like
    /// the main action buttons.
    /// </summary>
    private readonly Button btnSync = Theme.Outline("Sincronização", Theme.Header, 130, 40);
    private readonly Button btnLicense = Theme.Outline("Licença", Theme.Neutral, 100, 40);
    private readonly Button btnSaveBook = Theme.Solid("Salvar no livro", Theme.Success, 140, 40);
    private readonly Button btnCloseBook = Theme.Outline("Fechar livro", Theme.Neutral, 120, 40);

    /// <summary>
    /// null! only silences nullable checking. These fields really are null until they are assigned,
    /// so any use before that throws NullReferenceException.
    /// </summary>
    private TableLayoutPanel _root = null!;
    private Control _opts = null!;
    private ScrollHost _optsHost = null!;
    /// <summary>
    /// Created once and readonly; the panels are added to it in place.
    /// </summary>
    private readonly List<Panel> _cards = new();

    // ---------------------------------------------------------------- botões
    private readonly Button btnScan = Theme.Solid("Digitalizar", Theme.Primary, 150, 40);
    private readonly Button btnImport = Theme.Outline("Importar arquivos", Theme.Primary, 150, 40);
    private readonly Button btnOpenFolder = Theme.Outline("Abrir pasta", Theme.Primary, 120, 40);
    private readonly Button btnOpenPdf = Theme.Outline("Abrir PDF", Theme.Primary, 110, 40);
    private readonly Button btnReprocess = Theme.Outline("Reprocessar", Theme.Neutral, 130, 40);
    private readonly Button btnSaveJpg = Theme.Solid("Salvar JPG", Theme.Success, 130, 40);
    private readonly Button btnSavePdf = Theme.Solid("Salvar PDF", Theme.Darken(Theme.Success, 0.2f), 130, 40);
    /// <summary>
    /// Uses the warning color so it stands apart from the other actions in the row.
    /// </summary>
    private readonly Button btnCancel = Theme.Solid("Cancelar", Theme.Warning, 120, 40);
    private readonly Button btnClear = Theme.Outline("Limpar tudo", Theme.Danger, 120, 40);

    // ----------------------------------------------- painel lateral redimensionável
    private const int SidebarMin = 300;
    /// <summary>
    /// Together with SidebarMin, this sets the side panel width limits of 300 to 640 px. SplitterW
    /// is the 7 px width of the drag strip between the panel and the content.
    /// </summary>
    private const int SidebarMax = 640;
    private const int SplitterW = 7;

    /// <summary>
    /// Painted the same color as the background, so only the SizeWE cursor shows that the strip can
    /// be dragged sideways.
    /// </summary>
    private readonly Panel sideSplitter = new()
    {
        Dock = DockStyle.Fill,
        Cursor = Cursors.SizeWE,
        BackColor = Theme.Bg,
        Margin = new Padding(0)
    };

    /// <summary>
    /// A drag records the pointer X and the panel width at the moment it starts. Later positions
    /// can then be taken as offsets from that point, instead of adding up each small mouse move.
    /// </summary>
    private bool _splitDragging;
    private int _splitStartX;
    private int _splitStartWidth;

    private readonly Button btnSideHide = Theme.Outline("Ocultar painel", Theme.Neutral, 110, 28);
    /// <summary>
    /// A 40 px button matching the main toolbar, so the panel can be brought back after btnSideHide
    /// has hidden it.
    /// </summary>
    private readonly Button btnSideShow = Theme.Outline("☰ Painel", Theme.Neutral, 90, 40);

    // ---------------------------------------------------------------- prévia / abas
    private const int ThumbsMin = 170, ThumbsMax = 560;

    /// <summary>
    /// Works like sideSplitter, but for the thumbnail column, which has its own width limits of 170
    /// to 560 px set by ThumbsMin and ThumbsMax.
    /// </summary>
    private readonly Panel thumbsSplitter = new()
    {
        Dock = DockStyle.Fill,
        Cursor = Cursors.SizeWE,
        BackColor = Theme.Bg,
        Margin = new Padding(0)
    };

    /// <summary>
    /// Same three-part drag record as the side splitter. It is kept separate so the two drags
    /// cannot mix their start values.
    /// </summary>
    private bool _thumbsDragging;
    private int _thumbsStartX;
    private int _thumbsStartWidth;

    // A prévia vive toda dentro de uma aba "Processar" — o resto do espaço abaixo
    // fica livre para configurar a digitalização (TWAIN, monitoramento, DPI…)
    // sem brigar com a imagem; o recorte segue enquadrado por uma faixa de
    // ferramentas própria, sempre visível.
    private readonly Button btnUndo = Theme.Tool("↶ Desfazer", Theme.Neutral, 100);
    private readonly Button btnRedo = Theme.Tool("↷ Refazer", Theme.Neutral, 100);
    private readonly Button btnCrop = Theme.Tool("Recortar", Theme.Accent, 100);
    private readonly Button btnCropApply = Theme.Tool("Aplicar nesta página", Theme.Success, 150);
    private readonly Button btnCropCancel = Theme.Tool("Cancelar", Theme.Neutral, 90);
    private readonly Button btnCropStraight = Theme.Tool("Bordas retas", Theme.Neutral, 110);
    /// <summary>
    /// The width reuses ThumbsMin (170 px), so changing the thumbnail minimum also resizes this
    /// button.
    /// </summary>
    private readonly Button btnCropApplySel = Theme.Tool("Aplicar às selecionadas", Theme.Info, ThumbsMin);
    private readonly Button btnBlank = Theme.Tool("Páginas em branco", Theme.Warning, 150);
    private readonly Button btnZoomOut = Theme.Tool("−", Theme.Neutral, 40);
    private readonly Button btnZoomIn = Theme.Tool("+", Theme.Neutral, 40);
    private readonly Button btnZoomFit = Theme.Tool("Ajustar", Theme.Neutral, 80);
    private readonly Button btnZoom100 = Theme.Tool("100%", Theme.Neutral, 64);
    /// <summary>
    /// The top margin of 9 lines its text up with the tool buttons in the same row; lblPageInfo
    /// uses the same value.
    /// </summary>
    private readonly Label lblZoom = new()
    {
        Font = Theme.SmallFont,
        ForeColor = Theme.Muted,
        AutoSize = true,
        Margin = new Padding(4, 9, 0, 0),
        Text = "ajustado"
    };

    // Recorte por conteúdo — remove borda branca, manchas e ruído (sem girar)
    private readonly Button btnTrimContent = Theme.Tool("Aparar bordas", Theme.Accent, 120);
    private readonly Button btnDewarp = Theme.Tool("Aplanar papel", Theme.Info, 120);
    private readonly Button btnEnhance = Theme.Tool("Texto nítido", Theme.Success, 110);
    private readonly Button btnDigitize = Theme.Tool("Nato-digital (OCR)", Theme.Primary, 150);
    private readonly Button btnSplitV = Theme.Tool("Dividir | esq + dir", Theme.Info, 140);
    private readonly Button btnSplitH = Theme.Tool("Dividir — sup + inf", Theme.Info, 140);
    private readonly Button btnRotL = Theme.Tool("↶ Girar", Theme.Neutral, 80);
    private readonly Button btnRotR = Theme.Tool("Girar ↷", Theme.Neutral, 80);
    /// <summary>
    /// Buttons for moving a page up or down in order. They are only 44 px wide because they show a
    /// single arrow.
    /// </summary>
    private readonly Button btnUp = Theme.Tool("▲", Theme.Neutral, 44);
    private readonly Button btnDown = Theme.Tool("▼", Theme.Neutral, 44);
    private readonly Button btnDelete = Theme.Tool("Excluir", Theme.Danger, 90);
    private readonly Button btnDuplicate = Theme.Tool("Duplicar", Theme.Neutral, 90);

    // Menu de contexto do thumb (clique direito na prévia)
    private readonly ContextMenuStrip thumbMenu = new()
    {
        ShowImageMargin = false,
        Font = Theme.BaseFont
    };
    /// <summary>
    /// Has no starting text; its 10 px left margin separates it from the tool buttons before it.
    /// </summary>
    private readonly Label lblPageInfo = new()
    {
        Font = Theme.SmallFont,
        ForeColor = Theme.Muted,
        AutoSize = true,
        Margin = new Padding(10, 9, 0, 0)
    };

    // ---------------------------------------------------------------- digitalizar
    private readonly ComboBox cbSource = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    /// <summary>
    /// Both lists use DropDownList, so only items that were added can be chosen, and typed text is
    /// not allowed.
    /// </summary>
    private readonly ComboBox cbTwainSource = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly Button btnRefreshTwain = Theme.Outline("↻", Theme.Neutral, 34, 26);
    /// <summary>
    /// The arrows step 100, 150, and so on up to 600. A typed value such as 320 is still accepted,
    /// because NumericUpDown only enforces Minimum and Maximum.
    /// </summary>
    private readonly NumericUpDown nudDpi = new() { Minimum = 100, Maximum = 600, Increment = 50 };

    // ---------------------------------------------------------------- pasta monitorada
    private readonly TextBox txtWatch = new();
    private readonly Button btnWatch = Theme.Outline("...", Theme.Neutral, 34, 26);
    private readonly CheckBox chkImportExisting = new() { Text = "Incluir arquivos já existentes na pasta" };
    private readonly CheckBox chkWatchSub = new() { Text = "Monitorar também as subpastas (recomendado)" };
    /// <summary>
    /// A wide button (290 px) that spans the options column, like the batch and interleave buttons
    /// below.
    /// </summary>
    private readonly Button btnWatchTest = Theme.Outline("Testar pasta monitorada", Theme.Info, 290, 30);
    private readonly CheckBox chkContinuous = new() { Text = "Monitorar continuamente (botão Scan do SV600)" };
    private readonly ComboBox cbBatch = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    /// <summary>
    /// Leaving this box checked means files are removed from the watched folder after import. It is
    /// offered as an option because that cannot be reversed from here.
    /// </summary>
    private readonly CheckBox chkDeleteWatched = new() { Text = "Apagar arquivo da pasta após importar" };
    private readonly CheckBox chkKeepRaw = new() { Text = "Guardar imagens brutas (diagnóstico)" };

    // ---------------------------------------------------------------- processamento
    private readonly CheckBox chkBypass = new() { Text = "Usar as imagens como vêm do scanner (sem nenhum tratamento)" };
    /// <summary>
    /// The page mode, color and batch combos all start empty and take their items later.
    /// </summary>
    private readonly ComboBox cbPageMode = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly CheckBox chkAutoCrop = new() { Text = "Recorte automático da folha" };
    private readonly CheckBox chkPerspective = new() { Text = "Correção de perspectiva" };
    private readonly CheckBox chkDeskew = new() { Text = "Endireitar (deskew)" };
    private readonly CheckBox chkTrim = new() { Text = "Limpar bordas escuras" };
    private readonly CheckBox chkLight = new() { Text = "Uniformizar iluminação" };
    private readonly CheckBox chkGutter = new() { Text = "Remover sombra da lombada (livro)" };
    private readonly NumericUpDown nudMargin = new() { Minimum = 0, Maximum = 100 };
    /// <summary>
    /// Allows 0 to 45 with one decimal place, stepping by 0.5, for example 2.0, 2.5, 3.0.
    /// </summary>
    private readonly NumericUpDown nudTrimMax = new() { Minimum = 0, Maximum = 45, DecimalPlaces = 1, Increment = 0.5m };
    /// <summary>
    /// Allows 0.05 to 5.00 with two decimal places, stepping by 0.05. The minimum of 0.05 means
    /// zero can never be entered.
    /// </summary>
    private readonly NumericUpDown nudBlank = new() { Minimum = 0.05m, Maximum = 5.0m, DecimalPlaces = 2, Increment = 0.05m };
    /// <summary>
    /// Allows 1 to 50 with one decimal place. The default increment of 1 applies, because none is
    /// set.
    /// </summary>
    private readonly NumericUpDown nudMinArea = new() { Minimum = 1, Maximum = 50, DecimalPlaces = 1 };
    private readonly ComboBox cbColor = new() { DropDownStyle = ComboBoxStyle.DropDownList };

    // ---------------------------------------------------------------- lados (A/B) e intercalação
    private readonly Button btnSideA = Theme.Solid("Lado A (anverso)", Theme.Primary, 140, 34);
    /// <summary>
    /// Side B uses a different color from side A, so the active side can be told apart at a glance.
    /// </summary>
    private readonly Button btnSideB = Theme.Solid("Lado B (verso)", Theme.Info, 140, 34);
    private readonly Button btnSideOff = Theme.Outline("Desligar", Theme.Neutral, 90, 34);
    /// <summary>
    /// Applies when side B pages come in reverse order. Interleaving needs them in forward order to
    /// pair A1 with B1.
    /// </summary>
    private readonly CheckBox chkSideBRev = new() { Text = "Lado B digitalizado da última folha para a primeira" };
    /// <summary>
    /// The label shows the result order: the first page of A, then the first of B, and so on.
    /// </summary>
    private readonly Button btnInterleave = Theme.Solid("Intercalar A/B (A1, B1, A2, B2...)", Theme.Accent, 290, 36);
    private readonly Label lblSides = new()
    {
        Text = "Nenhum lado ativo",
        Font = Theme.BoldFont,
        ForeColor = Theme.Muted,
        AutoSize = true,
        Margin = new Padding(0, 6, 0, 2)
    };

    // ---------------------------------------------------------------- lote do computador
    private readonly ComboBox cbBatchSplit = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly CheckBox chkBatchSub = new() { Text = "Incluir subpastas" };
    private readonly CheckBox chkBatchProcess = new() { Text = "Aplicar processamento automático ao carregar" };
    private readonly CheckBox chkBatchAutoSave = new() { Text = "Salvar na pasta de saída ao terminar" };
    private readonly ComboBox cbBatchFormat = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    /// <summary>
    /// Spans the full 290 px options width, like the other single-action option buttons.
    /// </summary>
    private readonly Button btnBatchStart = Theme.Solid("Iniciar recorte em lote", Theme.Accent, 290, 36);

    // ---------------------------------------------------------------- saída
    private readonly NumericUpDown nudQuality = new() { Minimum = 30, Maximum = 100 };
    /// <summary>
    /// nudQuality above is limited to 30 to 100. txtOut and btnOut form a path box with its browse
    /// button.
    /// </summary>
    private readonly TextBox txtOut = new();
    private readonly Button btnOut = Theme.Outline("...", Theme.Neutral, 34, 26);
    private readonly TextBox txtPrefix = new();
    private readonly CheckBox chkAskWhere = new() { Text = "Perguntar onde salvar ao clicar em Salvar" };

    // ---------------------------------------------------------------- direita
    private readonly CropPreview preview = new() { Dock = DockStyle.Fill };
    /// <summary>
    /// The thumbnail strip fills the column whose width thumbsSplitter controls.
    /// </summary>
    private readonly ThumbStrip thumbs = new() { Dock = DockStyle.Fill };
    private readonly Label lblCount = new()
    {
        Text = "0 páginas",
        Font = Theme.BoldFont,
        ForeColor = Theme.Header,
        AutoSize = true
    };

    /// <summary>
    /// SemaphoreSlim(1, 1) lets one holder in at a time, so sync work runs one job after another.
    /// Each wait must be paired with a Release, or every later wait blocks.
    /// </summary>
    private readonly SemaphoreSlim _syncGate = new(1, 1);

    // ---------------------------------------------------------------- construtor
    public MainForm(List<string> startupFiles)
    {
        // Loaded before anything else, because SettingsToUi and the user selection at the end read
        // _settings.
        _settings = Settings.Load();
        _startupFiles = startupFiles;

        Text = AppInfo.Title;
        // Width, Height and the centered position only take effect when the maximized window is
        // restored; the window still opens maximized.
        Width = 1400;
        Height = 860;
        StartPosition = FormStartPosition.CenterScreen;
        WindowState = FormWindowState.Maximized;
        // The window cannot be resized below 960 by 600, whatever size it is restored to.
        MinimumSize = new Size(960, 600);
        BackColor = Theme.Bg;
        Font = Theme.BaseFont;
        Icon = LoadIcon();

        // The controls already exist as field initializers. These calls arrange them, give the
        // combos their items, load the stored values, and only then attach the handlers and set
        // the buttons' enabled state.
        BuildLayout();
        FillCombos();
        SettingsToUi();
        WireEvents();
        UpdateEditButtons();

        // Livro do servidor (BookScan): assinatura do "scanner" que grava as
        // edições feitas aqui = nome do Utilizador da sincronização.
        BookStore.CurrentUser = _settings.SyncUserName.Length > 0 ? _settings.SyncUserName : _settings.SyncUser;
        // Both statics get the same string. An empty display name falls back to the sync login.
        // The value is fixed here, so a later change to the settings needs both assignments made
        // again.
        ProcessedPage.CurrentScanner = BookStore.CurrentUser;
    }

    /// <summary>
    /// Gives a null icon when Assets\app.ico, under the application base folder, is missing, and
    /// also when reading it throws. Building the form never fails because of the icon.
    /// </summary>
    private static Icon? LoadIcon()
    {
        try
        {
            string ico = Path.Combine(AppContext.BaseDirectory, "Assets", "app.ico");
            // The File.Exists check covers the usual missing-file case without an exception. The
            // catch covers a file that exists but cannot be loaded.
            return File.Exists(ico) ? new Icon(ico) : null;
        }
        catch
        {
            return null;
        }
    }
}
