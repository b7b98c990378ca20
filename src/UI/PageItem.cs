using System.IO;
using Avalonia.Media.Imaging;
using ElbeBex.Processing;

namespace ElbeBex.UI;

/// <summary>Miniatura de uma página pós-processada (com etiqueta indicativa).</summary>
public sealed class PageItem
{
    public ProcessedPage Page { get; }
    public Bitmap? Thumb { get; }
    public string Label { get; }
    /// <summary>Position of the page in the window's page list.</summary>
    public int Index { get; init; }

    public PageItem(ProcessedPage p, string label)
    {
        Page = p;
        Label = label;
        // Pages without encoded thumbnail bytes keep Thumb null.
        if (p.Thumb != null)
        {
            // The stream is disposed once the bitmap is decoded from it.
            using var ms = new MemoryStream(p.Thumb);
            Thumb = new Bitmap(ms);
        }
    }
}
