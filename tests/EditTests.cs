/*
 * Drives MainWindow headlessly through its named buttons, check boxes and dialogs, using grey
 * sheets drawn with OpenCV. Each sheet's width, or a black mark in its corner, tells pages and
 * orientations apart. Files reach the window through answers queued on Pickers.Answers before the
 * click that opens a picker. Idle and Dialog poll with short delays for background work and for
 * owned windows. Pages reads the window's private _pages list by reflection and returns the live
 * list, so held ProcessedPage references show changes made in place.
 */
using System.Collections;
using System.Reflection;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using ElbeBex.Processing;
using ElbeBex.UI;
using OpenCvSharp;
using PdfSharp.Pdf.IO;
using Xunit;
using static Avalonia.VisualExtensions;
using Window = Avalonia.Controls.Window;

namespace ElbeBex.Tests;

/// <summary>Edição das páginas na janela principal (issue 4), pelos botões dela, em páginas desenhadas aqui.</summary>
[Collection("settings.json")]
public class EditTests
{
    // ---- como a janela é aberta e lida ----

    internal static string NewDir() => Directory.CreateTempSubdirectory("elbebex-edit-").FullName;

    /// <summary>Folha clara com texto (de x = 110 em diante) e uma marca preta no canto superior esquerdo (50..90 px),
    /// sobre fundo escuro; PNG, sem perdas.</summary>
    internal static string Sheet(string dir, string name, int w = 300, int h = 400, bool blank = false)
    {
        // The black mark spans 50..90 px, so its centre (70, 70) is the point Px probes to tell
        // how a page turned or which half it is. A blank sheet is 225 grey everywhere, with no
        // dark border.
        using var m = new Mat(h, w, MatType.CV_8UC3, Scalar.All(blank ? 225 : 30));
        if (!blank)
        {
            Cv2.Rectangle(m, new Rect(30, 30, w - 60, h - 60), Scalar.All(225), -1);
            Cv2.Rectangle(m, new Rect(50, 50, 40, 40), Scalar.All(0), -1);
            for (int y = 150; y < h - 60; y += 30)
                Cv2.PutText(m, "Folha " + name, new OpenCvSharp.Point(110, y), HersheyFonts.HersheySimplex, 0.5, Scalar.All(20), 1);
        }
        // ImWrite picks the format from the extension, so .png names stay lossless while the .jpg
        // sheets made by Pdf are lossy.
        var path = Path.Combine(dir, name);
        Cv2.ImWrite(path, m);
        return path;
    }

    /// <summary>Um PDF com uma folha (<see cref="Sheet"/>, em JPG) por página, das larguras dadas.</summary>
    internal static string Pdf(string dir, string name, params int[] widths)
    {
        using var doc = new PdfSharp.Pdf.PdfDocument();
        foreach (var wd in widths)
        {
            // One 400 px high JPG sheet per width. Distinct widths let tests tell the pages apart
            // after import.
            var jpg = Sheet(dir, $"{name}{wd}.jpg", wd);
            var page = doc.AddPage();
            using var g = PdfSharp.Drawing.XGraphics.FromPdfPage(page);
            // The image is stretched over the whole page, which keeps the page's default size.
            g.DrawImage(PdfSharp.Drawing.XImage.FromFile(jpg), 0, 0, page.Width.Point, page.Height.Point);
        }
        var path = Path.Combine(dir, name + ".pdf");
        doc.Save(path);
        return path;
    }

    internal static MainWindow Open()
    {
        // Settings are saved before the window is built, with automatic update checks off and the
        // update and sync URLs replaced.
        new Settings { UpdateAutoCheck = false, UpdateBaseUrl = "http://127.0.0.1:9/", SyncUrl = "http://127.0.0.1:9" }.Save();
        var w = new MainWindow();
        w.Show();
        return w;
    }

    /// <summary>A janela com estas folhas importadas como vieram (sem tratamento).</summary>
    internal static async Task<MainWindow> OpenWith(params string[] files)
    {
        var w = Open();
        Get<CheckBox>(w, "chkBypass").IsChecked = true;
        // Queueing the paths before the click makes the next file picker return them without
        // asking.
        Pickers.Answers.Enqueue(files);
        Click(w, "btnImport");
        await Idle(w);
        // The import must have produced exactly one page per file.
        Assert.Equal(files.Length, Pages(w).Count);
        return w;
    }

