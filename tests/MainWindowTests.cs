/*
 * Drives MainWindow headlessly through import, selection, editing, saving and settings, with input
 * photos drawn by Photo and PDFs built from them by Pdf. File and folder dialogs are answered by
 * the Pickers proxy: a test queues the paths in Pickers.Answers before the action that opens a
 * dialog, and an empty queue acts as a cancel. Most tests click a named control, wait for the
 * window's background work with Idle, then read the list of PageItem, labels and status text. The
 * settings.json collection keeps these tests from running in parallel with others that touch the
 * same settings file, which the restart test writes.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Platform;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Platform.Storage;
using ElbeBex.UI;
using OpenCvSharp;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using Xunit;
using static ElbeBex.Tests.EditTests;
using Window = Avalonia.Controls.Window;

namespace ElbeBex.Tests;

/// <summary>Janela principal (issue 3), aberta direto, sem passar pela licença; as entradas são fotos desenhadas aqui.</summary>
[Collection("settings.json")]
public class MainWindowTests
{
    /// <summary>Uma folha clara com linhas de texto, levemente girada, sobre fundo escuro.</summary>
    static string Photo(string dir, string name, double angle, int width = 760)
    {
        // The sheet is 1000 rows by width columns of light gray 235, with dark text lines every 45
        // px from y 90 to 900, 19 lines in all.
        using var page = new Mat(1000, width, MatType.CV_8UC3, Scalar.All(235));
        for (int y = 90; y < 920; y += 45)
            Cv2.PutText(page, "Registro de nascimento folha " + y, new OpenCvSharp.Point(50, y), HersheyFonts.HersheySimplex, 0.9, Scalar.All(20), 2);
        // A 1300 by 1500 dark canvas of value 30; the light sheet on it is what cropping has to
        // isolate.
        using var photo = new Mat(1300, 1500, MatType.CV_8UC3, Scalar.All(30));
        // Rotates about (380, 500), the centre of a 760-wide sheet; the offsets below then shift
        // it so that at angle 0 its top-left lands at (370, 150) and it spans x 370 to 1130, y 150
        // to 1150, inside the canvas.
        using var rot = Cv2.GetRotationMatrix2D(new Point2f(380, 500), angle, 1);
        rot.Set(0, 2, rot.Get<double>(0, 2) + 370);
        rot.Set(1, 2, rot.Get<double>(1, 2) + 150);
        // Transparent borders leave the canvas untouched outside the warped sheet, so the dark
        // background stays around it.
        Cv2.WarpAffine(page, photo, rot, photo.Size(), InterpolationFlags.Linear, BorderTypes.Transparent);
        var path = Path.Combine(dir, name);
        Cv2.ImWrite(path, photo);
        return path;
    }

    /// <summary>
    /// Each call makes a fresh temporary folder, so file names such as 1.jpg or livro.pdf never
    /// clash between tests.
    /// </summary>
    static string NewDir() => Directory.CreateTempSubdirectory("elbebex-main-").FullName;

    static List<PageItem> Items(Window w) => Get<ListBox>(w, "thumbs").Items.Cast<PageItem>().ToList();

    /// <summary>
    /// Angles alternate between +3 and -3 degrees by photo number; the answer is queued before the
    /// click because the import dialog takes it when it opens.
    /// </summary>
    static async Task<MainWindow> OpenWithPhotos(int n)
    {
        var dir = NewDir();
        var w = Open();
        Pickers.Answers.Enqueue(Enumerable.Range(1, n).Select(i => Photo(dir, i + ".jpg", i % 2 == 0 ? 3 : -3)).ToArray());
        Click(w, "btnImport");
        await Idle(w);
        Assert.Equal(n, Items(w).Count);
        return w;
    }

    /// <summary>Só a folha, endireitada: nada do fundo escuro sobra nos cantos, e o tamanho é o da folha desenhada.</summary>
    static void AssertCroppedPage(Mat page, int width = 760)
    {
        // The result must be 85 to 105 percent of the drawn sheet in each dimension, a 1000-row
        // sheet giving 850 to 1050 rows.
        Assert.InRange(page.Width, 0.85 * width, 1.05 * width);
        Assert.InRange(page.Height, 0.85 * 1000, 1.05 * 1000);
        int c = 12;
        // Each 12 by 12 corner, taken as a region of the page, must average above 150: paper is
        // 235 and background 30, so any leftover background in a corner pulls the mean down.
        foreach (var (x, y) in new[] { (0, 0), (page.Width - c, 0), (0, page.Height - c), (page.Width - c, page.Height - c) })
            Assert.True(new Mat(page, new OpenCvSharp.Rect(x, y, c, c)).Mean().Val0 > 150, $"canto ({x},{y}) escuro");
    }

    static string Pdf(string dir, params string[] photos)
    {
        // Every photo fills one 750 by 650 point PDF page; the file is always named livro.pdf in
        // the given folder.
        using var doc = new PdfDocument();
        foreach (var photo in photos)
        {
            var page = doc.AddPage();
            page.Width = XUnit.FromPoint(750);
            page.Height = XUnit.FromPoint(650);
            using var gfx = XGraphics.FromPdfPage(page);
            gfx.DrawImage(XImage.FromFile(photo), 0, 0, 750, 650);
        }
        var path = Path.Combine(dir, "livro.pdf");
        doc.Save(path);
        return path;
    }

    [AvaloniaFact]
    public async Task ImportedPhotosBecomeCroppedStraightThumbnails()
    {
        var dir = NewDir();
        var w = Open();
        Pickers.Answers.Enqueue([Photo(dir, "1.jpg", 4), Photo(dir, "2.jpg", -3)]);
        Click(w, "btnImport");
        await Idle(w);

        var items = Items(w);
        // Labels are numbered from 1 in import order.
        Assert.Equal(["Página 1", "Página 2"], items.Select(i => i.Label));
        Assert.All(items, i => Assert.NotNull(i.Thumb));
        Assert.Equal("2 páginas", Get<TextBlock>(w, "lblCount").Text);
        Assert.All(items, i => AssertCroppedPage(i.Page.GetImage()));
        await Task.Delay(300); // o andamento que os trabalhadores mandaram chega antes do fim, não depois
        // The percent label is empty once work is done, meaning no progress update overwrote it
        // after completion.
        Assert.Equal("", Get<TextBlock>(w, "lblPercent").Text);
    }

    [AvaloniaFact]
    public async Task SelectingPagesShowsThemAndSetsTheEditButtons()
    {
        var w = await OpenWithPhotos(3);
        var thumbs = Get<ListBox>(w, "thumbs");
        var preview = Field<CropCanvas>(w, "preview");

        // With only the first page selected, the preview shows it at full pixel size, Up is
        // disabled and Down enabled.
        thumbs.SelectedIndex = 0;
        var page = Items(w)[0].Page;
        Assert.Equal(new PixelSize(page.Width, page.Height), preview.Image.PixelSize);
        Assert.Equal($"Página 1 de 3  •  {page.Width} x {page.Height} px", Get<TextBlock>(w, "lblPageInfo").Text);
        Assert.True(Get<Button>(w, "btnDelete").IsEnabled);
        Assert.False(Get<Button>(w, "btnUp").IsEnabled);
        Assert.True(Get<Button>(w, "btnDown").IsEnabled);

        // Adding index 2 makes a two-page selection, which switches the info label to a count; the
        // last page is selected, so Down is disabled.
        thumbs.Selection.Select(2);
        Assert.Equal("2 páginas selecionadas", Get<TextBlock>(w, "lblPageInfo").Text);
        Assert.False(Get<Button>(w, "btnDown").IsEnabled);

        // With nothing selected the preview clears and Delete is disabled.
        thumbs.Selection.Clear();
        Assert.Null(preview.Image);
        Assert.False(Get<Button>(w, "btnDelete").IsEnabled);
    }

    [AvaloniaFact]
    public async Task DeleteKeyRemovesThePageAndCtrlZBringsItBack()
    {
        var w = await OpenWithPhotos(2);
        Get<ListBox>(w, "thumbs").SelectedIndex = 0;
        var second = Items(w)[1].Page;

        // Delete removes the selected first page; the remaining page is the same object as the
        // former second one, relabelled Página 1.
        w.KeyPressQwerty(PhysicalKey.Delete, RawInputModifiers.None);
        Assert.Equal("1 página", Get<TextBlock>(w, "lblCount").Text);
        Assert.Same(second, Items(w).Single().Page);
        Assert.Equal("Página 1", Items(w).Single().Label);

        w.KeyPressQwerty(PhysicalKey.Z, RawInputModifiers.Control);
        Assert.Equal("2 páginas", Get<TextBlock>(w, "lblCount").Text);
    }

    [AvaloniaFact]
    public async Task OpenFolderLoadsItsImagesInNaturalOrder()
    {
        var dir = NewDir();
        // The first file is 600 wide so the two pages can be told apart: natural order puts 2.jpg
        // first, whereas plain string order would put 10.jpg first.
        Photo(dir, "10.jpg", 2, 600);
        Photo(dir, "2.jpg", -2);
        var w = Open();
        Get<CheckBox>(w, "chkBatchProcess").IsChecked = true;
        Pickers.Answers.Enqueue([dir]);
        Click(w, "btnOpenFolder");
        await Idle(w);

        var pages = Items(w).Select(i => i.Page.GetImage()).ToList();
        Assert.Equal(2, pages.Count);
        AssertCroppedPage(pages[0]); // 2.jpg antes de 10.jpg
        AssertCroppedPage(pages[1], 600);
    }

    [AvaloniaFact]
    public async Task EmptyFolderGivesTheProgramsMessage()
    {
        var w = Open();
        Pickers.Answers.Enqueue([NewDir()]);
        Click(w, "btnOpenFolder");
        await Idle(w);

        // An empty folder adds no pages and ends in this status text.
        Assert.Equal("Nenhuma imagem (JPG, PNG, BMP, TIFF, PDF) encontrada na pasta.", Status(w));
        Assert.Empty(Items(w));
    }

    [AvaloniaFact]
    public async Task OpenPdfTurnsEachPageIntoACroppedPage()
    {
        var dir = NewDir();
        var pdf = Pdf(dir, Photo(dir, "a.jpg", 3), Photo(dir, "b.jpg", -4));
        var w = Open();
        // Grayscale is chosen before opening, so the PDF saved later holds grayscale pages.
        Get<ComboBox>(w, "cbColor").SelectedIndex = (int)ColorMode.Grayscale;
        // The answer is queued after the click and before pressing Livro único, since the file
        // dialog opens only after that choice.
        Click(w, "btnOpenPdf");
        Pickers.Answers.Enqueue([pdf]);
        await Press(w, "Livro único");
        await Idle(w);

        Assert.Equal(2, Items(w).Count);
        Assert.All(Items(w), i => AssertCroppedPage(i.Page.GetImage()));

        // Um PDF salvo pelo programa em tons de cinza volta com suas páginas, tratadas.
        var output = NewDir();
        Get<TextBox>(w, "txtOut").Text = output;
        Get<CheckBox>(w, "chkAskWhere").IsChecked = false;
        Click(w, "btnSavePdf");
        await Idle(w);
        // Clearing the list before reopening means the pages counted next come only from the saved
        // PDF.
        Click(w, "btnClear");
        Click(w, "btnOpenPdf");
        Pickers.Answers.Enqueue([Directory.GetFiles(output, "*.pdf").Single()]);
        await Press(w, "Livro único");
        await Idle(w);

        Assert.Equal(2, Items(w).Count);
        Assert.All(Items(w), i => AssertCroppedPage(i.Page.GetImage()));
    }

    [AvaloniaFact]
    public async Task ReprocessAppliesTheSettingsNowInThePanel()
    {
        var w = await OpenWithPhotos(2);
        Get<ComboBox>(w, "cbColor").SelectedIndex = (int)ColorMode.Grayscale;
        // Reprocessing with grayscale in the panel leaves every page with one channel.
        Click(w, "btnReprocess");
        await Idle(w);

        Assert.Equal(2, Items(w).Count);
        Assert.All(Items(w), i => Assert.Equal(1, i.Page.Channels));
    }

    [AvaloniaFact]
    public async Task SaveJpgWithoutAskingWritesOneFilePerPageInTheOutputFolder()
    {
        var w = await OpenWithPhotos(2);
        var output = NewDir();
        Get<TextBox>(w, "txtOut").Text = output;
        Get<CheckBox>(w, "chkAskWhere").IsChecked = false;
        Click(w, "btnSaveJpg");
        await Idle(w);

        // Files sorted by name must match the pages' sizes in list order, one file per page.
        var files = Directory.GetFiles(output, "*.jpg").Order().ToList();
        Assert.Equal(2, files.Count);
        Assert.Equal(Items(w).Select(i => (i.Page.Width, i.Page.Height)), files.Select(f => { using var m = Cv2.ImRead(f); return (m.Width, m.Height); }));
        await Task.Delay(300); // nenhum andamento chega depois da linha final
        Assert.Equal($"Salvos 2 arquivos em {output}", Status(w));
    }

    [AvaloniaFact]
    public async Task SavePdfAskingWritesThePagesWhereChosenAndKeepsThatFolder()
    {
        var w = await OpenWithPhotos(2);
        var target = Path.Combine(NewDir(), "livro.pdf");
        Get<CheckBox>(w, "chkAskWhere").IsChecked = true;
        Pickers.Answers.Enqueue([target]);
        Click(w, "btnSavePdf");
        await Idle(w);

        // The PDF lands at the chosen path, and the output box takes that file's folder.
        Assert.Equal(2, PdfReader.Open(target, PdfDocumentOpenMode.Import).PageCount);
        Assert.Equal(Path.GetDirectoryName(target), Get<TextBox>(w, "txtOut").Text);
        await Task.Delay(300);
        Assert.Equal($"Salvo livro.pdf em {Path.GetDirectoryName(target)}", Status(w));
    }

    [AvaloniaFact]
    public async Task ImportingAFileThatIsNotAnImageEndsInTheProgramsMessage()
    {
        var text = Path.Combine(NewDir(), "nota.txt");
        File.WriteAllText(text, "não é imagem");
        var w = Open();
        for (int i = 0; i < 20; i++) // a leitura acaba logo: a linha do trabalhador não pode chegar depois da final
        {
            Pickers.Answers.Enqueue([text]);
            Click(w, "btnImport");
            await Idle(w);
            // The short pause lets any late status line arrive before the check.
            await Task.Delay(20);
            Assert.Equal("Nenhuma imagem válida.", Status(w));
        }
        Assert.Empty(Items(w));
    }

    [AvaloniaFact]
    public async Task SaveWithNoPagesGivesTheProgramsMessage()
    {
        var w = Open();
        Click(w, "btnSavePdf");
        await Idle(w);

        Assert.Equal("Nada para salvar.", Status(w));
    }

    [AvaloniaFact]
    public async Task ClearAllEmptiesListPreviewAndOriginals()
    {
        var w = await OpenWithPhotos(2);
        Get<ListBox>(w, "thumbs").SelectedIndex = 0;
        // Clearing also drops the originals, so reprocessing right after has nothing to work on.
        Click(w, "btnClear");

        Assert.Empty(Items(w));
        Assert.Equal("0 páginas", Get<TextBlock>(w, "lblCount").Text);
        Assert.Null(Field<CropCanvas>(w, "preview").Image);
        Click(w, "btnReprocess");
        Assert.Equal("Nada para reprocessar.", Status(w));
    }

    [AvaloniaFact]
    public async Task CancelStopsAnImportBeforeItAddsPages()
    {
        var dir = NewDir();
        var w = Open();
        // Twelve photos keep the import running when Cancel is clicked straight after, so it stops
        // before any page is added.
        Pickers.Answers.Enqueue(Enumerable.Range(1, 12).Select(i => Photo(dir, i + ".jpg", 2)).ToArray());
        Click(w, "btnImport");
        Click(w, "btnCancel");
        await Idle(w);

        Assert.Equal("Cancelado.", Status(w));
        Assert.Empty(Items(w));
    }

    [AvaloniaFact]
    public void FolderPickersFillTheirBoxes()
    {
        var w = Open();
        // These paths are only copied into the boxes and never need to exist.
        Pickers.Answers.Enqueue(["/tmp/entrada"]);
        Click(w, "btnWatch");
        Pickers.Answers.Enqueue(["/tmp/saida"]);
        Click(w, "btnOut");

        Assert.Equal("/tmp/entrada", Get<TextBox>(w, "txtWatch").Text);
        Assert.Equal("/tmp/saida", Get<TextBox>(w, "txtOut").Text);
    }

    [AvaloniaFact]
    public async Task BypassKeepsTheImageAsItCameAndLocksTheProcessingOptions()
    {
        var dir = NewDir();
        var w = Open();
        // While bypass is on the deskew option is disabled.
        Get<CheckBox>(w, "chkBypass").IsChecked = true;
        Assert.False(Get<CheckBox>(w, "chkDeskew").IsEnabled);
        Pickers.Answers.Enqueue([Photo(dir, "1.jpg", 4)]);
        Click(w, "btnImport");
        await Idle(w);

        // The page keeps the full 1500 by 1300 photo size, with nothing cropped.
        Assert.Equal((1500, 1300), (Items(w).Single().Page.Width, Items(w).Single().Page.Height));
        Get<CheckBox>(w, "chkBypass").IsChecked = false;
        Assert.True(Get<CheckBox>(w, "chkDeskew").IsEnabled);
    }

    [AvaloniaFact]
    public async Task LicenceLeftInactiveClosesTheProgram()
    {
        var w = Open();
        Click(w, "btnLicense");
        // Closing the licence dialog and confirming the message leaves the main window hidden.
        await Press(w, "Fechar");
        await Press(w, "OK");

        Assert.False(w.IsVisible);
    }

    [AvaloniaFact]
    public void SettingsTypedInThePanelComeBackOnTheNextStart()
    {
        var w = Open();
        Get<TextBox>(w, "txtPrefix").Text = "livro7";
        Get<TextBox>(w, "txtWatch").Text = "/tmp/scanner";
        Get<CheckBox>(w, "chkDeskew").IsChecked = false;
        Get<NumericUpDown>(w, "nudQuality").Value = 70;
        Get<ComboBox>(w, "cbPageMode").SelectedIndex = (int)PageMode.Book;
        // Closing the window stores the panel values; the new MainWindow reads them back.
        w.Close();

        var again = new MainWindow();
        Assert.Equal("livro7", Get<TextBox>(again, "txtPrefix").Text);
        Assert.Equal("/tmp/scanner", Get<TextBox>(again, "txtWatch").Text);
        Assert.False(Get<CheckBox>(again, "chkDeskew").IsChecked);
        Assert.Equal(70, Get<NumericUpDown>(again, "nudQuality").Value);
        Assert.Equal((int)PageMode.Book, Get<ComboBox>(again, "cbPageMode").SelectedIndex);
    }

    // --- regras em que os trabalhos se apoiam ---

    [AvaloniaFact]
    public async Task PagesTakenWithASideActiveAreMarkedAndCountedOnThatSide()
    {
        var dir = NewDir();
        var w = Open();
        // Pages imported while a side button is active take that side and a running number within
        // it, as the labels show.
        Click(w, "btnSideA");
        Pickers.Answers.Enqueue([Photo(dir, "1.jpg", 1), Photo(dir, "2.jpg", 2)]);
        Click(w, "btnImport");
        await Idle(w);
        Click(w, "btnSideB");
        Pickers.Answers.Enqueue([Photo(dir, "3.jpg", 1)]);
        Click(w, "btnImport");
        await Idle(w);

        Assert.Equal(["Página 1  [A1]", "Página 2  [A2]", "Página 3  [B1]"], Items(w).Select(i => i.Label));
        Assert.Equal("Digitalizando o lado B   •   A: 2  |  B: 1", Get<TextBlock>(w, "lblSides").Text);
    }
}

/// <summary>Faz o papel dos seletores de arquivo do sistema (TestApp o registra): cada seletor aberto devolve a
/// próxima resposta da fila; com a fila vazia, é como se o usuário cancelasse.</summary>
public class Pickers : DispatchProxy, IStorageProviderFactory
{
    /// <summary>
    /// Shared by every proxy: each dialog that opens takes the next answer, and an empty queue
    /// gives an empty array, which reads as a cancel.
    /// </summary>
    internal static readonly Queue<string[]> Answers = new();
    static string[] Next() => Answers.TryDequeue(out var a) ? a : [];
    /// <summary>
    /// Path of the file or folder this proxy instance stands for; empty on the provider proxy.
    /// </summary>
    string _path = "";

    public IStorageProvider CreateProvider(TopLevel topLevel) => Create<IStorageProvider, Pickers>();

    /// <summary>
    /// Makes a proxy implementing T and gives it the path; the cast goes through object because
    /// Create returns T.
    /// </summary>
    static T Item<T>(string path) where T : class
    {
        var item = Create<T, Pickers>();
        ((Pickers)(object)item)._path = path;
        return item;
    }

    /// <summary>
    /// Dispatches on the interface member's name: property getters answer from _path, and the
    /// dialog methods map queued paths to file or folder proxies; a save dialog gets the first
    /// queued path, or null when the queue is empty.
    /// </summary>
    protected override object? Invoke(MethodInfo? m, object?[]? args) => m!.Name switch
    {
        "get_Path" => new Uri(_path),
        "get_Name" => Path.GetFileName(_path),
        "get_CanOpen" or "get_CanSave" or "get_CanPickFolder" => true,
        "OpenFilePickerAsync" => Task.FromResult<IReadOnlyList<IStorageFile>>(Next().Select(Item<IStorageFile>).ToList()),
        "OpenFolderPickerAsync" => Task.FromResult<IReadOnlyList<IStorageFolder>>(Next().Select(Item<IStorageFolder>).ToList()),
        "SaveFilePickerAsync" => Task.FromResult(Next().Select(Item<IStorageFile>).FirstOrDefault()),
        "Dispose" => null,
        _ => Task.FromResult<IStorageFolder?>(null) // TryGetFolderFromPathAsync: sem pasta inicial
    };
}
