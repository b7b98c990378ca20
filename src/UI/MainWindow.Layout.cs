/*
 * Builds the whole main window in code and then connects its named controls to private fields.
 * BuildLayout creates a four-row root grid: a header, a wrapping toolbar, a three-pane main area
 * with splitters, and a status bar. Each control that later code needs gets a name and is
 * registered in a fresh NameScope, which is attached to the window at the end. InitializeComponent
 * runs BuildLayout first. It then walks the class's private instance fields by reflection and
 * copies in the control whose registered name and type match each field, so the field name and the
 * registered name string are the only link between this layout and the rest of the class.
 */
using System;
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;

namespace ElbeBex.UI;

public partial class MainWindow : Window
{
    // Controls named in BuildLayout that the code uses; InitializeComponent fills each from the name scope.
    private Button btnUpdate = null!, btnSaveJpg = null!, btnSavePdf = null!, btnLibrary = null!, btnSaveBook = null!, btnCloseBook = null!,
        btnScan = null!, btnImport = null!, btnOpenFolder = null!, btnOpenPdf = null!, btnReprocess = null!, btnCancel = null!, btnClear = null!,
        btnSync = null!, btnLicense = null!, btnToolbarToggle = null!, btnWatch = null!, btnWatchTest = null!, btnSideA = null!, btnSideB = null!,
        btnSideOff = null!, btnInterleave = null!, btnBatchStart = null!, btnOut = null!, btnUndo = null!, btnRedo = null!, btnCrop = null!,
        btnCropStraight = null!, btnCropApply = null!, btnCropApplySel = null!, btnCropCancel = null!, btnSplitV = null!, btnSplitH = null!,
        btnRotL = null!, btnRotR = null!, btnUp = null!, btnDown = null!, btnDuplicate = null!, btnDelete = null!, btnDigitize = null!,
        btnEnhance = null!, btnDewarp = null!, btnTrimContent = null!, btnBlank = null!, btnZoomOut = null!, btnZoomIn = null!, btnZoomFit = null!,
        btnZoom100 = null!, btnEditToggle = null!;
    private TextBlock lblVersion = null!, lblBook = null!, lblSides = null!, lblZoom = null!, lblPageInfo = null!, lblCount = null!,
        lblStatusIcon = null!, lblStatus = null!, lblPercent = null!;
    private CheckBox chkWatchSub = null!, chkImportExisting = null!, chkContinuous = null!, chkDeleteWatched = null!, chkSideBRev = null!,
        chkBatchSub = null!, chkBatchProcess = null!, chkBatchAutoSave = null!, chkBypass = null!, chkAutoCrop = null!, chkPerspective = null!,
        chkDeskew = null!, chkTrim = null!, chkLight = null!, chkGutter = null!, chkAskWhere = null!;
    /// <summary>
    /// No combo gets a selection in BuildLayout, so SelectedIndex starts at -1 until other code
    /// sets it. An item's index is its position in the MakeCombo argument list.
    /// </summary>
    private ComboBox cbBatch = null!, cbBatchSplit = null!, cbBatchFormat = null!, cbPageMode = null!, cbColor = null!;
    /// <summary>
    /// Range, step and display format of each come from its MakeNumber call in BuildLayout; for
    /// example, nudQuality accepts 30 to 100 in steps of 1.
    /// </summary>
    private NumericUpDown nudTrimMax = null!, nudMargin = null!, nudMinArea = null!, nudBlank = null!, nudQuality = null!;
    private TextBox txtWatch = null!, txtOut = null!, txtPrefix = null!;
    /// <summary>
    /// bookBadge and monitorBadge, like toolbarScroll, editScroll and thumbs, share their names
    /// with locals in BuildLayout. Inside that method the names refer to the locals, and these
    /// fields stay null until InitializeComponent copies the controls in.
    /// </summary>
    private Border bookBadge = null!, monitorBadge = null!;
    private ScrollViewer toolbarScroll = null!, editScroll = null!;
    private ContentControl previewHost = null!;
    private ListBox thumbs = null!;
    /// <summary>
    /// Its range is 0 to 100, so values written to it are percentages; it starts hidden.
    /// </summary>
    private ProgressBar progress = null!;

    /// <summary>
    /// BuildLayout must run first, because it is what attaches the NameScope that GetNameScope
    /// reads. The loop visits every private instance field of MainWindow, including those declared
    /// in other parts of this partial class, and looks up a control under the field's exact name.
    /// It assigns the control only if the field's type accepts it, so a field with no registered
    /// name, or one whose registered control is of another type, is silently left null and fails
    /// only when first used.
    /// </summary>
    private void InitializeComponent()
    {
        BuildLayout();
        var scope = NameScope.GetNameScope(this)!;
        foreach (var f in typeof(MainWindow).GetFields(BindingFlags.Instance | BindingFlags.NonPublic))
            if (scope.Find(f.Name) is { } c && f.FieldType.IsInstanceOfType(c)) f.SetValue(this, c);
    }

