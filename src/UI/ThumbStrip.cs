// Controle próprio no lugar de ListView+ImageList: tudo é desenhado direto —
// miniatura real com borda, rótulo, seleção e arrasto mostrando a posição de inserção.
namespace ElbeBex.UI;

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

/// <summary>
/// Faixa vertical de miniaturas: seleção + miniatura real + rótulo.
/// Ctrl-clique/Shift-clique múltiplos, reordenar por <see cref="ItemMoved"/>,
/// rolagem pela barra customizada <see cref="FatScrollBar"/>.
/// </summary>
public sealed class ThumbStrip : UserControl
{
    /// <summary>
    /// One row of the strip. Image may be null, in which case only the white card, its border and
    /// the label are painted. Tip is the tooltip text shown while the pointer is over the row.
    /// </summary>
    public sealed class Item
    {
        public Image? Image;
        public string Label = "";
        public string Tip = "";
    }

    /// <summary>
    /// Rows in display order; the index in this list is the index used by every event and selection
    /// method.
    /// </summary>
    private readonly List<Item> _items = [];
    /// <summary>
    /// Selected indices kept sorted, so SelectedIndex returns the lowest one and SelectedIndices
    /// lists them in ascending order.
    /// </summary>
    private readonly SortedSet<int> _sel = [];
    private readonly FatScrollBar _bar = new() { Dock = DockStyle.Right, Width = 12 };
    private readonly Panel _view = new() { Dock = DockStyle.Fill };
    private readonly ToolTip _tip = new() { InitialDelay = 300 };
    /// <summary>
    /// Any of these fields set to -1 means none. _anchor is the fixed end of Shift ranges, _focus
    /// is the row that gets the focus rectangle and is where arrow keys start, _dragFrom is the row
    /// pressed for a possible drag, and _dropAt is an insertion slot from 0 to Count, where Count
    /// means after the last row.
    /// </summary>
    private int _anchor = -1, _focus = -1, _dragFrom = -1, _dropAt = -1, _hover = -1;
    private Point _mouseDown;
    private bool _dragging;
    /// <summary>
    /// Set by BeginUpdate, it makes Clear and Add skip the scroll update and repaint. It is a flag,
    /// not a counter, so one EndUpdate ends any number of BeginUpdate calls.
    /// </summary>
    private bool _updating;

    /// <summary>Largura de cada miniatura.</summary>
    public int ItemWidth { get; set; }

    /// <summary>Altura por página (miniatura + rótulo).</summary>
    public int ItemHeight { get; set; }

    public int Count
    {
        get
        {
            return _items.Count;
        }
    }

    public event EventHandler? SelectionChanged;

    public event EventHandler? ItemDoubleClick;

    public event Action<int, int>? ItemMoved;

    public event Action<int, Point>? ItemContextMenu;

    /// <summary>
    /// Forwards subscriptions to the inner view, where keyboard focus actually lives, so callers
    /// receive keys such as Delete that OnKeyDown leaves unhandled.
    /// </summary>
    public new event KeyEventHandler? KeyDown
    {
        add
        {
            _view.KeyDown += value;
        }
        remove
        {
            _view.KeyDown -= value;
        }
    }

    /// <summary>
    /// Double clicks are only reported through ItemDoubleClick, which fires only when the click
    /// lands on a row.
    /// </summary>
    public new event EventHandler? DoubleClick
    {
        add => ItemDoubleClick += value;
        remove => ItemDoubleClick -= value;
    }

    /// <summary>
    /// Returns the internal set itself rather than a snapshot, so the caller sees later selection
    /// changes.
    /// </summary>
    public IReadOnlyCollection<int> SelectedIndices
    {
        get
        {
            return _sel;
        }
    }

    public int SelectedIndex
    {
        get
        {
            return _sel.Count > 0 ? _sel.Min : -1;
        }
    }

    public void BeginUpdate()
    {
        _updating = true;
    }

    /// <summary>
    /// Applies everything deferred since BeginUpdate in one scroll recalculation and one repaint.
    /// </summary>
    public void EndUpdate()
    {
        _updating = false;
        UpdateScroll();
        _view.Invalidate();
    }