    internal static T Get<T>(Window w, string name) where T : Control => w.FindControl<T>(name)!;
    internal static void Click(Window w, string name) => Get<Button>(w, name).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    internal static T Field<T>(MainWindow w, string name) =>
        (T)typeof(MainWindow).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(w)!;
    /// <summary>
    /// This is the window's own list, not a copy, so later reads see every edit.
    /// </summary>
    internal static List<ProcessedPage> Pages(MainWindow w) => Field<List<ProcessedPage>>(w, "_pages");
    internal static string Status(Window w) => Get<TextBlock>(w, "lblStatus").Text ?? "";

    internal static async Task Idle(Window w)
    {
        // The first 50 ms lets a started operation enable Cancel. Polling then continues while
        // Cancel stays enabled, for up to 1200 × 50 ms = 60 s, and the test fails if the work is
        // still busy.
        await Task.Delay(50);
        for (int i = 0; i < 1200 && Get<Button>(w, "btnCancel").IsEnabled; i++) await Task.Delay(50);
        Assert.False(Get<Button>(w, "btnCancel").IsEnabled);
    }

    /// <summary>O diálogo que a janela abriu por último (espera que apareça).</summary>
    internal static async Task<Window> Dialog(Window w)
    {
        // Waits up to 400 × 20 ms = 8 s for an owned window. If none appears, OwnedWindows[^1]
        // throws.
        for (int i = 0; i < 400 && w.OwnedWindows.Count == 0; i++) await Task.Delay(20);
        return w.OwnedWindows[^1];
    }

    internal static async Task Press(Window w, string label)
    {
        (await Dialog(w)).GetLogicalDescendants().OfType<Button>().First(b => b.Content as string == label)
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // The short delay gives the click handler time to carry on before the test reads the
        // result.
        await Task.Delay(50);
    }

    static void Select(MainWindow w, params int[] idx)
    {
        var t = Get<ListBox>(w, "thumbs");
        // The selection is cleared first, so only the given indices stay selected.
        t.Selection.Clear();
        foreach (var i in idx) t.Selection.Select(i);
    }

    /// <summary>Tom do pixel (canal azul; as folhas são cinzas).</summary>
    static int Px(ProcessedPage p, int x, int y)
    {
        using var m = p.GetImage();
        // At takes the row y before the column x. Any channel serves, since the sheets are grey.
        return m.Channels() == 1 ? m.At<byte>(y, x) : m.At<Vec3b>(y, x).Item0;
    }

    static (int, int) Size(ProcessedPage p) => (p.Width, p.Height);

    // ---- uma prova por trabalho ----

    [AvaloniaFact]
    public async Task RotateTurnsOnlyTheSelectedPage()
    {
        var dir = NewDir();
        var w = await OpenWith(Sheet(dir, "1.png"), Sheet(dir, "2.png"));
        var (a, b) = (Pages(w)[0], Pages(w)[1]);
        Select(w, 0);

        // A quarter turn right maps (x, y) to (H - 1 - y, x). On a 300 × 400 sheet the mark centre
        // (70, 70) moves to (329, 70), and the page becomes 400 × 300 while the second page keeps
        // its size.
        Click(w, "btnRotR");
        Assert.Equal((400, 300), Size(a));
        Assert.True(Px(a, 400 - 1 - 70, 70) < 60); // a marca foi para o canto superior direito
        Assert.True(Px(a, 70, 70) > 150);
        Assert.Equal((300, 400), Size(b));

        // Two left turns after one right leave a single left turn from the original, which maps
        // (x, y) to (y, W - 1 - x): (70, 70) moves to (70, 229).
        Click(w, "btnRotL");
        Click(w, "btnRotL");
        Assert.Equal((400, 300), Size(a));
        Assert.True(Px(a, 70, 300 - 1 - 70) < 60); // um quarto de volta à esquerda: canto inferior esquerdo
    }

