/*
 * Declares three batch actions; KeepInList is value zero, so it is the default.
 */
namespace ElbeBex;

public enum BatchAction
{
    KeepInList,
    SaveJpegAndClear,
    SavePdfAndClear
}
