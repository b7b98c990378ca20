using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using ElbeBex.Processing;

namespace ElbeBex.Library;

public sealed class BookPage
{
    public string File { get; set; } = "";
    /// <summary>Página esquerda/direita do livro virado, quando dá para identificar.</summary>
    public string Side { get; set; } = "";
    /// <summary>Observação escrita na página (ex.: "Linhas em branco").</summary>
    public string Note { get; set; } = "";
    public string Uid { get; set; } = "";
    /// <summary>Nome de quem digitalizou esta página.</summary>
    public string ScannedBy { get; set; } = "";
}

/// <summary>
/// Livro digitalizado, guardado em pasta própria com metadados + páginas já recortadas.
/// </summary>
public sealed class Book
{
    /// <summary>
    /// The id doubles as the folder name under Root, so it must stay stable once pages have been
    /// saved.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public BookType Type { get; set; }
    /// <summary>Número sequencial do livro.</summary>
    public int Number { get; set; }
    /// <summary>Quantidade de folhas do livro.</summary>
    public int Sheets { get; set; }
    public int Year { get; set; }
    public bool Finished { get; set; }
    [JsonIgnore]
    public int ExpectedPages => Sheets * (Duplex ? 2 : 1);
    /// <summary>Quando o conteúdo local foi confirmado no servidor.</summary>
    public DateTime? SyncedAt { get; set; }
    /// <summary>
    /// A five-second slack lets a save that lands just after the sync mark still count as sent:
    /// synced at 10:00:00, updated at 10:00:04 is clean, while 10:00:06 is pending.
    /// </summary>
    [JsonIgnore] public bool HasUnsentChanges => SyncedAt is not { } t || UpdatedAt > t.AddSeconds(5);
    /// <summary>Quando alguém mexeu no livro depois de quem digitalizou.</summary>
    public DateTime? EditedAt { get; set; }
    [JsonIgnore] public bool RemoteOnly { get; set; }
    [JsonIgnore] public int RemotePages { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.Now;
    public DateTime UpdatedAt { get; set; } = DateTime.Now;
    public bool Duplex { get; set; } = true;
    public string Cns { get; set; } = "";
    /// <summary>Quem digitalizou o livro.</summary>
    public string ScannedBy { get; set; } = "";
    /// <summary>Quem mexeu no livro depois de quem o digitalizou.</summary>
    public string EditedBy { get; set; } = "";
    public List<BookPage> Pages { get; set; } = [];

    /// <summary>
    /// Unknown types show as "?" because that is what BookTypes.Category returns for them.
    /// </summary>
    [JsonIgnore] public string Title => $"Livro {BookTypes.Category(Type)} nº {Number} / {Year}";
    /// <summary>Nome usado em arquivos e nomes de PDF: Livro_A_1_1970.</summary>
    [JsonIgnore] public string FileBaseName => $"Livro_{BookTypes.Category(Type).Replace("-", "")}_{Number}_{Year}";
}

/// <summary>
/// Área de trabalho dos livros: %LocalAppData%\ElbeBex\biblioteca\&lt;id&gt;\ com book.json + páginas.
/// </summary>
public static class BookStore
{
    /// <summary>Nome do usuário do app nesta máquina: grava quem digitalizou/editou cada livro e página.</summary>
    public static string CurrentUser { get; set; } = "";

    public static string Root => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "ElbeBex", "biblioteca");

    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    public static string FolderOf(Book b) => Path.Combine(Root, b.Id);
    private static string MetaPath(Book b) => Path.Combine(FolderOf(b), "book.json");

    public static List<Book> ListAll()
    {
        // With no library folder yet, the result is an empty list rather than an error.
        if (!Directory.Exists(Root)) return [];
        List<Book> books = [];
        foreach (var dir in Directory.GetDirectories(Root))
        {
            var f = Path.Combine(dir, "book.json");
            // Folders without book.json are skipped, and so is any book.json that fails to parse,
            // so one damaged book does not hide the rest.
            if (!File.Exists(f)) continue;
            try
            {
                var b = JsonSerializer.Deserialize<Book>(File.ReadAllText(f), Json);
                if (b != null) books.Add(b);
            }
            catch { }
        }
        // Most recently saved first.
        return books.OrderByDescending(b => b.UpdatedAt).ToList();
    }

