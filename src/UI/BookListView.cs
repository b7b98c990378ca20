/*
 * Shows books as a virtual, owner-drawn list of cards that the user can scroll, pick by mouse or
 * keyboard, and open. SetRows replaces the data and picks a row. Recalc sizes the scroll bar from
 * the row count. Paint, hit-testing and scrolling all use the same row stride of RowH plus Gap,
 * offset by the bar's Value. _sel, _hover and _tipRow hold row indexes, with -1 meaning none.
 * Selection changes go through SelectIndex, which raises SelectionChanged. Enter or a double-click
 * on the selected row raises ItemActivated.
 */
using ElbeBex.Library;

namespace ElbeBex.UI;

/// <summary>Lista virtualizada de livros, auto-desenhada: cada item é um CARTÃO arredondado (borda sutil, fundo sombreado ao passar o mouse, faixa de destaque à esquerda para o selecionado) com etiqueta de iniciais do tipo, páginas/total com barra de progresso, situação, sincronização e datas. O cursor acompanha: mão sobre cartão, seta nas bordas.</summary>
public sealed class BookListView : Control
{
    public event EventHandler? SelectionChanged;
    public event EventHandler? ItemActivated;
    public string EmptyTitle { get; set; } = "Nenhum livro";
    public string EmptyText { get; set; } = "";

    /// <summary>
    /// The scroll bar's Value is the pixel scroll offset. Its width is removed from the drawable
    /// width only while it is visible.
    /// </summary>
    readonly FatScrollBar _bar = new() { Dock = DockStyle.Right, Width = 16 };
    readonly ToolTip _tip = new() { InitialDelay = 500, ReshowDelay = 150, AutoPopDelay = 15000 };   // auto-pop maior: 15s dá tempo de ler o detalhe completo
    List<BookRow> _rows = new();
    /// <summary>
    /// _tipRow is tracked apart from _hover so the tooltip text is rebuilt only when the pointer
    /// reaches a different row.
    /// </summary>
    int _sel = -1, _hover = -1, _tipRow = -1;

