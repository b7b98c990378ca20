/*
 * Drives the main window headlessly through its book features: creating a book from the library
 * dialog, importing sheets, saving, closing and reopening, the unsaved-changes prompts, and
 * syncing with the server run by SyncServerFixture. Helpers find controls by name or visible text
 * and poll with Until, because library lists, background sends and dialogs finish asynchronously.
 * Logged gets a session token, and OpenSynced saves those settings before building MainWindow, so
 * the window starts connected. Tests in the settings.json collection run one at a time, since they
 * share that file.
 */
using System.Security.Cryptography;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using ElbeBex.Library;
using ElbeBex.Processing;
using ElbeBex.Services;
using ElbeBex.UI;
using Xunit;
using static ElbeBex.Tests.EditTests;
using Window = Avalonia.Controls.Window;

namespace ElbeBex.Tests;

/// <summary>Livros na janela principal (issues 8 e 9): Biblioteca, Salvar/Fechar livro, Sincronização, contra o servidor substituto.</summary>
[Collection("settings.json")]
public class BookWindowTests(SyncServerFixture srv) : IClassFixture<SyncServerFixture>
{
    // Projeto desta classe: os livros de SyncTests (outro CNS) nunca entram nas sincronizações daqui.
    const string Cns = "222222";

    /// <summary>
    /// Update checks are off and point at a local address, the sync URL and key come from the
    /// fixture, and the only project is Cns; no token is set here, so Logged adds one.
    /// </summary>
    Settings SyncSettings() => new()
    {
        UpdateAutoCheck = false, UpdateBaseUrl = "http://127.0.0.1:9/", SyncUrl = srv.Url, SyncApiKey = SyncServerFixture.Key,
        SyncEnabled = true, Projects = [new Project { Cns = Cns, Name = "Outro" }]
    };

    async Task<Settings> Logged()
    {
        var s = SyncSettings();
        // Logs in with the fixture's user, password and code and keeps only the returned token.
        s.SyncToken = (await new SyncClient(s).LoginAsync(SyncServerFixture.User, SyncServerFixture.Password, SyncServerFixture.Code, default)).Token;
        return s;
    }

    /// <summary>A janela, direto, conectada ao servidor substituto.</summary>
    async Task<MainWindow> OpenSynced()
    {
        (await Logged()).Save();
        // MainWindow takes no settings argument, so the Save just before is how this window gets
        // the logged-in settings.
        var w = new MainWindow();
        w.Show();
        return w;
    }

    /// <summary>
    /// Reads the window's _book field by name, so renaming that field breaks these assertions.
    /// </summary>
    static Book? OpenBook(MainWindow w) => Field<Book?>(w, "_book");

