/*
 * Declares two scan source kinds, numbered explicitly so reordering keeps their values.
 */
namespace ElbeBex;

public enum ScanSourceKind
{
    Twain = 0,
    FolderWatch = 1,
}