    public BookListView()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable, true);
        BackColor = Theme.Bg;
        TabStop = true;
        _bar.BackColor = Theme.Bg;
        Controls.Add(_bar);
        _bar.ValueChanged += (_, _) => Invalidate();
    }

    /// <summary>
    /// Scales a size given at 96 DPI to the control's DPI. At 144 DPI, S(76) is 114.
    /// </summary>
    int S(int v) => (int)Math.Round(v * DeviceDpi / 96f);
    int RowH => S(76);
    int Gap => S(8);
    int ViewW => Width - (_bar.Visible ? _bar.Width : 0);

    public IReadOnlyList<BookRow> Rows => _rows;
    public BookRow? Selected => _sel >= 0 && _sel < _rows.Count ? _rows[_sel] : null;

    /// <summary>
    /// Keeps the list given, without copying it. An unknown or null id falls back to the first row,
    /// and an empty list leaves nothing selected. SelectionChanged is raised even when the
    /// selection did not change.
    /// </summary>
    public void SetRows(List<BookRow> rows, string? selectId)
    {
        _rows = rows;
        _sel = selectId == null ? -1 : rows.FindIndex(r => r.B.Id == selectId);
        if (_sel < 0 && rows.Count > 0) _sel = 0;
        _hover = -1;
        _tipRow = -1;
        _tip.SetToolTip(this, null);
        Recalc();
        EnsureVisible(_sel);
        Invalidate();
        SelectionChanged?.Invoke(this, EventArgs.Empty);
    }

    void Recalc()
    {
        // Total content height is one stride per row plus a leading gap. At 96 DPI, 10 rows give
        // 10 * 84 + 8 = 848 pixels.
        int total = _rows.Count * (RowH + Gap) + Gap;
        _bar.LargeChange = Math.Max(1, Height);
        _bar.Maximum = total;
        bool show = total > Height && Height > 0;
        _bar.Visible = show;
        // When the bar is hidden, the offset is reset so that no rows stay scrolled out of view.
        if (!show) _bar.Value = 0;
    }
    protected override void OnResize(EventArgs e) { base.OnResize(e); Recalc(); Invalidate(); }

    /// <summary>
    /// Row i starts Gap + i * stride pixels down the content. Its width leaves 2 pixels on the left
    /// and 8 on the right.
    /// </summary>
    Rectangle RowRect(int i) => new(S(2), Gap + i * (RowH + Gap) - _bar.Value, ViewW - S(2) - S(8), RowH);
    /// <summary>
    /// Maps a client point to a row index, or -1 for the scroll bar area, the gaps or the space
    /// below the last row. At 96 DPI with no scroll, Y=100 gives y=92, i=1 and a remainder of 8,
    /// which is inside row 1. Y=90 gives a remainder of 82, which is past RowH, so it falls in a
    /// gap.
    /// </summary>
    int HitRow(Point p)
    {
        if (p.X > ViewW) return -1;
        int y = p.Y + _bar.Value - Gap;
        if (y < 0) return -1;
        int i = y / (RowH + Gap);
        return i < _rows.Count && y - i * (RowH + Gap) <= RowH ? i : -1;
    }

    /// <summary>
    /// Scrolls only as far as needed. A row above the view is aligned to the top. A row below the
    /// view is brought up until its bottom plus two gaps meets the bottom edge.
    /// </summary>
    public void EnsureVisible(int i)
    {
        if (i < 0 || i >= _rows.Count) return;
        int top = i * (RowH + Gap);
        if (top < _bar.Value) _bar.Value = top;
        else if (top + RowH + Gap * 2 > _bar.Value + Height) _bar.Value = top + RowH + Gap * 2 - Height;
    }
    /// <summary>
    /// Clamps the index into range, so Up from the first row stays there. Picking the current row
    /// only scrolls it into view and raises no event.
    /// </summary>
    void SelectIndex(int i)
    {
        if (_rows.Count == 0) return;
        i = Math.Clamp(i, 0, _rows.Count - 1);
        if (i == _sel) { EnsureVisible(i); return; }
        _sel = i;
        EnsureVisible(i);
        Invalidate();
        SelectionChanged?.Invoke(this, EventArgs.Empty);
    }

    protected override void OnMouseDown(MouseEventArgs e) { base.OnMouseDown(e); Focus(); int i = HitRow(e.Location); if (i >= 0) SelectIndex(i); }
    /// <summary>
    /// Only the selected row activates. The first click of the double-click has already selected
    /// it.
    /// </summary>
    protected override void OnMouseDoubleClick(MouseEventArgs e) { base.OnMouseDoubleClick(e); int i = HitRow(e.Location); if (i >= 0 && i == _sel) ItemActivated?.Invoke(this, EventArgs.Empty); }
    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        int i = HitRow(e.Location);
        if (i != _hover)
        {
            _hover = i;
            Invalidate();
            // The hand cursor is shown over cards, and the default cursor over gaps and edges.
            Cursor = i >= 0 ? Cursors.Hand : Cursors.Default;
        }
        if (i != _tipRow)
        {
            _tipRow = i;
            if (i < 0) _tip.SetToolTip(this, null);
            else
            {
                var r = _rows[i]; var b = r.B;
                _tip.SetToolTip(this, $"{b.Title} — {BookTypes.Name(b.Type)}\n{r.Project}\n{r.PagesNow} de {b.ExpectedPages} páginas  •  {b.Sheets} folhas ({(b.Duplex ? "frente e verso" : "só frente")})\n{r.Situation.Text}  •  {r.Sync.Text}\n" +
                    $"Digitalizado por: {(b.ScannedBy.Length > 0 ? b.ScannedBy : "—")}\n" +
                    $"Editado por: {(b.EditedBy.Length > 0 ? b.EditedBy + (b.EditedAt is { } t ? $" em {t:dd/MM/yyyy HH:mm}" : "") : "—")}");
            }
        }
    }
    protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); if (_hover != -1) { _hover = -1; Invalidate(); } }
    /// <summary>
    /// One 120-unit wheel notch scrolls one row stride. Smaller deltas scroll nothing because of
    /// integer division. Calling OnMouseMove updates the hover and tooltip for whatever row is now
    /// under the pointer.
    /// </summary>
    protected override void OnMouseWheel(MouseEventArgs e) { base.OnMouseWheel(e); _bar.Value -= (e.Delta / 120) * (RowH + Gap); OnMouseMove(e); }

    /// <summary>
    /// Claims the navigation keys and Enter so that they reach OnKeyDown and are not used by the
    /// form for focus or accept-button handling.
    /// </summary>
    protected override bool IsInputKey(Keys k)
    {
        switch (k & Keys.KeyCode)
        {
            case Keys.Up: case Keys.Down: case Keys.Home: case Keys.End: case Keys.PageUp: case Keys.PageDown: case Keys.Enter: return true;
            default: return base.IsInputKey(k);
        }
    }
    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // A page is the number of whole strides that fit in the height, at least 1. At a height of
        // 500 and 96 DPI, that is 500 / 84 = 5 rows.
        int page = Math.Max(1, Height / (RowH + Gap));
        switch (e.KeyCode)
        {
            case Keys.Up: SelectIndex(_sel - 1); break;
            case Keys.Down: SelectIndex(_sel + 1); break;
            case Keys.Home: SelectIndex(0); break;
            case Keys.End: SelectIndex(_rows.Count - 1); break;
            case Keys.PageUp: SelectIndex(_sel - page); break;
            case Keys.PageDown: SelectIndex(_sel + page); break;
            case Keys.Enter: if (_sel >= 0) ItemActivated?.Invoke(this, EventArgs.Empty); break;
            // Keys that are not listed return without marking the event handled.
            default: return;
        }
        e.Handled = true;
    }
    protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
    protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }

    // -------------- desenho --------------
    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        g.Clear(BackColor);
        // With no rows, EmptyTitle is centered just above the middle and EmptyText wraps in a band
        // below it.
        if (_rows.Count == 0) { var er = new Rectangle(0, 0, ViewW, Height); TextRenderer.DrawText(g, EmptyTitle, LibPaint.CardTitle, new Rectangle(er.X, er.Height / 2 - S(28), er.Width, S(26)), LibPaint.Ink, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter); TextRenderer.DrawText(g, EmptyText, LibPaint.CardSub, new Rectangle(er.X + S(40), er.Height / 2 - S(28) + S(26) + S(2), er.Width - S(80), S(44)), Theme.Muted, TextFormatFlags.HorizontalCenter | TextFormatFlags.WordBreak); return; }
        // Only rows that cross the viewport are drawn. With an offset of 200 and a height of 500
        // at 96 DPI, first = 192 / 84 = 2 and last = 700 / 84 = 8.
        int first = Math.Max(0, (_bar.Value - Gap) / (RowH + Gap));
        int last = Math.Min(_rows.Count - 1, (_bar.Value + Height) / (RowH + Gap));
        for (int i = first; i <= last; i++) DrawRow(g, i);
    }

    void DrawRow(Graphics g, int i)
    {
        var r = _rows[i];
        var b = r.B;
        var rc = RowRect(i);
        bool sel = i == _sel, hover = i == _hover;

        using (var path = Rounded.Path(rc, S(10)))
        {
            using (var bg = new SolidBrush(sel ? Color.FromArgb(239, 246, 255) : hover ? Color.FromArgb(248, 250, 252) : Color.White)) g.FillPath(bg, path);
            using var line = new Pen(sel ? Theme.Primary : hover ? Color.FromArgb(203, 213, 225) : LibPaint.SoftLine, sel ? 1.6f : 1f);
            g.DrawPath(line, path);
        }
        // The selected card gets a 4-pixel accent strip, inset 14 pixels from its top and bottom.
        if (sel) using (var acc = Rounded.Path(new Rectangle(rc.X + S(1), rc.Y + S(14), S(4), rc.Height - S(28)), S(2)))
                using (var b2 = new SolidBrush(Theme.Primary)) g.FillPath(b2, acc);

        int pad = S(16), bs = S(44);
        var badge = new Rectangle(rc.X + pad, rc.Y + (rc.Height - bs) / 2, bs, bs);
        LibPaint.Badge(g, badge, b.Type, b.RemoteOnly);

        int tx = badge.Right + S(14);
        int right = rc.Right - pad;
        int avail = right - tx;
        // Optional columns drop out as the card narrows: dates first, then status, then progress.
        // At 96 DPI, avail is ViewW minus 100, so a view 700 wide shows status and progress but no
        // dates.
        bool showTimes = avail >= S(820), showStatus = avail >= S(540), showProgress = avail >= S(380);

        int dateW = S(200), statusW = S(150), progW = S(140), gap = S(18);
        int titleH = LibPaint.CardTitle.Height, subH = LibPaint.CardSub.Height, lineH = titleH + S(5) + subH;
        // cy centers the two-line text block, title plus subtitle, vertically in the card.
        int cy = rc.Y + (rc.Height - lineH) / 2;

        // Columns are placed from the right edge leftward. Each one pulls right in by its width
        // plus gap, and the title gets what remains.
        if (showTimes)
        {
            var dr = new Rectangle(right - dateW, rc.Y, dateW, rc.Height);
            LibPaint.Text(g, b.UpdatedAt == DateTime.MinValue ? "—" : "Atualizado " + b.UpdatedAt.ToString("dd/MM/yyyy HH:mm"),
                LibPaint.CardSub, new Rectangle(dr.X, cy, dr.Width, titleH), Theme.Muted, false);
            // The editor is preferred over the scanner, and the line is empty when neither is set.
            string who = b.EditedBy.Length > 0 ? "Editado por " + b.EditedBy : b.ScannedBy.Length > 0 ? "Digitalizado por " + b.ScannedBy : "";
            LibPaint.Text(g, who, LibPaint.CardSub, new Rectangle(dr.X, cy + titleH + S(5), dr.Width, subH), LibPaint.Ink, false);
            right = dr.Left - gap;
        }
        if (showStatus)
        {
            var sr = new Rectangle(right - statusW, rc.Y, statusW, rc.Height);
            int ph = S(22);
            int py = rc.Y + (rc.Height - (ph * 2 + S(6))) / 2;
            var s1 = LibPaint.PillSize(g, r.Situation.Text, ph);
            var s2 = LibPaint.PillSize(g, r.Sync.Text, ph);
            // Pill widths are capped at the status column width.
            LibPaint.Pill(g, new Rectangle(right - statusW, py, Math.Min(statusW, s1.Width), ph), r.Situation.Text, r.Situation.Fg);
            LibPaint.Pill(g, new Rectangle(right - statusW, py + ph + S(6), Math.Min(statusW, s2.Width), ph), r.Sync.Text, r.Sync.Fg);
            right = sr.Left - gap;
        }
        if (showProgress)
        {
            var pr = new Rectangle(right - progW, rc.Y, progW, rc.Height);
            int now = r.PagesNow, exp = b.ExpectedPages;
            LibPaint.Text(g, $"{now} / {exp} páginas", LibPaint.CardSub, new Rectangle(pr.X, cy, pr.Width, titleH), LibPaint.Ink, false);
            // The bar is skipped when no page count is expected, which also avoids dividing by
            // zero. It turns to the success color once the current pages reach the expected count.
            if (exp > 0) LibPaint.Bar(g, new Rectangle(pr.X, cy + titleH + S(9), pr.Width, S(6)), (double)now / exp, now >= exp ? Theme.Success : Theme.Primary);
            right = pr.Left - gap;
        }

        // The title keeps at least 40 scaled pixels even when the columns take the rest of the
        // space.
        var tr = new Rectangle(tx, cy, Math.Max(S(40), right - tx), titleH);
        LibPaint.Text(g, b.Title, LibPaint.CardTitle, tr, b.RemoteOnly ? Theme.Neutral : LibPaint.Ink, false);
        var subRect = new Rectangle(tx, cy + titleH + S(5), tr.Width, subH);
        LibPaint.Text(g, BookTypes.Name(b.Type) + "  •  " + r.Project, LibPaint.CardSub, subRect, Theme.Muted, false);
    }
}