    [AvaloniaFact]
    public async Task SplitGivesTwoHalvesInPlaceOfThePage()
    {
        var dir = NewDir();
        var w = await OpenWith(Sheet(dir, "1.png"), Sheet(dir, "2.png", 340));
        var second = Pages(w)[1];
        Select(w, 0);

        // A vertical split of the 300 px page gives two 150 × 400 halves at indices 0 and 1. The
        // 340 page moves to index 2 and must be the same object.
        Click(w, "btnSplitV");
        Assert.Equal([(150, 400), (150, 400), (340, 400)], Pages(w).Select(Size));
        Assert.True(Px(Pages(w)[0], 70, 70) < 60);  // esquerda: com a marca
        Assert.True(Px(Pages(w)[1], 70, 70) > 150); // direita: sem ela
        Assert.Same(second, Pages(w)[2]);

        Select(w, 2);
        // A horizontal split of 340 × 400 gives two 340 × 200 halves, and the mark at (70, 70)
        // lies in the top one.
        Click(w, "btnSplitH");
        Assert.Equal([(150, 400), (150, 400), (340, 200), (340, 200)], Pages(w).Select(Size));
        Assert.True(Px(Pages(w)[2], 70, 70) < 60);
        Assert.True(Px(Pages(w)[3], 70, 70) > 150);
    }

    [AvaloniaFact]
    public async Task MoveUpAndDownSwapWithTheNeighbourAndStopAtTheEnds()
    {
        var dir = NewDir();
        var w = await OpenWith(Sheet(dir, "1.png", 300), Sheet(dir, "2.png", 320), Sheet(dir, "3.png", 340));
        Select(w, 0);

        // Moving down swaps the page with its neighbour, and the selection follows it to index 1.
        Click(w, "btnDown");
        Assert.Equal([320, 300, 340], Pages(w).Select(p => p.Width));
        Assert.Equal(1, Get<ListBox>(w, "thumbs").SelectedIndex);
        Click(w, "btnDown");
        Click(w, "btnDown"); // já é a última: fica
        Assert.Equal([320, 340, 300], Pages(w).Select(p => p.Width));
        Click(w, "btnUp");
        Assert.Equal([320, 300, 340], Pages(w).Select(p => p.Width));

        // With the selection cleared, Up changes nothing.
        Get<ListBox>(w, "thumbs").Selection.Clear();
        Click(w, "btnUp"); // nada selecionado: fica
        Assert.Equal([320, 300, 340], Pages(w).Select(p => p.Width));
    }

    [AvaloniaFact]
    public async Task DuplicatePutsAnEqualCopyRightAfterEachSelectedPage()
    {
        var dir = NewDir();
        var w = await OpenWith(Sheet(dir, "1.png", 300), Sheet(dir, "2.png", 320), Sheet(dir, "3.png", 340));
        Select(w, 0, 2);

        // A copy lands after each of pages 0 and 2, giving [300, 300, 320, 340, 340]. Each copy
        // has equal bytes but a new Uid, and the selection moves to the copies at 1 and 4.
        Click(w, "btnDuplicate");
        var p = Pages(w);
        Assert.Equal([300, 300, 320, 340, 340], p.Select(x => x.Width));
        Assert.Equal(p[0].EncodedData, p[1].EncodedData);
        Assert.NotEqual(p[0].Uid, p[1].Uid);
        Assert.Equal([1, 4], Get<ListBox>(w, "thumbs").Selection.SelectedIndexes.Order());

        Select(w, 2);
        // Ctrl with the physical D key duplicates the selected 320 page just as the button does.
        w.KeyPressQwerty(PhysicalKey.D, RawInputModifiers.Control);
        Assert.Equal([300, 300, 320, 320, 340, 340], Pages(w).Select(x => x.Width));
    }

    [AvaloniaFact]
    public async Task DeleteRemovesTheSelectedPagesAndNothingWithoutSelection()
    {
        var dir = NewDir();
        var w = await OpenWith(Sheet(dir, "1.png", 300), Sheet(dir, "2.png", 320), Sheet(dir, "3.png", 340));
        Get<ListBox>(w, "thumbs").Selection.Clear();
        // Delete with nothing selected removes nothing.
        Click(w, "btnDelete");
        Assert.Equal(3, Pages(w).Count);

        Select(w, 0, 2);
        Click(w, "btnDelete");
        Assert.Equal([320], Pages(w).Select(p => p.Width));
        Assert.Equal("1 página", Get<TextBlock>(w, "lblCount").Text);
    }

