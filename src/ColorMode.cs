/*
 * Declares three color modes, with Color as value zero and default.
 */
namespace ElbeBex;

public enum ColorMode
{
    Color,
    Grayscale,
    BlackWhite
}
