using System.Reflection;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using ElbeBex.Library;
using ElbeBex.UI;
using OpenCvSharp;
using PdfSharp.Pdf.IO;
using Xunit;
using static ElbeBex.Tests.EditTests;

namespace ElbeBex.Tests;

/// <summary>Monitoramento da pasta do scanner (issue 5): o scanner é feito de arquivos copiados para a pasta.</summary>
[Collection("settings.json")]
public class WatchTests
{
    /// <summary>Foto de uma folha clara (500 x 650) com linhas de texto, levemente girada, sobre fundo escuro.</summary>
    static string Scan(string name)
    {
        using var sheet = new Mat(650, 500, MatType.CV_8UC3, Scalar.All(232));
        for (int y = 70; y < 600; y += 40)
            Cv2.PutText(sheet, "Termo de abertura folha " + y, new OpenCvSharp.Point(40, y), HersheyFonts.HersheySimplex, 0.7, Scalar.All(25), 2);
        using var photo = new Mat(900, 800, MatType.CV_8UC3, Scalar.All(35));
        using var rot = Cv2.GetRotationMatrix2D(new Point2f(250, 325), 3, 1);
        rot.Set(0, 2, rot.Get<double>(0, 2) + 150);
        rot.Set(1, 2, rot.Get<double>(1, 2) + 125);
        Cv2.WarpAffine(sheet, photo, rot, photo.Size(), InterpolationFlags.Linear, BorderTypes.Transparent);
        var path = Path.Combine(NewDir(), name);
        Cv2.ImWrite(path, photo);
        return path;
    }

    /// <summary>O scanner gravando: o arquivo é copiado para a pasta monitorada.</summary>
    static string Drop(string folder, string name)
    {
        var target = Path.Combine(folder, name);
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        File.Copy(Scan(Path.GetFileName(name)), target);
        return target;
    }

    /// <summary>A janela pronta para monitorar <paramref name="folder"/> com o tratamento automático ligado.</summary>
    static MainWindow Watching(string folder, bool continuous = false, bool sub = true, bool existing = false,
        bool delete = false, BatchAction after = BatchAction.KeepInList, string? output = null)
    {
        var w = Open();
        Get<TextBox>(w, "txtWatch").Text = folder;
        Get<CheckBox>(w, "chkContinuous").IsChecked = continuous;
        Get<CheckBox>(w, "chkWatchSub").IsChecked = sub;
        Get<CheckBox>(w, "chkImportExisting").IsChecked = existing;
        Get<CheckBox>(w, "chkDeleteWatched").IsChecked = delete;
        Get<ComboBox>(w, "cbBatch").SelectedIndex = (int)after;
        Get<TextBox>(w, "txtOut").Text = output ?? NewDir();
        return w;
    }

    /// <summary>Clica em Monitorar e espera a pasta estar sob vigia (a mensagem do início da passada).</summary>
    static async Task Start(MainWindow w, string folder)
    {
        Click(w, "btnScan");
        for (int i = 0; i < 400 && Passes(w, folder) == 0; i++) await Task.Delay(25);
        Assert.Equal(1, Passes(w, folder));
    }

    static int Passes(MainWindow w, string folder) => Field<List<string>>(w, "_history").Count(h => h.Contains("] Monitorando " + folder));

    static async Task Until(Func<bool> ok)
    {
        for (int i = 0; i < 1200 && !ok(); i++) await Task.Delay(50);
        Assert.True(ok());
    }

    static void AssertSheet(int width, int height)
    {
        Assert.InRange(width, 0.85 * 500, 1.05 * 500);
        Assert.InRange(height, 0.85 * 650, 1.05 * 650);
    }

    // ---- uma prova por trabalho ----

    [AvaloniaFact]
    public async Task SinglePassTurnsTheCopiedFilesIntoCroppedPagesKeptInTheList()
    {
        var folder = NewDir();
        var w = Watching(folder);
        await Start(w, folder);
        Drop(folder, "scan1.jpg");
        Drop(folder, "scan2.jpg");
        await Idle(w);

        Assert.Equal(2, Pages(w).Count);
        Assert.All(Pages(w), p => AssertSheet(p.Width, p.Height));
        Assert.Equal(2, Directory.GetFiles(folder).Length);
        Assert.False(Get<Border>(w, "monitorBadge").IsVisible);
    }