    [AvaloniaFact]
    public async Task UndoAndRedoStepBackAndForthThroughTheEdits()
    {
        var dir = NewDir();
        var w = await OpenWith(Sheet(dir, "1.png"), Sheet(dir, "2.png", 320));
        var first = Pages(w)[0];
        var original = first.EncodedData;
        Select(w, 0);
        // Two history steps: rotate page 0, then delete page 1.
        Click(w, "btnRotR");
        Select(w, 1);
        Click(w, "btnDelete");

        // The first undo brings back the deleted 320 page while page 0 stays rotated at width 400.
        // The second undo restores the rotation on the same ProcessedPage object, byte for byte.
        Click(w, "btnUndo");
        Assert.Equal([400, 320], Pages(w).Select(p => p.Width));
        Click(w, "btnUndo");
        Assert.Equal([(300, 400), (320, 400)], Pages(w).Select(Size));
        Assert.Equal(original, first.EncodedData);
        // At the start of the history undo is disabled; after both redos, redo is disabled in the
        // same way.
        Assert.False(Get<Button>(w, "btnUndo").IsEnabled);

        Click(w, "btnRedo");
        Assert.Equal((400, 300), Size(first));
        Click(w, "btnRedo");
        Assert.Equal([400], Pages(w).Select(p => p.Width));
        Assert.False(Get<Button>(w, "btnRedo").IsEnabled);
    }

    [AvaloniaFact]
    public async Task UndoKeepsTheLastTwentySteps()
    {
        var dir = NewDir();
        var w = await OpenWith(Sheet(dir, "1.png"));
        Select(w, 0);
        // 25 right turns leave one quarter turn, since 25 mod 4 = 1.
        for (int i = 0; i < 25; i++) Click(w, "btnRotR");

        int undone = 0;
        // The loop is capped at 30 so it ends even if undo stays enabled. Only 20 undos are
        // available, so 25 - 20 = 5 turns remain, and 5 mod 4 = 1 quarter turn gives 400 × 300.
        while (Get<Button>(w, "btnUndo").IsEnabled && undone < 30) { Click(w, "btnUndo"); undone++; }
        Assert.Equal(20, undone);
        Assert.Equal((400, 300), Size(Pages(w)[0])); // o estado depois da 5ª volta
    }

    [AvaloniaFact]
    public async Task BlankPagesAreFoundAndDeletedOnYes()
    {
        var dir = NewDir();
        // The blank sheets are at indices 1 and 3.
        var w = await OpenWith(Sheet(dir, "1.png", 300), Sheet(dir, "2.png", blank: true), Sheet(dir, "3.png", 340), Sheet(dir, "4.png", 360, blank: true));
        Click(w, "btnBlank");
        // "Não" keeps every page but leaves the blank ones selected; "Sim" deletes them.
        await Press(w, "Não");
        Assert.Equal(4, Pages(w).Count);
        Assert.Equal([1, 3], Get<ListBox>(w, "thumbs").Selection.SelectedIndexes.Order());

        Click(w, "btnBlank");
        await Press(w, "Sim");
        Assert.Equal([300, 340], Pages(w).Select(p => p.Width));
    }

    [AvaloniaFact]
    public async Task CropOnThisPageKeepsTheDetectedSheet()
    {
        var dir = NewDir();
        var w = await OpenWith(Sheet(dir, "1.png"), Sheet(dir, "2.png"));
        Select(w, 0);
        Click(w, "btnCrop");
        // Entering crop mode must show the apply button already enabled, before any manual
        // selection.
        Assert.True(Get<Button>(w, "btnCropApply").IsVisible && Get<Button>(w, "btnCropApply").IsEnabled);

        Click(w, "btnCropApply");
        var p = Pages(w)[0];
        // The light paper is 240 × 340 (inset 30 px), and the ranges allow a few pixels of slack
        // on each side.
        Assert.InRange(p.Width, 225, 250);
        Assert.InRange(p.Height, 325, 350);
        Assert.True(Px(p, 4, p.Height - 4) > 150); // o fundo escuro saiu
        // The mark at 50..90 moves to about 20..60 after the 30 px cut, so (40, 40) falls inside
        // it.
        Assert.True(Px(p, 40, 40) < 60);           // a marca está lá, deslocada pela borda cortada
        Assert.Equal((300, 400), Size(Pages(w)[1]));
        // Applying the crop leaves crop mode.
        Assert.False(Field<CropCanvas>(w, "preview").CropMode);
    }