    static bool Shows(Window w, string text) => w.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text?.Contains(text) == true);

    static async Task Until(Func<bool> done)
    {
        // Polls every 20 ms for at most 500 tries (about 10 seconds), then returns without
        // failing; a timeout shows up as the caller's next assertion failing.
        for (int i = 0; i < 500 && !done(); i++) await Task.Delay(20);
    }

    static async Task<Window> Library(MainWindow w)
    {
        Click(w, "btnLibrary");
        var lib = await Dialog(w);
        await Until(() => !Shows(lib, "Consultando o servidor")); // a lista do servidor chega depois da abertura
        return lib;
    }

    /// <summary>A linha do livro na grade da Biblioteca; Select a seleciona.</summary>
    static object Row(Window lib, string id) => Grid(lib).ItemsSource!.Cast<object>().Single(r => Listed(r).Id == id);
    /// <summary>
    /// Library rows wrap the Book in a property B read by reflection; if that property is renamed,
    /// GetProperty gives null and this throws.
    /// </summary>
    static Book Listed(object row) => (Book)row.GetType().GetProperty("B")!.GetValue(row)!;
    /// <summary>
    /// Takes the first DataGrid in visual order as the book grid.
    /// </summary>
    static DataGrid Grid(Window lib) => lib.GetVisualDescendants().OfType<DataGrid>().First();
    static void Select(Window lib, string id) => Grid(lib).SelectedItem = Row(lib, id);

    /// <summary>Novo livro pela Biblioteca: abre vazio na janela.</summary>
    static async Task<Book> NewBook(MainWindow w)
    {
        var lib = await Library(w);
        // Clicking Novo livro counts as done once the library owns a child window, the edit dialog
        // awaited next.
        await SyncTests.Click(SyncTests.Btn(lib, "Novo livro"), () => lib.OwnedWindows.Count > 0);
        var edit = (BookEditWindow)await Dialog(lib);
        var box = LibraryTests.Boxes(edit);
        // Random.Next(1, 999999) gives 1 to 999998, so each test's book number will most likely
        // differ; the other two boxes get fixed values.
        box[0].Text = Random.Shared.Next(1, 999999).ToString(); box[1].Text = "3"; box[2].Text = "1955";
        LibraryTests.Click(edit, "Salvar livro");
        // The book reaches the main window only after the edit dialog saves, so the test waits for
        // _book before reading it.
        await Until(() => OpenBook(w) != null);
        await Idle(w);
        return OpenBook(w)!;
    }

    /// <summary>Folhas importadas como vieram, no lado ativo.</summary>
    static async Task Import(MainWindow w, params int[] widths)
    {
        var dir = NewDir();
        Get<CheckBox>(w, "chkBypass").IsChecked = true;
        // The picker's answer is queued before the click so the import reads these sheets; a width
        // x becomes a sheet file named x.png.
        Pickers.Answers.Enqueue(widths.Select(x => Sheet(dir, x + ".png", x)).ToArray());
        Click(w, "btnImport");
        await Idle(w);
    }

    static IEnumerable<(string, string, string)> Look(IEnumerable<ProcessedPage> pages) =>
        pages.Select(p => (Convert.ToHexString(SHA256.HashData(p.EncodedData)), p.Side, p.Note)).ToList();

    // ---- issue 8 ----

    [AvaloniaFact]
    public async Task NewBookFilledSavedClosedAndReopenedComesBackTheSame()
    {
        var w = Open();
        var b = await NewBook(w);
        Assert.True(Get<Border>(w, "bookBadge").IsVisible);
        Click(w, "btnSideA"); await Import(w, 300, 320);
        Click(w, "btnSideB"); await Import(w, 340);
        Get<ListBox>(w, "thumbs").SelectedIndex = 0;
        Click(w, "btnDuplicate"); // nota "original (cópia)"
        var before = Look(Pages(w));

        Click(w, "btnSaveBook"); await Idle(w);
        Click(w, "btnCloseBook"); await Idle(w);
        Assert.Null(OpenBook(w));
        Assert.Empty(Pages(w));
        Assert.False(Get<Border>(w, "bookBadge").IsVisible);

        var lib = await Library(w);
        Select(lib, b.Id);
        await Push(lib, "Abrir", () => OpenBook(w) != null);
        await Idle(w);

        Assert.Equal(b.Id, OpenBook(w)!.Id);
        Assert.True(Get<Border>(w, "bookBadge").IsVisible);
        Assert.StartsWith("Nenhum lado ativo", Get<TextBlock>(w, "lblSides").Text); // o lado B de antes não passa ao livro aberto
        // Three A pages: the two imported on side A plus the copy of the first page made by
        // Duplicate; the single B page comes last.
        Assert.Equal(["A", "A", "A", "B"], Pages(w).Select(p => p.Side));
        Assert.Equal(before, Look(Pages(w)));
        w.Close();
    }

    [AvaloniaFact]
    public async Task CloseBookAsksAboutUnsavedChanges()
    {
        var w = Open();
        var b = await NewBook(w);
        await Import(w, 300, 320);
        Click(w, "btnSaveBook"); await Idle(w);
        Click(w, "btnDelete"); // a última página, a selecionada

        Click(w, "btnCloseBook");
        // Cancelar keeps the book open with the deletion only in memory: one page shown while the
        // saved book has two.
        await Press(w, "Cancelar");
        Assert.Equal((b, 1), (OpenBook(w), Pages(w).Count));

        Click(w, "btnCloseBook");
        // Não closes without saving, so the stored book keeps both pages from the last save.
        await Press(w, "Não");
        await Until(() => OpenBook(w) == null);
        Assert.Null(OpenBook(w));
        Assert.Equal(2, BookStore.ListAll().Single(x => x.Id == b.Id).Pages.Count);
        w.Close();
    }

    [AvaloniaFact]
    public async Task ClosingTheWindowWithAChangedBookAsksFirst()
    {
        var w = Open();
        var b = await NewBook(w);
        await Import(w, 300);

        w.Close();
        await Press(w, "Cancelar");
        Assert.True(w.IsVisible);

        w.Close();
        // Sim saves before the window closes, so the stored book holds the one imported page that
        // was never saved explicitly.
        await Press(w, "Sim");
        await Until(() => !w.IsVisible);
        Assert.False(w.IsVisible);
        Assert.Single(BookStore.ListAll().Single(x => x.Id == b.Id).Pages);
    }

    // ---- issue 9 ----

    /// <summary>As páginas no servidor são as do livro local, pelo hash, na mesma ordem.</summary>
    async Task AssertOnServer(string id)
    {
        var b = BookStore.ListAll().Single(x => x.Id == id);
        var (_, pages) = await new SyncClient(await Logged()).GetRemoteBookAsync(Cns, id);
        // Compares hashes, sides and notes in order, so a missing, extra or reordered page on the
        // server fails.
        Assert.Equal(b.Pages.Select(p => (SyncTests.Sha(b, p), p.Side, p.Note)), pages.Select(p => (p.Hash, p.Side, p.Note)));
    }

    static async Task Push(Window w, string button, Func<bool> done) => await SyncTests.Click(SyncTests.Btn(w, button), done);

    [AvaloniaFact]
    public async Task SavedBookIsSentToTheServer()
    {
        var w = await OpenSynced();
        var b = await NewBook(w);
        Assert.Equal(Cns, b.Cns); // o único projeto da estação
        await Import(w, 300, 320);

        Click(w, "btnSaveBook"); await Idle(w);
        await Until(() => Status(w).Contains("sincronizado")); // enviado em segundo plano

        await AssertOnServer(b.Id);
        w.Close();
    }

    [AvaloniaFact]
    public async Task SyncButtonOpensTheWindowWhoseTestLoadsTheProjects()
    {
        var w = await OpenSynced();
        Click(w, "btnSync");
        var sync = await Dialog(w);
        await Push(sync, "Testar conexão", () => Shows(sync, "OK — API v"));

        Assert.True(Shows(sync, "OK — API v"));
        // Testar conexão stores the projects the server reports; the order is sorted before
        // comparing because it is not fixed.
        Assert.Equal(["111111", "222222"], Settings.Load().Projects.Select(p => p.Cns).Order());
        w.Close();
    }

    [AvaloniaFact]
    public async Task ProjectsWindowAddsAndRemovesAProject()
    {
        var w = Open();
        Click(w, "btnSync");
        var sync = await Dialog(w);
        await Push(sync, "Gerenciar projetos (cartórios)...", () => sync.OwnedWindows.Count > 0);
        var proj = await Dialog(sync);
        var box = proj.GetVisualDescendants().OfType<TextBox>().ToList(); // CNS, nome, cidade
        box[0].Text = "333333"; box[1].Text = "Terceiro"; box[2].Text = "Caruaru";

        // The condition is true at once, so Push only clicks; the assertion relies on Adicionar
        // saving synchronously.
        await Push(proj, "Adicionar", () => true);
        Assert.Equal("Terceiro", Settings.Load().ProjectByCns("333333")?.Name);

        // Index 0 is the new project only because the station had none before, which Assert.Empty
        // after the removal confirms.
        proj.GetVisualDescendants().OfType<ListBox>().First().SelectedIndex = 0;
        await Push(proj, "Remover", () => true);
        Assert.Empty(Settings.Load().Projects);
        w.Close();
    }

    [AvaloniaFact]
    public async Task SyncAllRunsWhenTheSyncWindowAsksForIt()
    {
        // The book is saved locally in this class's project before the window opens, so the
        // sync-all run has it to send.
        var local = SyncTests.SavedBook(2, Cns);
        var w = await OpenSynced();
        Click(w, "btnSync");

        // Waits on the main window's status line, since the sync window only starts the run.
        await Push(await Dialog(w), "Sincronizar todos os livros agora", () => Status(w).StartsWith("Sincronização concluída"));

        await AssertOnServer(local.Id);
        w.Close();
    }

    [AvaloniaFact]
    public async Task LibraryListsTheServersBookAndDownloadsIt()
    {
        var sent = SyncTests.SavedBook(2, Cns);
        await new SyncClient(await Logged()).SyncBookAsync(sent, null, null);
        // Sent and then deleted locally, so the library can list this book only from the server.
        BookStore.Delete(sent);
        var w = await OpenSynced();
        var lib = await Library(w);

        Select(lib, sent.Id);
        Assert.True(Listed(Row(lib, sent.Id)).RemoteOnly); // 'Somente na API'
        // The row stops being remote-only once the download has finished.
        await Push(lib, "Baixar da API", () => !Listed(Row(lib, sent.Id)).RemoteOnly);

        await AssertOnServer(sent.Id);
        w.Close();
    }

    [AvaloniaFact]
    public async Task LibraryUploadsABook()
    {
        var local = SyncTests.SavedBook(2, Cns);
        var w = await OpenSynced();
        var lib = await Library(w);

        Select(lib, local.Id);
        await Push(lib, "Enviar à API", () => lib.OwnedWindows.Count > 0);
        await Press(lib, "OK"); // Envio concluído

        await AssertOnServer(local.Id);
        w.Close();
    }

    [AvaloniaFact]
    public async Task LibraryDeletesABookOnTheServer()
    {
        var b = SyncTests.SavedBook(1, Cns);
        var client = new SyncClient(await Logged());
        await client.SyncBookAsync(b, null, null);
        var w = await OpenSynced();
        var lib = await Library(w);

        Select(lib, b.Id);
        await Push(lib, "Excluir da API", () => lib.OwnedWindows.Count > 0);
        await Press(lib, "Sim, excluir");
        var folder = Path.Combine(srv.Data, "livros", Cns, b.Id);
        // Deletion runs after the confirmation, so the test polls the book's folder under the
        // server's data directory until it is gone.
        await Until(() => !Directory.Exists(folder));

        Assert.False(Directory.Exists(folder));
        // Also checks through the API that the server's list no longer has the book.
        Assert.DoesNotContain(await client.ListRemoteBooksAsync(Cns), r => r.Uuid == b.Id);
        w.Close();
    }
}
