using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using ElbeBex.Library;
using ElbeBex.Processing;
using ElbeBex.Services;
using ElbeBex.UI;
using Microsoft.AspNetCore.Builder;
using OpenCvSharp;
using Xunit;

namespace ElbeBex.Tests;

/// <summary>O servidor de sincronização substituto (stubs/SyncServer), numa porta livre de 127.0.0.1 e numa pasta temporária.</summary>
public sealed class SyncServerFixture : IDisposable
{
    /// <summary>
    /// These values seed the stub server: API key, login, password, authenticator code and the
    /// first project's CNS.
    /// </summary>
    public const string Key = "chave-teste", User = "ana", Password = "s3nha", Code = "123456", Cns = "111111";
    public readonly string Data = Directory.CreateTempSubdirectory("syncserver-").FullName;
    public readonly string Url;
    private readonly WebApplication _app;

    public SyncServerFixture()
    {
        // Port 0 lets the system choose a free port. Projects are "cns|name|city" entries
        // separated by ";".
        _app = SyncServer.Servidor.Criar(["--pasta", Data, "--porta", "0", "--chave", Key, "--usuario", User,
            "--senha", Password, "--codigo", Code, "--nome", "Ana Lima", "--projetos", $"{Cns}|Cartório Teste|Recife;222222|Outro|Olinda"]);
        // Fixture constructors cannot be async, so startup blocks here.
        _app.StartAsync().GetAwaiter().GetResult();
        // The bound address exists only after StartAsync, so Url is read afterwards.
        Url = _app.Urls.Single();
    }

    public void Dispose()
    {
        // The server is stopped before its data folder is deleted.
        _app.StopAsync().GetAwaiter().GetResult();
        Directory.Delete(Data, recursive: true);
    }
}

/// <summary>Sincronização (issue 9): SyncWindow e SyncClient contra o servidor substituto.</summary>
public class SyncTests(SyncServerFixture srv) : IClassFixture<SyncServerFixture>
{
    async Task<Settings> Logged()
    {
        // Only the first project is configured locally. The API key and CNS must match the fixture
        // or calls are refused.
        var s = new Settings { SyncUrl = srv.Url, SyncApiKey = SyncServerFixture.Key, Projects = [new Project { Cns = SyncServerFixture.Cns }] };
        s.SyncToken = (await new SyncClient(s).LoginAsync(SyncServerFixture.User, SyncServerFixture.Password, SyncServerFixture.Code, default)).Token;
        return s;
    }

    // Livro gravado como a janela principal grava: páginas em BookStore.
    internal static Book SavedBook(int pages, string cns = SyncServerFixture.Cns)
    {
        // A random Number keeps books from different tests apart in the shared BookStore.
        var b = new Book { Type = BookType.Casamento, Number = Random.Shared.Next(1, 100000), Sheets = 2, Year = 1990, Cns = cns };
        BookStore.SavePages(b, Enumerable.Range(0, pages).Select(i =>
        {
            // Each page gets a different colour, so each file, and the hash that names it on the
            // server, is distinct.
            using var m = new Mat(40, 30, MatType.CV_8UC3, new Scalar(60 * i, 90, 200));
            return new ProcessedPage(m, i, i == 0 ? "capa" : "") { Side = i % 2 == 0 ? "A" : "B" };
        }).ToList());
        return b;
    }