    [AvaloniaFact]
    public async Task ContinuousWatchTakesEachNewFileUntilTheSameButtonStopsIt()
    {
        var folder = NewDir();
        var w = Watching(folder, continuous: true);
        await Start(w, folder);
        Assert.True(Get<Border>(w, "monitorBadge").IsVisible);
        Assert.Equal("Parar monitoramento", Get<Button>(w, "btnScan").Content);
        Assert.True(Get<Button>(w, "btnScan").IsEnabled);

        Drop(folder, "scan1.jpg");
        await Until(() => Field<List<string>>(w, "_history").Any(h => h.Contains("Importado scan1.jpg")));
        Drop(folder, "scan2.jpg"); // chega enquanto a primeira ainda está sendo tratada
        await Until(() => Pages(w).Count == 2);

        Click(w, "btnScan");
        await Idle(w);
        Assert.False(Get<Border>(w, "monitorBadge").IsVisible);
        Assert.Equal("Monitorar pasta", Get<Button>(w, "btnScan").Content);
        Assert.All(Pages(w), p => AssertSheet(p.Width, p.Height));
    }

    [AvaloniaFact]
    public async Task SubfoldersAreWatchedOnlyWhenTicked()
    {
        var folder = NewDir();
        var w = Watching(folder, sub: false);
        await Start(w, folder);
        Drop(folder, "lote/scan1.jpg");
        Drop(folder, "scan2.jpg");
        await Idle(w);
        Assert.Single(Pages(w));

        folder = NewDir();
        w = Watching(folder, sub: true);
        await Start(w, folder);
        Drop(folder, "lote/scan1.jpg");
        await Idle(w);
        Assert.Single(Pages(w));
    }

    [AvaloniaFact]
    public async Task FilesAlreadyInTheFolderComeInOnlyWhenTicked()
    {
        var folder = NewDir();
        Drop(folder, "antigo.jpg");
        var w = Watching(folder, existing: true);
        Click(w, "btnScan");
        await Idle(w);
        Assert.Single(Pages(w));

        w = Watching(folder, existing: false);
        await Start(w, folder);
        Drop(folder, "novo.jpg");
        await Idle(w);
        Assert.Single(Pages(w));
        Assert.Contains(Field<List<string>>(w, "_history"), h => h.Contains("Importado novo.jpg"));
    }

    [AvaloniaFact]
    public async Task DeleteAfterImportRemovesTheFileFromTheFolder()
    {
        var folder = NewDir();
        var w = Watching(folder, delete: true);
        await Start(w, folder);
        Drop(folder, "scan1.jpg");
        await Idle(w);

        Assert.Single(Pages(w));
        Assert.Empty(Directory.GetFiles(folder));
    }

    [AvaloniaFact]
    public async Task SaveJpgAndClearWritesEachPageAndEmptiesTheList()
    {
        var (folder, output) = (NewDir(), NewDir());
        var w = Watching(folder, after: BatchAction.SaveJpegAndClear, output: output);
        await Start(w, folder);
        Drop(folder, "scan1.jpg");
        Drop(folder, "scan2.jpg");
        await Idle(w);

        Assert.Empty(Pages(w));
        var files = Directory.GetFiles(output, "*.jpg");
        Assert.Equal(2, files.Length);
        Assert.Equal($"Salvos 2 arquivos em {output}", Status(w));
        Assert.All(files, f => { using var m = Cv2.ImRead(f); AssertSheet(m.Width, m.Height); });
    }

    [AvaloniaFact]
    public async Task SavePdfAndClearWritesOneDocumentAndEmptiesTheList()
    {
        var (folder, output) = (NewDir(), NewDir());
        var w = Watching(folder, after: BatchAction.SavePdfAndClear, output: output);
        await Start(w, folder);
        Drop(folder, "scan1.jpg");
        Drop(folder, "scan2.jpg");
        await Idle(w);

        Assert.Empty(Pages(w));
        Assert.Equal(2, PdfReader.Open(Directory.GetFiles(output, "*.pdf").Single(), PdfDocumentOpenMode.Import).PageCount);
    }

