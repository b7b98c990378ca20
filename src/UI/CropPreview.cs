/*
 * Shows one page image in a WinForms control, either fitted to the window or at an explicit zoom
 * with panning, and lets the user mark a crop as an image-pixel rectangle or as a mesh of
 * draggable control points with curved edges. OnPaint recomputes _dest, the page's screen
 * rectangle, and every screen-to-image conversion in the mouse handlers reads that last painted
 * value. A mouse press picks one gesture (pan, new rectangular quad, point drag, or rectangle
 * selection), moves update it, and release ends it, checked in the same order. Selection edits
 * raise SelectionChanged so the host can read Selection or MeshSelection.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using ElbeBex.Processing;

namespace ElbeBex.UI;

public sealed class CropPreview : Control
{
    private System.Drawing.Image? _image;
    /// <summary>
    /// Screen rectangle where the page was last drawn; only OnPaint writes it, so Clamp, ToScreen,
    /// ToImage and ToImageRect all use the layout of the previous paint.
    /// </summary>
    private RectangleF _dest;
    private Point _dragStart;
    private bool _dragging;

    /// <summary>
    /// State for the left-drag that replaces the mesh with a fresh axis-aligned quad; it starts
    /// when a press lands more than AddDistance from the outline, and _rectStart is in screen
    /// pixels, clamped to the page.
    /// </summary>
    private Point _rectStart;
    private bool _rectDragging;
    /// <summary>
    /// Rectangle-mode selection in screen pixels, kept for drawing; Selection holds the same area
    /// in image pixels.
    /// </summary>
    private RectangleF _selScreen;

    /// <summary>
    /// None means crop editing is off; SetQuad switches this to Quad by itself.
    /// </summary>
    public CropKind Kind { get; private set; } = CropKind.None;
    public bool CropMode => Kind != CropKind.None;
    /// <summary>
    /// Rectangle crop in image pixels; it is updated while dragging and dropped on release if under
    /// 10 pixels in either side.
    /// </summary>
    public Rectangle? Selection { get; private set; }

    public Mesh? MeshSelection => _mesh?.Clone();
    public event EventHandler? SelectionChanged;

    /// <summary>
    /// Corner handle radius in screen pixels; HitPoint accepts points within HandleR + 4 = 13
    /// pixels.
    /// </summary>
    private const int HandleR = 9;
    /// <summary>
    /// Screen distance from the outline within which a left click inserts a control point and the
    /// hover cursor becomes a cross; farther clicks start a new rectangle.
    /// </summary>
    private const float AddDistance = 14f;

    /// <summary>
    /// Explicit scale in screen pixels per image pixel, or 0 for fit mode, where pan is held at
    /// zero.
    /// </summary>
    private double _zoom;

    public event EventHandler? ZoomChanged;

    /// <summary>Zoom atual. 0 = encaixar na janela (alinhado ao centro).</summary>
    public double Zoom => _zoom;
    /// <summary>
    /// Fits the page with 20 pixels of margin per side: a 1040 x 640 control and a 2000 x 1500
    /// image give min(1000/2000, 600/1500) = 0.4.
    /// </summary>
    public double FitScale => _image is null ? 1 : Math.Min((Width - 40.0) / _image.Width, (Height - 40.0) / _image.Height);
    public double EffectiveScale => _zoom > 0 ? _zoom : FitScale;

    public void ZoomFit()
    {
        // Returns to fit mode and re-centers the page.
        _zoom = 0;
        _pan = PointF.Empty;
        Invalidate();
        ZoomChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Aplica zoom ancorando no ponto indicado (coordenadas de tela).</summary>
    public void ZoomTo(double z, Point? around = null)
    {
        if (_image is null) return;

        double old = EffectiveScale;
        // The floor is min(0.05, FitScale) so a page whose fit scale is below 5% can still reach
        // it; the ceiling is 8x.
        z = Math.Clamp(z, Math.Min(0.05, FitScale), 8);
        Point a = around ?? new Point(Width / 2, Height / 2);

        // A página está centralizada em (Width/2 + pan.X): o ponto da imagem sob o cursor…
        double cx = Width / 2.0 + _pan.X;
        double cy = Height / 2.0 + _pan.Y;
        // ix, iy are the anchor's offset from the page center in image pixels. Example: 800 wide,
        // no pan, old scale 0.5, anchor x 500: ix = (500 - 400) / 0.5 = 200; at z = 1 the new
        // pan.X is 500 - 200 - 400 = -100, and OnPaint puts that image point back at 400 - 100 +
        // 200 = 500.
        double ix = (a.X - cx) / old;
        double iy = (a.Y - cy) / old;

        _zoom = z;

        // …deve ficar sob o cursor também na nova escala.
        _pan = new PointF((float)(a.X - ix * z - Width / 2.0),
                          (float)(a.Y - iy * z - Height / 2.0));
        // Clamping can shift the anchored point when the computed pan falls outside the allowed
        // range.
        ClampPan();
        Invalidate();
        ZoomChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// 1.25 and 0.8 are reciprocals, so one step in and one step out return to the same scale
    /// unless ZoomTo clamped it.
    /// </summary>
    public void ZoomStep(bool inward, Point? around = null)
        => ZoomTo(EffectiveScale * (inward ? 1.25 : 0.8), around);

    private void ClampPan()
    {
        if (_image is null || _zoom <= 0) { _pan = PointF.Empty; return; }

        double w = _image.Width * _zoom;
        double h = _image.Height * _zoom;

        // Espaço de respiro ao redor da página (~40px de cada lado) para nunca ficar presa na borda.
        double maxX = Math.Max(0, (w - Width) / 2.0 + 40);
        // Example: a 2000 pixel wide page at zoom 1 in an 800 wide control allows pan.X within
        // ±640; a page more than 80 pixels narrower than the window gets 0 and stays centered.
        double maxY = Math.Max(0, (h - Height) / 2.0 + 40);

        _pan = new PointF((float)Math.Clamp(_pan.X, -maxX, maxX),
                          (float)Math.Clamp(_pan.Y, -maxY, maxY));
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        if (_image is null) return;

        // Ctrl+wheel zooms in on positive Delta and out otherwise, and works in fit mode too; a
        // plain wheel in fit mode does nothing.
        if (ModifierKeys.HasFlag(Keys.Control))
        {
            ZoomStep(e.Delta > 0, e.Location);   // ancora no ponteiro do mouse
            return;
        }

        // Zoom ativo: a roda desloca (pan). Shift desliza na horizontal.
        if (_zoom > 0)
        {
            // Each event moves 60 pixels whatever the Delta size; a positive Delta moves the page
            // down, or right with Shift.
            if (ModifierKeys.HasFlag(Keys.Shift)) _pan.X += Math.Sign(e.Delta) * 60;
            else _pan.Y += Math.Sign(e.Delta) * 60;
            ClampPan();
            Invalidate();
        }
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        // The allowed pan range depends on the control size, so it is re-limited here.
        ClampPan();
    }

    /// <summary>
    /// Mesh point being dragged, or -1 when no point drag is in progress.
    /// </summary>
    private int _dragIdx = -1;
    /// <summary>
    /// Offset of the page center from the control center, in screen pixels; kept at zero in fit
    /// mode.
    /// </summary>
    private PointF _pan = PointF.Empty;

    public CropPreview()
    {
        // Double buffering with full user painting avoids flicker while dragging; ResizeRedraw
        // repaints on every resize so _dest follows the new size.
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint |
                 ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        BackColor = Theme.Preview;
    }

    public System.Drawing.Image? Image
    {
        get => _image;
        set
        {
            _image = value;
            // Any selection is held in the old image's pixels, so a new image clears it.
            ClearSelection();
            Invalidate();
        }
    }

    public void SetCropMode(CropKind kind, PointF[]? suggestion = null)
    {
        Kind = kind;
        Cursor = kind == CropKind.None ? Cursors.Default : Cursors.Cross;
        // Any previous rectangle or mesh is discarded before the new mode is seeded.
        ClearSelection();

        // Only quad mode is seeded; rectangle mode starts empty, with its banner, for the user to
        // drag. A suggestion is used only with exactly four points.
        if (kind == CropKind.Quad && _image is not null && suggestion is { Length: 4 })
        {
            SetQuad(suggestion);
            Invalidate();
            return;
        }
        // seleção inicial com margem de 4% de cada lado
        if (kind == CropKind.Quad && _image is not null)
        {
            // Example: a 1000 x 1400 page gets corners inset 40 and 56 pixels, listed top-left,
            // top-right, bottom-right, bottom-left.
            float dx = _image.Width * 0.04f, dy = _image.Height * 0.04f;
            SetQuad(new[] { new PointF(dx, dy), new PointF(_image.Width - dx, dy),
                            new PointF(_image.Width - dx, _image.Height - dy), new PointF(dx, _image.Height - dy) });
        }
        Invalidate();
    }

    /// <summary>
    /// Builds a new mesh from four image-space corners, replacing the old one and switching to Quad
    /// mode; without an image or with another point count it does nothing. It also runs on every
    /// mouse move of a rectangle drag.
    /// </summary>
    public void SetQuad(PointF[] quadImg)
    {
        if (_image is null || quadImg.Length != 4) return;
        Kind = CropKind.Quad;
        Cursor = Cursors.Cross;
        _mesh = Mesh.FromQuad(quadImg.Select(p => new OpenCvSharp.Point2f(p.X, p.Y)).ToArray(), 3);
        SelectionChanged?.Invoke(this, EventArgs.Empty);
        Invalidate();
    }

    /// <summary>Endireita as bordas curvas do contorno, mantendo apenas os cantos.</summary>
    public void StraightenEdges()
    {
        if (_mesh is null) return;
        // Rebuilds the mesh from its corner points alone, so every middle point is dropped.
        SetQuad(_mesh.CornerPoints().Select(p => new PointF(p.X, p.Y)).ToArray());
    }

    public void ClearSelection()
    {
        // Resets both the rectangle and the mesh but leaves Kind unchanged; the event fires even
        // when nothing was selected.
        Selection = null;
        _selScreen = RectangleF.Empty;
        _mesh = null;
        SelectionChanged?.Invoke(this, EventArgs.Empty);
        Invalidate();
    }

    public bool HasSelection => Kind == CropKind.Rect ? Selection is not null
                              : Kind == CropKind.Quad ? _mesh is not null
                              : false;

    protected override void OnDoubleClick(EventArgs e)
    {
        base.OnDoubleClick(e);
        // Double-click zoom exists only outside crop mode; it toggles between fit and twice the
        // fit scale, at least 1x, anchored at the pointer: fit 0.4 gives 1, fit 0.7 gives 1.4.
        if (CropMode || _image is null) return;
        if (_zoom > 0) ZoomFit();
        else ZoomTo(Math.Max(1, FitScale * 2), PointToClient(Cursor.Position));
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.Clear(BackColor);

        if (_image is null)
        {
            using var f = new Font("Segoe UI", 12f);
            using var b = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(120, 130, 150));
            string msg = "Nenhuma página selecionada.\nDigitalize ou importe para começar.";
            SizeF s = g.MeasureString(msg, f);
            g.DrawString(msg, f, b, (Width - s.Width) / 2, (Height - s.Height) / 2);
            return;
        }

        float scale = (float)EffectiveScale;
        float w = _image.Width * scale, h = _image.Height * scale;
        // Página centralizada na janela — sem quina grudada na borda.
        _dest = new RectangleF((Width - w) / 2 + _pan.X, (Height - h) / 2 + _pan.Y, w, h);

        // A página pode sair além da janela (é isso que dá o espaço generoso em
        // volta); sem este corte ela vaza por cima do painel de ferramentas.
        g.SetClip(new Rectangle(0, 0, Width, Height));

        g.InterpolationMode = InterpolationMode.HighQualityBilinear;
        g.SmoothingMode = SmoothingMode.AntiAlias;

        // sombra
        using (var shadow = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(90, 0, 0, 0)))
            g.FillRectangle(shadow, _dest.X + 6, _dest.Y + 6, _dest.Width, _dest.Height);

        // Drawn after the shadow, so only a 6 pixel strip of the shadow shows at the right and
        // bottom.
        g.DrawImage(_image, _dest);

        if (Kind == CropKind.Rect && !_selScreen.IsEmpty)
        {
            using var shade = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(120, 0, 0, 0));
            var s = _selScreen;

            // Four bands darken the page outside the selection: full width above and below it,
            // then left and right of it between its top and bottom, so no area is shaded twice.
            g.FillRectangle(shade, _dest.X, _dest.Y, _dest.Width, s.Top - _dest.Y);
            g.FillRectangle(shade, _dest.X, s.Bottom, _dest.Width, _dest.Bottom - s.Bottom);
            g.FillRectangle(shade, _dest.X, s.Top, s.Left - _dest.X, s.Height);
            g.FillRectangle(shade, s.Right, s.Top, _dest.Right - s.Right, s.Height);

            using var pen = new Pen(Theme.Accent, 2f);
            g.DrawRectangle(pen, s.X, s.Y, s.Width, s.Height);

            using var handle = new System.Drawing.SolidBrush(Theme.Accent);
            // Handles are 8 pixel squares centered on the corners; they are only drawn, as
            // rectangle mode has no handle hit testing.
            foreach (var p in new[] { new PointF(s.Left, s.Top), new PointF(s.Right, s.Top), new PointF(s.Left, s.Bottom), new PointF(s.Right, s.Bottom) })
                g.FillRectangle(handle, p.X - 4, p.Y - 4, 8, 8);

            if (Selection is Rectangle r)
                DrawTag(g, $"{r.Width} x {r.Height} px", s.X, s.Y);
            // Returning here skips the hint banner once a rectangle exists.
            return;
        }
        else if (Kind == CropKind.Quad && _mesh is not null)
        {
            // Fora do miolo escurece (o que será descartado); dentro fica iluminado.
            PointF[] outline = Outline();
            using (var path = new GraphicsPath())
            {
                path.AddPolygon(outline);
                using var bg = new Region(_dest);   // tudo dentro da área da página
                bg.Exclude(path);                    // menos o miolo
                using var shade = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(120, 0, 0, 0));
                g.FillRegion(shade, bg);
            }

            using var pen = new Pen(Theme.Accent, 2f);
            g.DrawPolygon(pen, outline);

            using var cornerBrush = new System.Drawing.SolidBrush(Theme.Accent);
            using var midBrush = new System.Drawing.SolidBrush(Theme.Info);
            using var ring = new Pen(System.Drawing.Color.White, 2f);
            // Corner points use the accent color and HandleR radius; other points are smaller
            // (radius 7) in the info color.
            for (int i = 0; i < _mesh.Points.Count; i++)
            {
                PointF sc = ToScreen(_mesh.Points[i]);
                bool corner = _mesh.IsCorner(i);
                int r = corner ? HandleR : 7;
                g.FillEllipse(corner ? cornerBrush : midBrush, sc.X - r, sc.Y - r, r * 2, r * 2);
                g.DrawEllipse(ring, sc.X - r, sc.Y - r, r * 2, r * 2);
            }

            DrawTag(g, "Corte livre — arraste os pontos • clique na borda para adicionar um ponto • botão direito remove", _dest.X, _dest.Y - 4f);
            return;
        }

        // Reached only in rectangle mode with no rectangle, so the hint shows until the user
        // drags.
        if (Kind == CropKind.Rect)
            DrawBanner(g, "  Arraste sobre a imagem para marcar o recorte  ");
    }

    /// <summary>
    /// Draws a translucent black label whose bottom sits just above (x, y), with 4 pixels of
    /// padding on the left.
    /// </summary>
    private void DrawTag(Graphics g, string txt, float x, float y)
    {
        using var f = new Font("Segoe UI", 9f, FontStyle.Bold);
        SizeF s = g.MeasureString(txt, f);
        using var back = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(200, 0, 0, 0));
        g.FillRectangle(back, x, y - s.Height - 4, s.Width + 8, s.Height + 2);
        g.DrawString(txt, f, System.Drawing.Brushes.White, x + 4, y - s.Height - 3);
    }

    /// <summary>
    /// Centered horizontally, 12 pixels from the control's top, regardless of pan or zoom.
    /// </summary>
    private void DrawBanner(Graphics g, string txt)
    {
        using var f = new Font("Segoe UI", 10f, FontStyle.Bold);
        using var back = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(200, Theme.Accent));
        SizeF s = g.MeasureString(txt, f);
        g.FillRectangle(back, (Width - s.Width) / 2, 12, s.Width, s.Height + 6);
        g.DrawString(txt, f, System.Drawing.Brushes.White, (Width - s.Width) / 2, 15);
    }

    // ----- Interação -----

    private Mesh? _mesh;

    /// <summary>Contorno em pixels de tela, amostrado ao longo de cada borda curva.</summary>
    private PointF[] Outline()
    {
        var pts = new List<PointF>();
        for (int e = 0; e < 4; e++)
        {
            var curve = _mesh!.Edge(e);
            // 12 samples per segment between edge points: an edge of 3 points gets 24.
            int steps = 12 * Math.Max(1, curve.Length - 1);
            // j stops before steps, so t = 1 is never sampled; the polygon calls close the shape.
            for (int j = 0; j < steps; j++)
                pts.Add(ToScreen(MeshWarp.Curve(curve, (float)j / steps)));
        }
        return pts.ToArray();
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        // Takes keyboard focus on any press.
        Focus();

        // Arrastar a página (mão)/zoom: botão do meio ou esquerdo fora do modo de recorte.
        if (_image is not null && _zoom > 0 &&
            (e.Button == MouseButtons.Middle || (e.Button == MouseButtons.Left && !CropMode)))
        {
            // Panning overrides all crop gestures and exists only when zoomed; capturing the mouse
            // keeps moves and the release arriving even outside the control.
            _panning = true;
            _panStart = e.Location;
            _panOrigin = _pan;
            Cursor = Cursors.SizeAll;
            Capture = true;
            return;
        }

        if (!CropMode || _image is null) return;

        if (_mesh is not null)
        {
            // Both buttons use the same nearest-handle rule.
            int hit = HitPoint(e.Location);
            if (e.Button == MouseButtons.Right)
            {
                // Mesh.Remove decides whether a point may go; only a successful removal raises the
                // event.
                if (hit >= 0 && _mesh.Remove(hit)) { SelectionChanged?.Invoke(this, EventArgs.Empty); Invalidate(); }
                return;
            }
            if (e.Button != MouseButtons.Left) return;

            if (hit < 0)
            {
                // Clicou fora dos pontos de controle: longe demais da borda → começa a desenhar
                // outro; perto da borda → cria um ponto de controle ali (entra na malha).
                var (edge, t, dist) = NearestOnOutline(e.Location);
                // Far from the outline, the drag draws a new rectangle that replaces the mesh on
                // each move.
                if (dist > AddDistance)
                {
                    _rectStart = Clamp(e.Location);
                    _rectDragging = true;
                    Capture = true;
                    Invalidate();
                    return;
                }

                // Near the outline, a point is inserted at the click on the nearest edge at
                // parameter t, and its index becomes the dragged point so the same press moves it.
                PointF img = ToImage(Clamp(e.Location));
                hit = _mesh.Insert(edge, t, new OpenCvSharp.Point2f(img.X, img.Y));
                SelectionChanged?.Invoke(this, EventArgs.Empty);
            }

            _dragIdx = hit;
            Cursor = Cursors.SizeAll;
            Capture = true;
            Invalidate();
            return;
        }
        // Rectangle selection starts only with the left button, from a point clamped to the page.
        if (e.Button != MouseButtons.Left) return;

        _dragStart = Clamp(e.Location);
        _dragging = true;
        _selScreen = new RectangleF(_dragStart, SizeF.Empty);
        Selection = null;
        Invalidate();
    }

    // Pan da página no zoom (botão do meio, ou esquerdo fora do modo de recorte)
    private bool _panning;
    /// <summary>
    /// Pointer position and pan at the start of the pan; each move sets pan from the total offset
    /// instead of accumulating.
    /// </summary>
    private Point _panStart;
    private PointF _panOrigin;

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);

        // Checks follow the same order as OnMouseDown: rectangle quad, pan, mesh point, rectangle
        // selection.
        if (_rectDragging)
        {
            Point p = Clamp(e.Location);
            // Both ends are converted to image space and sorted, so a drag in any direction gives
            // corners in top-left, top-right, bottom-right, bottom-left order.
            PointF a = ToImage(_rectStart), b = ToImage(p);
            SetQuad(new[]
            {
                new PointF(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y)),
                new PointF(Math.Max(a.X, b.X), Math.Min(a.Y, b.Y)),
                new PointF(Math.Max(a.X, b.X), Math.Max(a.Y, b.Y)),
                new PointF(Math.Min(a.X, b.X), Math.Max(a.Y, b.Y)),
            });
            return;
        }

        if (_panning)
        {
            // Example: pressed at (100, 100) with pan (0, 0) and moved to (130, 90), pan becomes
            // (30, -10) before clamping.
            _pan = new PointF(_panOrigin.X + e.X - _panStart.X, _panOrigin.Y + e.Y - _panStart.Y);
            ClampPan();
            Invalidate();
            return;
        }

        if (Kind == CropKind.Quad && _mesh is not null)
        {
            if (_dragIdx >= 0)
            {
                PointF img = ToImage(Clamp(e.Location));
                MovePoint(_dragIdx, new OpenCvSharp.Point2f(img.X, img.Y));
                SelectionChanged?.Invoke(this, EventArgs.Empty);
                Invalidate();
                return;
            }

            // Without a drag only the cursor changes: a hand over a point, a cross where a click
            // would insert one, the default elsewhere.
            if (HitPoint(e.Location) >= 0)
                Cursor = Cursors.Hand;
            else
            {
                var near = NearestOnOutline(e.Location);
                Cursor = near.dist <= AddDistance ? Cursors.Cross : Cursors.Default;
            }
            return;
        }

        if (!_dragging) return;

        // The screen rectangle is rebuilt from the clamped start and current points, and its image
        // equivalent is recomputed on each move.
        Point p1 = Clamp(e.Location);
        _selScreen = RectangleF.FromLTRB(
            Math.Min(_dragStart.X, p1.X), Math.Min(_dragStart.Y, p1.Y),
            Math.Max(_dragStart.X, p1.X), Math.Max(_dragStart.Y, p1.Y));

        Selection = ToImageRect(_selScreen);
        Invalidate();
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);

        // SetQuad already raised SelectionChanged during the drag; it is raised once more on
        // release.
        if (_rectDragging)
        {
            _rectDragging = false;
            Capture = false;
            SelectionChanged?.Invoke(this, EventArgs.Empty);
            Invalidate();
            return;
        }

        if (_panning)
        {
            _panning = false;
            Capture = false;
            // Restores the cursor that matches the crop mode.
            Cursor = CropMode ? Cursors.Cross : Cursors.Default;
            return;
        }

        if (_dragIdx >= 0)
        {
            // Ends a point drag; the next mouse move sets the hover cursor again.
            _dragIdx = -1;
            Capture = false;
            Cursor = Cursors.Default;
            Invalidate();
            return;
        }

        if (!_dragging) return;
        _dragging = false;

        // A plain click gives 1 x 1 from ToImageRect and is dropped here.
        if (Selection is { } sel && (sel.Width < 10 || sel.Height < 10))
        {
            Selection = null;
            _selScreen = RectangleF.Empty;
        }

        SelectionChanged?.Invoke(this, EventArgs.Empty);
        Invalidate();
    }

    /// <summary>Move um vértice. Ao mover um canto, os pontos intermediários das duas bordas
    /// que chegam nele acompanham a mesma translação, esvanecendo até zerar no canto oposto
    /// de cada borda.</summary>
    private void MovePoint(int idx, OpenCvSharp.Point2f np)
    {
        // A middle point moves alone; only a point found in Corners pulls others along.
        OpenCvSharp.Point2f o = _mesh!.Points[idx];
        float dx = np.X - o.X, dy = np.Y - o.Y;

        // The corner's position in Corners is used as an edge number. Edge e's inner points get
        // weights falling from 1 toward its index 0 to 0 at its end, and edge (e + 3) % 4 gets
        // weights rising to 1 at its end. Example with 4 indices per edge: edge e's inner points
        // move 2/3 and 1/3 of the delta, the other edge's 1/3 and 2/3.
        int e = Array.IndexOf(_mesh.Corners, idx);
        if (e >= 0)
        {
            var along = _mesh.EdgeIndices(e);
            for (int i = 1; i < along.Count - 1; i++)
                Shift(along[i], dx, dy, 1f - (float)i / (along.Count - 1));

            var across = _mesh.EdgeIndices((e + 3) % 4);
            for (int i = 1; i < across.Count - 1; i++)
                Shift(across[i], dx, dy, (float)i / (across.Count - 1));
        }

        // The dragged point is stored as given; OnMouseMove passes it from ToImage, which already
        // clamps to the image.
        _mesh.Points[idx] = np;
    }

    private void Shift(int idx, float dx, float dy, float factor)
    {
        var p = _mesh!.Points[idx];
        // Shifted points are clamped so a corner drag near the border cannot push them off the
        // image.
        var c = ClampImg(new PointF(p.X + dx * factor, p.Y + dy * factor));
        _mesh.Points[idx] = new OpenCvSharp.Point2f(c.X, c.Y);
    }

    /// <summary>Índice do vértice de controle sob o ponteiro, ou -1.</summary>
    private int HitPoint(Point p)
    {
        if (_mesh is null) return -1;
        int best = -1;
        float bestD = float.MaxValue;
        for (int i = 0; i < _mesh.Points.Count; i++)
        {
            PointF s = ToScreen(_mesh.Points[i]);
            // Uses the larger axis distance, so the hit zone is a square reaching HandleR + 4 = 13
            // pixels each way; among overlapping handles the nearest wins.
            float d = Math.Max(Math.Abs(s.X - p.X), Math.Abs(s.Y - p.Y));
            if (d <= HandleR + 4 && d < bestD) { best = i; bestD = d; }
        }
        return best;
    }

    /// <summary>Borda, parâmetro e distância do ponto do contorno mais próximo.</summary>
    private (int edge, float t, float dist) NearestOnOutline(Point p)
    {
        // Brute-force search over sampled outline points.
        int bestE = 0;
        float bestT = 0f, bestD = float.MaxValue;

        for (int e = 0; e < 4; e++)
        {
            var curve = _mesh!.Edge(e);
            // Twice Outline's sampling (24 per segment) with t = 1 included; each edge yields at
            // least one sample, so the returned distance is finite.
            int steps = 24 * Math.Max(1, curve.Length - 1);
            for (int j = 0; j <= steps; j++)
            {
                float t = (float)j / steps;
                PointF s = ToScreen(MeshWarp.Curve(curve, t));
                float d = (float)Math.Sqrt((s.X - p.X) * (s.X - p.X) + (s.Y - p.Y) * (s.Y - p.Y));
                if (d < bestD) { bestD = d; bestE = e; bestT = t; }
            }
        }
        return (bestE, bestT, bestD);
    }

    /// <summary>
    /// Snaps a screen point to the last painted page rectangle, so gestures off the page stay on
    /// its border.
    /// </summary>
    private Point Clamp(Point p) => new(
        (int)Math.Clamp(p.X, _dest.Left, _dest.Right),
        (int)Math.Clamp(p.Y, _dest.Top, _dest.Bottom));

    /// <summary>
    /// Limits an image point to valid pixel indices, 0 to size - 1.
    /// </summary>
    private PointF ClampImg(PointF p) => _image is null ? p
        : new PointF(Math.Clamp(p.X, 0, _image.Width - 1), Math.Clamp(p.Y, 0, _image.Height - 1));

    /// <summary>
    /// Linear image-to-screen mapping through _dest.
    /// </summary>
    private PointF ToScreen(OpenCvSharp.Point2f img) => new(
        _dest.X + img.X * _dest.Width / _image!.Width,
        _dest.Y + img.Y * _dest.Height / _image!.Height);

    /// <summary>
    /// Inverse of ToScreen, clamped to the image. Example: _dest at x 100 and 500 wide over a 2000
    /// wide image maps screen x 350 to (350 - 100) * 2000 / 500 = 1000.
    /// </summary>
    private PointF ToImage(Point s)
    {
        float ix = (s.X - _dest.X) * _image!.Width / _dest.Width;
        float iy = (s.Y - _dest.Y) * _image.Height / _dest.Height;
        return new PointF(Math.Clamp(ix, 0, _image.Width - 1), Math.Clamp(iy, 0, _image.Height - 1));
    }

    /// <summary>
    /// Converts a screen rectangle to image pixels by truncation, then keeps the origin inside the
    /// image and the size between 1 and the remaining width or height.
    /// </summary>
    private Rectangle ToImageRect(RectangleF s)
    {
        if (_image is null || _dest.Width <= 0) return Rectangle.Empty;
        float sx = _image.Width / _dest.Width, sy = _image.Height / _dest.Height;

        int x = (int)((s.X - _dest.X) * sx);
        int y = (int)((s.Y - _dest.Y) * sy);
        int w = (int)(s.Width * sx);
        int h = (int)(s.Height * sy);

        x = Math.Clamp(x, 0, _image.Width - 1);
        y = Math.Clamp(y, 0, _image.Height - 1);
        // Example: x 1990 with a computed width of 50 on a 2000 wide image gives width 10.
        w = Math.Clamp(w, 1, _image.Width - x);
        h = Math.Clamp(h, 1, _image.Height - y);

        return new Rectangle(x, y, w, h);
    }
}