    /// <summary>
    /// The strip owns the images passed to Add and disposes them here. It resets anchor and focus
    /// but raises no SelectionChanged.
    /// </summary>
    public void Clear()
    {
        foreach (Item it in _items)
        {
            it.Image?.Dispose();
        }

        _items.Clear();
        _sel.Clear();
        _anchor = _focus = -1;
        if (!_updating)
        {
            UpdateScroll();
            _view.Invalidate();
        }
    }

    /// <summary>
    /// Takes ownership of img, which Clear disposes later.
    /// </summary>
    public void Add(Image img, string label, string tip = "")
    {
        _items.Add(new Item { Image = img, Label = label, Tip = tip });
        if (!_updating)
        {
            UpdateScroll();
            _view.Invalidate();
        }
    }

    public void ClearSelection()
    {
        _sel.Clear();
        _view.Invalidate();
        SelectionChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Out-of-range indices are ignored. With add set, the row joins the current selection. Either
    /// way it becomes both anchor and focus.
    /// </summary>
    public void Select(int index, bool add = false)
    {
        if (index < 0 || index >= _items.Count)
        {
            return;
        }

        if (!add)
        {
            _sel.Clear();
        }

        _sel.Add(index);
        _focus = _anchor = index;
        _view.Invalidate();
        SelectionChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Replaces the selection and silently drops invalid indices. Focus and anchor move to the
    /// lowest selected row, or to -1 when nothing valid was given.
    /// </summary>
    public void SelectMany(IEnumerable<int> indices)
    {
        _sel.Clear();
        foreach (int index in indices)
        {
            if (index >= 0 && index < _items.Count)
            {
                _sel.Add(index);
            }
        }

        _focus = _sel.Count > 0 ? _sel.Min : -1;
        _anchor = _focus;
        _view.Invalidate();
        SelectionChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Scrolls by the least amount needed: a row above the window is aligned to the top edge, and a
    /// row below it to the bottom edge.
    /// </summary>
    public void EnsureVisible(int index)
    {
        if (index < 0 || index >= _items.Count)
        {
            return;
        }

        int top = index * ItemHeight, bot = top + ItemHeight;
        if (top < _bar.Value)
        {
            SetScroll(top);
        }
        else if (bot > _bar.Value + _view.Height)
        {
            SetScroll(bot - _view.Height);
        }
    }

    /// <summary>
    /// Content height is every row plus 8 px of padding. LargeChange equals the view height, so the
    /// bar's MaxValue is the last offset that still fills the view. For example, 10 rows of 120 px
    /// give 1208, and a 400 px view gives a MaxValue of 809.
    /// </summary>
    private void UpdateScroll()
    {
        int total = (_items.Count * ItemHeight) + 8;
        _bar.Maximum = Math.Max(0, total);
        _bar.LargeChange = Math.Max(1, _view.Height);
        _bar.Enabled = total > _view.Height;
        if (_bar.Value > Math.Max(0, _bar.Maximum - _bar.LargeChange + 1))
        {
            _bar.Value = Math.Max(0, _bar.Maximum - _bar.LargeChange + 1);
        }
    }

    /// <summary>
    /// Clamps to the same range the bar allows, then repaints right away.
    /// </summary>
    private void SetScroll(int v)
    {
        int max = Math.Max(0, _bar.Maximum - _bar.LargeChange + 1);
        _bar.Value = Math.Clamp(v, 0, max);
        _view.Invalidate();
    }

    /// <summary>
    /// Centres the row horizontally with at least 4 px on the left. It shifts the row by the scroll
    /// offset and leaves a 6 px gap below each row.
    /// </summary>
    private Rectangle ItemRect(int i)
    {
        int x = Math.Max(4, (_view.Width - ItemWidth) / 2);
        return new Rectangle(x, 4 + (i * ItemHeight) - _bar.Value, ItemWidth, ItemHeight - 6);
    }

    /// <summary>
    /// Paints only the rows that intersect the window, plus one extra. With Value 250, ItemHeight
    /// 120 and a 400 px view, that is rows 2 to 6. With no rows, last is -1 and nothing is drawn.
    /// </summary>
    private void OnPaint(object? sender, PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.Clear(Color.White);
        g.InterpolationMode = InterpolationMode.HighQualityBilinear;

        int first = Math.Max(0, _bar.Value / ItemHeight);
        int last = Math.Min(_items.Count - 1, ((_bar.Value + _view.Height) / ItemHeight) + 1);
        using var selFill = new SolidBrush(Color.FromArgb(219, 234, 254));
        using var selPen = new Pen(Theme.Primary, 2f);
        using var borderPen = new Pen(Theme.Border);
        using var hoverPen = new Pen(Color.FromArgb(148, 163, 184));
        Font f = Theme.SmallFont;

        for (int i = first; i <= last; i++)
        {
            Rectangle r = ItemRect(i);
            Item it = _items[i];
            bool sel = _sel.Contains(i);
            if (sel)
            {
                using GraphicsPath sp = Rounded.Path(r, 11);
                g.FillPath(selFill, sp);
            }

            // The card is inset 5 px from the row and stops 21 px above the row's bottom, which
            // leaves room for the 19 px label band drawn below it.
            Rectangle card = new(r.X + 5, r.Y + 5, r.Width - 10, r.Height - 26);
            using GraphicsPath path = Rounded.Path(card, 9);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.FillPath(Brushes.White, path);
            if (it.Image != null)
            {
                // Scales the image to fit the card with a 6 px margin while keeping its aspect
                // ratio. A 600x800 image in a 100x140 card gives k = min(94/600, 134/800) ≈ 0.157,
                // so it is drawn at 94x125 and centred.
                double k = Math.Min((card.Width - 6d) / it.Image.Width, (card.Height - 6d) / it.Image.Height);
                int tw = (int)(it.Image.Width * k), th = (int)(it.Image.Height * k);
                g.DrawImage(it.Image, card.X + ((card.Width - tw) / 2), card.Y + ((card.Height - th) / 2), tw, th);
            }

            // The border shows the state: a thick primary pen when selected, a grey pen on hover,
            // otherwise the normal border colour.
            g.DrawPath(sel ? selPen : (i == _hover ? hoverPen : borderPen), path);
            TextRenderer.DrawText(
                g,
                it.Label,
                f,
                new Rectangle(r.X + 2, r.Bottom - 21, r.Width - 4, 19),
                sel ? Theme.Primary : Theme.Text,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
            if (_focus == i && _view.Focused)
            {
                ControlPaint.DrawFocusRectangle(g, r);
            }
        }

        if (_dragging && _dropAt >= 0)
        {
            int ydrop = (_dropAt < _items.Count ? ItemRect(_dropAt).Y : ItemRect(_items.Count - 1).Bottom + 2) - 2;
            using var pen = new Pen(Theme.Accent, 3f);
            g.DrawLine(pen, 6, ydrop, _view.Width - 6, ydrop);
        }
    }

    /// <summary>
    /// Maps a view point to a row using the full ItemHeight, so the gap under a card counts as part
    /// of that row. With ItemHeight 120, Value 240 and Y 50, the result is (50+240-4)/120 = 2.
    /// </summary>
    private int HitTest(Point p)
    {
        int i = (p.Y + _bar.Value - 4) / ItemHeight;
        return i >= 0 && i < _items.Count ? i : -1;
    }

    private void OnMouseDown(object? sender, MouseEventArgs e)
    {
        _view.Focus();
        int i = HitTest(e.Location);
        _mouseDown = e.Location;
        // A right click on an unselected row selects only that row. A right click on a row that is
        // already selected keeps the whole selection, so the menu opened on mouse up acts on all
        // of it.
        if (e.Button == MouseButtons.Right)
        {
            if (i >= 0 && !_sel.Contains(i))
            {
                _sel.Clear();
                _sel.Add(i);
                _anchor = _focus = i;
                _view.Invalidate();
                SelectionChanged?.Invoke(this, EventArgs.Empty);
            }

            return;
        }

        if (e.Button != MouseButtons.Left)
        {
            return;
        }

        // A left click on empty space clears the selection unless Ctrl is held.
        if (i < 0)
        {
            if (!ModifierKeys.HasFlag(Keys.Control))
            {
                ClearSelection();
            }

            return;
        }

        // Shift selects the range between the anchor and the clicked row. It replaces the
        // selection unless Ctrl is also held, and the anchor does not move.
        if (ModifierKeys.HasFlag(Keys.Shift) && _anchor >= 0)
        {
            int a = Math.Min(_anchor, i), b = Math.Max(_anchor, i);
            if (!ModifierKeys.HasFlag(Keys.Control))
            {
                _sel.Clear();
            }

            for (int k = a; k <= b; k++)
            {
                _sel.Add(k);
            }

            _focus = i;
            _view.Invalidate();
            SelectionChanged?.Invoke(this, EventArgs.Empty);
            return;
        }

        // Ctrl toggles the clicked row and moves the anchor to it.
        if (ModifierKeys.HasFlag(Keys.Control))
        {
            if (!_sel.Remove(i))
            {
                _sel.Add(i);
            }

            _anchor = _focus = i;
            _view.Invalidate();
            SelectionChanged?.Invoke(this, EventArgs.Empty);
            return;
        }

        // A plain click on a row that is already selected leaves a multi-selection intact, so the
        // whole group can be dragged. Only plain clicks record _dragFrom.
        if (!_sel.Contains(i))
        {
            _sel.Clear();
            _sel.Add(i);
            _anchor = _focus = i;
            _view.Invalidate();
            SelectionChanged?.Invoke(this, EventArgs.Empty);
        }

        _dragFrom = i;
    }

    private void OnMouseMove(object? sender, MouseEventArgs e)
    {
        int i = HitTest(e.Location);
        // Tooltip and hover repaint are updated only when the row under the pointer changes, not
        // on every move.
        if (i != _hover)
        {
            _hover = i;
            _view.Invalidate();
            _tip.SetToolTip(_view, i >= 0 ? _items[i].Tip : "");
        }

        if (e.Button != MouseButtons.Left || _dragFrom < 0)
        {
            return;
        }

        // A drag begins only after the pointer moves more than 6 px on either axis from the press
        // point, so small jitters during a click do not start one.
        if (!_dragging && (Math.Abs(e.X - _mouseDown.X) > 6 || Math.Abs(e.Y - _mouseDown.Y) > 6))
        {
            _dragging = true;
        }

        if (!_dragging)
        {
            return;
        }

        // Auto-scrolls 20 px when the pointer is within 20 px of the top or bottom edge. This
        // happens once per move event, so scrolling continues only while the mouse moves.
        if (e.Y < 20)
        {
            SetScroll(_bar.Value - 20);
        }
        else if (e.Y > _view.Height - 20)
        {
            SetScroll(_bar.Value + 20);
        }

        int rel = e.Y + _bar.Value - 4;
        // Rounds to the nearest boundary between rows. With ItemHeight 120, rel 170 gives slot 1
        // and rel 190 gives slot 2. The slot is clamped to the range 0 to Count.
        _dropAt = Math.Clamp((rel + (ItemHeight / 2)) / ItemHeight, 0, _items.Count);
        _view.Invalidate();
    }

    private void OnMouseUp(object? sender, MouseEventArgs e)
    {
        if (e.Button == MouseButtons.Right)
        {
            int i = HitTest(e.Location);
            if (i >= 0)
            {
                ItemContextMenu?.Invoke(i, _view.PointToScreen(e.Location));
            }

            return;
        }

        if (_dragging && _dragFrom >= 0 && _dropAt >= 0)
        {
            // Converts the insertion slot into a final index: once the dragged row is removed,
            // later slots shift down by one. Dragging row 1 to slot 4 reports 1→3, while slots 1
            // and 2 mean no move. The strip does not reorder _items here; ItemMoved listeners do.
            int to = _dropAt > _dragFrom ? _dropAt - 1 : _dropAt;
            if (to != _dragFrom)
            {
                ItemMoved?.Invoke(_dragFrom, to);
            }
        }

        _dragging = false;
        _dragFrom = -1;
        _dropAt = -1;
        _view.Invalidate();
    }

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (_items.Count == 0)
        {
            return;
        }

        // Keys move from the focused row, or from row 0 when nothing has focus.
        int f = _focus < 0 ? 0 : _focus;
        switch (e.KeyCode)
        {
            case Keys.Up:
                MoveFocus(f - 1, e.Shift);
                e.Handled = true;
                break;
            case Keys.Down:
                MoveFocus(f + 1, e.Shift);
                e.Handled = true;
                break;
            case Keys.Home:
                MoveFocus(0, e.Shift);
                e.Handled = true;
                break;
            case Keys.End:
                MoveFocus(_items.Count - 1, e.Shift);
                e.Handled = true;
                break;
            // Ctrl+A selects every row through SelectMany, which moves focus and anchor to row 0.
            case Keys.A when e.Control:
                SelectMany(Enumerable.Range(0, _items.Count));
                e.Handled = true;
                break;
        }
    }

    /// <summary>
    /// Clamps the target so Up on the first row or Down on the last row stays in place. With Shift,
    /// the selection is rebuilt from anchor to target and the anchor is kept. Without Shift, only
    /// the target is selected and it becomes the new anchor.
    /// </summary>
    private void MoveFocus(int i, bool extend)
    {
        i = Math.Clamp(i, 0, _items.Count - 1);
        if (extend && _anchor >= 0)
        {
            _sel.Clear();
            for (int a = Math.Min(_anchor, i); a <= Math.Max(_anchor, i); a++)
            {
                _sel.Add(a);
            }

            _focus = i;
        }
        else
        {
            _sel.Clear();
            _sel.Add(i);
            _anchor = _focus = i;
        }

        EnsureVisible(i);
        _view.Invalidate();
        SelectionChanged?.Invoke(this, EventArgs.Empty);
    }

    private void OnBarValueChanged(object? sender, EventArgs e)
    {
        _view.Invalidate();
    }

    private void OnViewMouseDoubleClick(object? sender, MouseEventArgs e)
    {
        if (HitTest(e.Location) >= 0)
        {
            ItemDoubleClick?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Each wheel event scrolls exactly one row, whatever the size of the delta. A positive delta
    /// scrolls up.
    /// </summary>
    private void OnViewMouseWheel(object? sender, MouseEventArgs e)
    {
        SetScroll(_bar.Value - (Math.Sign(e.Delta) * ItemHeight));
    }

    private void OnViewMouseLeave(object? sender, EventArgs e)
    {
        if (_hover >= 0)
        {
            _hover = -1;
            _view.Invalidate();
        }
    }

    private void OnViewResize(object? sender, EventArgs e)
    {
        UpdateScroll();
    }

    private void FocusView(object? sender, EventArgs e)
    {
        _view.Focus();
    }

    /// <summary>
    /// Marks the navigation keys and Delete as input keys so they reach KeyDown instead of being
    /// used for dialog navigation.
    /// </summary>
    private static void OnViewPreviewKeyDown(object? sender, PreviewKeyDownEventArgs e)
    {
        switch (e.KeyCode)
        {
            case Keys.Up:
            case Keys.Down:
            case Keys.Home:
            case Keys.End:
            case Keys.Delete:
                e.IsInputKey = true;
                break;
        }
    }
}

/// <summary>
/// Barra de rolagem "gorda" customizada: clique na trilha salta páginas, arrastar o
/// cursor rola suave.
/// </summary>
public sealed class FatScrollBar : Control
{
    /// <summary>
    /// _value stays between 0 and MaxValue. _dragOffset is the distance from the pointer to the
    /// thumb's leading edge at the moment of the press.
    /// </summary>
    private int _value, _max;
    private bool _drag;
    private int _dragOffset;
    private bool _hover;

    public int Value
    {
        get
        {
            return _value;
        }
        // Clamps the value and raises ValueChanged only when it actually changes.
        set
        {
            int v = Math.Clamp(value, 0, MaxValue);
            if (v != _value)
            {
                _value = v;
                Invalidate();
                ValueChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    public int Maximum
    {
        get
        {
            return _max;
        }
        // Re-clamps the current value, which can raise ValueChanged when the range shrinks below
        // it.
        set
        {
            _max = Math.Max(0, value);
            Value = Math.Min(_value, MaxValue);
            Invalidate();
        }
    }

    public int LargeChange
    {
        get
        {
            return _large;
        }
        set
        {
            _large = Math.Max(1, value);
            Value = Math.Min(_value, MaxValue);
            Invalidate();
        }
    }

    private int _large = 1;

    /// <summary>
    /// Last reachable value, following the WinForms ScrollBar convention Maximum - LargeChange + 1.
    /// It is 0 whenever the page covers all the content.
    /// </summary>
    public int MaxValue
    {
        get
        {
            return Math.Max(0, _max - _large + 1);
        }
    }

    public event EventHandler? ValueChanged;

    public bool Horizontal { get; set; }

    /// <summary>
    /// Comprimento is Width when Horizontal is set, otherwise Height. Espessura is the other
    /// dimension.
    /// </summary>
    private int Comprimento => Horizontal ? Width : Height;

    private int Espessura => Horizontal ? Height : Width;

    public FatScrollBar()
    {
        SetStyle(
            ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint
            | ControlStyles.ResizeRedraw,
            true);
        BackColor = Theme.Bg;
        Cursor = Cursors.Hand;
    }

    /// <summary>
    /// Returns empty when there is nothing to scroll. Thumb length is the page's share of the track
    /// (track length minus 8 px), with a minimum of 36 px. Its position is linear in Value. With
    /// Height 400, LargeChange 400, Maximum 1208 and Value 404, the thumb is 129 px long and starts
    /// at y 135.
    /// </summary>
    private Rectangle ThumbRect()
    {
        if (MaxValue <= 0 || _max <= 0)
        {
            return Rectangle.Empty;
        }

        int len = Comprimento - 8;
        int t = Math.Max(36, (int)(((double)_large / _max) * len));
        int pos = 4 + (int)(((double)_value / MaxValue) * (len - t));
        return Horizontal
            ? new Rectangle(pos, 3, t, Espessura - 6)
            : new Rectangle(4, pos, Width - 8, t);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(BackColor);
        using (var track = new SolidBrush(Theme.Border))
        {
            g.FillRectangle(track, Horizontal
                ? new Rectangle(4, Height / 2 - 2, Width - 8, 4)
                : new Rectangle(Width / 2 - 3, 4, 6, Height - 8));
        }

        Rectangle t = ThumbRect();
        if (t.IsEmpty)
        {
            return;
        }

        // The thumb is primary-coloured while dragged, neutral on hover, and grey otherwise.
        using var brush = new SolidBrush(_drag ? Theme.Primary : _hover ? Theme.Neutral : Color.FromArgb(148, 163, 184));
        using var path = new GraphicsPath();
        // The corner radius is half the thumb's shorter side, capped at 8 and never below 1, so
        // the four arcs always fit inside the rectangle.
        int r = Math.Max(1, Math.Min(8, Math.Min(t.Width, t.Height) / 2));
        path.AddArc(t.X, t.Y, r * 2, r * 2, 180, 90);
        path.AddArc(t.Right - (r * 2), t.Y, r * 2, r * 2, 270, 90);
        path.AddArc(t.Right - (r * 2), t.Bottom - (r * 2), r * 2, r * 2, 0, 90);
        path.AddArc(t.X, t.Bottom - (r * 2), r * 2, r * 2, 90, 90);
        path.CloseFigure();
        g.FillPath(brush, path);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        Rectangle t = ThumbRect();
        if (t.IsEmpty)
        {
            return;
        }

        int p = Horizontal ? e.X : e.Y;
        int b = Horizontal ? t.X : t.Y;
        // Pressing the thumb starts a drag and captures the mouse, so moves outside the control
        // still arrive. Pressing the track jumps one page toward the press point.
        if (t.Contains(e.Location))
        {
            _drag = true;
            _dragOffset = p - b;
            Capture = true;
            Invalidate();
        }
        else
        {
            Value += p < b ? -_large : _large;
        }
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        bool h = ThumbRect().Contains(e.Location);
        if (h != _hover)
        {
            _hover = h;
            Invalidate();
        }

        if (!_drag)
        {
            return;
        }

        Rectangle t = ThumbRect();
        int len = Comprimento - 8, tm = Horizontal ? t.Width : t.Height;
        // Inverts ThumbRect: the thumb's leading-edge position over the free track length gives a
        // fraction of MaxValue. With a 392 px track, a 129 px thumb, a pointer at 200 and an
        // offset of 65, the fraction is 131/263 ≈ 0.498, which gives Value 403.
        double f = (double)((Horizontal ? e.X : e.Y) - _dragOffset - 4) / Math.Max(1, len - tm);
        Value = (int)Math.Round(Math.Clamp(f, 0.0, 1.0) * MaxValue);
    }

    /// <summary>
    /// Every mouse release ends any drag and releases capture, whichever button was used.
    /// </summary>
    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        _drag = false;
        Capture = false;
        Invalidate();
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        _hover = false;
        Invalidate();
    }
}
