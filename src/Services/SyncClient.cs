/*
 * Runs a client for a web sync panel's JSON API, covering login, upload of scanned books and
 * download of remote books. Requests that need a session go through Req, which adds the API key
 * and the stored token from Settings. Most responses pass through ReadAsync, which demands an HTTP
 * success plus "ok": true and turns anything else into an exception. Uploading a book first
 * ensures its project, then hashes the local pages and asks the server which hashes are missing.
 * It sends only those pages, then posts completion and pulls remote fields back. Every instance
 * shares one static HttpClient.
 */
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using ElbeBex.Library;

namespace ElbeBex.Services;

/// <summary>
/// Cliente do painel web de sincronização (API /api/*).
/// Credenciais por requisição: cabeçalho X-Api-Key + X-Auth-Token via Settings.
///
/// Envio "tudo ou nada" por livro: sync/livro → o servidor responde quais
/// páginas faltam → sync/pagina (só as faltantes) → sync/livro/concluir.
/// Assim, se a internet cair no meio, basta repetir: não duplica página,
/// não precisa recalcular/reenviar o livro inteiro.
/// </summary>
public sealed class SyncClient
{
    /// <summary>
    /// Thrown by ReadAsync when a failed response carries "login": true, meaning the stored token
    /// is no longer accepted.
    /// </summary>
    public sealed class LoginRequiredException : InvalidOperationException
    {
        public LoginRequiredException(string m) : base(m) { }
    }

    /// <summary>
    /// Thrown only by LoginAsync when the server flags "precisa_codigo"; the caller can retry
    /// LoginAsync with a code.
    /// </summary>
    public sealed class NeedsCodeException : InvalidOperationException
    {
        public NeedsCodeException(string m) : base(m) { }
    }
    /// <summary>
    /// Shared by all instances; the 10-minute timeout applies to every request, including multipart
    /// page uploads.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(10) };
    private readonly Settings _s;

    public sealed class LoginResult
    {
        public string Token = "";
        public string User = "";
        public string Name = "";
        public bool Admin;
        public List<Project> Projects = new();
    }

    public SyncClient(Settings s) => _s = s;

    /// <summary>
    /// TrimEnd drops a trailing slash from SyncUrl, so a base ending in "/" plus route "status"
    /// still yields ".../api/status" with a single slash.
    /// </summary>
    private string Url(string route) => _s.SyncUrl.TrimEnd('/') + "/api/" + route;
    private HttpRequestMessage Req(HttpMethod m, string route)
    {
        var r = new HttpRequestMessage(m, Url(route));
        r.Headers.Add("X-Api-Key", _s.SyncApiKey.Trim());
        // The token header is omitted while SyncToken is empty, so before login only routes the
        // server accepts without a session will succeed.
        if (!string.IsNullOrEmpty(_s.SyncToken)) r.Headers.Add("X-Auth-Token", _s.SyncToken);
        return r;
    }

    /// <summary>Login humano no serviço web (token + quais projetos o usuário vê).</summary>
    public async Task<LoginResult> LoginAsync(string user, string password, string code,
                                              CancellationToken ct)
    {
        var body = new JsonObject { ["usuario"] = user.Trim(), ["senha"] = password,
                                    ["codigo"] = code.Trim(),
                                    ["dispositivo"] = Environment.MachineName };
        // The request is built here instead of through Req, so login sends only the API key and
        // never a token header.
        using var req = new HttpRequestMessage(HttpMethod.Post, Url("auth/login"));
        req.Headers.Add("X-Api-Key", _s.SyncApiKey.Trim());
        req.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
        using var resp = await Http.SendAsync(req, ct);
        var txt = await resp.Content.ReadAsStringAsync(ct);
        JsonNode? n = null;
        // A body that is not JSON leaves n null and drops into the failure branch, where the raw
        // text becomes the message.
        try { n = JsonNode.Parse(txt); } catch { }
        // Success needs all three: a 2xx status, parseable JSON and "ok" exactly true.
        if (!resp.IsSuccessStatusCode || n == null || n["ok"]?.GetValue<bool>() != true)
        {
            var msg = n?["erro"]?.GetValue<string>() ?? txt;
            if (n?["precisa_codigo"]?.GetValue<bool>() == true)
                throw new NeedsCodeException(msg);
            throw new InvalidOperationException($"API ({(int)resp.StatusCode}): {msg}");
        }
        // The returned token is not written to Settings here; Req only sends whatever _s.SyncToken
        // holds, so the caller must store it.
        return new LoginResult
        {
            Token = n["token"]?.GetValue<string>() ?? "",
            User = n["usuario"]?.GetValue<string>() ?? user,
            Name = n["nome"]?.GetValue<string>() ?? "",
            Admin = n["admin"]?.GetValue<bool>() ?? false,
            Projects = ParseProjects(n),
        };
    }

