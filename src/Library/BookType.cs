/*
 * Defines five book types; Nascimento is zero and thus the default.
 */
namespace ElbeBex.Library;

public enum BookType
{
    Nascimento,
    Casamento,
    CasamentoReligioso,
    Obito,
    Natimorto
}
