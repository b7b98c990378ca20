/*
 * Models books and pages listed by a remote REST service. RemoteBook.From maps one JSON node and a
 * caller-supplied CNS into an immutable book, turning missing keys into empty strings, zeros,
 * nulls or defaults. RemotePage only carries per-page file data.
 */
using System.Text.Json.Nodes;
using ElbeBex.Library;

namespace ElbeBex.Services;

/// <summary>Livro hospedado pelo elbeBexner (REST API /api/v1).</summary>
public sealed class RemoteBook
{
    public string Cns { get; init; } = "";
    public string Uuid { get; init; } = "";
    public BookType Type { get; init; }
    public int Number { get; init; }
    public int Sheets { get; init; }
    public int Year { get; init; }
    public bool Finished { get; init; }
    /// <summary>
    /// Defaults to true, and From also treats a missing frente_verso key as "1", so a book counts
    /// as double-sided unless the node says otherwise.
    /// </summary>
    public bool Duplex { get; init; } = true;
    
    /// <summary>Digitalizador.</summary>
    public string ScannedBy { get; init; } = "";
    
    /// <summary>Editor do PDF.</summary>
    public string EditedBy { get; init; } = "";

    public int Pages { get; init; }

    /// <summary>Título no padrão da etiqueta: "Livro Normal nº 1 / 2026".</summary>
    public string Title => $"Livro {BookTypes.Category(Type)} nº {Number} / {Year}";

    public long Size { get; init; }
    public DateTime? UpdatedAt { get; init; }
    public DateTime? SyncedAt { get; init; }
    public DateTime? EditedAt { get; init; }

    /// <summary>
    /// Numbers go through Convert on the node's text, so a non-numeric value throws instead of
    /// defaulting; flags are true only for "1", "true" or "True".
    /// </summary>
    internal static RemoteBook From(JsonNode n, string cns)
    {
        // An absent or unparsable timestamp becomes null rather than throwing; parsing uses the
        // current culture.
        DateTime? Dt(string k) => DateTime.TryParse(n[k]?.ToString(), out var d) ? d : null;
        // A missing or unknown tipo leaves t at BookType's default value, so Type falls back to it
        // without error.
        Enum.TryParse(n["tipo"]?.GetValue<string>() ?? "", out BookType t);
        return new RemoteBook
        {
            Cns = cns.Trim(),
            Uuid = n["uuid"]?.GetValue<string>() ?? "",
            Type = t,
            Number = Convert.ToInt32(n["numero"]?.ToString() ?? "0"),
            Sheets = Convert.ToInt32(n["folhas"]?.ToString() ?? "0"),
            Year = Convert.ToInt32(n["ano"]?.ToString() ?? "0"),
            Finished = (n["concluido"]?.ToString() ?? "0") is "1" or "true" or "True",
            Duplex = (n["frente_verso"]?.ToString() ?? "1") is "1" or "true" or "True",
            Pages = Convert.ToInt32(n["paginas"]?.ToString() ?? "0"),
            Size = Convert.ToInt64(n["tamanho"]?.ToString() ?? "0"),
            UpdatedAt = Dt("atualizado_em"),
            SyncedAt = Dt("ultimo_sync"),
            EditedAt = Dt("editado_em"),
            ScannedBy = n["digitalizado_por"]?.GetValue<string>() ?? "",
            EditedBy = n["editado_por"]?.GetValue<string>() ?? "",
        };
    }
}

/// <summary>Página do livro hospedado (com hash para baixar e conferir a imagem).</summary>
public sealed class RemotePage
{
    public string File { get; init; } = "";
    public string Hash { get; init; } = "";
    public long Size { get; init; }
    public string Side { get; init; } = "";
    public string Note { get; init; } = "";
    public string Uid { get; init; } = "";
    public string ScannedBy { get; init; } = "";
}
