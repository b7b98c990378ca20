/*
 * Builds the pieces of a page-dewarping step with OpenCV. Per-line curve fits become a grid of
 * text-line slopes. That grid is filled over the whole page by triangle interpolation and
 * smoothed, then integrated sideways from a reference column into a full-size map of vertical
 * sample positions. Other helpers find and whiten the right margin and locate the dominant left
 * text edge. The rest are 1-D signal routines (Gaussian, median, peak picking, interpolation,
 * percentiles) and Mat conversions, plus small records for candidates, results and detected lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using OpenCvSharp;

namespace ElbeBex.Processing;

public static partial class Dewarper
{
    /// <summary>
    /// Fill colour for whitened margins and the constant border of RemapImg, so pixels sampled from
    /// outside the source come out white.
    /// </summary>
    static readonly Scalar White = new(255, 255, 255);

    public sealed class Result
    {
        public string Method = "", Message = "";
        public Mat? Image, MapX, MapY;
        public bool Applied, Safe = true;
        public int Lines;
        public double LineDeviation, EdgeDifference;
        public int CheckedLines;
        public double ScaleXMin = 1, ScaleXMax = 1, ScaleYMin = 1, ScaleYMax = 1, BeforeDeviation, BeforeEdge;
        public bool Passed, AlreadyFlat;
        public double Shift, Shear;
        /// <summary>
        /// Precedence matters: an unapplied result is Skipped even when Safe is false, and only an
        /// applied, safe result can be Ok or Warning depending on Passed.
        /// </summary>
        public Outcome Status => !Applied ? Outcome.Skipped : !Safe ? Outcome.Unsafe : Passed ? Outcome.Ok : Outcome.Warning;
        public override string ToString() => Message;
    }

    sealed class Skip : Exception { public Skip(string m) : base(m) { } }

    /// <summary>
    /// Owns three Mats that Dispose releases together, so X, Y and Out must all be assigned before
    /// Dispose is called.
    /// </summary>
    sealed class Cand : IDisposable
    {
        public string Method = "";
        public Mat X = null!, Y = null!, Out = null!;
        public int ScanR;
        public Result R = new();
        public void Dispose() { X.Dispose(); Y.Dispose(); Out.Dispose(); }
    }

    /// <summary>
    /// Samples each fitted line every 20 px from its smallest to its largest x, collecting position
    /// and slope. The samples are spread over a grid with one node per step pixels and then
    /// smoothed. With fewer than 3 samples the all-zero grid is returned, which means no tilt
    /// anywhere.
    /// </summary>
    static double[,] SlopeField(List<(double[] x, double[] yt)> lines, int H, int W, int step, double sigmaPx)
    {
        var xs = new List<(double, double)>(); var sl = new List<double>();
        foreach (var (x, yt) in lines)
        {
            var q = Fit(x, yt, 2); if (q == null) continue;
            double xMin = x.Min(), xMax = x.Max();
            for (double xx = xMin; xx < xMax + 1; xx += 20) { xs.Add((xx, q.Val(xx))); sl.Add(q.Der(xx)); }
        }
        // Ceiling division, so the grid covers the last partial cell: H=1000, step=16 gives gh=63
        // with nodes at y=0..992.
        int gh = (H + step - 1) / step, gw = (W + step - 1) / step;
        var fld = new double[gh, gw];
        if (xs.Count < 3) return fld;
        GridData(xs, sl, fld, step);                      // кусочки-линейную по Делоне, грид — всю страницу
        return Gauss2d(fld, sigmaPx / step);              // сглаживаем уже на регулярном гриде, sigma_y=sigma_x
    }

    // линейная интерполяция наклона в треугольниках Делоне; узлы вне триангуляции берут ближайшую точку
    static void GridData(List<(double, double)> P, List<double> S, double[,] f, int step)
    {
        // Fills f at node (r,c), pixel (c*step, r*step), with the barycentric blend of the three
        // vertex slopes of the containing triangle. Nodes outside every triangle take the slope of
        // the nearest sample.
        int gh = f.GetLength(0), gw = f.GetLength(1);
        var done = new bool[gh, gw];
        double x0 = P.Min(p => p.Item1), x1 = P.Max(p => p.Item1), y0 = P.Min(p => p.Item2), y1 = P.Max(p => p.Item2);
        // Keyed by float coordinates because Subdiv2D returns vertices as floats. The key lets
        // triangle corners be matched back to their slopes, and for duplicate points only the
        // first slope is kept.
        var val = new Dictionary<(float, float), double>();
        try
        {
            // The bounding rectangle is widened by 2 px on the low sides and 5 px in size so that
            // every inserted point lies strictly inside it.
            using var sd = new Subdiv2D(new Rect((int)Math.Floor(x0) - 2, (int)Math.Floor(y0) - 2, (int)Math.Ceiling(x1 - x0) + 5, (int)Math.Ceiling(y1 - y0) + 5));
            for (int i = 0; i < P.Count; i++)
            {
                var pt = new Point2f((float)P[i].Item1, (float)P[i].Item2);
                if (val.ContainsKey((pt.X, pt.Y))) continue;
                val[(pt.X, pt.Y)] = S[i]; sd.Insert(pt);
            }
            foreach (var t in sd.GetTriangleList())
            {
                // Triangles touching a vertex that was never inserted, such as the outer frame
                // points of the subdivision, fail the lookup and are skipped.
                if (!val.TryGetValue((t.Item0, t.Item1), out var s0) || !val.TryGetValue((t.Item2, t.Item3), out var s1) || !val.TryGetValue((t.Item4, t.Item5), out var s2)) continue;
                double ax = t.Item0, ay = t.Item1, bx = t.Item2, by = t.Item3, cx = t.Item4, cy = t.Item5;
                // Twice the signed triangle area. A near-zero value means a degenerate triangle,
                // whose barycentric weights would divide by zero.
                double den = (by - cy) * (ax - cx) + (cx - bx) * (ay - cy);
                if (Math.Abs(den) < 1e-12) continue;
                int r0 = Math.Max(0, (int)Math.Ceiling(Math.Min(ay, Math.Min(by, cy)) / step));
                int r1 = Math.Min(gh - 1, (int)Math.Floor(Math.Max(ay, Math.Max(by, cy)) / step));
                int c0 = Math.Max(0, (int)Math.Ceiling(Math.Min(ax, Math.Min(bx, cx)) / step));
                int c1 = Math.Min(gw - 1, (int)Math.Floor(Math.Max(ax, Math.Max(bx, cx)) / step));
                for (int r = r0; r <= r1; r++)
                    for (int c = c0; c <= c1; c++)
                    {
                        if (done[r, c]) continue;
                        double px = c * step, py = r * step;
                        double l0 = ((by - cy) * (px - cx) + (cx - bx) * (py - cy)) / den;
                        double l1 = ((cy - ay) * (px - cx) + (ax - cx) * (py - cy)) / den;
                        double l2 = 1 - l0 - l1;
                        // The small negative tolerance counts nodes lying on an edge as inside.
                        // The done flag then stops a neighbouring triangle sharing that edge from
                        // overwriting them.
                        if (l0 < -1e-9 || l1 < -1e-9 || l2 < -1e-9) continue;
                        f[r, c] = l0 * s0 + l1 * s1 + l2 * s2; done[r, c] = true;
                    }
            }
        }
        catch (OpenCVException) { }
        // If triangulation threw, no node is marked done and this brute-force nearest-sample pass
        // fills the whole grid.
        var px0 = P.Select(p => p.Item1).ToArray(); var py0 = P.Select(p => p.Item2).ToArray();
        for (int r = 0; r < gh; r++)
            for (int c = 0; c < gw; c++)
            {
                if (done[r, c]) continue;
                double gx = c * step, gy = r * step, best = double.MaxValue; int bi = 0;
                for (int i = 0; i < px0.Length; i++)
                {
                    double dx = px0[i] - gx, dy = py0[i] - gy, d2 = dx * dx + dy * dy;
                    if (d2 < best) { best = d2; bi = i; }
                }
                f[r, c] = S[bi];
            }
    }

    /// <summary>
    /// Integrates the slope field into y positions. At column ic each coarse row r starts at
    /// r*step. Stepping one grid column right adds slope*step, and stepping left subtracts it, so
    /// each row follows the local text direction away from xref.
    /// </summary>
    static Mat BuildMapY(double[,] field, int step, int H, int W, double xref)
    {
        int gh = field.GetLength(0);
        double FieldAt(int col, double y)
        {
            // The slope at column col is linearly interpolated between grid rows at the current,
            // non-integer y, which is clamped to the grid.
            double fy = Math.Clamp(y / step, 0.0, gh - 1);
            int y0 = (int)Math.Floor(fy), y1 = Math.Min(y0 + 1, gh - 1);
            double t = fy - y0;
            return field[y0, col] * (1 - t) + field[y1, col] * t;
        }
        int gw = field.GetLength(1), nRows = 0;
        // One coarse row more than the slope grid, so row H is covered: H=1000, step=16 gives 64
        // rows at y=0..1008.
        for (int y = 0; y < H + step; y += step) nRows++;
        var d = new double[nRows, gw];
        // Banker's rounding: xref=24 with step=16 is 1.5, which rounds to column 2.
        int ic = Math.Clamp((int)Math.Round(xref / step, MidpointRounding.ToEven), 0, gw - 1);
        for (int r = 0; r < nRows; r++) d[r, ic] = r * step;
        for (int col = ic + 1; col < gw; col++)
            for (int r = 0; r < nRows; r++)
            {
                double y = d[r, col - 1];
                d[r, col] = y + FieldAt(col - 1, y) * step;
            }
        for (int col = ic - 1; col >= 0; col--)
            for (int r = 0; r < nRows; r++)
            {
                double y = d[r, col + 1];
                d[r, col] = y - FieldAt(col + 1, y) * step;
            }
        var yarr = new float[nRows * gw];
        for (int r = 0; r < nRows; r++)
            for (int c = 0; c < gw; c++) yarr[r * gw + c] = (float)d[r, c];
        using var dmap = FromF(yarr, nRows, gw);

        // Pixel (i,j) reads the coarse map at grid coordinates (i/step, j/step), so the remap
        // below bilinearly upsamples it to H×W.
        var xarr = new float[H * W]; var yarr2 = new float[H * W];
        for (int i = 0; i < H; i++)
        {
            float yi = (float)((double)i / step); int base_ = i * W;
            for (int j = 0; j < W; j++) { xarr[base_ + j] = (float)((double)j / step); yarr2[base_ + j] = yi; }
        }
        using var mx = FromF(xarr, H, W); using var my = FromF(yarr2, H, W);
        return RemapLin(dmap, mx, my); // линейная — без колец на ступеньках
    }

    /// <summary>
    /// Returns a left border of 0 and a right border found from dark vertical structures near the
    /// right edge, pulled back so it does not cut into text.
    /// </summary>
    static (int left, int right) ScanBorders(Mat img)
    {
        int ht = img.Rows, wd = img.Cols;
        using var g = Gray(img);
        // Pixels at or below 199 become 1. The 1×80 opening then keeps only dark vertical runs at
        // least 80 px tall, such as a page edge or gutter shadow.
        using var mask = new Mat(); Cv2.Threshold(g, mask, 199, 1, ThresholdTypes.BinaryInv);
        using (var k = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(1, 80)))
            Cv2.MorphologyEx(mask, mask, MorphTypes.Open, k);
        using var colSum = new Mat(); Cv2.Reduce(mask, colSum, ReduceDimension.Row, ReduceTypes.Sum, 4);
        var prof = GetInts(colSum);
        var tm = TextMask(g, true); var tc0 = new int[wd];
        for (int i = 0; i < ht; i++) { int b = i * wd; for (int j = 0; j < wd; j++) tc0[j] += tm[b + j]; }
        // A column counts as a border when its vertical-run pixels exceed 3% of the height, for
        // example 60 for a 2000-row image.
        const double thr = 0.03; double min = ht * thr;
        int rBorder = wd, lBorder = 0;

        for (int i = (int)(wd * 0.88); i < wd; i++)
            if (prof[i] > min)
            {
                int prof0 = -1;
                // Finds the last column in the right half, left of the hit, with at least 5
                // text-mask pixels. The border stays 15 px past it even if that lies to the right
                // of i-30.
                for (int j = (int)(wd * 0.5); j < i; j++) if (tc0[j] >= 5) prof0 = j;
                rBorder = Math.Max(i - 30, prof0 + 15); break;
            }
        return (Math.Clamp(lBorder, 0, wd), Math.Clamp(rBorder, 0, wd));
    }

    static void WhitenBorders(Mat img, int left, int right)
    {
        int w = img.Cols, h = img.Rows;
        // Overwrites everything from right to the image edge, and everything left of left, with
        // white. With left=0 and right=width nothing changes.
        if (right < w) img[new Rect(right, 0, w - right, h)].SetTo(White);
        if (left > 0) img[new Rect(0, 0, left, h)].SetTo(White);
    }

    static double LeftAlignedMax(List<(double l, double r)> rows, int W) => LeftAligned(rows, W).end;
    /// <summary>
    /// Picks the densest cluster of left edges, preferring rows wider than 35% of the page, and
    /// returns a band around it.
    /// </summary>
    static (double start, double end) LeftAligned(List<(double l, double r)> rows, int W)
    {
        var long_ = rows.Where(r => r.r - r.l > W * 0.35).Select(r => r.l).OrderBy(v => v).ToList();
        if (long_.Count == 0) long_ = rows.Select(r => r.l).OrderBy(v => v).ToList();
        if (long_.Count == 0) return (double.MinValue, W * 0.12);
        // With W=1000, tol=20 and lefts 100,105,112,300, the window starting at 100 holds three
        // values, so the result is (80,160). The strict comparison keeps the smallest left edge on
        // ties.
        var tol = W * 0.02; var best = long_[0]; var run = 0;
        for (int i = 0; i < long_.Count; i++)
        {
            int n = 0; for (int j = i; j < long_.Count && long_[j] <= long_[i] + tol; j++) n++;
            if (n > run) { run = n; best = long_[i]; }
        }
        return (best - W * 0.02, best + W * 0.06);
    }

    /// <summary>
    /// Per-row count of mask values over columns [c0,c1). Only c1 is clamped, so c0 must be
    /// non-negative.
    /// </summary>
    static double[] ColBandProfile(byte[] m, int H, int W, int c0, int c1)
    {
        c1 = Math.Min(c1, W);
        var p = new double[H];
        for (int y = 0; y < H; y++)
        {
            int s = 0, b = y * W;
            for (int x = c0; x < c1; x++) s += m[b + x];
            p[y] = s;
        }
        return p;
    }

    // нормализация слайса Python: отрицательный индекс +n
    static (int a, int b) PySlice(int r0, int r1, int n)
    {
        // Example: (-5, 200, 100) becomes (95, 100). An empty or reversed range collapses to
        // (0,0).
        if (r0 < 0) r0 = Math.Max(0, r0 + n);
        if (r1 < 0) r1 = Math.Max(0, r1 + n);
        r1 = Math.Min(r1, n);
        return r0 < r1 ? (r0, r1) : (0, 0);
    }

    /// <summary>
    /// The kernel radius is 4σ rounded, so σ=4 gives 33 normalized taps. Boundaries mirror through
    /// Ext unless nearest is set.
    /// </summary>
    static double[] Gauss1d(double[] x, double sigma = 4, bool nearest = false)
    {
        int n = x.Length; if (n == 0) return x;
        int r = (int)(4 * sigma + 0.5);
        var k = new double[2 * r + 1]; double s = 0;
        for (int i = -r; i <= r; i++) { k[i + r] = Math.Exp(-0.5 / (sigma * sigma) * i * i); s += k[i + r]; }
        for (int i = 0; i < k.Length; i++) k[i] /= s;
        var o = new double[n]; // correlate1d: ref[i] = Σ k[j]·x[ext(i+j−r)]
        for (int i = 0; i < n; i++)
        {
            double a = 0;
            for (int j = -r; j <= r; j++) a += k[j + r] * x[Ext(i + j, n, nearest)];
            o[i] = a;
        }
        return o;
    }

    /// <summary>
    /// Mirror mode repeats the edge sample. For n=3, index -1 maps to 0 and index 3 maps to 2.
    /// Nearest mode clamps instead.
    /// </summary>
    static int Ext(int i, int n, bool nearest)
    {
        if (i >= 0 && i < n) return i;
        if (nearest) return i < 0 ? 0 : n - 1;
        int per = 2 * n, m = ((i % per) + per) % per;
        return m >= n ? per - 1 - m : m;
    }

    /// <summary>
    /// Separable smoothing with the same σ along both axes, using mirrored boundaries.
    /// </summary>
    static double[,] Gauss2d(double[,] f, double sigma)
    {
        int gh = f.GetLength(0), gw = f.GetLength(1);
        var t = new double[gh, gw];
        // axis 0: каждая колонка независимо
        for (int c = 0; c < gw; c++)
        {
            var col = new double[gh]; for (int i = 0; i < gh; i++) col[i] = f[i, c];
            var o = Gauss1d(col, sigma, false);
            for (int i = 0; i < gh; i++) t[i, c] = o[i];
        }
        // axis 1: каждая строка
        var row = new double[gw];
        for (int i = 0; i < gh; i++)
        {
            for (int j = 0; j < gw; j++) row[j] = t[i, j];
            var o = Gauss1d(row, sigma, false);
            for (int j = 0; j < gw; j++) t[i, j] = o[j];
        }
        return t;
    }

    /// <summary>
    /// Five-sample running median. Indices past either end are clamped, so edge samples are
    /// repeated.
    /// </summary>
    static double[] Median5Nearest(double[] x)
    {
        int n = x.Length; var o = new double[n]; var w = new double[5];
        for (int i = 0; i < n; i++)
        {
            for (int k = -2; k <= 2; k++) w[k + 2] = x[Math.Clamp(i + k, 0, n - 1)];
            Array.Sort(w); o[i] = w[2];
        }
        return o;
    }

    /// <summary>
    /// Local maxima, excluding both ends. A flat top gives its middle index: a plateau at 4..6
    /// yields 5.
    /// </summary>
    static int[] FindPeaks(double[] x, double distance, double prominence)
    {
        int n = x.Length;
        var pk = new List<int>();
        for (int i = 1, end = n - 1; i < end; i++)
        {
            if (!(x[i - 1] < x[i])) continue;
            int ahead = i + 1;
            while (ahead < end && x[ahead] == x[i]) ahead++;
            if (x[ahead] < x[i]) { pk.Add((i - 1 + ahead) / 2); i = ahead; }
        }
        if (pk.Count == 0) return Array.Empty<int>();

        int dist = (int)Math.Ceiling(distance);
        var keep = new bool[pk.Count]; Array.Fill(keep, true);
        // Peaks are visited from tallest down and each surviving one suppresses lower-ranked
        // neighbours closer than dist. The stable ordering means that among equal heights the
        // later index wins.
        var byHeight = Enumerable.Range(0, pk.Count).OrderBy(k => x[pk[k]]).ToArray();
        for (int o = pk.Count - 1; o >= 0; o--)
        {
            int k = byHeight[o];
            if (!keep[k]) continue;
            for (int j = k - 1; j >= 0 && pk[k] - pk[j] < dist; j--) keep[j] = false;
            for (int j = k + 1; j < pk.Count && pk[j] - pk[k] < dist; j++) keep[j] = false;
        }

        var result = new List<int>();
        for (int k = 0; k < pk.Count; k++)
        {
            if (!keep[k]) continue;
            int p = pk[k]; double h = x[p];
            double left = h;
            // Prominence here is the height above the higher of the two minima reached while
            // walking outward until a sample exceeds the peak height.
            for (int i = p; i >= 0 && x[i] <= h; i--) if (x[i] < left) left = x[i];
            double right = h;
            for (int i = p; i < n && x[i] <= h; i++) if (x[i] < right) right = x[i];
            if (h - Math.Max(left, right) >= prominence) result.Add(p);
        }
        return result.ToArray();
    }

    static double[] Interp(double[] x, double[] xp, double[] fp)
    {
        var o = new double[x.Length];
        for (int i = 0; i < x.Length; i++) o[i] = Interp1(x[i], xp, fp);
        return o;
    }

    /// <summary>
    /// Piecewise-linear lookup in ascending xp, clamped to the end values. Empty xp gives NaN, and
    /// a zero-width interval returns fp[lo].
    /// </summary>
    static double Interp1(double x, double[] xp, double[] fp)
    {
        int n = xp.Length;
        if (n == 0) return double.NaN;
        if (x <= xp[0]) return fp[0];
        if (x >= xp[n - 1]) return fp[n - 1];
        int lo = 0, hi = n - 1;
        while (hi - lo > 1)
        {
            int mid = (lo + hi) >> 1;
            if (xp[mid] <= x) lo = mid; else hi = mid;
        }
        double dx = xp[hi] - xp[lo];
        return dx != 0 ? fp[lo] + (x - xp[lo]) * (fp[hi] - fp[lo]) / dx : fp[lo];
    }

    static double Median(double[] v)
    {
        // An empty input yields 0 rather than throwing.
        if (v.Length == 0) return 0;
        var s = v.OrderBy(a => a).ToArray(); int n = s.Length;
        return n % 2 == 1 ? s[n / 2] : (s[n / 2 - 1] + s[n / 2]) / 2.0;
    }

    static double MedianInt(List<int> v)
    {
        // Sorts the caller's list in place.
        v.Sort(); int n = v.Count;
        return n % 2 == 1 ? v[n / 2] : (v[n / 2 - 1] + v[n / 2]) / 2.0;
    }

    static double Percentile(double[] v, double q)
    {
        var s = v.OrderBy(a => a).ToArray(); int n = s.Length;
        if (n == 0) return 0;
        // Linear interpolation between ranks: q=50 with n=4 gives pos 1.5, the mean of the second
        // and third sorted values.
        double pos = q / 100.0 * (n - 1);
        int i = (int)Math.Floor(pos); double t = pos - i;
        if (i + 1 >= n) return s[n - 1];
        return s[i] * (1 - t) + s[i + 1] * t;
    }

    static Mat ToBgr(Mat src)
    {
        var o = new Mat();
        if (src.Channels() == 1) Cv2.CvtColor(src, o, ColorConversionCodes.GRAY2BGR);
        else if (src.Channels() == 4) Cv2.CvtColor(src, o, ColorConversionCodes.BGRA2BGR);
        else src.CopyTo(o);
        // ConvertTo here applies no scaling, so non-8-bit values are only saturated into 0..255.
        if (o.Depth() != MatType.CV_8U) o.ConvertTo(o, MatType.CV_8UC3);
        return o;
    }

    static Mat FromBgr(Mat bgr, Mat like)
    {
        var o = new Mat();
        // Restores the channel count of like, so the output matches the format of the input image.
        if (like.Channels() == 1) Cv2.CvtColor(bgr, o, ColorConversionCodes.BGR2GRAY);
        else if (like.Channels() == 4) Cv2.CvtColor(bgr, o, ColorConversionCodes.BGR2BGRA);
        else bgr.CopyTo(o);
        return o;
    }

    static Mat Gray(Mat m)
    {
        var o = new Mat();
        if (m.Channels() == 1) m.CopyTo(o);
        else Cv2.CvtColor(m, o, ColorConversionCodes.BGR2GRAY);
        return o;
    }

    static Mat JpegRoundtrip(Mat img)
    {
        // Encodes at quality 95 and decodes as 3-channel colour, so any alpha or single channel
        // comes back as BGR.
        Cv2.ImEncode(".jpg", img, out var buf, new ImageEncodingParam(ImwriteFlags.JpegQuality, 95));
        return Cv2.ImDecode(buf, ImreadModes.Color);
    }

    static Mat RemapLin(Mat src, Mat mx, Mat my)
    {
        var o = new Mat();
        // Replicated borders extend the edge values of the coarse displacement grid rather than
        // pulling in zeros.
        Cv2.Remap(src, o, mx, my, InterpolationFlags.Linear, BorderTypes.Replicate);
        return o;
    }

    static Mat RemapImg(Mat im, Mat mx, Mat my)
    {
        var o = new Mat();
        // Cubic sampling for image quality. Coordinates outside the source produce white.
        Cv2.Remap(im, o, mx, my, InterpolationFlags.Cubic, BorderTypes.Constant, White);
        return o;
    }

    /// <summary>
    /// Identity maps: feeding IdX and IdY to Remap reproduces the input.
    /// </summary>
    static Mat IdX(int H, int W) { var a = new float[H * W]; for (int i = 0; i < H; i++) for (int j = 0; j < W; j++) a[i * W + j] = j; return FromF(a, H, W); }
    static Mat IdY(int H, int W) { var a = new float[H * W]; for (int i = 0; i < H; i++) for (int j = 0; j < W; j++) a[i * W + j] = i; return FromF(a, H, W); }
    /// <summary>
    /// Copies a row-major array into a new continuous single-channel float Mat. The array must hold
    /// h*w values.
    /// </summary>
    static Mat FromF(float[] a, int h, int w) { var m = new Mat(h, w, MatType.CV_32FC1); Marshal.Copy(a, 0, m.Data, a.Length); return m; }

    static int[] GetInts(Mat m)
    {
        // Cloning gives continuous memory, so a single block copy reads every element. The Mat
        // must hold 32-bit integers.
        using var c = m.Clone();
        var a = new int[c.Rows * c.Cols * c.Channels()];
        Marshal.Copy(c.Data, a, 0, a.Length);
        return a;
    }

    static double BaselineOffset(TLine L, ref BaselineCursor a) => L.B[a.Index] - L.T;

    private sealed class BaselineCursor { public int Index; }

    sealed class TLine
    {
        public double T, X0, X1, Up, Down, UpCore = double.NaN, UnderOff = double.NaN;
        public bool Long, Graphic;
        public List<Comp> C = new();
        public double[] B = Array.Empty<double>(), Dy = Array.Empty<double>();
        /// <summary>
        /// Number of sampled baseline positions that are not NaN.
        /// </summary>
        public int Covered => B.Count(v => !double.IsNaN(v));
        /// <summary>Linha fora da graduação (sem Dy): o seu T vem do desvio medido nas outras.</summary>
        public bool Declared => Dy.Length == 0;
    }

    sealed class Line
    {
        public double X0, X1, YMid, A, B, CovLo, CovHi;
        public bool Just;
        public double[] Ys = Array.Empty<double>();
        public bool[] Ok = Array.Empty<bool>();
    }

    /// <summary>
    /// Horner evaluation in the normalized variable z=(x-Mx)/Sx. The derivative is divided by Sx by
    /// the chain rule. With C={1,2,3}, Mx=0 and Sx=1, Val(2)=17 and Der(2)=14.
    /// </summary>
    sealed class Poly { public double[] C = Array.Empty<double>(); public double Sx = 1, Mx; public double Val(double x) { double z = (x - Mx) / Sx, s = 0; for (int k = C.Length - 1; k >= 0; k--) s = s * z + C[k]; return s; } public double Der(double x) { double z = (x - Mx) / Sx, s = 0; for (int k = C.Length - 1; k >= 1; k--) s = s * z + k * C[k]; return s / Sx; } }

    /// <summary>
    /// Box with its horizontal centre. Bottom is one past the last row.
    /// </summary>
    sealed class Comp { public int X, Y, W, H; public double Cx => X + W / 2.0; public int Bottom => Y + H; }
}