    /// <summary>Outro livro com o mesmo tipo, número e ano já salvo no app?</summary>
    public static bool Exists(BookType type, int number, int year, string? exceptId = null)
        => ListAll().Any(b => b.Type == type && b.Number == number && b.Year == year && b.Id != exceptId);

    /// <summary>Grava o que comprovadamente está no servidor, sem mexer na autoria.</summary>
    public static void SaveSynced(Book b)
    {
        Directory.CreateDirectory(FolderOf(b));
        // SyncedAt is only ever moved forward here, and only when it is already set; a
        // never-synced book stays unsynced.
        if (b.SyncedAt is { } t && t < b.UpdatedAt) b.SyncedAt = b.UpdatedAt; // a marca de envio não fica atrás da de alteração
        File.WriteAllText(MetaPath(b), JsonSerializer.Serialize(b, Json));
    }

    public static void SaveMeta(Book b)
    {
        Directory.CreateDirectory(FolderOf(b));
        // UpdatedAt is refreshed on every call, even when CurrentUser is empty and authorship is
        // left alone.
        b.UpdatedAt = DateTime.Now;
        // Autoria: o primeiro usuário a gravar fica como quem digitalizou; quem mexe depois marca quem editou e a hora.
        if (CurrentUser.Length > 0)
        {
            if (b.ScannedBy.Length == 0)
                b.ScannedBy = CurrentUser;
            else if (b.ScannedBy != CurrentUser)
            {
                b.EditedBy = CurrentUser;
                b.EditedAt = DateTime.Now;
            }
        }
        File.WriteAllText(MetaPath(b), JsonSerializer.Serialize(b, Json));
    }

    /// <summary>Reescreve as páginas reaproveitando as que já estiverem salvas (vira-página só muda metadado).</summary>
    public static void SavePages(Book b, IReadOnlyList<ProcessedPage> pages, IProgress<(int done, int total)>? progress = null)
    {
        var folder = FolderOf(b);
        Directory.CreateDirectory(folder);

        var usadas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        List<BookPage> novas = [];
        var done = 0;
        foreach (var p in pages)
        {
            // A page keeps its stored file only if that file still exists in the folder; otherwise
            // its bytes are written under a fresh random name.
            if (string.IsNullOrEmpty(p.StoredFile) || !File.Exists(Path.Combine(folder, p.StoredFile)))
            {
                var nome = $"p_{Guid.NewGuid():N}{(p.IsPng ? ".png" : ".jpg")}";
                File.WriteAllBytes(Path.Combine(folder, nome), p.EncodedData);
                p.StoredFile = nome;
            }
            usadas.Add(p.StoredFile);
            // The book's page list is rebuilt in the order of pages, which becomes the saved page
            // order.
            novas.Add(new BookPage { File = p.StoredFile, Side = p.Side, Note = p.Note, Uid = p.Uid, ScannedBy = p.ScannedBy });
            progress?.Report((++done, pages.Count));
        }

        b.Pages = novas;
        // Metadata is written before old files are removed, so book.json never points at a file
        // that this call has already deleted.
        SaveMeta(b);

        // Only p_* files are candidates, so book.json is never touched; names are compared
        // case-insensitively, and a failed delete just leaves a stray file.
        foreach (var f in Directory.GetFiles(folder, "p_*.*"))
            if (!usadas.Contains(Path.GetFileName(f)))
                try { File.Delete(f); } catch { }
    }

    /// <summary>Carrega as páginas já recortadas (pula arquivo que tenha sumido manualmente).</summary>
    public static List<ProcessedPage> LoadPages(Book b, IProgress<(int done, int total)>? progress = null)
    {
        var folder = FolderOf(b);
        List<ProcessedPage> result = [];
        var done = 0;
        foreach (var bp in b.Pages)
        {
            var path = Path.Combine(folder, bp.File);
            // A missing file still advances the count but sends no progress report, and the page
            // is left out of the result.
            if (!File.Exists(path)) { done++; continue; }
            var p = new ProcessedPage(File.ReadAllBytes(path),
                bp.File.EndsWith(".png", StringComparison.OrdinalIgnoreCase), -1, bp.Note)
            { Side = bp.Side, StoredFile = bp.File };
            // Mantém o uid e o autor de cada página; livros antigos sem autor por página herdam o do livro.
            if (bp.Uid.Length > 0) p.Uid = bp.Uid;
            if (bp.ScannedBy.Length > 0) p.ScannedBy = bp.ScannedBy;
            else if (b.ScannedBy.Length > 0) p.ScannedBy = b.ScannedBy;
            result.Add(p);
            progress?.Report((++done, b.Pages.Count));
        }
        return result;
    }