    /// <summary>Revalida o token salvo (ao abrir o app e o token pode ter expirado).</summary>
    public async Task<LoginResult> MeAsync(CancellationToken ct)
    {
        using var req = Req(HttpMethod.Get, "auth/me");
        using var resp = await Http.SendAsync(req, ct);
        var n = await ReadAsync(resp, ct);
        // The server's reply is not read for a token; the result echoes the one already stored in
        // Settings.
        return new LoginResult
        {
            Token = _s.SyncToken,
            User = n["usuario"]?.GetValue<string>() ?? "",
            Name = n["nome"]?.GetValue<string>() ?? "",
            Admin = n["admin"]?.GetValue<bool>() ?? false,
            Projects = ParseProjects(n),
        };
    }

    public async Task LogoutAsync(CancellationToken ct)
    {
        // Every failure is swallowed, including cancellation, so logout never throws to the
        // caller.
        try
        {
            using var req = Req(HttpMethod.Post, "auth/logout");
            req.Content = new StringContent("{}", Encoding.UTF8, "application/json");
            using var _ = await Http.SendAsync(req, ct);
        }
        catch { /* sessão local vira irrelevante no servidor depois de um tempo */ }
    }

    private static List<Project> ParseProjects(JsonNode n)
    {
        var list = new List<Project>();
        // A missing "projetos" array yields an empty list, and null entries are skipped.
        foreach (var p in n["projetos"]?.AsArray() ?? new JsonArray())
            if (p != null) list.Add(new Project
            {
                Cns = p["cns"]?.GetValue<string>() ?? "",
                Name = p["nome"]?.GetValue<string>() ?? "",
                City = p["cidade"]?.GetValue<string>() ?? "",
            });
        return list;
    }

    private static async Task<JsonNode> ReadAsync(HttpResponseMessage resp, CancellationToken ct)
    {
        var txt = await resp.Content.ReadAsStringAsync(ct);
        JsonNode? n = null;
        try { n = JsonNode.Parse(txt); } catch { }
        if (!resp.IsSuccessStatusCode || n == null || n["ok"]?.GetValue<bool>() != true)
        {
            // When the body has no "erro" field, the raw text is cut to its first 300 characters,
            // so an 800-character error page becomes a 300-character message.
            var msg = n?["erro"]?.GetValue<string>() ?? (txt.Length > 300 ? txt[..300] : txt);
            if (n?["login"]?.GetValue<bool>() == true) throw new LoginRequiredException(msg);
            throw new InvalidOperationException($"API ({(int)resp.StatusCode}): {msg}");
        }
        return n;
    }

    private async Task<JsonNode> PostJsonAsync(string route, JsonObject body, CancellationToken ct)
    {
        using var req = Req(HttpMethod.Post, route);
        req.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
        using var resp = await Http.SendAsync(req, ct);
        return await ReadAsync(resp, ct);
    }