    /// <summary>
    /// Builds the control tree top-down and sets the window's own properties. Some registered names
    /// (lblSubtitle, toolbarWrap, editWrap) have no matching field, so they stay reachable only
    /// through the name scope.
    /// </summary>
    private void BuildLayout()
    {
        // Every Named call below registers into this single scope, so each control name must be
        // unique across the whole window.
        var scope = new NameScope();

        // Sets Name and registers the element under the same string, then returns it so the call
        // can sit inline in an initializer or a Children.Add. That string is what
        // InitializeComponent matches against field names.
        T Named<T>(T element, string name) where T : StyledElement
        {
            element.Name = name;
            scope.Register(name, element);
            return element;
        }

        // Creates a named button with text content and margin, and adds each string in classes as
        // a style class for style selectors to match. For example, btnSavePdf gets the classes
        // solid and success and a zero margin.
        Button MakeButton(string name, string content, Thickness margin, params string[] classes)
        {
            var button = Named(new Button(), name);
            foreach (var cls in classes)
                button.Classes.Add(cls);
            button.Content = content;
            button.Margin = margin;
            return button;
        }

        // Section heading with the title class and 4 px of space below. It is not registered, so
        // code can't reach it by name.
        TextBlock MakeTitle(string text)
        {
            var block = new TextBlock { Text = text, Margin = new Thickness(0, 0, 0, 4) };
            block.Classes.Add("title");
            return block;
        }

        // With spaced set, the caption gets 6 px above it to separate it from the control before.
        // Captions are unnamed, so their text is fixed once built.
        TextBlock MakeCaption(string text, bool spaced)
        {
            var block = new TextBlock { Text = text };
            block.Classes.Add("caption");
            if (spaced)
                block.Margin = new Thickness(0, 6, 0, 0);
            return block;
        }

        // With spaced set, the check box gets the same 6 px top margin as a spaced caption.
        // IsChecked is not set here, so each box starts unchecked unless other code changes it.
        CheckBox MakeCheck(string name, string content, bool spaced)
        {
            var check = Named(new CheckBox { Content = content }, name);
            if (spaced)
                check.Margin = new Thickness(0, 6, 0, 0);
            return check;
        }

        // Wraps each string in a ComboBoxItem in the given order, so the first string is index 0.
        // No item is selected here.
        ComboBox MakeCombo(string name, params string[] items)
        {
            var combo = Named(new ComboBox(), name);
            foreach (var item in items)
                combo.Items.Add(new ComboBoxItem { Content = item });
            return combo;
        }

        // Sets the value bounds, the step of the spinner arrows and the display format. For
        // nudTrimMax (0, 45, 0.5, "0.0"), each click moves the value by 0.5 and it shows one
        // decimal, e.g. 12.5; nudBlank's "0.00" shows two, e.g. 0.05.
        NumericUpDown MakeNumber(string name, decimal minimum, decimal maximum, decimal increment, string format)
        {
            return Named(new NumericUpDown
            {
                Minimum = minimum,
                Maximum = maximum,
                Increment = increment,
                FormatString = format
            }, name);
        }

        // Wraps a section's StackPanel in a Border with the card class. The settings cards stack
        // in the left column in the order they are created.
        Border MakeCard(StackPanel content)
        {
            var card = new Border { Child = content };
            card.Classes.Add("card");
            return card;
        }

        // Width and Height give the restored size, but the window opens maximized. MinWidth and
        // MinHeight (960×600) bound how small it can be resized.
        Title = "EvvoTro BookScan";
        // The icon is read from the app.png asset in the ElbeBex assembly. If that resource is
        // absent, AssetLoader.Open throws while the window is being built.
        Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://ElbeBex/Assets/app.png")));
        Width = 1380;
        Height = 860;
        MinWidth = 960;
        MinHeight = 600;
        WindowState = WindowState.Maximized;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        // Root rows: a 60 px header; the toolbar sized to its content, which grows when the wrap
        // panel needs another row; the main area taking all remaining height; and a 36 px status
        // bar.
        var root = new Grid { RowDefinitions = new RowDefinitions("60,Auto,*,36") };
        Content = root;

        // Header
        var header = new Border
        {
            Background = this.FindResource("NavyBrush") as IBrush,
            Padding = new Thickness(16, 8, 16, 8)
        };
        // The as cast leaves Background null when NavyBrush doesn't resolve to a brush. The same
        // lookup colors lblCount further down.
        Grid.SetRow(header, 0);
        root.Children.Add(header);

        // The title takes the leftover width, while the header buttons, book badge and monitor
        // badge each get only the width they need. A hidden badge measures to zero, so its Auto
        // column collapses until the badge is shown.
        var headerGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto,Auto") };
        header.Child = headerGrid;

        // It has no Grid.SetColumn call, so the title stack sits in column 0.
        var titleStack = new StackPanel();
        headerGrid.Children.Add(titleStack);

        var titleRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        titleStack.Children.Add(titleRow);
        titleRow.Children.Add(new TextBlock
        {
            Text = "EvvoTro BookScan",
            FontSize = 20,
            FontWeight = FontWeight.SemiBold,
            Foreground = Brush.Parse("#FFFFFF")
        });

        // Its text is not set here. The hand cursor and tooltip present it as clickable, but this
        // method attaches no click handling.
        var versionLabel = Named(new TextBlock
        {
            FontSize = 11,
            Foreground = Brush.Parse("#E2E8F0"),
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 0, 3),
            Cursor = new Cursor(StandardCursorType.Hand)
        }, "lblVersion");
        ToolTip.SetTip(versionLabel, "Clique para verificar atualizações");
        titleRow.Children.Add(versionLabel);

