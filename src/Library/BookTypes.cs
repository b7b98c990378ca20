/*
 * Gives each BookType its register category and display name. Label joins the two, so Casamento
 * gives "B — Casamento". A value outside the five listed types gives "?" for both.
 */
namespace ElbeBex.Library;

/// <summary>
/// Tipos de livro, com as categorias do registro (A / B / C).
/// </summary>
public static class BookTypes
{
    public static readonly BookType[] All =
    [
        BookType.Nascimento, BookType.Casamento, BookType.CasamentoReligioso,
        BookType.Obito, BookType.Natimorto
    ];

    /// <summary>
    /// Book.Title uses this category as it is. Book.FileBaseName removes the hyphen, so
    /// CasamentoReligioso appears as "BAuxiliar" in file names.
    /// </summary>
    public static string Category(BookType t) => t switch
    {
        BookType.Nascimento => "A",
        BookType.Casamento => "B",
        BookType.CasamentoReligioso => "B-Auxiliar",
        BookType.Obito => "C",
        BookType.Natimorto => "C-Auxiliar",
        _ => "?"
    };

    public static string Name(BookType t) => t switch
    {
        BookType.Nascimento => "Nascimento",
        BookType.Casamento => "Casamento",
        BookType.CasamentoReligioso => "Casamento religioso",
        BookType.Obito => "Óbito",
        BookType.Natimorto => "Natimorto",
        _ => "?"
    };

    public static string Label(BookType t) => $"{Category(t)} — {Name(t)}";
}