    /// <summary>Testa a URL (não exige ninguém logado nem projeto).</summary>
    public async Task<string> StatusAsync(CancellationToken ct)
    {
        // GetAsync bypasses Req, so neither the API key nor a token is sent, yet ReadAsync still
        // demands "ok": true; a missing "versao" yields "?".
        using var resp = await Http.GetAsync(Url("status"), ct);
        var j = await ReadAsync(resp, ct);
        return j["versao"]?.GetValue<string>() ?? "?";
    }

    /// <summary>Garante o projeto (cadastra/atualiza na web). Idempotente.</summary>
    public async Task SyncProjectAsync(Project p, CancellationToken ct)
    {
        // A blank CNS is rejected before any request is made.
        if (string.IsNullOrWhiteSpace(p.Cns))
            throw new InvalidOperationException("Projeto sem CNS.");
        await PostJsonAsync("sync/projeto", new JsonObject
        {
            ["cns"] = p.Cns.Trim(),
            ["nome"] = p.Name.Trim(),
            ["cidade"] = p.City.Trim(),
            ["versao_app"] = AppInfo.Version,
        }, ct);
    }

    /// <summary>
    /// Envia o livro inteiro ou nada: as páginas faltantes (consultar pendentes →
    /// enviar → concluir). Repetir é seguro. Retorna (páginas enviadas, total de páginas).
    /// </summary>
    public async Task<(int Sent, int Total)> SyncBookAsync(Book b,
        IProgress<string>? log, IProgress<(int done, int total)>? progress,
        CancellationToken ct = default)
    {
        // Garante o projeto na web (obrigatório: liga o livro a ele).
        var proj = _s.ProjectByCns(b.Cns) ?? throw new InvalidOperationException(
            $"O livro não está vinculado a um projeto cadastrado (CNS '{b.Cns}').");
        // The project must already exist in Settings, and it is re-posted before every book
        // upload.
        await SyncProjectAsync(proj, ct);
        var cns = proj.Cns.Trim();
        var folder = BookStore.FolderOf(b);

        // Mapa página → arquivo + hash (só as que existem no disco).
        var pages = new List<(Library.BookPage p, string path, string hash)>();
        // Pages whose image file is missing on disk are skipped entirely: they are not uploaded,
        // not listed at completion, and not counted in the returned Total.
        foreach (var p in b.Pages)
        {
            var path = Path.Combine(folder, p.File);
            if (!File.Exists(path)) continue;
            // The hash is the lowercase hex SHA-256 of the file content, the same form
            // DownloadPageAsync checks downloads against.
            pages.Add((p, path, Sha256(path)));
        }

        // Descobre o que já está no servidor (UUID do livro + todos os hashes).
        var pageEntries = new JsonArray();
        foreach (var (p, _, hash) in pages)
            pageEntries.Add(new JsonObject
            {
                ["arquivo"] = p.File,
                ["hash"] = hash,
                ["lado"] = p.Side,
                ["nota"] = p.Note,
                ["uid"] = p.Uid,
                ["digitalizado_por"] = p.ScannedBy,
            });
        var meta = new JsonObject
        {
            ["cns"] = cns, ["uuid"] = b.Id,
            ["tipo"] = b.Type.ToString(), ["numero"] = b.Number,
            ["folhas"] = b.Sheets, ["ano"] = b.Year,
            ["concluido"] = b.Finished, ["frente_verso"] = b.Duplex,
            ["paginas"] = pageEntries,
        };
        // The server answers with "faltam", the hashes it still lacks; if the array is absent,
        // nothing is uploaded and the flow goes straight to completion.
        var consulta = await PostJsonAsync("sync/livro", meta, ct);
        // Matching ignores case, so upper- and lowercase hex forms of the same hash count as
        // equal.
        var faltam = new HashSet<string>(
            consulta["faltam"]?.AsArray().Select(n => n!.GetValue<string>()) ?? Enumerable.Empty<string>(),
            StringComparer.OrdinalIgnoreCase);
        var toSend = pages.Where(t => faltam.Contains(t.hash)).ToList();
        int sent = 0;
        log?.Report($"{b.Title}: {pages.Count} página(s), {toSend.Count} a enviar.");

        // Pages go up one at a time. Any failure throws from ReadAsync before "concluir" is
        // posted, so the book is not marked complete, and a rerun asks again which hashes are
        // missing.
        foreach (var (p, path, hash) in toSend)
        {
            // Cancellation is checked between pages, and the token is also passed to the file read
            // and the send.
            ct.ThrowIfCancellationRequested();
            using var req = Req(HttpMethod.Post, "sync/pagina");
            var form = new MultipartFormDataContent();
            form.Add(new StringContent(cns), "cns");
            form.Add(new StringContent(b.Id), "uuid");
            form.Add(new StringContent(hash), "hash");
            var bytes = await File.ReadAllBytesAsync(path, ct);
            var bc = new ByteArrayContent(bytes);
            // The MIME type is chosen by extension with case ignored, so "p1.PNG" is sent as
            // image/png and every other name as image/jpeg.
            bc.Headers.ContentType = new MediaTypeHeaderValue(
                p.File.EndsWith(".png", StringComparison.OrdinalIgnoreCase) ? "image/png" : "image/jpeg");
            form.Add(bc, "arquivo", p.File);
            req.Content = form;
            using var resp = await Http.SendAsync(req, ct);
            await ReadAsync(resp, ct);
            sent++;
            // Progress counts against the pages being sent, not the whole book: with 40 pages of
            // which 3 are missing, it reports 1/3, 2/3 and 3/3.
            progress?.Report((sent, toSend.Count));
            log?.Report($"{b.Title}: enviada {sent} de {toSend.Count}...");
        }

        // Todas as páginas na web → marca o livro como pronto.
        var fim = new JsonObject
        {
            ["cns"] = cns, ["uuid"] = b.Id,
            ["paginas"] = new JsonArray(
                pages.Select(t => (JsonNode)new JsonObject
                {
                    ["arquivo"] = t.p.File, ["hash"] = t.hash, ["lado"] = t.p.Side, ["nota"] = t.p.Note,
                    ["uid"] = t.p.Uid, ["digitalizado_por"] = t.p.ScannedBy,
                }).ToArray()),
        };
        await PostJsonAsync("sync/livro/concluir", fim, ct);
        // SyncedAt is set in local time, and only after "concluir" succeeded.
        b.SyncedAt = DateTime.Now;
        // Quem foi propagado pelo servidor (uid das páginas, usuários das ações e
        // o índice de mudanças) — para os próximos envios saberem o que já está
        // na web e, ao baixar, decidir o vencedor por mudança.
        try
        {
            // This refresh is best-effort. Any exception, including cancellation or a duplicate
            // hash in ToDictionary, is caught, and the upload still counts.
            var remote = await GetRemoteBookAsync(cns, b.Id, ct);
            // ScannedBy is replaced only when the server has a value, whereas EditedBy and
            // EditedAt are always overwritten with the remote ones.
            if (remote.Book.ScannedBy.Length > 0) b.ScannedBy = remote.Book.ScannedBy;
            b.EditedBy = remote.Book.EditedBy;
            b.EditedAt = remote.Book.EditedAt;
            // Only remote pages that carry a uid are used; local pages are matched to them by
            // content hash.
            var byHash = remote.Pages.Where(p => p.Uid.Length > 0)
                .ToDictionary(p => p.Hash, p => p, StringComparer.OrdinalIgnoreCase);
            foreach (var (p, _, hash) in pages)
                if (byHash.TryGetValue(hash, out var rp))
                {
                    p.Uid = rp.Uid;
                    if (rp.ScannedBy.Length > 0) p.ScannedBy = rp.ScannedBy;
                }
        }
        catch { /* opcional — falha aqui não desfaz o envio */ }
        // Saved even when the refresh above failed, so SyncedAt persists either way.
        BookStore.SaveSynced(b);
        return (sent, pages.Count);
    }