    /// <summary>
    /// Lowercase hex, the same form the server uses as the page's file name under livros/cns/id.
    /// </summary>
    internal static string Sha(Book b, BookPage p) =>
        Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(Path.Combine(BookStore.FolderOf(b), p.File)))).ToLowerInvariant();

    internal static Button Btn(Avalonia.Controls.Window w, string text)
    {
        // Show builds the visual tree; without it the button search finds nothing.
        w.Show();
        return w.GetVisualDescendants().OfType<Button>().First(b => (b.Content as string) == text);
    }

    internal static async Task Click(Button b, Func<bool> done)
    {
        b.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // Polls for up to 500 × 20 ms = 10 s and does not fail on timeout, so the caller's
        // assertions decide.
        for (int i = 0; i < 500 && !done(); i++) await Task.Delay(20);
    }

    [AvaloniaFact]
    public async Task LoginRefusesWrongPasswordAsksForCodeAndStoresUserAndProjects()
    {
        var s = new Settings { SyncUrl = srv.Url, SyncApiKey = SyncServerFixture.Key };
        var w = new SyncWindow(s);
        var entrar = Btn(w, "Entrar");
        // TextBox order: address, key, user, password, code.
        var boxes = w.GetVisualDescendants().OfType<TextBox>().ToList(); // endereço, chave, usuário, senha, código
        async Task Try(string password, string code)
        {
            boxes[2].Text = SyncServerFixture.User; boxes[3].Text = password; boxes[4].Text = code;
            // Waiting on IsEnabled treats the button's re-enabling as the end of an attempt.
            await Click(entrar, () => entrar.IsEnabled);
        }

        await Try("errada", SyncServerFixture.Code);
        Assert.False(s.IsLoggedIn);
        // Sem o código: a janela mostra o pedido do servidor e guarda a senha para a nova tentativa.
        await Try(SyncServerFixture.Password, "");
        Assert.False(s.IsLoggedIn);
        Assert.Contains(w.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == "Informe o código do autenticador.");
        Assert.Equal(SyncServerFixture.Password, boxes[3].Text);

        await Try(SyncServerFixture.Password, SyncServerFixture.Code);
        Assert.True(s.IsLoggedIn);
        Assert.Equal((SyncServerFixture.User, "Ana Lima"), (s.SyncUser, s.SyncUserName));
        // After login the project list holds both projects sent by the server.
        Assert.Equal(["111111", "222222"], s.Projects.Select(p => p.Cns).Order());
        // The token is also persisted, so a fresh Load sees it.
        Assert.Equal(s.SyncToken, Settings.Load().SyncToken);
    }

    [AvaloniaFact]
    public async Task LogoutClearsTheTokenHereAndOnTheServer()
    {
        var s = await Logged();
        var token = s.SyncToken;

        await Click(Btn(new SyncWindow(s), "Sair"), () => !s.IsLoggedIn);

        Assert.False(s.IsLoggedIn);
        var old = new Settings { SyncUrl = srv.Url, SyncApiKey = SyncServerFixture.Key, SyncToken = token };
        // After logout the server rejects the old token as well, not just the local settings.
        await Assert.ThrowsAsync<SyncClient.LoginRequiredException>(() => new SyncClient(old).MeAsync(default));
    }

    [Fact]
    public async Task SavedBookIsOnTheServerWithAllItsPages()
    {
        var client = new SyncClient(await Logged());
        var b = SavedBook(3);

        // The pair is (pages sent, pages in the book). A repeat sync sends 0 of 3.
        Assert.Equal((3, 3), await client.SyncBookAsync(b, null, null));

        var (rb, pages) = await client.GetRemoteBookAsync(SyncServerFixture.Cns, b.Id);
        Assert.Equal(b.Pages.Select(p => (Sha(b, p), p.Side, p.Note)), pages.Select(p => (p.Hash, p.Side, p.Note)));
        Assert.All(pages, p => Assert.True(File.Exists(Path.Combine(srv.Data, "livros", SyncServerFixture.Cns, b.Id, p.Hash))));
        Assert.Equal((b.Type, b.Number, b.Year, 3), (rb.Type, rb.Number, rb.Year, rb.Pages));
        // Repetir é seguro: o que já está no servidor não vai de novo.
        Assert.Equal((0, 3), await client.SyncBookAsync(b, null, null));
    }

    [Fact]
    public async Task ServerBookNotHereDownloadsWithItsPages()
    {
        var client = new SyncClient(await Logged());
        var sent = SavedBook(2);
        await client.SyncBookAsync(sent, null, null);
        // The local copy is removed so the book exists only on the server.
        BookStore.Delete(sent);

        // Como LibraryWindow baixa um livro que só está no servidor.
        var rb = (await client.ListRemoteBooksAsync(SyncServerFixture.Cns)).Single(r => r.Uuid == sent.Id);
        var (detail, pages) = await client.GetRemoteBookAsync(rb.Cns, rb.Uuid);
        // Another current user checks that ScannedBy/EditedBy come from the server. The finally
        // resets it for later tests.
        BookStore.CurrentUser = "Bia"; // quem baixa não vira autor do livro de outro
        try { await BookStore.ImportFromRemoteAsync(detail, pages, (hash, ct) => client.DownloadPageAsync(rb.Cns, rb.Uuid, hash, ct), null); }
        finally { BookStore.CurrentUser = ""; }

        var b = BookStore.ListAll().Single(x => x.Id == sent.Id);
        Assert.Equal((sent.Number, sent.Cns), (b.Number, b.Cns));
        Assert.Equal((detail.ScannedBy, detail.EditedBy), (b.ScannedBy, b.EditedBy));
        Assert.Equal(pages.Select(p => (p.Hash, p.Side)), b.Pages.Select(p => (Sha(b, p), p.Side)));
    }

    [Fact]
    public async Task DeleteRemovesTheBookOnTheServer()
    {
        var client = new SyncClient(await Logged());
        var b = SavedBook(1);
        await client.SyncBookAsync(b, null, null);

        await client.DeleteBookAsync(b.Cns, b.Id);

        Assert.DoesNotContain(await client.ListRemoteBooksAsync(SyncServerFixture.Cns), r => r.Uuid == b.Id);
        Assert.False(Directory.Exists(Path.Combine(srv.Data, "livros", b.Cns, b.Id)));
    }

    [AvaloniaFact]
    public async Task LibraryLeavesServerOnlyBooksAloneLocksDuringDownloadAndDeletesFromTheServersProject()
    {
        var s = await Logged();
        // The second project must be local for "moved" to switch to it.
        s.SyncEnabled = true; s.Projects.Add(new Project { Cns = "222222" });
        var client = new SyncClient(s);
        var only = SavedBook(1); await client.SyncBookAsync(only, null, null); BookStore.Delete(only);
        var moved = SavedBook(1); await client.SyncBookAsync(moved, null, null);
        // Locally the book is now in 222222, but the server still holds it under 111111. Deletion
        // must target the server's project.
        moved.Cns = "222222"; BookStore.SaveMeta(moved); // mudou de projeto sem passar pela API
        var w = new LibraryWindow(s, "");
        var (open, upload) = (Btn(w, "Abrir"), Btn(w, "Enviar à API"));
        var grid = w.GetVisualDescendants().OfType<DataGrid>().Single();
        // Grid rows wrap the book in a property named "B", read by reflection.
        object? Row(Book b) => ((System.Collections.IEnumerable)grid.ItemsSource).Cast<object>()
            .FirstOrDefault(r => ((Book)r.GetType().GetProperty("B")!.GetValue(r)!).Id == b.Id);
        // Waits up to 5 s for the server list to show the server-only book.
        for (int i = 0; i < 250 && Row(only) == null; i++) await Task.Delay(20);

        // Só no servidor: editar e mover pedem que se baixe antes, e nada muda aqui nem lá.
        foreach (var text in new[] { "Editar", "Mover para projeto..." })
        {
            grid.SelectedItem = Row(only);
            Btn(w, text).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            await EditTests.Press(w, "OK");
        }
        Assert.DoesNotContain(BookStore.ListAll(), b => b.Id == only.Id);
        Assert.Contains(await client.ListRemoteBooksAsync(SyncServerFixture.Cns), r => r.Uuid == only.Id);

        // Baixando: outra linha não religa o envio, e o toque duplo não abre um livro.
        grid.SelectedItem = Row(only);
        Btn(w, "Baixar da API").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        grid.SelectedItem = Row(moved);
        // During the download, selecting another row must not enable the upload.
        Assert.False(upload.IsEnabled);
        grid.RaiseEvent(new Avalonia.Input.TappedEventArgs(Avalonia.Input.InputElement.DoubleTappedEvent, null!));
        Assert.Null(w.SelectedBook);
        // Open becoming enabled again marks the end of the download.
        for (int i = 0; i < 250 && !open.IsEnabled; i++) await Task.Delay(20);

        // Excluir da API apaga a cópia do projeto em que está no servidor.
        grid.SelectedItem = Row(moved);
        Btn(w, "Excluir da API").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await EditTests.Press(w, "Sim, excluir");
        var dir = Path.Combine(srv.Data, "livros", SyncServerFixture.Cns, moved.Id);
        for (int i = 0; i < 250 && Directory.Exists(dir); i++) await Task.Delay(20);
        Assert.False(Directory.Exists(dir));
    }

    // --- recusas em que os trabalhos se apoiam ---

    [Fact]
    public async Task WrongApiKeyAndBookOutsideTheProjectsAreRefused()
    {
        var s = await Logged();
        var outside = SavedBook(1, "999999");
        await Assert.ThrowsAsync<InvalidOperationException>(() => new SyncClient(s).SyncBookAsync(outside, null, null));
        // The refusal happens before the server creates any folder for that CNS.
        Assert.False(Directory.Exists(Path.Combine(srv.Data, "livros", "999999")));

        s.SyncApiKey = "outra";
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => new SyncClient(s).ListRemoteBooksAsync(SyncServerFixture.Cns));
        Assert.StartsWith("API (403)", ex.Message);
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            new SyncClient(s).LoginAsync(SyncServerFixture.User, SyncServerFixture.Password, SyncServerFixture.Code, default));
    }

    [Fact]
    public async Task CorruptedPageDownloadIsRejected()
    {
        var client = new SyncClient(await Logged());
        var b = SavedBook(1);
        await client.SyncBookAsync(b, null, null);
        var hash = Sha(b, b.Pages[0]);
        // Overwriting the stored page makes its content no longer match the hash it is named by.
        File.WriteAllBytes(Path.Combine(srv.Data, "livros", b.Cns, b.Id, hash), [1, 2, 3]);

        await Assert.ThrowsAsync<InvalidOperationException>(() => client.DownloadPageAsync(b.Cns, b.Id, hash, default));
    }
}
