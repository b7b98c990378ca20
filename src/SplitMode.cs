/*
 * Declares three split modes; None is zero, so it is the default.
 */
namespace ElbeBex;

public enum SplitMode
{
    None,
    Vertical,
    Horizontal
}