        // lblSubtitle is registered but has no matching field, so InitializeComponent doesn't copy
        // it anywhere.
        titleStack.Children.Add(Named(new TextBlock
        {
            Text = "EvvoTro LTDA  •  Digitalização e tratamento de páginas — ScanSnap SV600",
            FontSize = 12,
            Foreground = Brush.Parse("#E2E8F0")
        }, "lblSubtitle"));

        var headerButtons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 10, 0)
        };
        Grid.SetColumn(headerButtons, 1);
        headerGrid.Children.Add(headerButtons);

        // btnUpdate starts hidden. Column 1 is Auto, so showing it widens that column and takes
        // width from the star-sized title column.
        var updateButton = MakeButton("btnUpdate", "Atualização disponível", new Thickness(0), "solid", "accent");
        updateButton.IsVisible = false;
        headerButtons.Children.Add(updateButton);
        headerButtons.Children.Add(MakeButton("btnSaveJpg", "Salvar JPG", new Thickness(0), "solid", "success"));
        headerButtons.Children.Add(MakeButton("btnSavePdf", "Salvar PDF", new Thickness(0), "solid", "success"));

        // This local shadows the bookBadge field. It starts hidden, with an empty lblBook as its
        // only child.
        var bookBadge = Named(new Border
        {
            IsVisible = false,
            Background = Brush.Parse("#2563EB"),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(10, 6, 10, 6),
            Margin = new Thickness(0, 0, 10, 0),
            VerticalAlignment = VerticalAlignment.Center
        }, "bookBadge");
        Grid.SetColumn(bookBadge, 2);
        bookBadge.Child = Named(new TextBlock
        {
            Foreground = Brush.Parse("#FFFFFF"),
            FontWeight = FontWeight.SemiBold
        }, "lblBook");
        headerGrid.Children.Add(bookBadge);

        // The badge's text is unnamed and fixed, so showing or hiding monitorBadge is the only
        // change code can make to it.
        var monitorBadge = Named(new Border
        {
            IsVisible = false,
            Background = Brush.Parse("#16A34A"),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(10, 6, 10, 6),
            VerticalAlignment = VerticalAlignment.Center
        }, "monitorBadge");
        Grid.SetColumn(monitorBadge, 3);
        monitorBadge.Child = new TextBlock
        {
            Text = "●  MONITORANDO A PASTA — aguardando o botão Scan do SV600",
            Foreground = Brush.Parse("#FFFFFF"),
            FontWeight = FontWeight.SemiBold
        };
        headerGrid.Children.Add(monitorBadge);

        // Toolbar
        var toolbarGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(10, 8, 10, 4)
        };
        Grid.SetRow(toolbarGrid, 1);
        root.Children.Add(toolbarGrid);

        // Both scroll bars are disabled, so the content is held to the viewport width. The
        // WrapPanel therefore wraps buttons onto new rows instead of scrolling sideways, and the
        // Auto toolbar row grows to show them.
        var toolbarScroll = Named(new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled
        }, "toolbarScroll");
        toolbarGrid.Children.Add(toolbarScroll);

        var toolbarWrap = Named(new WrapPanel(), "toolbarWrap");
        toolbarScroll.Content = toolbarWrap;

        // These margins give right and bottom spacing between wrapped buttons. gap12 ends a group
        // (after btnCloseBook, btnReprocess and btnClear), while gap4 separates buttons within a
        // group.
        var gap4 = new Thickness(0, 0, 4, 4);
        var gap12 = new Thickness(0, 0, 12, 4);

        toolbarWrap.Children.Add(MakeButton("btnLibrary", "Biblioteca", gap4, "solid", "navy"));
        // btnSaveBook and btnCloseBook start hidden, so until other code shows them the scanning
        // buttons follow Biblioteca directly.
        var saveBookButton = MakeButton("btnSaveBook", "Salvar no livro", gap4, "solid", "success");
        saveBookButton.IsVisible = false;
        toolbarWrap.Children.Add(saveBookButton);
        var closeBookButton = MakeButton("btnCloseBook", "Fechar livro", gap12, "outline");
        closeBookButton.IsVisible = false;
        toolbarWrap.Children.Add(closeBookButton);
        toolbarWrap.Children.Add(MakeButton("btnScan", "Monitorar pasta", gap4, "solid", "primary"));
        toolbarWrap.Children.Add(MakeButton("btnImport", "Importar arquivos", gap4, "outline"));
        toolbarWrap.Children.Add(MakeButton("btnOpenFolder", "Abrir pasta", gap4, "outline"));
        toolbarWrap.Children.Add(MakeButton("btnOpenPdf", "Abrir PDF", gap4, "outline"));
        toolbarWrap.Children.Add(MakeButton("btnReprocess", "Reprocessar", gap12, "outline"));
        // btnCancel is created disabled.
        var cancelButton = MakeButton("btnCancel", "Cancelar", gap4, "solid", "warning");
        cancelButton.IsEnabled = false;
        toolbarWrap.Children.Add(cancelButton);
        toolbarWrap.Children.Add(MakeButton("btnClear", "Limpar tudo", gap12, "outline"));
        toolbarWrap.Children.Add(MakeButton("btnSync", "Sincronização", gap4, "outline"));
        toolbarWrap.Children.Add(MakeButton("btnLicense", "Licença", gap4, "outline"));

        // The toggle sits outside the scroll viewer in column 1. It is top-aligned so it stays
        // level with the first row as the wrap panel adds rows, and ▴ is its initial content.
        var toolbarToggle = MakeButton("btnToolbarToggle", "▴", new Thickness(6, 0, 0, 0), "outline", "tool");
        Grid.SetColumn(toolbarToggle, 1);
        toolbarToggle.VerticalAlignment = VerticalAlignment.Top;
        ToolTip.SetTip(toolbarToggle, "Recolher / expandir os botões");
        toolbarGrid.Children.Add(toolbarToggle);

        // Main area
        var mainGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("360,4,*,4,210"),
            Margin = new Thickness(10, 0, 10, 8)
        };
        // Main columns: 360 px of settings, a 4 px splitter, the editor taking the rest, another 4
        // px splitter, and 210 px of thumbnails. Dragging a splitter resizes the columns on either
        // side of it; widening the settings by 40 px narrows the editor by 40 px.
        Grid.SetRow(mainGrid, 2);
        root.Children.Add(mainGrid);

        // It keeps the default vertical scrolling, so the stacked cards scroll when they are
        // taller than the main row.
        var settingsScroll = new ScrollViewer();
        Grid.SetColumn(settingsScroll, 0);
        mainGrid.Children.Add(settingsScroll);

        // The 6 px right margin keeps the cards clear of the vertical scroll bar.
        var settingsStack = new StackPanel { Margin = new Thickness(0, 0, 6, 0) };
        settingsScroll.Content = settingsStack;

        // Acquisition card
        var acquisition = new StackPanel();
        settingsStack.Children.Add(MakeCard(acquisition));
        acquisition.Children.Add(MakeTitle("Aquisição"));
        acquisition.Children.Add(MakeCaption("Pasta monitorada (ScanSnap Home)", false));

        // The button is docked right and added first. The TextBox added last fills the remaining
        // width because a DockPanel fills with its last child by default, so swapping the two Add
        // calls would let the button fill instead.
        var watchDock = new DockPanel();
        var watchButton = MakeButton("btnWatch", "...", new Thickness(4, 0, 0, 0), "outline", "tool");
        DockPanel.SetDock(watchButton, Dock.Right);
        watchDock.Children.Add(watchButton);
        watchDock.Children.Add(Named(new TextBox(), "txtWatch"));
        acquisition.Children.Add(watchDock);

        // Stretched so the button spans the card's full width rather than its text width.
        var watchTestButton = MakeButton("btnWatchTest", "Testar pasta monitorada", new Thickness(0, 6, 0, 0), "outline", "tool");
        watchTestButton.HorizontalAlignment = HorizontalAlignment.Stretch;
        acquisition.Children.Add(watchTestButton);

        acquisition.Children.Add(MakeCheck("chkWatchSub", "Monitorar também as subpastas (recomendado)", true));
        acquisition.Children.Add(MakeCheck("chkImportExisting", "Incluir arquivos já existentes na pasta", false));
        acquisition.Children.Add(MakeCheck("chkContinuous", "Monitorar continuamente (botão Scan do SV600)", false));
        acquisition.Children.Add(MakeCaption("Ao terminar cada lote", true));
        // Index 0 keeps pages in the list, 1 pairs with JPG and 2 with PDF, following the order of
        // these strings.
        acquisition.Children.Add(MakeCombo("cbBatch",
            "Manter na lista para organizar",
            "Salvar JPG e limpar a lista",
            "Salvar PDF e limpar a lista"));
        acquisition.Children.Add(MakeCheck("chkDeleteWatched", "Apagar arquivo da pasta após importar", true));

        // Large book card
        var largeBook = new StackPanel();
        settingsStack.Children.Add(MakeCard(largeBook));
        largeBook.Children.Add(MakeTitle("Livro grande (frente e verso em 2 passadas)"));
        // TextWrapping lets the long help text break inside the card's width instead of being
        // clipped.
        var sidesHelp = MakeCaption("1) Ative o Lado A e digitalize o anverso de todas as folhas. 2) Vire o livro, ative o Lado B e digitalize os versos. 3) Intercale: A1, B1, A2, B2...", false);
        sidesHelp.TextWrapping = TextWrapping.Wrap;
        largeBook.Children.Add(sidesHelp);

        var sidesWrap = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
        var sideGap = new Thickness(0, 0, 6, 6);
        sidesWrap.Children.Add(MakeButton("btnSideA", "Lado A (anverso)", sideGap, "solid", "primary", "tool"));
        sidesWrap.Children.Add(MakeButton("btnSideB", "Lado B (verso)", sideGap, "solid", "info", "tool"));
        sidesWrap.Children.Add(MakeButton("btnSideOff", "Desligar", sideGap, "outline", "tool"));
        largeBook.Children.Add(sidesWrap);

        // It is built with Named directly, with the caption class added by hand, because
        // MakeCaption doesn't register a name and code must update this label.
        var sidesLabel = Named(new TextBlock { Text = "Nenhum lado ativo", Margin = new Thickness(0, 6, 0, 0) }, "lblSides");
        sidesLabel.Classes.Add("caption");
        largeBook.Children.Add(sidesLabel);
        largeBook.Children.Add(MakeCheck("chkSideBRev", "Lado B digitalizado da última folha para a primeira", false));

        var interleaveButton = MakeButton("btnInterleave", "Intercalar A/B (A1, B1, A2, B2...)", new Thickness(0, 6, 0, 0), "solid", "accent");
        interleaveButton.HorizontalAlignment = HorizontalAlignment.Stretch;
        largeBook.Children.Add(interleaveButton);

        // Batch crop card
        var batch = new StackPanel();
        settingsStack.Children.Add(MakeCard(batch));
        batch.Children.Add(MakeTitle("Recorte em lote (pasta de imagens)"));
        batch.Children.Add(MakeCaption("Sentido do corte", false));
        // Index 0 means no split, 1 a vertical split into left and right, and 2 a horizontal split
        // into top and bottom.
        batch.Children.Add(MakeCombo("cbBatchSplit",
            "Nenhum (só carregar)",
            "Vertical — esquerda + direita",
            "Horizontal — superior + inferior"));
        batch.Children.Add(MakeCheck("chkBatchSub", "Incluir subpastas", true));
        batch.Children.Add(MakeCheck("chkBatchProcess", "Aplicar processamento automático ao carregar", false));
        batch.Children.Add(MakeCheck("chkBatchAutoSave", "Salvar na pasta de saída ao terminar", false));
        batch.Children.Add(MakeCaption("Formato ao salvar", true));
        // Index 0 is JPG, 1 is PNG and 2 is a multipage PDF.
        batch.Children.Add(MakeCombo("cbBatchFormat",
            "JPG (um arquivo por página)",
            "PNG (um arquivo por página)",
            "PDF (multipágina)"));

        var batchStartButton = MakeButton("btnBatchStart", "Iniciar recorte em lote", new Thickness(0, 8, 0, 0), "solid", "accent");
        batchStartButton.HorizontalAlignment = HorizontalAlignment.Stretch;
        batch.Children.Add(batchStartButton);

        // Automatic processing card
        var processing = new StackPanel();
        settingsStack.Children.Add(MakeCard(processing));
        processing.Children.Add(MakeTitle("Processamento automático"));
        // This option is labelled as turning off all treatment, but the controls below remain
        // enabled here.
        processing.Children.Add(MakeCheck("chkBypass", "Usar as imagens como vêm do scanner (sem nenhum tratamento)", false));
        processing.Children.Add(MakeCaption("Tipo de documento", true));
        // Index 0 is a single sheet, 1 an open book split at the spine, and 2 several loose
        // documents.
        processing.Children.Add(MakeCombo("cbPageMode",
            "Folha única (não divide)",
            "Livro aberto — divide a página dupla na lombada",
            "Vários documentos soltos (recorta cada um)"));
        processing.Children.Add(MakeCheck("chkAutoCrop", "Recorte automático da folha", true));
        processing.Children.Add(MakeCheck("chkPerspective", "Correção de perspectiva", false));
        processing.Children.Add(MakeCheck("chkDeskew", "Endireitar (deskew)", false));
        processing.Children.Add(MakeCheck("chkTrim", "Limpar bordas escuras", false));
        processing.Children.Add(MakeCheck("chkLight", "Uniformizar iluminação", false));
        processing.Children.Add(MakeCheck("chkGutter", "Remover sombra da lombada (livro)", false));
        processing.Children.Add(MakeCaption("Limite da limpeza de bordas por lado (%)", true));
        // Percent per side from 0 to 45 in steps of 0.5, shown with one decimal.
        processing.Children.Add(MakeNumber("nudTrimMax", 0m, 45m, 0.5m, "0.0"));
        processing.Children.Add(MakeCaption("Margem interna (px)", true));
        processing.Children.Add(MakeNumber("nudMargin", 0m, 100m, 1m, "0"));
        processing.Children.Add(MakeCaption("Área mínima da folha (%)", true));
        // The lower bound of 1 keeps the minimum sheet area above zero; the step is 0.5 up to 50.
        processing.Children.Add(MakeNumber("nudMinArea", 1m, 50m, 0.5m, "0.0"));
        processing.Children.Add(MakeCaption("Cor", true));
        processing.Children.Add(MakeCombo("cbColor", "Colorido", "Tons de cinza", "Preto e branco"));
        processing.Children.Add(MakeCaption("Página em branco: máximo de tinta (%)", true));
        // Maximum ink percentage from 0.05 to 5 in steps of 0.05, with two decimals, so the
        // smallest setting is 0.05 rather than 0.
        processing.Children.Add(MakeNumber("nudBlank", 0.05m, 5m, 0.05m, "0.00"));

        // Output card
        var output = new StackPanel();
        settingsStack.Children.Add(MakeCard(output));
        output.Children.Add(MakeTitle("Saída"));
        output.Children.Add(MakeCaption("Qualidade JPEG", false));
        // JPEG quality is limited to 30 through 100 in whole steps.
        output.Children.Add(MakeNumber("nudQuality", 30m, 100m, 1m, "0"));
        output.Children.Add(MakeCaption("Pasta de saída", true));

        // Same docking as the watch folder row: the button goes right and the TextBox added last
        // fills the rest.
        var outDock = new DockPanel();
        var outButton = MakeButton("btnOut", "...", new Thickness(4, 0, 0, 0), "outline", "tool");
        DockPanel.SetDock(outButton, Dock.Right);
        outDock.Children.Add(outButton);
        outDock.Children.Add(Named(new TextBox(), "txtOut"));
        output.Children.Add(outDock);

        output.Children.Add(MakeCaption("Prefixo do arquivo", true));
        output.Children.Add(Named(new TextBox(), "txtPrefix"));
        output.Children.Add(MakeCheck("chkAskWhere", "Perguntar onde salvar ao clicar em Salvar", true));

        // Placed in the 4 px column 1 with a Width of 4, so it fills that gap exactly.
        var leftSplitter = new GridSplitter { Background = Brush.Parse("#CBD5E1"), Width = 4 };
        Grid.SetColumn(leftSplitter, 1);
        mainGrid.Children.Add(leftSplitter);

        // Editor
        var editorGrid = new Grid { RowDefinitions = new RowDefinitions("Auto,*") };
        // Editor rows: the edit bar sized to its content on top and the preview filling the rest.
        Grid.SetColumn(editorGrid, 2);
        mainGrid.Children.Add(editorGrid);

        // This repeats the toolbar pattern: a wrapping button area in the star column and a
        // collapse toggle in the Auto column.
        var editBar = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(0, 0, 0, 4)
        };
        Grid.SetRow(editBar, 0);
        editorGrid.Children.Add(editBar);

        // This local shadows the editScroll field. Both scroll bars are disabled so the edit
        // buttons wrap instead of scrolling.
        var editScroll = Named(new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled
        }, "editScroll");
        editBar.Children.Add(editScroll);

        var editWrap = Named(new WrapPanel(), "editWrap");
        editScroll.Content = editWrap;

        // As with the toolbar gaps, gap10 ends a group of edit buttons and gap3 spaces buttons
        // within it.
        var gap3 = new Thickness(0, 0, 3, 3);
        var gap10 = new Thickness(0, 0, 10, 3);

        editWrap.Children.Add(MakeButton("btnUndo", "↶ Desfazer", gap3, "solid", "neutral", "tool"));
        editWrap.Children.Add(MakeButton("btnRedo", "↷ Refazer", gap10, "solid", "neutral", "tool"));
        // Of the crop group only btnCrop is visible at start; the four buttons after it are
        // created hidden.
        editWrap.Children.Add(MakeButton("btnCrop", "Recortar", gap3, "solid", "accent", "tool"));
        var cropStraightButton = MakeButton("btnCropStraight", "Bordas retas", gap3, "solid", "neutral", "tool");
        cropStraightButton.IsVisible = false;
        editWrap.Children.Add(cropStraightButton);
        var cropApplyButton = MakeButton("btnCropApply", "Aplicar nesta página", gap3, "solid", "success", "tool");
        cropApplyButton.IsVisible = false;
        editWrap.Children.Add(cropApplyButton);
        var cropApplySelButton = MakeButton("btnCropApplySel", "Aplicar às selecionadas", gap3, "solid", "info", "tool");
        cropApplySelButton.IsVisible = false;
        editWrap.Children.Add(cropApplySelButton);
        var cropCancelButton = MakeButton("btnCropCancel", "Cancelar", gap10, "solid", "neutral", "tool");
        cropCancelButton.IsVisible = false;
        editWrap.Children.Add(cropCancelButton);
        editWrap.Children.Add(MakeButton("btnSplitV", "Dividir | esq + dir", gap3, "solid", "info", "tool"));
        editWrap.Children.Add(MakeButton("btnSplitH", "Dividir — sup + inf", gap10, "solid", "info", "tool"));
        editWrap.Children.Add(MakeButton("btnRotL", "↶ Girar", gap3, "solid", "neutral", "tool"));
        editWrap.Children.Add(MakeButton("btnRotR", "Girar ↷", gap10, "solid", "neutral", "tool"));
        editWrap.Children.Add(MakeButton("btnUp", "▲", gap3, "solid", "neutral", "tool"));
        editWrap.Children.Add(MakeButton("btnDown", "▼", gap3, "solid", "neutral", "tool"));
        // The tooltip names a shortcut, but no key binding is set up in this method.
        var duplicateButton = MakeButton("btnDuplicate", "Duplicar", gap3, "solid", "neutral", "tool");
        ToolTip.SetTip(duplicateButton, "Duplicar a(s) página(s) selecionada(s) (⌘/Ctrl+D)");
        editWrap.Children.Add(duplicateButton);
        editWrap.Children.Add(MakeButton("btnDelete", "Excluir", gap10, "solid", "danger", "tool"));
        editWrap.Children.Add(MakeButton("btnDigitize", "Nato-digital (OCR)", gap3, "solid", "primary", "tool"));
        editWrap.Children.Add(MakeButton("btnEnhance", "Texto nítido", gap3, "solid", "success", "tool"));
        editWrap.Children.Add(MakeButton("btnDewarp", "Aplanar papel", gap3, "solid", "info", "tool"));
        editWrap.Children.Add(MakeButton("btnTrimContent", "Aparar bordas", gap3, "solid", "accent", "tool"));
        editWrap.Children.Add(MakeButton("btnBlank", "Páginas em branco", gap10, "solid", "warning", "tool"));
        editWrap.Children.Add(MakeButton("btnZoomOut", "−", gap3, "solid", "neutral", "tool"));
        editWrap.Children.Add(MakeButton("btnZoomIn", "+", gap3, "solid", "neutral", "tool"));
        editWrap.Children.Add(MakeButton("btnZoomFit", "Ajustar", gap3, "solid", "neutral", "tool"));
        editWrap.Children.Add(MakeButton("btnZoom100", "100%", gap3, "solid", "neutral", "tool"));

        // Starts as "ajustado" (fitted), matching no zoom having been applied yet.
        var zoomLabel = Named(new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            Text = "ajustado",
            Margin = new Thickness(0, 0, 10, 0)
        }, "lblZoom");
        zoomLabel.Classes.Add("caption");
        editWrap.Children.Add(zoomLabel);

        // Page info starts empty.
        var pageInfoLabel = Named(new TextBlock { VerticalAlignment = VerticalAlignment.Center }, "lblPageInfo");
        pageInfoLabel.Classes.Add("caption");
        editWrap.Children.Add(pageInfoLabel);

        // Top-aligned in column 1 so it stays on the first row of edit buttons as they wrap.
        var editToggle = MakeButton("btnEditToggle", "▴", new Thickness(6, 0, 0, 0), "outline", "tool");
        Grid.SetColumn(editToggle, 1);
        editToggle.VerticalAlignment = VerticalAlignment.Top;
        ToolTip.SetTip(editToggle, "Recolher / expandir os botões de edição");
        editBar.Children.Add(editToggle);

        // ClipToBounds keeps whatever is placed in previewHost from drawing outside the frame.
        // previewHost itself starts with no content.
        var previewFrame = new Border
        {
            CornerRadius = new CornerRadius(8),
            ClipToBounds = true,
            Child = Named(new ContentControl(), "previewHost")
        };
        Grid.SetRow(previewFrame, 1);
        editorGrid.Children.Add(previewFrame);

        var rightSplitter = new GridSplitter { Background = Brush.Parse("#CBD5E1"), Width = 4 };
        // Column 3 is the second 4 px gap, between the editor and the thumbnails.
        Grid.SetColumn(rightSplitter, 3);
        mainGrid.Children.Add(rightSplitter);

        // Thumbnails
        var thumbsCard = new Border
        {
            Padding = new Thickness(6),
            Margin = new Thickness(0)
        };
        // The card class is added directly because MakeCard only wraps a StackPanel, and this card
        // needs its own 6 px padding around a Grid.
        thumbsCard.Classes.Add("card");
        Grid.SetColumn(thumbsCard, 4);
        mainGrid.Children.Add(thumbsCard);

        // Thumbnail rows: the page count and hint sized to content, then the list filling the
        // rest.
        var thumbsGrid = new Grid { RowDefinitions = new RowDefinitions("Auto,*") };
        thumbsCard.Child = thumbsGrid;

        var countStack = new StackPanel { Margin = new Thickness(4, 2, 0, 4) };
        thumbsGrid.Children.Add(countStack);

        // Starts at "0 páginas"; its foreground uses the same NavyBrush lookup as the header.
        countStack.Children.Add(Named(new TextBlock
        {
            Text = "0 páginas",
            FontWeight = FontWeight.SemiBold,
            Foreground = this.FindResource("NavyBrush") as IBrush
        }, "lblCount"));
        countStack.Children.Add(MakeCaption("⌘/Ctrl+clique para selecionar várias", false));

        // This local shadows the thumbs field. Multiple selection allows several pages to be
        // selected at once, and the background colour has an alpha of 00, so it is fully
        // transparent over the card.
        var thumbs = Named(new ListBox
        {
            SelectionMode = SelectionMode.Multiple,
            Background = Brush.Parse("#00FFFFFF")
        }, "thumbs");
        Grid.SetRow(thumbs, 1);
        // These attached properties keep the list's vertical scroll bar always shown rather than
        // auto-hiding.
        ScrollViewer.SetAllowAutoHide(thumbs, false);
        ScrollViewer.SetVerticalScrollBarVisibility(thumbs, ScrollBarVisibility.Visible);
        // The template matches any object and builds a thumbnail image over a centered label for
        // each item. Both bind by property name against the item, and nameof ties those names to
        // PageItem, so renaming Thumb or Label there carries over. The image size comes from the
        // ThumbW and ThumbH values of ProcessedPage.
        thumbs.ItemTemplate = new FuncDataTemplate<object>((_, _) => new StackPanel
        {
            Children =
            {
                new Image { Width = ElbeBex.Processing.ProcessedPage.ThumbW, Height = ElbeBex.Processing.ProcessedPage.ThumbH, [!Image.SourceProperty] = new Binding(nameof(PageItem.Thumb)) },
                new TextBlock { HorizontalAlignment = HorizontalAlignment.Center, [!TextBlock.TextProperty] = new Binding(nameof(PageItem.Label)) }
            }
        });
        thumbsGrid.Children.Add(thumbs);

        // Status bar
        var statusBar = new Border
        {
            Background = Brush.Parse("#FFFFFF"),
            BorderBrush = Brush.Parse("#E2E8F0"),
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(10, 0, 10, 0)
        };
        Grid.SetRow(statusBar, 3);
        root.Children.Add(statusBar);

        // Status columns: a 20 px icon, the status text taking the rest, a 220 px progress bar and
        // 60 px for the percentage.
        var statusGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("20,*,220,60") };
        statusBar.Child = statusGrid;

        // It has no column set, so the icon sits in column 0; it starts as a dot with the same
        // colour as the monitor badge.
        statusGrid.Children.Add(Named(new TextBlock
        {
            Text = "●",
            Foreground = Brush.Parse("#16A34A"),
            VerticalAlignment = VerticalAlignment.Center
        }, "lblStatusIcon"));

        // CharacterEllipsis cuts long status text with an ellipsis instead of letting it push into
        // the progress column.
        var statusLabel = Named(new TextBlock
        {
            Text = "Pronto",
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(4, 0, 4, 0),
            TextTrimming = TextTrimming.CharacterEllipsis
        }, "lblStatus");
        Grid.SetColumn(statusLabel, 1);
        statusGrid.Children.Add(statusLabel);

        // The bar starts hidden, so its 220 px column stays empty until other code shows it.
        var progressBar = Named(new ProgressBar
        {
            IsVisible = false,
            Height = 8,
            VerticalAlignment = VerticalAlignment.Center,
            Minimum = 0,
            Maximum = 100
        }, "progress");
        Grid.SetColumn(progressBar, 2);
        statusGrid.Children.Add(progressBar);

        // Right-aligned in its 60 px column, with no text until other code sets it.
        var percentLabel = Named(new TextBlock
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            FontWeight = FontWeight.SemiBold,
            Foreground = Brush.Parse("#2563EB")
        }, "lblPercent");
        Grid.SetColumn(percentLabel, 3);
        statusGrid.Children.Add(percentLabel);

        // The scope is attached to the window so InitializeComponent can read it, then completed
        // once every control is registered; no further registrations are accepted after Complete.
        NameScope.SetNameScope(this, scope);
        scope.Complete();
    }
}