    [AvaloniaFact]
    public async Task CropOnTheSelectedPagesCutsEachOneTheSame()
    {
        var dir = NewDir();
        var w = await OpenWith(Sheet(dir, "1.png"), Sheet(dir, "2.png"), Sheet(dir, "3.png"));
        Select(w, 0, 2);
        Click(w, "btnCrop");
        Click(w, "btnCropApplySel");
        // Cropping several pages asks for confirmation and runs in the background, hence the press
        // and the Idle wait.
        await Press(w, "Sim");
        await Idle(w);

        var p = Pages(w);
        // Both cropped pages end up the same size, and the unselected page keeps 300 × 400.
        Assert.Equal(Size(p[0]), Size(p[2]));
        Assert.InRange(p[0].Width, 225, 250);
        Assert.Equal((300, 400), Size(p[1]));
    }

    [AvaloniaFact]
    public async Task StraightEdgesAndCancelInCropMode()
    {
        var dir = NewDir();
        var w = await OpenWith(Sheet(dir, "1.png"));
        var before = Pages(w)[0].EncodedData;
        var preview = Field<CropCanvas>(w, "preview");
        Select(w, 0);
        Click(w, "btnCrop");

        // Curva a borda de cima puxando um ponto do meio dela; Bordas retas a desfaz.
        var mesh = (Mesh)typeof(CropCanvas).GetField("_mesh", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(preview)!;
        var mid = mesh.EdgeIndices(0)[1];
        // The point is moved 60 px down by writing into the canvas's private mesh directly,
        // without mouse events.
        mesh.Points[mid] = new Point2f(mesh.Points[mid].X, mesh.Points[mid].Y + 60);
        Click(w, "btnCropStraight");
        var top = preview.MeshSelection.Edge(0);
        // After straightening, every point of edge 0 must lie within 1 px of the first point's Y.
        Assert.All(top, q => Assert.InRange(q.Y, top[0].Y - 1, top[0].Y + 1));

        // Cancelling leaves crop mode, swaps the buttons back and leaves the page bytes unchanged.
        Click(w, "btnCropCancel");
        Assert.False(preview.CropMode);
        Assert.True(Get<Button>(w, "btnCrop").IsVisible);
        Assert.False(Get<Button>(w, "btnCropApply").IsVisible);
        Assert.Equal(before, Pages(w)[0].EncodedData);
    }

    [AvaloniaFact]
    public async Task ZoomButtonsSetThePreviewScaleAndItsLabel()
    {
        var dir = NewDir();
        var w = await OpenWith(Sheet(dir, "1.png"));
        var preview = Field<CropCanvas>(w, "preview");
        Select(w, 0);

        Click(w, "btnZoom100");
        // 100 % is scale 1.0 and one step in gives 1.25. Two steps out from 125 % then land on 80
        // %.
        Assert.Equal((1.0, "100%"), (preview.EffectiveScale, Get<TextBlock>(w, "lblZoom").Text));
        Click(w, "btnZoomIn");
        Assert.Equal((1.25, "125%"), (preview.EffectiveScale, Get<TextBlock>(w, "lblZoom").Text));
        Click(w, "btnZoomOut");
        Click(w, "btnZoomOut");
        Assert.Equal("80%", Get<TextBlock>(w, "lblZoom").Text);
        Click(w, "btnZoomFit");
        // Fit sets Zoom to 0 and replaces the 80 % label.
        Assert.Equal(0, preview.Zoom);
        Assert.NotEqual("80%", Get<TextBlock>(w, "lblZoom").Text);

        // Duplo clique com o botão esquerdo volta ao ajuste, também com zoom (onde o esquerdo arrasta a página).
        Click(w, "btnZoomIn");
        // The preview centre is translated into window coordinates, and two down/up pairs there
        // form a double click.
        var p = preview.TranslatePoint(new Avalonia.Point(preview.Bounds.Width / 2, preview.Bounds.Height / 2), w)!.Value;
        for (int i = 0; i < 2; i++) { w.MouseDown(p, MouseButton.Left); w.MouseUp(p, MouseButton.Left); }
        Assert.Equal(0, preview.Zoom);
    }

    [AvaloniaFact]
    public async Task RectangleCropModeMarksTheDraggedArea()
    {
        var w = await OpenWith(Sheet(NewDir(), "1.png"));
        var preview = Field<CropCanvas>(w, "preview");
        Select(w, 0);
        // Rectangle mode is set directly on the canvas rather than through a button.
        preview.SetCropMode(CropKind.Rect);
        Assert.Equal(CropKind.Rect, preview.Kind);
        // Rendering a frame first lays out the preview, so its bounds are valid before they place
        // the mouse.
        w.CaptureRenderedFrame();
        var a = preview.TranslatePoint(new Avalonia.Point(preview.Bounds.Width / 2, preview.Bounds.Height / 2), w)!.Value;
        w.MouseDown(a, MouseButton.Left);
        // The drag runs 60 px right and 60 px down from the centre, so the selection must be
        // larger than 10 px both ways.
        w.MouseMove(a + new Avalonia.Point(60, 60));
        w.MouseUp(a + new Avalonia.Point(60, 60), MouseButton.Left);
        Assert.True(preview.Selection is { Width: > 10, Height: > 10 } && preview.HasSelection);
    }

    [AvaloniaFact]
    public async Task InterleavePairsSideAWithSideB()
    {
        var dir = NewDir();
        var w = Open();
        Get<CheckBox>(w, "chkBypass").IsChecked = true;
        // With reversal off, side B is interleaved in import order.
        Get<CheckBox>(w, "chkSideBRev").IsChecked = false;
        // The first import is made with side A active and the second with side B active.
        Click(w, "btnSideA");
        Pickers.Answers.Enqueue([Sheet(dir, "a1.png", 300), Sheet(dir, "a2.png", 302)]);
        Click(w, "btnImport");
        await Idle(w);
        Click(w, "btnSideB");
        Pickers.Answers.Enqueue([Sheet(dir, "b1.png", 400), Sheet(dir, "b2.png", 402)]);
        Click(w, "btnImport");
        await Idle(w);
        // Sides are switched off before interleaving, and the sides label must report that no side
        // is active.
        Click(w, "btnSideOff");
        Assert.StartsWith("Nenhum lado ativo", Get<TextBlock>(w, "lblSides").Text);

        Click(w, "btnInterleave");
        // The widths show A1, B1, A2, B2.
        Assert.Equal([300, 400, 302, 402], Pages(w).Select(p => p.Width));
        // The thumbnail label is compared exactly, including its two spaces.
        Assert.Equal("Página 2  [B1]", Get<ListBox>(w, "thumbs").Items.Cast<PageItem>().ElementAt(1).Label);
    }

    [AvaloniaFact]
    public async Task BatchSplitCutsEveryImageOfTheFolderAndSavesTheHalves()
    {
        var dir = NewDir();
        Sheet(dir, "2.png", 300);
        // In plain text order 10.png would come before 2.png. The expected widths [150, 150, 170,
        // 170] need the 300 px 2.png first, so the folder is taken in numeric order.
        Sheet(dir, "10.png", 340);
        var output = NewDir();
        var w = Open();
        // With batch processing off, the pages keep their 300 and 340 widths until they are split.
        Get<CheckBox>(w, "chkBatchProcess").IsChecked = false;
        Pickers.Answers.Enqueue([dir]);
        Click(w, "btnOpenFolder");
        await Idle(w);
        Get<ComboBox>(w, "cbBatchSplit").SelectedIndex = (int)SplitMode.Vertical;
        Get<CheckBox>(w, "chkBatchAutoSave").IsChecked = true;
        Get<ComboBox>(w, "cbBatchFormat").SelectedIndex = (int)OutputFormat.Jpeg;
        Get<CheckBox>(w, "chkAskWhere").IsChecked = false;
        // The halves are saved automatically as JPEG into this folder without asking where.
        Get<TextBox>(w, "txtOut").Text = output;

        Click(w, "btnBatchStart");
        await Idle(w);
        Assert.Equal([150, 150, 170, 170], Pages(w).Select(p => p.Width));
        Assert.True(Px(Pages(w)[2], 70, 70) < 60);
        // The saved files, sorted by name, must give the same widths as the pages.
        var files = Directory.GetFiles(output, "*.jpg").Order().ToList();
        Assert.Equal([150, 150, 170, 170], files.Select(f => { using var m = Cv2.ImRead(f); return m.Width; }));
        Assert.Equal($"Salvos 4 arquivos em {output}", Status(w));

        Click(w, "btnUndo"); // um passo desfaz o lote inteiro
        Assert.Equal([300, 340], Pages(w).Select(p => p.Width));
    }

    [AvaloniaFact]
    public async Task ThumbnailMenuHoldsThePageActionsAndMovesToAPosition()
    {
        var dir = NewDir();
        var w = await OpenWith(Sheet(dir, "1.png", 300), Sheet(dir, "2.png", 320), Sheet(dir, "3.png", 340), Sheet(dir, "4.png", 360));
        // The thumbnail context menu's items are read as MenuItems, and there must be four of
        // them.
        var items = ((IEnumerable)Get<ListBox>(w, "thumbs").ContextMenu!.ItemsSource!).OfType<MenuItem>().ToList();
        Assert.Equal(4, items.Count);
        Select(w, 0);

        // Items are found by header prefix. Single throws unless exactly one matches.
        items.Single(i => ((string)i.Header!).StartsWith("Mover")).RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        var dlg = await Dialog(w);
        // Position 3 counts from one, so page 300 moves from first to third: [320, 340, 300, 360].
        dlg.GetLogicalDescendants().OfType<NumericUpDown>().Single().Value = 3;
        await Press(w, "Mover");
        Assert.Equal([320, 340, 300, 360], Pages(w).Select(p => p.Width));

        Select(w, 1, 2);
        var pdf = Path.Combine(NewDir(), "trecho.pdf");
        items.Single(i => ((string)i.Header!).StartsWith("Exportar")).RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        // The save path is queued before the format button is pressed.
        Pickers.Answers.Enqueue([pdf]);
        await Press(w, "Documento PDF");
        await Idle(w);
        // The exported PDF holds one page per selected page.
        Assert.Equal(2, PdfReader.Open(pdf, PdfDocumentOpenMode.Import).PageCount);
    }

    // ---- regras em que os trabalhos se apoiam ----

    [AvaloniaFact]
    public async Task InterleaveReversesSideBAndAsksWhenTheCountsDiffer()
    {
        var dir = NewDir();
        var w = Open();
        Get<CheckBox>(w, "chkBypass").IsChecked = true;
        Get<CheckBox>(w, "chkSideBRev").IsChecked = true;
        // With no pages, interleaving only reports that both sides are needed.
        Click(w, "btnInterleave");
        Assert.Equal("É preciso ter páginas do lado A e do lado B para intercalar.", Status(w));

        Click(w, "btnSideA");
        Pickers.Answers.Enqueue([Sheet(dir, "a1.png", 300), Sheet(dir, "a2.png", 302), Sheet(dir, "a3.png", 304)]);
        Click(w, "btnImport");
        await Idle(w);
        Click(w, "btnSideB");
        // Three A sheets and two B sheets, with B given last sheet first.
        Pickers.Answers.Enqueue([Sheet(dir, "b2.png", 402), Sheet(dir, "b1.png", 400)]); // verso da última folha primeiro
        Click(w, "btnImport");
        await Idle(w);

        Click(w, "btnInterleave");
        // The counts differ, so the window asks first. "Não" leaves the order untouched. "Sim"
        // interleaves with B reversed: 400 pairs with 300, 402 pairs with 302, and the extra 304
        // goes last.
        await Press(w, "Não");
        Assert.Equal([300, 302, 304, 402, 400], Pages(w).Select(p => p.Width));
        Click(w, "btnInterleave");
        await Press(w, "Sim");
        Assert.Equal([300, 400, 302, 402, 304], Pages(w).Select(p => p.Width));
    }

    [AvaloniaFact]
    public async Task CancellingTheBatchSplitLeavesThePagesWhole()
    {
        var dir = NewDir();
        // Twelve 1200 × 1600 sheets make the split last long enough to cancel it midway.
        var w = await OpenWith(Enumerable.Range(1, 12).Select(i => Sheet(dir, i + ".png", 1200, 1600)).ToArray());
        var before = Pages(w).Select(p => p.EncodedData).ToList();
        Get<ComboBox>(w, "cbBatchSplit").SelectedIndex = (int)SplitMode.Vertical;
        Get<CheckBox>(w, "chkBatchAutoSave").IsChecked = false;
        Click(w, "btnBatchStart");
        // Waits up to 400 × 5 ms for the percent label to show text, which means the batch is
        // under way.
        for (int i = 0; i < 400 && Get<TextBlock>(w, "lblPercent").Text is null or ""; i++) await Task.Delay(5);
        Click(w, "btnCancel");
        await Idle(w);

        Assert.Equal("Cancelado.", Status(w));
        // After cancelling, every page keeps its original bytes.
        Assert.Equal(before, Pages(w).Select(p => p.EncodedData));
    }

    [AvaloniaFact]
    public async Task TwoPdfsOpenAsSideAAndSideBInterleaved()
    {
        var dir = NewDir();
        // After reversal, B's 400 pairs with A's 300 and 402 pairs with 302.
        var (a, b) = (Pdf(dir, "A", 300, 302), Pdf(dir, "B", 402, 400)); // B digitalizado da última folha para a primeira
        var w = Open();
        Get<CheckBox>(w, "chkBypass").IsChecked = true;
        Get<CheckBox>(w, "chkSideBRev").IsChecked = true;
        Click(w, "btnOpenPdf");
        // The two picker answers are taken in order, first for A and then for B.
        Pickers.Answers.Enqueue([a]);
        Pickers.Answers.Enqueue([b]);
        await Press(w, "Dois PDFs (A e B)");
        await Idle(w);

        Assert.Equal([300, 400, 302, 402], Pages(w).Select(p => p.Width));
        Assert.StartsWith("Livro montado: 2 anverso(s) e 2 verso(s) intercalados (lado B invertido)", Status(w));
    }

    [AvaloniaFact]
    public async Task CancellingTheTwoPdfImportLeavesNoSideActive()
    {
        var dir = NewDir();
        // Four 2000 px pages per PDF, with bypass off, keep the import running long enough for
        // Cancel to catch it.
        var (a, b) = (Pdf(dir, "A", 2000, 2002, 2004, 2006), Pdf(dir, "B", 2000, 2002, 2004, 2006));
        var w = Open();
        Get<CheckBox>(w, "chkBypass").IsChecked = false;
        Click(w, "btnOpenPdf");
        Pickers.Answers.Enqueue([a]);
        Pickers.Answers.Enqueue([b]);
        await Press(w, "Dois PDFs (A e B)");
        Click(w, "btnCancel");
        await Idle(w);
        Assert.Equal("Cancelado.", Status(w));

        Get<CheckBox>(w, "chkBypass").IsChecked = true;
        Pickers.Answers.Enqueue([Sheet(dir, "1.png")]);
        Click(w, "btnImport");
        await Idle(w);
        // A later import gets an empty Side, which shows the cancel left neither side A nor side B
        // active.
        Assert.Equal("", Pages(w)[^1].Side);
    }

    [AvaloniaFact]
    public async Task BatchSplitNeedsPagesAndADirectionOrAutoSave()
    {
        var w = Open();
        // A fresh window has no pages, so starting the batch only reports.
        Click(w, "btnBatchStart");
        Assert.Equal("Abra uma pasta ou digitalize antes de iniciar o recorte em lote.", Status(w));

        var dir = NewDir();
        w = await OpenWith(Sheet(dir, "1.png"));
        // With no split direction and autosave off there is nothing to do. A message is shown and
        // the page stays whole.
        Get<ComboBox>(w, "cbBatchSplit").SelectedIndex = (int)SplitMode.None;
        Get<CheckBox>(w, "chkBatchAutoSave").IsChecked = false;
        Click(w, "btnBatchStart");
        Assert.Equal("Escolha o sentido do corte.", Status(w));
        Assert.Equal([300], Pages(w).Select(p => p.Width));
    }
}