    // ========================= DOWNLOAD (painel → app) =========================

    /// <summary>Livros que a web conhece para um projeto — só leitura.</summary>
    public async Task<List<RemoteBook>> ListRemoteBooksAsync(string cns, CancellationToken ct = default)
    {
        // The CNS is trimmed and URL-escaped before it goes into the query string.
        using var req = Req(HttpMethod.Get, "sync/livros?cns=" + Uri.EscapeDataString(cns.Trim()));
        using var resp = await Http.SendAsync(req, ct);
        var n = await ReadAsync(resp, ct);
        var list = new List<RemoteBook>();
        foreach (var l in n["livros"]?.AsArray() ?? new JsonArray())
            if (l != null) list.Add(RemoteBook.From(l, cns));
        return list;
    }

    /// <summary>Um livro remoto + a lista de páginas (arquivo/hash/lado/nota).</summary>
    public async Task<(RemoteBook Book, List<RemotePage> Pages)> GetRemoteBookAsync(
        string cns, string uuid, CancellationToken ct = default)
    {
        using var req = Req(HttpMethod.Get,
            "sync/livro?cns=" + Uri.EscapeDataString(cns.Trim()) + "&uuid=" + Uri.EscapeDataString(uuid));
        using var resp = await Http.SendAsync(req, ct);
        var n = await ReadAsync(resp, ct);
        // The CNS is handed to RemoteBook.From as the caller passed it, without trimming.
        var book = RemoteBook.From(n["livro"], cns);
        var pages = new List<RemotePage>();
        foreach (var p in n["paginas"]?.AsArray() ?? new JsonArray())
            if (p != null) pages.Add(new RemotePage
            {
                Hash = p["hash"]?.GetValue<string>() ?? "",
                File = p["arquivo"]?.GetValue<string>() ?? "",
                Side = p["lado"]?.GetValue<string>() ?? "",
                Note = p["nota"]?.GetValue<string>() ?? "",
                Size = Convert.ToInt64(p["tamanho"]?.ToString() ?? "0"),
                Uid = p["uid"]?.GetValue<string>() ?? "",
                ScannedBy = p["digitalizado_por"]?.GetValue<string>() ?? "",
            });
        return (book, pages);
    }

