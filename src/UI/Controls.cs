/*
 * Provides four owner-drawn controls that scale their sizes from 96 DPI. The segmented filter lays
 * out its segments during paint and then hit-tests mouse input against the rectangles from that
 * last layout. The book header draws one row's badge, title and two subtitle lines, or nothing
 * when no row is set. The pill row wraps pills onto new lines and resizes its own height to fit
 * them. The key/value grid sets its height from the item count and shows all pairs in a single
 * tooltip.
 */
using System.Drawing.Drawing2D;

namespace ElbeBex.UI;

/// <summary>Filtro segmentado (segmented control clássico) com alvos de clique decentes.</summary>
public sealed class SegmentedFilter : Control
{
    /// <summary>
    /// A Count of -1 means the segment has no count badge.
    /// </summary>
    readonly List<(string Label, int Count)> _items = new();
    /// <summary>
    /// Filled only by Arrange during painting, so clicks and hover before the first paint find no
    /// segment.
    /// </summary>
    readonly List<Rectangle> _rects = new();
    int _sel, _hover = -1;

    public SegmentedFilter(params string[] items)
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        foreach (var it in items) _items.Add((it, -1));
        BackColor = Theme.Bg; Height = 34; Cursor = Cursors.Hand;
    }
    int S(int v) => (int)Math.Round(v * DeviceDpi / 96f);
    public int SelectedIndex
    {
        get => _sel;
        // No range check is made here. Assigning the current value raises no event.
        set { if (value == _sel) return; _sel = value; Invalidate(); SelectedChanged?.Invoke(this, EventArgs.Empty); }
    }
    public event EventHandler? SelectedChanged;
    /// <summary>
    /// Extra counts are ignored, and segments without a matching count keep their old one.
    /// </summary>
    public void SetCounts(params int[] counts) { for (int i = 0; i < _items.Count && i < counts.Length; i++) _items[i] = (_items[i].Label, counts[i]); Invalidate(); }

    void Arrange(Graphics g)
    {
        _rects.Clear();
        int x = 0, gap = S(6);
        foreach (var (itLabel, count) in _items)
        {
            // Width is the label plus 26 pixels of padding. A count adds its text width plus 14
            // more.
            int w = TextRenderer.MeasureText(g, itLabel, Theme.BoldFont).Width + S(26);
            if (count >= 0) w += TextRenderer.MeasureText(g, count.ToString(), LibPaint.PillFont).Width + S(14);
            _rects.Add(new Rectangle(x, 0, w, Height - 1));
            x += w + gap;
        }
    }
    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(BackColor);
        Arrange(g);
        for (int i = 0; i < _items.Count; i++)
        {
            var rc = _rects[i];
            bool sel = i == _sel, hover = i == _hover;
            using (var path = Rounded.Path(rc, rc.Height / 2))
            {
                using (var bg = new SolidBrush(sel ? Theme.Header : hover ? Theme.Border : Color.White))
                    g.FillPath(bg, path);
                // Only unselected segments get an outline. The selected one is just filled.
                if (!sel) { using var b = new Pen(LibPaint.SoftLine); g.DrawPath(b, path); }
            }
            var (label, count) = _items[i];
            Color fg = sel ? Color.White : LibPaint.Ink;
            if (count < 0)
            {
                TextRenderer.DrawText(g, label, Theme.BoldFont, rc, fg, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
            }
            else
            {
                int lw = TextRenderer.MeasureText(g, label, Theme.BoldFont).Width;
                int cw = TextRenderer.MeasureText(g, count.ToString(), LibPaint.PillFont).Width + S(10);
                // The label, a 6-pixel spacing and the badge (count width plus 10) are centered as
                // one group. The 24 pixels left over from Arrange's widths are split evenly, 12 on
                // each side.
                int cx = rc.X + (rc.Width - (lw + S(6) + cw)) / 2;
                TextRenderer.DrawText(g, label, Theme.BoldFont, new Rectangle(cx, rc.Y, lw, rc.Height), fg, TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
                var badge = new Rectangle(cx + lw + S(6), rc.Y + (rc.Height - S(18)) / 2, cw, S(18));
                using (var bp = Rounded.Path(badge, badge.Height / 2))
                using (var bb = new SolidBrush(sel ? Color.FromArgb(60, 255, 255, 255) : Theme.Bg))
                    g.FillPath(bb, bp);
                TextRenderer.DrawText(g, count.ToString(), LibPaint.PillFont, badge, sel ? Color.White : Theme.Muted, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
            }
        }
    }
    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        int i = _rects.FindIndex(r => r.Contains(e.Location));
        if (i != _hover) { _hover = i; Invalidate(); }
    }
    protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); _hover = -1; Invalidate(); }
    protected override void OnMouseDown(MouseEventArgs e) { base.OnMouseDown(e); int i = _rects.FindIndex(r => r.Contains(e.Location)); if (i >= 0) SelectedIndex = i; }
}

