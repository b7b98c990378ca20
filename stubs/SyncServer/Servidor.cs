// Stand-in for the BookScan sync server (the API that Services/SyncClient.cs talks to), written from its callers.
// Keeps projects, books and page files on disk under --pasta; the user, password, optional code, API key and the
// projects it knows come from the command line. Listens on 127.0.0.1 only.
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace SyncServer;

public static class Servidor
{
    /// <summary>Monta o servidor com os argumentos da linha de comando (--porta 0 = porta livre).</summary>
    public static WebApplication Criar(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var cfg = builder.Configuration;
        builder.WebHost.UseUrls("http://127.0.0.1:" + (cfg["porta"] ?? "5080"));
        builder.WebHost.ConfigureKestrel(o => o.Limits.MaxRequestBodySize = null); // páginas grandes (PNG)
        var app = builder.Build();

        string pasta = cfg["pasta"] ?? throw new ArgumentException("--pasta é obrigatório");
        string chave = cfg["chave"] ?? "", usuario = cfg["usuario"] ?? "", senha = cfg["senha"] ?? "";
        string codigo = cfg["codigo"] ?? "", nome = cfg["nome"] ?? "";
        bool admin = cfg["admin"] == "true";
        string quem = nome.Length > 0 ? nome : usuario;
        var tokens = new HashSet<string>();
        var trava = new object();
        var arqProjetos = Path.Combine(pasta, "projetos.json");
        Directory.CreateDirectory(pasta);

        JsonArray Projetos() => File.Exists(arqProjetos) ? JsonNode.Parse(File.ReadAllText(arqProjetos))!.AsArray() : new JsonArray();
        void GravarProjeto(string cns, string nomeP, string cidade, string? versaoApp)
        {
            var lista = Projetos();
            var p = lista.FirstOrDefault(x => (string?)x!["cns"] == cns)?.AsObject();
            if (p == null) lista.Add(p = new JsonObject { ["cns"] = cns });
            p["nome"] = nomeP;
            p["cidade"] = cidade;
            if (versaoApp != null) p["versao_app"] = versaoApp;
            File.WriteAllText(arqProjetos, lista.ToJsonString());
        }
        foreach (var item in (cfg["projetos"] ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            var c = item.Split('|');
            GravarProjeto(c[0].Trim(), c.ElementAtOrDefault(1) ?? "", c.ElementAtOrDefault(2) ?? "", null);
        }

        static bool Valido(string? s) => s != null && Regex.IsMatch(s, "^[A-Za-z0-9_-]{1,80}$");
        static string Txt(JsonNode? j, string k) => j?[k]?.GetValue<string>() ?? "";
        static IResult Ok(JsonObject o) { o["ok"] = true; return Results.Json(o); }
        static IResult Erro(int status, string msg, string? flag = null)
        {
            var o = new JsonObject { ["ok"] = false, ["erro"] = msg };
            if (flag != null) o[flag] = true;
            return Results.Json(o, statusCode: status);
        }
        string PastaLivro(string cns, string uuid) => Path.Combine(pasta, "livros", cns, uuid);
        static JsonObject? LerLivro(string dir)
        {
            var f = Path.Combine(dir, "livro.json");
            return File.Exists(f) ? JsonNode.Parse(File.ReadAllText(f))!.AsObject() : null;
        }
        static void GravarLivro(string dir, JsonObject l) => File.WriteAllText(Path.Combine(dir, "livro.json"), l.ToJsonString());
        // Livro como a lista o mostra: "paginas" vira a contagem e "tamanho" a soma dos arquivos.
        static JsonObject Resumo(JsonObject l)
        {
            var r = l.DeepClone().AsObject();
            var pgs = l["paginas"]!.AsArray();
            r["paginas"] = pgs.Count;
            r["tamanho"] = pgs.Sum(p => (long)p!["tamanho"]!);
            return r;
        }
        JsonObject Usuario(string token) => new()
        {
            ["token"] = token, ["usuario"] = usuario, ["nome"] = nome, ["admin"] = admin,
            ["projetos"] = new JsonArray(Projetos().Select(p => (JsonNode)new JsonObject
                { ["cns"] = p!["cns"]!.DeepClone(), ["nome"] = p["nome"]!.DeepClone(), ["cidade"] = p["cidade"]!.DeepClone() }).ToArray()),
        };

        // Chave da API em tudo menos status; sessão (X-Auth-Token) em tudo menos status e login.
        app.Use(async (ctx, next) =>
        {
            var rota = ctx.Request.Path.Value ?? "";
            IResult? falha = null;
            if (rota != "/api/status" && ctx.Request.Headers["X-Api-Key"].ToString() != chave)
                falha = Erro(403, "Chave da API inválida.");
            else if (rota != "/api/status" && rota != "/api/auth/login")
                lock (trava)
                    if (!tokens.Contains(ctx.Request.Headers["X-Auth-Token"].ToString()))
                        falha = Erro(401, "Sessão expirada ou inválida. Entre de novo.", "login");
            if (falha != null) await falha.ExecuteAsync(ctx);
            else await next();
        });

        app.MapGet("/api/status", () => Ok(new JsonObject { ["versao"] = "1.0" }));

        app.MapPost("/api/auth/login", async (HttpRequest req) =>
        {
            var j = await JsonNode.ParseAsync(req.Body);
            if (Txt(j, "usuario") != usuario || Txt(j, "senha") != senha)
                return Erro(401, "Usuário ou senha inválidos.");
            if (codigo.Length > 0 && Txt(j, "codigo") != codigo)
                return Erro(401, Txt(j, "codigo").Length == 0 ? "Informe o código do autenticador." : "Código inválido.", "precisa_codigo");
            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
            lock (trava)
            {
                tokens.Add(token);
                return Ok(Usuario(token));
            }
        });

        app.MapGet("/api/auth/me", (HttpRequest req) => { lock (trava) return Ok(Usuario(req.Headers["X-Auth-Token"].ToString())); });

        app.MapPost("/api/auth/logout", (HttpRequest req) =>
        {
            lock (trava) tokens.Remove(req.Headers["X-Auth-Token"].ToString());
            return Ok(new JsonObject());
        });

        app.MapPost("/api/sync/projeto", async (HttpRequest req) =>
        {
            var j = await JsonNode.ParseAsync(req.Body);
            if (!Valido(Txt(j, "cns"))) return Erro(400, "CNS inválido.");
            lock (trava) GravarProjeto(Txt(j, "cns"), Txt(j, "nome"), Txt(j, "cidade"), Txt(j, "versao_app"));
            return Ok(new JsonObject());
        });

        // Metadados do livro; responde os hashes que ainda não estão no servidor.
        app.MapPost("/api/sync/livro", async (HttpRequest req) =>
        {
            var j = await JsonNode.ParseAsync(req.Body);
            string cns = Txt(j, "cns"), uuid = Txt(j, "uuid");
            if (!Valido(cns) || !Valido(uuid)) return Erro(400, "CNS ou uuid inválido.");
            lock (trava)
            {
                if (!Projetos().Any(p => (string?)p!["cns"] == cns)) return Erro(404, $"Projeto {cns} não cadastrado.");
                var dir = PastaLivro(cns, uuid);
                Directory.CreateDirectory(dir);
                var l = LerLivro(dir) ?? new JsonObject { ["uuid"] = uuid, ["digitalizado_por"] = "", ["editado_por"] = "", ["paginas"] = new JsonArray() };
                foreach (var k in new[] { "tipo", "numero", "folhas", "ano", "concluido", "frente_verso" })
                    l[k] = j![k]?.DeepClone();
                GravarLivro(dir, l);
                var faltam = (j!["paginas"]?.AsArray() ?? new JsonArray())
                    .Select(p => Txt(p, "hash").ToLowerInvariant())
                    .Where(h => Valido(h) && !File.Exists(Path.Combine(dir, h))).Distinct();
                return Ok(new JsonObject { ["faltam"] = new JsonArray(faltam.Select(h => (JsonNode)h).ToArray()) });
            }
        });

        app.MapPost("/api/sync/pagina", async (HttpRequest req) =>
        {
            var form = await req.ReadFormAsync();
            string cns = form["cns"].ToString(), uuid = form["uuid"].ToString(), hash = form["hash"].ToString().ToLowerInvariant();
            var arq = form.Files["arquivo"];
            if (!Valido(cns) || !Valido(uuid) || !Valido(hash) || arq == null) return Erro(400, "Página incompleta (cns, uuid, hash, arquivo).");
            var dir = PastaLivro(cns, uuid);
            if (LerLivro(dir) == null) return Erro(404, "Livro não encontrado: envie sync/livro antes.");
            using var ms = new MemoryStream();
            await arq.CopyToAsync(ms);
            var bytes = ms.ToArray();
            if (Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant() != hash)
                return Erro(400, "O hash não confere com o arquivo enviado.");
            await File.WriteAllBytesAsync(Path.Combine(dir, hash), bytes);
            return Ok(new JsonObject());
        });

        app.MapGet("/api/sync/pagina", (string cns, string uuid, string hash) =>
        {
            hash = hash.ToLowerInvariant();
            var f = Path.Combine(PastaLivro(cns, uuid), hash);
            if (!Valido(cns) || !Valido(uuid) || !Valido(hash) || !File.Exists(f)) return Erro(404, "Página não encontrada.");
            return Results.Bytes(File.ReadAllBytes(f), "application/octet-stream");
        });

        // Todas as páginas chegaram: grava a lista final (uid novo onde faltar) e o livro aparece nas listas.
        app.MapPost("/api/sync/livro/concluir", async (HttpRequest req) =>
        {
            var j = await JsonNode.ParseAsync(req.Body);
            string cns = Txt(j, "cns"), uuid = Txt(j, "uuid");
            var dir = PastaLivro(cns, uuid);
            lock (trava)
            {
                var l = Valido(cns) && Valido(uuid) ? LerLivro(dir) : null;
                if (l == null) return Erro(404, "Livro não encontrado.");
                var antes = l["paginas"]!.AsArray().GroupBy(p => Txt(p, "hash")).ToDictionary(g => g.Key, g => Txt(g.First(), "uid"));
                var lista = new JsonArray();
                foreach (var p in j!["paginas"]?.AsArray() ?? new JsonArray())
                {
                    var h = Txt(p, "hash").ToLowerInvariant();
                    var f = Path.Combine(dir, h);
                    if (!Valido(h) || !File.Exists(f)) return Erro(409, $"Falta a página {Txt(p, "arquivo")} no servidor.");
                    var uid = Txt(p, "uid");
                    if (uid.Length == 0) uid = antes.GetValueOrDefault(h) is { Length: > 0 } u ? u : Guid.NewGuid().ToString("N");
                    lista.Add(new JsonObject
                    {
                        ["arquivo"] = Txt(p, "arquivo"), ["hash"] = h, ["lado"] = Txt(p, "lado"), ["nota"] = Txt(p, "nota"),
                        ["uid"] = uid, ["digitalizado_por"] = Txt(p, "digitalizado_por") is { Length: > 0 } d ? d : quem,
                        ["tamanho"] = new FileInfo(f).Length,
                    });
                }
                var agora = DateTime.Now.ToString("s");
                if (Txt(l, "digitalizado_por").Length == 0) l["digitalizado_por"] = quem;
                else if (Txt(l, "digitalizado_por") != quem) { l["editado_por"] = quem; l["editado_em"] = agora; }
                l["paginas"] = lista;
                l["atualizado_em"] = agora;
                l["ultimo_sync"] = agora;
                GravarLivro(dir, l);
                var usados = lista.Select(p => Txt(p, "hash")).Append("livro.json").ToHashSet();
                foreach (var f in Directory.GetFiles(dir))
                    if (!usados.Contains(Path.GetFileName(f))) File.Delete(f);
                return Ok(new JsonObject());
            }
        });

        app.MapGet("/api/sync/livro", (string cns, string uuid) =>
        {
            lock (trava)
            {
                var l = Valido(cns) && Valido(uuid) ? LerLivro(PastaLivro(cns, uuid)) : null;
                if (l?["ultimo_sync"] == null) return Erro(404, "Livro não encontrado.");
                return Ok(new JsonObject { ["livro"] = Resumo(l), ["paginas"] = l["paginas"]!.DeepClone() });
            }
        });

        app.MapGet("/api/sync/livros", (string cns) =>
        {
            var livros = new JsonArray();
            var dir = Path.Combine(pasta, "livros", cns);
            lock (trava)
                if (Valido(cns) && Directory.Exists(dir))
                    foreach (var d in Directory.GetDirectories(dir))
                        if (LerLivro(d) is { } l && l["ultimo_sync"] != null) livros.Add(Resumo(l));
            return Ok(new JsonObject { ["livros"] = livros });
        });

        app.MapPost("/api/sync/livro/excluir", async (HttpRequest req) =>
        {
            var j = await JsonNode.ParseAsync(req.Body);
            string cns = Txt(j, "cns"), uuid = Txt(j, "uuid");
            var dir = PastaLivro(cns, uuid);
            lock (trava)
            {
                if (!Valido(cns) || !Valido(uuid) || !Directory.Exists(dir)) return Erro(404, "Livro não encontrado.");
                Directory.Delete(dir, recursive: true);
            }
            return Ok(new JsonObject());
        });

        return app;
    }
}