    [AvaloniaFact]
    public async Task AFailedSaveAndClearKeepsThePagesInTheList()
    {
        var (folder, blocker) = (NewDir(), Path.Combine(NewDir(), "arquivo"));
        File.WriteAllText(blocker, "não é pasta");
        var w = Watching(folder, after: BatchAction.SaveJpegAndClear, output: Path.Combine(blocker, "saida"));
        await Start(w, folder);
        Drop(folder, "scan1.jpg");
        await Press(w, "OK");
        await Idle(w);

        Assert.Single(Pages(w));
        Assert.StartsWith("Erro ao salvar", Status(w));
    }

    [AvaloniaFact]
    public async Task ReprocessKeepsTheSideEachScanWasTakenOn()
    {
        var (front, back) = (NewDir(), NewDir());
        var w = Watching(front);
        Click(w, "btnSideA");
        await Start(w, front);
        Drop(front, "frente.jpg");
        await Idle(w);
        Click(w, "btnSideB");
        Get<TextBox>(w, "txtWatch").Text = back;
        await Start(w, back);
        Drop(back, "verso.jpg");
        await Idle(w);

        Click(w, "btnReprocess"); // com o lado B ainda ativo
        await Idle(w);
        Assert.Equal(["A", "B"], Pages(w).Select(p => p.Side));
    }

    [AvaloniaFact]
    public async Task WithABookOpenTheBatchIsSavedIntoIt()
    {
        var book = new Book { Type = BookType.Obito, Number = 91, Sheets = 1, Year = 1950 };
        BookStore.SaveMeta(book);
        var folder = NewDir();
        var w = Watching(folder);
        await (Task)typeof(MainWindow).GetMethod("LoadBookAsync", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(w, [book])!;
        await Start(w, folder);
        Drop(folder, "scan1.jpg");
        await Idle(w);

        var saved = BookStore.LoadPages(BookStore.ListAll().Single(b => b.Id == book.Id));
        Assert.Single(saved);
        AssertSheet(saved[0].Width, saved[0].Height);
        Assert.Single(Pages(w));
    }

    [AvaloniaFact]
    public async Task TestFolderReportsTheFilesItSees()
    {
        var folder = NewDir();
        Drop(folder, "lote/scan1.jpg");
        File.WriteAllText(Path.Combine(folder, "leia.txt"), "x");
        var w = Watching(folder);
        Click(w, "btnWatchTest");

        var text = (await Dialog(w)).GetLogicalDescendants().OfType<TextBlock>().First().Text!;
        Assert.StartsWith($"Pasta: {folder}  (com subpastas)", text);
        Assert.Contains("2 arquivo(s) no total, 1 imagem(ns)/PDF.", text);
        Assert.Contains("lote/scan1.jpg", text);
        Assert.EndsWith("legível", text);
        await Press(w, "OK");
    }

    // ---- regras em que os trabalhos se apoiam ----

    [AvaloniaFact]
    public async Task ContinuousWatchTakesTheFilesAlreadyThereOnlyOnce()
    {
        var folder = NewDir();
        Drop(folder, "antigo.jpg");
        var w = Watching(folder, continuous: true, existing: true);
        await Start(w, folder); // a primeira passada importa o que havia; a vigia começa na segunda
        await Task.Delay(2500);
        Click(w, "btnScan");
        await Idle(w);
        Assert.Single(Pages(w));
    }

    [AvaloniaFact]
    public async Task AFolderThatDoesNotExistGivesTheProgramsMessage()
    {
        var w = Watching("/tmp/elbebex-pasta-que-nao-existe");
        Click(w, "btnWatchTest");
        Assert.Equal("Pasta monitorada inexistente.", (await Dialog(w)).GetLogicalDescendants().OfType<TextBlock>().First().Text);
        await Press(w, "OK");

        Click(w, "btnScan");
        Assert.StartsWith("Configure uma pasta válida para monitorar", (await Dialog(w)).GetLogicalDescendants().OfType<TextBlock>().First().Text);
        await Press(w, "OK");
        await Idle(w);
        Assert.StartsWith("Erro: Configure uma pasta válida", Status(w));
        Assert.Empty(Pages(w));
    }
}