/// <summary>Cabeçalho do livro: etiqueta + título + subtítulo.</summary>
public sealed class BookHeaderView : Control
{
    BookRow? _row;
    /// <summary>
    /// Assigning a row always repaints, and null leaves the header blank.
    /// </summary>
    public BookRow? Row { get => _row; set { _row = value; Invalidate(); } }
    public BookHeaderView()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        BackColor = Theme.Card; Height = 64;
    }
    int S(int v) => (int)Math.Round(v * DeviceDpi / 96f);
    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(BackColor);
        if (_row == null) return;
        var b = _row.B;
        int bs = S(52);
        var badge = new Rectangle(0, (Height - bs) / 2, bs, bs);
        LibPaint.Badge(g, badge, b.Type, b.RemoteOnly);
        int tx = badge.Right + S(14), right = Width;
        using var title = new Font("Segoe UI Semibold", 13);
        int th = title.Height, sh = LibPaint.CardSub.Height;
        // The title, a 2-pixel spacing and two subtitle lines are centered as one block.
        int top = (Height - (th + S(2) + sh * 2)) / 2;
        LibPaint.Text(g, b.Title, title, new Rectangle(tx, top, right - tx, th), LibPaint.Ink, false);
        LibPaint.Text(g, ElbeBex.Library.BookTypes.Label(b.Type), LibPaint.CardSub, new Rectangle(tx, top + th + S(2), right - tx, sh), Theme.Muted, false);
        LibPaint.Text(g, _row.Project, LibPaint.CardSub, new Rectangle(tx, top + th + S(2) + sh, right - tx, sh), Theme.Muted, false);
    }
}

/// <summary>Linha de cápsulas que quebra para a próxima linha quando falta espaço, e altera a própria altura.</summary>
public sealed class PillRow : Control
{
    readonly List<(string Text, Color Bg)> _pills = new();
    public PillRow()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        BackColor = Theme.Card; Height = 26;
    }
    int S(int v) => (int)Math.Round(v * DeviceDpi / 96f);
    /// <summary>
    /// The height is measured straight away so that the parent can lay out the new height before
    /// any paint.
    /// </summary>
    public void SetPills(IEnumerable<(string Text, Color Bg)> pills)
    {
        _pills.Clear(); _pills.AddRange(pills);
        using (var g = CreateGraphics()) Height = Arrange(g, false);
        Invalidate();
    }
    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        // Measuring is skipped until the window handle exists. The height check stops the resize
        // caused by setting Height from repeating.
        if (!IsHandleCreated) return;
        using var g = CreateGraphics();
        int h = Arrange(g, false);
        if (h != Height) Height = h;
    }
    /// <summary>
    /// Lays out the pills and returns the height they need; with draw set, it also paints them. A
    /// pill moves to a new line only if it is not first on its line and would overflow. A lone pill
    /// that is too wide is drawn clipped to the width. At 96 DPI and a width of 200, pills 120 and
    /// 100 wide take two lines, giving 24 + 6 + 24 + 1 = 55.
    /// </summary>
    int Arrange(Graphics g, bool draw)
    {
        int pillH = S(24), gap = S(6);
        int x = 0, y = 0;
        foreach (var (text, bg) in _pills)
        {
            var sz = LibPaint.PillSize(g, text, pillH);
            if (x > 0 && x + sz.Width > Width) { x = 0; y += pillH + gap; }
            if (draw) LibPaint.Pill(g, new Rectangle(x, y, Math.Min(sz.Width, Width), pillH), text, bg);
            x += sz.Width + gap;
        }
        // No pills gives a height of 1.
        return (_pills.Count == 0 ? 0 : y + pillH) + 1;
    }
    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(BackColor);
        Arrange(g, true);
    }
}

/// <summary>Tabela chave/valor leve, toda desenhada. Chave à esquerda (cinza), valor à direita (escuro); tem dica com o texto completo.</summary>
public sealed class InfoGrid : Control
{
    readonly List<(string Key, string Value)> _items = new();
    readonly ToolTip _tip = new();
    public InfoGrid()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        BackColor = Theme.Card;
    }
    int S(int v) => (int)Math.Round(v * DeviceDpi / 96f);
    int LineH => S(28);
    public void SetItems(IEnumerable<(string Key, string Value)> items)
    {
        _items.Clear(); _items.AddRange(items);
        // The height is kept at least 1 even with no items.
        Height = Math.Max(1, _items.Count * LineH);
        // The tooltip covers the whole control and lists every pair, one per line.
        _tip.SetToolTip(this, string.Join("\n", _items.Select(i => i.Key + ": " + i.Value)));
        Invalidate();
    }
    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(BackColor);
        int keyW = 0;
        foreach (var (key, _) in _items) keyW = Math.Max(keyW, TextRenderer.MeasureText(g, key, LibPaint.CardSub).Width);
        // The key column is the widest key plus 12 pixels, capped at half the control width.
        keyW = Math.Min(keyW + S(12), Width / 2);
        using var line = new Pen(LibPaint.SoftLine);
        for (int i = 0; i < _items.Count; i++)
        {
            int y = i * LineH;
            LibPaint.Text(g, _items[i].Key, LibPaint.CardSub, new Rectangle(0, y, keyW, LineH), Theme.Muted, false);
            LibPaint.Text(g, _items[i].Value, LibPaint.CardSub, new Rectangle(keyW, y, Width - keyW, LineH), LibPaint.Ink, true);
            // A separator is drawn under every row except the last.
            if (i < _items.Count - 1) g.DrawLine(line, 0, y + LineH - 1, Width, y + LineH - 1);
        }
    }
}