    /// <summary>Baixa a imagem de uma página pelo hash (sync/pagina) e confere o hash.</summary>
    public async Task<byte[]> DownloadPageAsync(string cns, string uuid, string hash, CancellationToken ct)
    {
        using var req = Req(HttpMethod.Get,
            $"sync/pagina?cns={Uri.EscapeDataString(cns.Trim())}&uuid={Uri.EscapeDataString(uuid)}&hash={hash}");
        using var resp = await Http.SendAsync(req, ct);
        // The status is checked directly instead of through ReadAsync, because a successful body
        // is image bytes, not JSON.
        if (!resp.IsSuccessStatusCode)
            throw new InvalidOperationException(
                $"API ({(int)resp.StatusCode}) ao baixar página {hash[..8]}");
        var bytes = await resp.Content.ReadAsByteArrayAsync(ct);
        // The downloaded bytes are re-hashed and compared with the requested hash ignoring case; a
        // mismatch throws instead of returning the data.
        var check = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
        if (!check.Equals(hash, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Página baixada com hash diferente (download corrompido).");
        return bytes;
    }

    /// <summary>Exclui o livro remoto no painel web.</summary>
    public async Task DeleteBookAsync(string cns, string bookId, CancellationToken ct = default)
    {
        // A blank CNS returns silently without contacting the server.
        if (string.IsNullOrWhiteSpace(cns)) return;
        await PostJsonAsync("sync/livro/excluir", new JsonObject
        {
            ["cns"] = cns.Trim(),
            ["uuid"] = bookId,
        }, ct);
    }

    private static string Sha256(string path)
    {
        using var fs = File.OpenRead(path);
        // The file is streamed into the hash, and the result is 64 lowercase hex characters.
        return Convert.ToHexString(SHA256.HashData(fs)).ToLowerInvariant();
    }
}
