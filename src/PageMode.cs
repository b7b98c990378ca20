/*
 * Declares three page modes, with SinglePage as value zero and default.
 */
namespace ElbeBex;

public enum PageMode
{
    SinglePage,
    Book,
    MultipleDocuments,
}