    /// <summary>
    /// Traz um livro remoto para a biblioteca local: páginas já presentes (mesmo hash) não são
    /// baixadas de novo, e as que não fazem mais parte do livro são apagadas da pasta.
    /// </summary>
    public static async Task<Book> ImportFromRemoteAsync(Services.RemoteBook rb, List<Services.RemotePage> pages,
        Func<string, CancellationToken, Task<byte[]>> download, IProgress<(int done, int total)>? progress, CancellationToken ct = default)
    {
        // Reusing the local book by id keeps its folder, CreatedAt and already-downloaded files.
        var b = ListAll().FirstOrDefault(x => x.Id == rb.Uuid) ?? new Book { Id = rb.Uuid, CreatedAt = rb.UpdatedAt ?? DateTime.Now };
        b.Type = rb.Type; b.Number = rb.Number; b.Sheets = rb.Sheets; b.Year = rb.Year;
        b.Finished = rb.Finished; b.Cns = rb.Cns; b.Duplex = rb.Duplex;
        // Autor vindo do remoto só substitui o local quando veio preenchido.
        if (rb.ScannedBy.Length > 0) b.ScannedBy = rb.ScannedBy;
        // Unlike ScannedBy, the editor fields always take the remote values, even when those are
        // empty.
        b.EditedBy = rb.EditedBy;
        b.EditedAt = rb.EditedAt;

        var folder = FolderOf(b);
        Directory.CreateDirectory(folder);
        List<BookPage> novaLista = [];
        var done = 0;
        foreach (var p in pages)
        {
            // On cancellation, book.json and the old files are left as they were; only pages
            // already downloaded remain in the folder.
            ct.ThrowIfCancellationRequested();
            // Anything not ending in .png is stored as .jpg.
            var ext = p.File.EndsWith(".png", StringComparison.OrdinalIgnoreCase) ? ".png" : ".jpg";
            // Naming by hash means identical content on the server maps to the same local file and
            // is downloaded only once.
            var nome = "p_" + p.Hash + ext;
            var caminho = Path.Combine(folder, nome);
            if (!File.Exists(caminho))
            {
                var bytes = await download(p.Hash, ct);
                // Grava ao lado e só então dá o nome do hash: um arquivo pela metade não passa por página baixada.
                await File.WriteAllBytesAsync(caminho + ".tmp", bytes, ct);
                File.Move(caminho + ".tmp", caminho, overwrite: true);
            }
            novaLista.Add(new BookPage { File = nome, Side = p.Side, Note = p.Note, Uid = p.Uid, ScannedBy = p.ScannedBy });
            progress?.Report((++done, pages.Count));
        }

        b.Pages = novaLista;
        b.SyncedAt = DateTime.Now;
        // SaveSynced keeps the sync mark from falling behind UpdatedAt. Setting UpdatedAt equal to
        // it afterwards and writing again leaves HasUnsentChanges false right after an import.
        SaveSynced(b);
        b.UpdatedAt = b.SyncedAt.Value;
        File.WriteAllText(MetaPath(b), JsonSerializer.Serialize(b, Json));

        // Files from the previous page list that the new list does not reference are removed.
        var usadas = new HashSet<string>(novaLista.Select(x => x.File), StringComparer.OrdinalIgnoreCase);
        foreach (var f in Directory.GetFiles(folder, "p_*.*"))
            if (!usadas.Contains(Path.GetFileName(f)))
                try { File.Delete(f); } catch { }
        return b;
    }

    public static void Delete(Book b)
    {
        var f = FolderOf(b);
        // Removes the whole book folder, pages included; a folder that is already gone is not an
        // error.
        if (Directory.Exists(f)) Directory.Delete(f, recursive: true);
    }
}
