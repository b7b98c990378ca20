/*
 * BookRow bundles a Book with the values already prepared for drawing one library line. LibPaint
 * holds shared fonts and colours plus GDI+ helpers that paint a type badge, pills, text and a
 * progress bar into rectangles the caller supplies. Shapes are filled from Rounded.Path and text
 * is drawn with TextRenderer. PillSize measures the rectangle that Pill later fills.
 */
using System.Drawing.Drawing2D;
using ElbeBex.Library;

namespace ElbeBex.UI;

/// <summary>Uma linha da biblioteca.</summary>
public sealed class BookRow
{
    public required Book B { get; init; }
    public string Project { get; init; } = "";
    public bool OnServer { get; init; }
    public bool IsOpen { get; init; }
    /// <summary>
    /// A remote-only book reports the server's page count; otherwise the local Pages list is
    /// counted.
    /// </summary>
    public int PagesNow => B.RemoteOnly ? B.RemotePages : B.Pages.Count;
    public (string Text, Color Fg) Situation { get; init; }
    public (string Text, Color Fg) Sync { get; init; }
    /// <summary>Tudo que a busca enxerga num só texto.</summary>
    public string SearchKey { get; init; } = "";
}

/// <summary>Pinceladas da área de biblioteca.</summary>
internal static class LibPaint
{
    public static readonly Font CardTitle = new("Segoe UI Semibold", 10.5f);
    public static readonly Font CardSub = new("Segoe UI", 9f);
    public static readonly Font PillFont = new("Segoe UI Semibold", 8.25f);
    public static readonly Font BadgeFont = new("Segoe UI Semibold", 15f);
    public static readonly Font BadgeSmall = new("Segoe UI Semibold", 6.5f);
    public static readonly Color Ink = Color.FromArgb(30, 41, 59);
    public static readonly Color SoftLine = Color.FromArgb(226, 232, 240);

    /// <summary>Cor da faixa do Selo: cada tipo de livro tem a sua.</summary>
    public static Color TypeColor(BookType t) => t switch
    {
        BookType.Nascimento => Color.FromArgb(37, 99, 235),        // azul
        BookType.Casamento => Color.FromArgb(147, 51, 234),        // roxo
        BookType.CasamentoReligioso => Color.FromArgb(192, 38, 211),// fúcsia
        BookType.Obito => Color.FromArgb(51, 65, 85),              // ardósia
        BookType.Natimorto => Color.FromArgb(100, 116, 139),       // cinza-azulado
        _ => Theme.Neutral,
    };

    /// <summary>Selo com a inicial da categoria do tipo em texto grande.</summary>
    public static void Badge(Graphics g, Rectangle r, BookType t, bool dim = false)
    {
        var c = TypeColor(t);
        // A dimmed badge passes its type colour through Theme.Lighten with 0.25.
        if (dim) c = Theme.Lighten(c, 0.25f);
        // The corner radius is a quarter of the height but at least 4: height 40 gives 10, height
        // 12 gives 4.
        using (var p = Rounded.Path(r, Math.Max(4, r.Height / 4)))
        using (var b = new SolidBrush(c)) g.FillPath(b, p);
        var cat = BookTypes.Category(t);
        // Auxiliares ganham um "AUX" visível por baixo da inicial.
        var aux = cat.Contains("Auxiliar", StringComparison.OrdinalIgnoreCase);
        // The badge shows only the first character of the category text.
        var letra = cat[..1];
        const TextFormatFlags f = TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding | TextFormatFlags.SingleLine;
        if (!aux)
        {
            TextRenderer.DrawText(g, letra, BadgeFont, r, Color.White, f);
            return;
        }
        // The two bands overlap so "AUX" sits close under the letter: with height 50, the top band
        // spans 0–34 and the foot spans 28–48.
        var top = new Rectangle(r.X, r.Y, r.Width, (int)(r.Height * 0.68));
        var foot = new Rectangle(r.X, r.Y + (int)(r.Height * 0.56), r.Width, (int)(r.Height * 0.40));
        TextRenderer.DrawText(g, letra, BadgeFont, top, Color.White, f);
        // An alpha of 230 makes "AUX" slightly softer than the white letter.
        TextRenderer.DrawText(g, "AUX", BadgeSmall, foot, Color.FromArgb(230, 255, 255, 255), f);
    }

    public static Size PillSize(Graphics g, string text, int height)
    {
        // Adding the height to the text width leaves half a height on each side for Pill's round
        // ends: text 40 wide at height 20 gives 60.
        var w = TextRenderer.MeasureText(g, text, PillFont, new Size(int.MaxValue, height),
            TextFormatFlags.NoPadding | TextFormatFlags.SingleLine).Width + height;
        return new Size(w, height);
    }

    public static int Pill(Graphics g, Rectangle r, string text, Color c)
    {
        using (var p = Rounded.Path(r, r.Height / 2))
        using (var b = new SolidBrush(Theme.Lighten(c, 0.86f))) g.FillPath(b, p);
        TextRenderer.DrawText(g, text, PillFont, r, Theme.Darken(c, 0.12f),
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
        // Returns the width drawn so the caller can advance its x position.
        return r.Width;
    }

    public static void Text(Graphics g, string text, Font f, Rectangle r, Color c, bool right = false)
        => TextRenderer.DrawText(g, text, f, r, c,
            TextFormatFlags.NoPadding | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | (right ? TextFormatFlags.Right : 0));

    public static void Bar(Graphics g, Rectangle r, double frac, Color c)
    {
        using (var p = Rounded.Path(r, r.Height / 2))
        using (var b = new SolidBrush(SoftLine)) g.FillPath(b, p);
        // Out-of-range fractions are clamped; at zero or below, only the grey track is drawn.
        frac = Math.Clamp(frac, 0, 1);
        if (frac <= 0) return;
        // The filled part is at least as wide as it is tall so its rounded ends stay whole: width
        // 200 with frac 0.02 gives 4, raised to a height of 8.
        using var fill = Rounded.Path(new Rectangle(r.X, r.Y, Math.Max(r.Height, (int)(r.Width * frac)), r.Height), r.Height / 2);
        using var b2 = new SolidBrush(c);
        g.FillPath(b2, fill);
    }
}
