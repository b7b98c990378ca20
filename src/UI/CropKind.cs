/*
 * Declares three crop kinds, with None as value zero and default.
 */
namespace ElbeBex.UI;

public enum CropKind
{
    None,
    Rect,
    Quad
}
