/*
 * Declares three output formats; Jpeg, as value zero, is the default.
 */
namespace ElbeBex;

public enum OutputFormat
{
    Jpeg,
    Png,
    Pdf
}
