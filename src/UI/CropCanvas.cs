/*
 * Shows one page bitmap centred in the control, with optional zoom and pan, and lets the user mark
 * a crop as either an axis-aligned rectangle or a four-cornered mesh whose edges can bend. Render
 * recomputes _dest, the screen rectangle the page occupies. Every screen/image conversion in the
 * pointer handlers reads the last _dest, so input maps correctly only after a render at the
 * current size, zoom and pan. A press is routed in order to panning, the double-click fit toggle,
 * mesh point editing, and then rectangle dragging; the flags set on press are cleared on release.
 * Selection holds the rectangle in image pixels, MeshSelection hands out a clone of the mesh, and
 * SelectionChanged fires whenever either may have changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using OpenCvSharp;
using ElbeBex.Processing;
using Point = Avalonia.Point;
using Rect = Avalonia.Rect;
using Size = Avalonia.Size;

namespace ElbeBex.UI
{
    /// <summary>
    /// Cut editor: draw a rectangle over the page to crop to, or drag the
    /// four corners for perspective correction.
    /// </summary>
    public sealed class CropCanvas : Control
    {
        static readonly IBrush Bg = new SolidColorBrush(Color.Parse("#1E222A"));
        /// <summary>
        /// Semi-transparent black laid over the page outside the selection, in both rectangle and
        /// quad modes.
        /// </summary>
        static readonly IBrush Dim = new SolidColorBrush(Color.FromArgb(120, 0, 0, 0));
        static readonly IBrush AccentB = new SolidColorBrush(Color.Parse("#F97316"));
        static readonly IBrush InfoB = new SolidColorBrush(Color.Parse("#0891B2"));
        static readonly IPen AccentPen = new Pen(AccentB, 2);
        static readonly IPen WhitePen = new Pen(Brushes.White, 2);

        Bitmap _image;
        /// <summary>
        /// Screen rectangle where the page was last drawn, written only by Render; Clamp, ToScreen,
        /// ToImage and ToImageRect all map through it.
        /// </summary>
        Rect _dest;

        // Rectangle crop (user dragging)
        Point _dragStart;
        /// <summary>
        /// True while a rectangle-mode left drag is in progress; cleared on release.
        /// </summary>
        bool _dragging;
        // Four-sided selection drawing
        Point _rectStart;
        /// <summary>
        /// True while a quad-mode drag that began away from the outline is rebuilding the mesh as a
        /// rectangle on every move.
        /// </summary>
        bool _rectDragging;
        /// <summary>
        /// Rectangle selection in screen coordinates; zero width means nothing is drawn yet.
        /// </summary>
        Rect _selScreen;
        public CropKind Kind { get; private set; } = CropKind.None;
        public bool CropMode => Kind != CropKind.None;
        public OpenCvSharp.Rect? Selection { get; private set; }  // image pixels

        /// <summary>The four-sided shape selected with the points editor (null without one).</summary>
        public Mesh MeshSelection => _mesh?.Clone();
        /// <summary>
        /// Null outside quad mode; SetQuad replaces it wholesale and ClearSelection drops it.
        /// </summary>
        Mesh _mesh;
        const double HandleR = 8;             // screen radius of a control point

        const double AddDistance = 14;       // proximity to the outline to add/highlight a point
        /// <summary>
        /// Stays -1 while no point is held, so OnPointerMoved only updates the hover cursor.
        /// </summary>
        int _dragIdx = -1;                   // editor point being dragged

        // ---- Zoom and pan ------------------------------------------------
        double _zoom;                        // 0 = ajustar à janela
        /// <summary>
        /// Offset of the page centre from the control centre in screen pixels; ClampPan forces it
        /// to zero in fit mode.
        /// </summary>
        Vector _pan;
        Point _panStart;
        Vector _panOrigin;
        bool _panning;
        public event EventHandler ZoomChanged;

        public double Zoom => _zoom;
        /// <summary>
        /// Leaves a 40 px total margin, so 1000x1400 px in an 840x740 control gives min(800/1000,
        /// 700/1400) = 0.5.
        /// </summary>
        public double FitScale => _image == null ? 1 :
            Math.Min((Bounds.Width - 40) / _image.PixelSize.Width,
                     (Bounds.Height - 40) / _image.PixelSize.Height);
        /// <summary>
        /// A stored zoom of 0 means "follow the window", so the scale tracks resizes until the user
        /// zooms explicitly.
        /// </summary>
        public double EffectiveScale => _zoom > 0 ? _zoom : FitScale;

        /// <summary>Ajusta a página inteira à janela (zoom = Ajustar).</summary>
        public void ZoomFit()
        {
            // Resetting pan with the zoom keeps the page centred when fit mode is re-entered.
            _zoom = 0;
            _pan = default;
            InvalidateVisual();
            ZoomChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>Zoom to a level, keeping the point under the cursor still.</summary>
        public void ZoomTo(double z, Point? around = null)
        {
            if (_image == null) return;
            double old = EffectiveScale;
            // The lower bound drops below 0.05 only if fit would be smaller still; 8 is the upper
            // limit.
            z = Math.Clamp(z, Math.Min(0.05, FitScale), 8);

            var pivot = around ?? new Point(Bounds.Width / 2, Bounds.Height / 2);
            double cx = Bounds.Width / 2 + _pan.X, cy = Bounds.Height / 2 + _pan.Y;
            // Position of the pivot relative to the page centre, in image pixels at the old scale.
            double ix = (pivot.X - cx) / old, iy = (pivot.Y - cy) / old;
            _zoom = z;
            // Places that same image point back under the pivot at the new scale; for example, an
            // 800 px wide control with pan 0, old scale 1 and pivot x 500 gives ix 100, and at z 2
            // the pan becomes 500 - 200 - 400 = -100.
            _pan = new Vector(pivot.X - ix * z - Bounds.Width / 2,
                              pivot.Y - iy * z - Bounds.Height / 2);
            ClampPan();
            InvalidateVisual();
            ZoomChanged?.Invoke(this, EventArgs.Empty);
        }

        public void ZoomStep(bool inward, Point? around = null) =>
            ZoomTo(EffectiveScale * (inward ? 1.25 : 0.8), around);

        void ClampPan()
        {
            // In fit mode the page is always centred, so any pan is discarded.
            if (_image == null || _zoom <= 0) { _pan = default; return; }
            double w = _image.PixelSize.Width * _zoom, h = _image.PixelSize.Height * _zoom;
            // Allows scrolling until a page edge sits 40 px inside the control; a 2000 px page at
            // zoom 1 in an 800 px control gives ±640, while a page narrower than the control by 80
            // px or more gets 0.
            double maxX = Math.Max(0, (w - Bounds.Width) / 2 + 40);
            double maxY = Math.Max(0, (h - Bounds.Height) / 2 + 40);
            _pan = new Vector(Math.Clamp(_pan.X, -maxX, maxX),
                              Math.Clamp(_pan.Y, -maxY, maxY));
        }

        protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
        {
            base.OnPointerWheelChanged(e);
            if (_image == null) return;
            if (e.KeyModifiers.HasFlag(KeyModifiers.Control) || e.KeyModifiers.HasFlag(KeyModifiers.Meta))
            {
                // Wheel up (positive Delta.Y) zooms in around the cursor; Ctrl and Meta both
                // count, covering either modifier convention.
                ZoomStep(e.Delta.Y > 0, e.GetPosition(this));
                e.Handled = true;
            }
            else if (_zoom > 0)
            {
                // Plain wheel scrolls only when zoomed; in fit mode the event is left unhandled.
                // Each wheel unit moves the view 60 screen pixels.
                _pan = new Vector(_pan.X + e.Delta.X * 60, _pan.Y + e.Delta.Y * 60);
                ClampPan();
                InvalidateVisual();
                e.Handled = true;
            }
        }
        public event EventHandler SelectionChanged;

        public CropCanvas()
        {
            // The zoomed page and its drop shadow can extend past the control.
            ClipToBounds = true;
            Focusable = true;
        }

        public Bitmap Image
        {
            get => _image;
            // The canvas disposes the bitmap it held before, so a replaced bitmap must not be used
            // afterwards; a new image also drops any selection.
            set { _image?.Dispose(); _image = value; ClearSelection(); InvalidateVisual(); }
        }

        /// <summary>Selects the cut mode and seeds the shape with a suggestion.</summary>
        public void SetCropMode(CropKind kind, Point2f[] suggestion = null)
        {
            Kind = kind;
            // Both crop kinds use a cross cursor; quad mode later switches it per hover in
            // OnPointerMoved.
            Cursor = kind == CropKind.None ? Cursor.Default : new Cursor(StandardCursorType.Cross);
            ClearSelection();
            // Only quad mode is seeded (rectangle mode starts empty, for the user to drag): a
            // suggestion is used only with exactly four corners; otherwise the quad starts as a
            // rectangle inset by 4% per side, such as 40 px on a 1000 px wide page.
            if (kind == CropKind.Quad && _image != null && suggestion != null && suggestion.Length == 4)
                SetQuad(suggestion);
            else if (kind == CropKind.Quad && _image != null)
            {
                // Default: inset rectangle.
                double w = _image.PixelSize.Width, h = _image.PixelSize.Height;
                double m = w * 0.04, mv = h * 0.04;
                SetQuad(new[]
                {
                    new Point2f((float)m, (float)mv), new Point2f((float)(w - m), (float)mv),
                    new Point2f((float)(w - m), (float)(h - mv)), new Point2f((float)m, (float)(h - mv)),
                });
            }
            InvalidateVisual();
        }

        /// <summary>Seeds the selection with a quadrilateral (4 corners). Enters quad mode.</summary>
        public void SetQuad(Point2f[] q)
        {
            // Without a page there is no pixel space to place corners in, and anything other than
            // four points is ignored.
            if (_image == null || q.Length != 4) return;
            Kind = CropKind.Quad;
            _mesh = Mesh.FromQuad(q, 3);
            SelectionChanged?.Invoke(this, EventArgs.Empty);
            InvalidateVisual();
        }

        /// <summary>Makes the edges straight lines (discards any curve).</summary>
        public void StraightenEdges() { if (_mesh != null) SetQuad(_mesh.CornerPoints()); }

        public void ClearSelection()
        {
            // Clears both the rectangle and the mesh, but Kind is kept, so the user can start a
            // new selection in the same mode.
            Selection = null;
            _selScreen = default;
            _mesh = null;
            SelectionChanged?.Invoke(this, EventArgs.Empty);
            InvalidateVisual();
        }

        /// <summary>
        /// In no-crop mode this is always false, even if a stale Selection existed.
        /// </summary>
        public bool HasSelection => Kind == CropKind.Rect ? Selection != null
                                  : Kind == CropKind.Quad ? _mesh != null : false;

        // ------------------------------------------------------------------
        public override void Render(DrawingContext g)
        {
            // Background is painted first so the area around a smaller or panned page is never
            // left undrawn.
            g.FillRectangle(Bg, new Rect(Bounds.Size));
            if (_image == null)
            {
                var txt = new FormattedText(
                    "Nenhuma página selecionada.\nDigitalize ou importe para começar.",
                    CultureInfo.CurrentCulture, FlowDirection.LeftToRight, Typeface.Default, 15,
                    new SolidColorBrush(Color.Parse("#788296")));
                g.DrawText(txt, new Point((Bounds.Width - txt.Width) / 2, (Bounds.Height - txt.Height) / 2));
                return;
            }

            // Fit the page while keeping proportions (zoom/pan shift it around).
            double iw = _image.PixelSize.Width, ih = _image.PixelSize.Height;
            // A page of 1000x1400 px at scale 0.5 in an 840x740 control gives _dest (170, 20, 500,
            // 700) with zero pan.
            double scale = EffectiveScale;
            double dw = iw * scale, dh = ih * scale;
            _dest = new Rect((Bounds.Width - dw) / 2 + _pan.X, (Bounds.Height - dh) / 2 + _pan.Y, dw, dh);

            // drop shadow
            g.FillRectangle(new SolidColorBrush(Color.FromArgb(90, 0, 0, 0)),
                _dest.Translate(new Vector(6, 6)));
            // The whole bitmap is stretched into _dest; this scaled placement is what ToScreen and
            // ToImage invert.
            g.DrawImage(_image, new Rect(0, 0, iw, ih), _dest);

            // Rectangular crop
            if (Kind == CropKind.Rect && _selScreen.Width > 0)
            {
                var s = _selScreen;
                // Four bands (above, below, left, right) cover the page outside the selection
                // without overlapping each other.
                g.FillRectangle(Dim, new Rect(_dest.X, _dest.Y, _dest.Width, s.Top - _dest.Y));
                g.FillRectangle(Dim, new Rect(_dest.X, s.Bottom, _dest.Width, _dest.Bottom - s.Bottom));
                g.FillRectangle(Dim, new Rect(_dest.X, s.Top, s.Left - _dest.X, s.Height));
                g.FillRectangle(Dim, new Rect(s.Right, s.Top, _dest.Right - s.Right, s.Height));
                g.DrawRectangle(AccentPen, s);
                foreach (var c in new[] { s.TopLeft, s.TopRight, s.BottomLeft, s.BottomRight })
                    g.FillRectangle(AccentB, new Rect(c.X - 4, c.Y - 4, 8, 8));
                // The tag shows the image-pixel size, not the on-screen size.
                if (Selection is { } r) DrawTag(g, $"{r.Width} x {r.Height} px", s.X, s.Y);
            }
            // Quadrilateral (straight edge or Bezier) with editable points
            else if (Kind == CropKind.Quad && _mesh != null)
            {
                var q = Outline();                             // curve / edge in screen space
                var full = new StreamGeometry();
                using (var c = full.Open())
                {
                    // With even-odd filling, the outline figure cuts a hole in the page rectangle,
                    // so only the part outside the crop is dimmed.
                    c.SetFillRule(FillRule.EvenOdd);
                    c.BeginFigure(_dest.TopLeft, true);
                    c.LineTo(_dest.TopRight); c.LineTo(_dest.BottomRight); c.LineTo(_dest.BottomLeft);
                    c.EndFigure(true);
                    c.BeginFigure(q[0], true);
                    for (int i = 1; i < q.Length; i++) c.LineTo(q[i]);
                    c.EndFigure(true);
                }
                g.DrawGeometry(Dim, null, full);

                // The first point is appended again to close the loop, since Outline returns an
                // open list.
                var curve = new PolylineGeometry(q.Append(q[0]).ToList(), false);
                g.DrawGeometry(null, AccentPen, curve);

                for (int i = 0; i < _mesh.Points.Count; i++)
                {
                    var p = ToScreen(_mesh.Points[i]);
                    bool corner = _mesh.IsCorner(i);
                    // Corners are drawn larger and in the accent colour; inserted edge points are
                    // smaller and cyan.
                    double r = corner ? HandleR : 6;
                    g.DrawEllipse(corner ? AccentB : InfoB, WhitePen, p, r, r);
                }
                DrawTag(g, "Corte livre — arraste os pontos • clique na borda para adicionar • clique direito remove",
                    _dest.X, _dest.Y - 4);
            }
            else if (Kind == CropKind.Rect)
                DrawTag(g, "Arraste sobre a imagem para marcar o recorte", _dest.X, _dest.Y - 4);
        }

        static void DrawTag(DrawingContext g, string txt, double x, double y)
        {
            // Labels use a fixed semibold 12 pt face on a dark box for contrast against any page.
            var ft = new FormattedText(txt, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                new Typeface("Inter", FontStyle.Normal, FontWeight.SemiBold), 12, Brushes.White);
            // The box is drawn above y, so callers pass the top of the page or of the selection,
            // and the tag sits just over it.
            g.FillRectangle(new SolidColorBrush(Color.FromArgb(200, 0, 0, 0)),
                new Rect(x, y - ft.Height - 4, ft.Width + 8, ft.Height + 2));
            g.DrawText(ft, new Point(x + 4, y - ft.Height - 3));
        }

        /// <summary>The shape outline in screen coordinates (approximation; export is exact).</summary>
        Point[] Outline()
        {
            var pts = new List<Point>();
            for (int i = 0; i < 4; i++)
            {
                // Edge i holds the control points of one side; one more point adds 12 more
                // samples, so a straight two-point edge gets 12 and a four-point edge gets 36.
                var ctrl = _mesh.Edge(i);
                const int Seg = 12;
                int segs = Seg * Math.Max(1, ctrl.Length - 1);
                for (int j = 0; j < segs; j++)
                    pts.Add(ToScreen(MeshWarp.Curve(ctrl, j / (float)segs)));
            }
            return pts.ToArray();
        }

        // ------------------------------------------------------------------
        // Mouse: draw the crop (rectangle drag) or edit the corners (quadrilateral).
        // ------------------------------------------------------------------
        protected override void OnPointerPressed(PointerPressedEventArgs e)
        {
            base.OnPointerPressed(e);
            if (_image == null) return;
            var p = e.GetPosition(this);
            var props = e.GetCurrentPoint(this).Properties;

            // Pan: middle button, or left button drag outside crop mode, shifts the view (zoom in);
            // a left double click goes on to the fit toggle below.
            if (_image != null && _zoom > 0 &&
                (props.IsMiddleButtonPressed || (props.IsLeftButtonPressed && !CropMode && e.ClickCount < 2)))
            {
                _panning = true; _panStart = p; _panOrigin = _pan;
                e.Pointer.Capture(this);
                return;
            }

            // Double click toggles fit-to-window; while cropping, leave to the editor.
            if (e.ClickCount == 2 && !CropMode && _image != null)
            {
                if (_zoom > 0) ZoomFit();
                else ZoomTo(Math.Max(1.0, FitScale * 2), p);
                return;
            }

            // While editing the shape: grab/add/remove points.
            if (_mesh != null)
            {
                // Hit-testing runs before the button check, so a right click can remove the point
                // under it.
                int i = HitPoint(p);
                if (props.IsRightButtonPressed)
                {
                    // Remove a point (corners cannot be removed).
                    if (i >= 0 && _mesh.Remove(i)) { SelectionChanged?.Invoke(this, EventArgs.Empty); InvalidateVisual(); }
                    return;
                }
                if (!props.IsLeftButtonPressed) return;
                if (i < 0)
                {
                    var near = NearestOnOutline(p);
                    // A click farther than AddDistance screen pixels from every sampled outline
                    // point starts a fresh rectangle instead of editing.
                    if (near.dist > AddDistance)
                    {
                        // Outside the shape and its corners: start drawing a four-sided selection.
                        _rectStart = Clamp(p); _rectDragging = true;
                        e.Pointer.Capture(this);
                        return;
                    }
                    var np = ToImage(Clamp(p));
                    // Insert returns the new point's index, so the point just added is immediately
                    // held and follows the drag.
                    i = _mesh.Insert(near.edge, near.t, np);
                    SelectionChanged?.Invoke(this, EventArgs.Empty);
                }
                // Holding a point captures the pointer, so moves outside the control keep arriving
                // until release.
                _dragIdx = i;
                e.Pointer.Capture(this);
                InvalidateVisual();
                return;
            }

            // Reached in rectangle mode, or in quad mode only before any mesh exists.
            if (!props.IsLeftButtonPressed || !CropMode) return;
            _dragStart = Clamp(p);
            _dragging = true;
            // A zero-size rectangle at the press point; OnPointerMoved grows it.
            _selScreen = new Rect(_dragStart, new Size(0, 0));
            Selection = null;
            e.Pointer.Capture(this);
            InvalidateVisual();
        }

        protected override void OnPointerMoved(PointerEventArgs e)
        {
            base.OnPointerMoved(e);
            var p = e.GetPosition(this);

            if (_panning)
            {
                _pan = new Vector(_panOrigin.X + p.X - _panStart.X,
                                  _panOrigin.Y + p.Y - _panStart.Y);
                ClampPan();
                InvalidateVisual();
                return;
            }

            if (_rectDragging)
            {
                // Both ends are clamped to the page and converted to image pixels, so the new quad
                // can never leave the image.
                var a = ToImage(Clamp(_rectStart));
                var b = ToImage(Clamp(p));
                // Min/max ordering gives the same corner order (top-left, top-right, bottom-right,
                // bottom-left) whichever way the user drags.
                SetQuad(new[]
                {
                    new Point2f(Math.Min(a.X,b.X), Math.Min(a.Y,b.Y)),
                    new Point2f(Math.Max(a.X,b.X), Math.Min(a.Y,b.Y)),
                    new Point2f(Math.Max(a.X,b.X), Math.Max(a.Y,b.Y)),
                    new Point2f(Math.Min(a.X,b.X), Math.Max(a.Y,b.Y)),
                });
                return;
            }

            if (Kind == CropKind.Quad && _mesh != null)
            {
                if (_dragIdx >= 0)
                {
                    // SelectionChanged fires on every move, so listeners get live updates during
                    // the drag, not only on release.
                    MovePoint(_dragIdx, ToImage(Clamp(p)));
                    SelectionChanged?.Invoke(this, EventArgs.Empty);
                    InvalidateVisual();
                }
                else
                {
                    // Hover feedback: a hand over a point, a cross near the outline where a click
                    // inserts a point, otherwise the default.
                    bool overPoint = HitPoint(p) >= 0;
                    bool nearLine = NearestOnOutline(p).dist <= AddDistance;
                    Cursor = overPoint ? new Cursor(StandardCursorType.Hand)
                           : nearLine ? new Cursor(StandardCursorType.Cross)
                           : Cursor.Default;
                }
                return;
            }

            if (!_dragging) return;
            // The far corner is clamped to the page, so the selection never extends past the drawn
            // image.
            var q = Clamp(p);
            _selScreen = new Rect(
                new Point(Math.Min(_dragStart.X, q.X), Math.Min(_dragStart.Y, q.Y)),
                new Point(Math.Max(_dragStart.X, q.X), Math.Max(_dragStart.Y, q.Y)));
            // Selection is recomputed from the screen rectangle on every move; it is truncated to
            // whole image pixels.
            Selection = ToImageRect(_selScreen);
            InvalidateVisual();
        }

        protected override void OnPointerReleased(PointerReleasedEventArgs e)
        {
            base.OnPointerReleased(e);
            // Released in every case, including when no gesture was active.
            e.Pointer.Capture(null);
            if (_panning) { _panning = false; return; }
            if (_rectDragging)
            {
                _rectDragging = false;
                SelectionChanged?.Invoke(this, EventArgs.Empty);
                InvalidateVisual();
                return;
            }
            if (_dragIdx >= 0)
            {
                _dragIdx = -1;
                InvalidateVisual();
                return;
            }
            if (!_dragging) return;
            _dragging = false;

            // A rectangle under 10 image pixels in either dimension is treated as a stray click
            // and discarded.
            if (Selection is { } r && (r.Width < 10 || r.Height < 10))
            {
                Selection = null;
                _selScreen = default;
            }
            SelectionChanged?.Invoke(this, EventArgs.Empty);
            InvalidateVisual();
        }
        // ------------------------------------------------------------------
        // Points editor: moving a corner slides its adjacent edges with it
        // (the edge keeps its free curvature, proportionally damped) so the
        // shape does not collapse to a zero-area quadrilateral.

        void MovePoint(int idx, Point2f np)
        {
            var old = _mesh.Points[idx];
            float dx = np.X - old.X, dy = np.Y - old.Y;

            // Only a corner drags neighbours along; any other point moves alone.
            int c = Array.IndexOf(_mesh.Corners, idx);
            if (c >= 0)
            {
                // The two edges that leave this corner move with it, damped
                // towards their fixed endpoint.
                var e1 = _mesh.EdgeIndices(c);             // corner → next corner
                // Along the outgoing edge the weight falls from near 1 to near 0; with four
                // indices the two inner points get 2/3 and 1/3, so a 30 px corner move shifts them
                // 20 px and 10 px.
                for (int i = 1; i < e1.Count - 1; i++)
                    Shift(e1[i], dx, dy, 1f - i / (float)(e1.Count - 1));
                var e2 = _mesh.EdgeIndices((c + 3) % 4);   // previous corner → corner
                // The incoming edge runs towards this corner, so the weight rises instead; its
                // inner points get 1/3 and 2/3 with four indices.
                for (int i = 1; i < e2.Count - 1; i++)
                    Shift(e2[i], dx, dy, i / (float)(e2.Count - 1));
            }

            // The dragged point itself is set last; callers pass a position already clamped by
            // ToImage.
            _mesh.Points[idx] = np;
        }

        void Shift(int idx, float dx, float dy, float k)
        {
            var p = _mesh.Points[idx];
            // Shifted neighbours are clamped to the image, so the damped move can pin them at the
            // border while the corner keeps going.
            _mesh.Points[idx] = ClampImg(new Point2f(p.X + dx * k, p.Y + dy * k));
        }

        /// <summary>Index of the editor point under the cursor (corners first), or -1.</summary>
        int HitPoint(Point p)
        {
            if (_mesh == null) return -1;
            int best = -1; double bestD = double.MaxValue;
            for (int i = 0; i < _mesh.Points.Count; i++)
            {
                var s = ToScreen(_mesh.Points[i]);
                // Chebyshev distance gives a square hit area 12 px from the centre (HandleR + 4)
                // in every direction.
                double d = Math.Max(Math.Abs(s.X - p.X), Math.Abs(s.Y - p.Y));
                // The closest point within reach wins; on an exact tie the lower index is kept.
                if (d <= HandleR + 4 && d < bestD) { best = i; bestD = d; }
            }
            return best;
        }

        /// <summary>Closest outline point to the cursor: edge, parameter and distance (screen pixels).</summary>
        (int edge, float t, double dist) NearestOnOutline(Point p)
        {
            int bestEdge = 0; float bestT = 0; double best = double.MaxValue;
            for (int e = 0; e < 4; e++)
            {
                var ctrl = _mesh.Edge(e);
                const int Seg = 24;
                int segs = Seg * Math.Max(1, ctrl.Length - 1);
                // Twice the density of Outline, and unlike Outline it includes t = 1, so corner
                // positions are tested too.
                for (int j = 0; j <= segs; j++)
                {
                    float t = j / (float)segs;
                    var s = ToScreen(MeshWarp.Curve(ctrl, t));
                    double d = Math.Sqrt((s.X - p.X) * (s.X - p.X) + (s.Y - p.Y) * (s.Y - p.Y));
                    if (d < best) { best = d; bestEdge = e; bestT = t; }
                }
            }
            return (bestEdge, bestT, best);
        }

        // ------------------------------------------------------------------
        Point Clamp(Point p) => new Point(Math.Clamp(p.X, _dest.Left, _dest.Right),
                                          Math.Clamp(p.Y, _dest.Top, _dest.Bottom));

        /// <summary>
        /// Keeps image points inside 0 to size minus 1 on each axis; without an image the point is
        /// returned unchanged.
        /// </summary>
        Point2f ClampImg(Point2f p) => _image == null ? p :
            new Point2f(Math.Clamp(p.X, 0, _image.PixelSize.Width - 1),
                        Math.Clamp(p.Y, 0, _image.PixelSize.Height - 1));

        /// <summary>
        /// Linear map from image pixels to the current _dest placement; it needs a non-null image.
        /// </summary>
        Point ToScreen(Point2f img) => new Point(
            _dest.X + img.X * _dest.Width / _image.PixelSize.Width,
            _dest.Y + img.Y * _dest.Height / _image.PixelSize.Height);

        /// <summary>
        /// Inverse of ToScreen, then clamped, so a cursor past the page edge lands on the nearest
        /// edge pixel.
        /// </summary>
        Point2f ToImage(Point s) => ClampImg(new Point2f(
            (float)((s.X - _dest.X) * _image.PixelSize.Width / _dest.Width),
            (float)((s.Y - _dest.Y) * _image.PixelSize.Height / _dest.Height)));

        OpenCvSharp.Rect ToImageRect(Rect s)
        {
            // Before the first render, or with no image, this returns an empty rectangle.
            if (_image == null || _dest.Width <= 0) return default;
            double sx = _image.PixelSize.Width / _dest.Width;
            double sy = _image.PixelSize.Height / _dest.Height;
            // With a 2000 px wide image drawn 1000 px wide, sx is 2, so a screen selection
            // starting 100 px into the page with width 250 maps to x 200, width 500.
            int x = (int)((s.X - _dest.X) * sx);
            int y = (int)((s.Y - _dest.Y) * sy);
            int w = (int)(s.Width * sx);
            int h = (int)(s.Height * sy);
            x = Math.Clamp(x, 0, _image.PixelSize.Width - 1);
            y = Math.Clamp(y, 0, _image.PixelSize.Height - 1);
            // Width and height are kept at least 1 and trimmed so the rectangle ends inside the
            // image.
            w = Math.Clamp(w, 1, _image.PixelSize.Width - x);
            h = Math.Clamp(h, 1, _image.PixelSize.Height - y);
            return new OpenCvSharp.Rect(x, y, w, h);
        }
    }
}
