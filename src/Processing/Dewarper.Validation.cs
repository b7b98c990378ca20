/*
 * Measures how straight and evenly aligned a page's text lines are, and provides helpers for
 * tracking and fitting line curves. Check scales a page to RefWidth and passes it to Validate.
 * Validate finds text rows from a connected-component mask, measures each row's baseline spread in
 * 200-pixel column bins and the scatter of right line ends, and sets Passed against
 * MaxLineDeviation and MaxEdgeDifference. MapStats fits an affine model to two float maps through
 * Solve3 and records percentiles of the residual, the local scale and the shear. TrackLines and
 * BarLines turn masks or gray images into point lists, which Fit smooths by refitting PolyFit
 * without outlier points.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using OpenCvSharp;

namespace ElbeBex.Processing;

public static partial class Dewarper
{
    // ---------- 行贯通 ----------
    private static (int min, int max) LineExtent(double[] band, int gap = 30, int minW = 15)
    {
        // Groups positive entries into runs, where gaps of up to `gap` join one run. For example,
        // positives at 0..9 and 50..80 with gap 30 give two runs, because 50-9=41 exceeds 30.
        var sts = new List<int>(); var ens = new List<int>(); int last = -1;
        for (int x = 0; x < band.Length; x++)
        {
            if (band[x] > 0)
            {
                if (last < 0 || x - last > gap) { sts.Add(x); ens.Add(x); }
                else ens[ens.Count - 1] = x;
                last = x;
            }
        }
        // A band with no positive entry yields (-1,-1).
        if (sts.Count == 0) return (-1, -1);
        var big = Enumerable.Range(0, sts.Count).Where(i => ens[i] - sts[i] + 1 >= minW).ToList();
        // Runs narrower than minW are dropped only from the outside. The span runs from the first
        // wide run to the last wide run, or covers all runs if none is wide. With runs (0,9) and
        // (50,80) and minW 15, the result is (50,80).
        if (big.Count == 0) return (sts[0], ens[ens.Count - 1]);
        return (sts[big[0]], ens[big[big.Count - 1]]);
    }

    // ---------- 自动左页脚估计 ----------
    private static double AutoLeftMargin(byte[] m, int H, int W)
    {
        var rowp = new double[H];
        for (int y = 0; y < H; y++) { int s = 0; int p = y * W; for (int x = 0; x < W; x++) s += m[p + x]; rowp[y] = s; }
        // The row sums of the mask form a vertical profile, and its smoothed peaks are taken as
        // text-line rows.
        rowp = Gauss1d(rowp); var peaks = FindPeaks(rowp, 22, Math.Max(6, rowp.Max() * 0.08));
        var ends = new List<double>(); var colp = new double[W];
        foreach (int py in peaks)
        {
            Array.Clear(colp, 0, W);
            // Sums the mask over rows py-10..py+9, clipped to the image, into a per-column profile
            // for that line.
            for (int yy = Math.Max(py - 10, 0); yy < Math.Min(py + 10, H); yy++)
            { int p = yy * W; for (int x = 0; x < W; x++) colp[x] += m[p + x]; }
            // run is a sliding window sum. It is pre-filled with columns 0..6, and the loop adds
            // x+7 and drops x-8, so at each x it covers columns x-7..x+7.
            int st = -1, en = -1; double run = 0; for (int x = 0; x < Math.Min(7, W); x++) run += colp[x];
            for (int x = 0; x < W; x++)
            { if (x + 7 < W) run += colp[x + 7]; if (x - 8 >= 0) run -= colp[x - 8];
              // st is the first column whose window holds any ink and en is the last.
              if (run > 0.5) { if (st < 0) st = x; en = x; } }
            // Only lines spanning more than 60% of the width contribute their start column.
            if (st >= 0 && en - st > 0.6 * W) ends.Add(st);
        }
        // The median of the qualifying starts is returned, or 210 when no line qualifies.
        return ends.Count > 0 ? Median(ends.ToArray()) : 210;
    }

    /// <summary>只做归一化检查（比对用）：返回 Dewarper.Result，其中 Image 可丢弃。</summary>
    public static Result Check(Mat page)
    {
        using var normalized = ToBgr(page);
        double scale = RefWidth / normalized.Width;
        using var outImg = new Mat();
        // The height keeps the aspect ratio with a floor of 32. Area interpolation is used when
        // shrinking and cubic when enlarging.
        Cv2.Resize(normalized, outImg, new Size(RefWidth, Math.Max(32, (int)Math.Round(normalized.Height * scale))),
            interpolation: scale < 1 ? InterpolationFlags.Area : InterpolationFlags.Cubic);
        // Image is an empty Mat, and only the check fields of the result are meant to be read.
        var r = new Result { Image = new Mat() };
        Validate(outImg, r);
        return r;
    }

    // =================================================================
    // 页面检查器（文字行基础检查）
    //   * LineDeviation：各行分段中心的极差（90% 分位）
    //   * EdgeDifference：右端文字行右缘的离散度（80%-20% 分位）
    // =================================================================
    private static void Validate(Mat outImg, Result r)
    {
        int H = outImg.Rows, W = outImg.Cols;
        var mask = TextMask(outImg);

        // 行贯通检查 · 找行线行
        var rowProf = new double[H];
        // Builds a row profile of the text mask, using the same peak search and parameters as
        // AutoLeftMargin, to find candidate line rows.
        for (int y = 0; y < H; y++) { int s = 0; int p = y * W; for (int x = 0; x < W; x++) s += mask[p + x]; rowProf[y] = s; }
        rowProf = Gauss1d(rowProf);
        var peaks = FindPeaks(rowProf, 22, Math.Max(6, rowProf.Max() * 0.08));
        using var gray = Gray(outImg);
        using var adbin = new Mat();
        // A second binarization with the same settings as TextMask. Its components are sorted by
        // different size rules here.
        Cv2.AdaptiveThreshold(gray, adbin, 255, AdaptiveThresholdTypes.MeanC, ThresholdTypes.BinaryInv, 41, 25);
        using var words = new Mat(); using var stats = new Mat(); using var cent = new Mat();
        int n = Cv2.ConnectedComponentsWithStats(adbin, words, stats, cent);
        // Each stats row holds five ints: x, y, width, height, area. Label 0 is the background, so
        // the loop starts at 1.
        var S = GetInts(stats);
        var insideCands = new List<Comp>(); var outsideCands = new List<Comp>();
        for (int i = 1; i < n; i++)
        {
            int x = S[i * 5], y = S[i * 5 + 1], w = S[i * 5 + 2], h = S[i * 5 + 3], area = S[i * 5 + 4];
            // Character-sized components become insideCands. Flat pieces under 8 px tall become
            // outsideCands and are only used to extend line ends.
            if (h >= 8 && h <= 90 && w <= 150 && area >= 15) insideCands.Add(new Comp { X = x, Y = y, W = w, H = h });
            else if (h < 8 && w <= 60 && area >= 6) outsideCands.Add(new Comp { X = x, Y = y, W = w, H = h });
        }
        r.CheckedLines = 0;
        // A page with fewer than 30 character candidates fails with CheckedLines 0.
        if (insideCands.Count < 30) { r.Passed = false; return; }
        double hc = Median(insideCands.Select(c => (double)c.H).ToArray());
        // Keeps heights within 0.5..2.5 times the median height hc, so hc=20 keeps 10..50.
        // Components taller than 70 must also have width/height at most 6.
        insideCands = insideCands.Where(c => c.H >= 0.5 * hc && c.H <= 2.5 * hc && (c.H <= 70 || (double)c.W / c.H <= 6)).ToList();

        var linev = new List<double>(); var ends = new List<(double l, double r)>();
        foreach (int py in peaks)
        {
            // Assigns components to a row when their vertical center lies within 0.7 hc of the
            // peak shifted down by 0.1 hc.
            var lc = insideCands.Where(c => Math.Abs((c.Y + c.Bottom) / 2.0 - (py + 0.1 * hc)) <= 0.7 * hc).ToList();
            if (lc.Count < 8) continue;
            var meds = new List<double>();
            // Takes the median bottom per 200-px bin when a bin has at least 3 components. At
            // least 4 bins are needed. Bin medians 300, 302, 305 and 301 give a deviation of 5.
            for (int x0 = 0; x0 < W; x0 += 200)
            { var cx = lc.Where(c => c.Cx >= x0 && c.Cx < x0 + 200).Select(c => (double)c.Bottom).ToArray(); if (cx.Length >= 3) meds.Add(Median(cx)); }
            if (meds.Count < 4) continue;
            linev.Add(meds.Max() - meds.Min());
            var (cx0c, cxc) = Extent(lc, hc);
            // Extends the right end to cover flat marks on the same row that start less than one
            // hc past the character extent. The comparison always uses the unextended cxc.
            var end = cxc; foreach (var o in outsideCands)
                if (Math.Abs((o.Y + o.Bottom) / 2.0 - (py + 0.1 * hc)) <= 0.7 * hc && o.X > cxc && o.X - cxc < 1.0 * hc)
                    end = Math.Max(end, o.X + o.W);
            cxc = end;
            ends.Add((cx0c, cxc));
        }
        // linev and ends are appended together, so their indices stay aligned for the filter
        // below.
        r.CheckedLines = linev.Count;
        if (linev.Count == 0) { r.Passed = false; return; }
        double laB = LeftAlignedMax(ends, W) + MaxEdgeDifference;
        double laBLo = LeftAligned(ends, W).Item1 - MaxEdgeDifference;
        // Keeps lines whose left end lies in the band from LeftAligned and LeftAlignedMax, widened
        // by MaxEdgeDifference. This is applied only if at least 5 lines remain.
        var tight = linev.Where((_, i) => ends[i].l >= laBLo && ends[i].l <= laB).ToList();
        if (tight.Count >= 5) linev = tight;
        var linevS = linev.OrderBy(v => v).ToArray();
        // Ceiling-based 90th percentile. With 10 values the index is ceil(9)-1=8, which is the
        // ninth smallest.
        r.LineDeviation = linevS[Math.Max(0, (int)Math.Ceiling(linevS.Length * 0.9) - 1)];
        // Right ends count only from la up to W-80.
        double la = LeftAlignedMax(ends, W) + MaxEdgeDifference;

        // 边缘差：右端文字行
        var eds = ends.Where(e => e.r >= la && e.r <= W - 80).Select(e => e.r).ToArray();
        r.EdgeDifference = 0;
        if (eds.Length > 0)
        {
            // R0 is the 75th percentile of the right ends. Only ends at or above R0-3hc are kept,
            // and the 80-20 percentile spread needs at least 3 of them, otherwise it is 0.
            double R0 = Percentile(eds, 75);
            var bulgs = eds.Where(v => v >= R0 - 3 * hc).OrderBy(v => v).ToArray();
            r.EdgeDifference = bulgs.Length >= 3 ? (Percentile(bulgs, 80) - Percentile(bulgs, 20)) : 0;
        }

        // 通过检查：LineDeviation + EdgeDifference
        r.Passed = r.LineDeviation <= MaxLineDeviation && r.EdgeDifference <= MaxEdgeDifference;
    }

    /// <summary>
    /// fx and fy are same-sized float maps. The fit samples an 8-px grid and the statistics sample
    /// a 2-px grid, both inside body and inset by STEP. Local scale is taken only at ink pixels. If
    /// either sample list is empty, r is left unchanged.
    /// </summary>
    private static void MapStats(Mat fx, Mat fy, OpenCvSharp.Rect body, Result r, byte[] ink)
    {
        int H = fx.Rows, W = fx.Cols, STEP = 12;
        var fxm = GetFloats(fx); var fym = GetFloats(fy);
        // 仿射拟合
        var A = new double[3, 3]; var bx = new double[3]; var bu = new double[3];
        // Accumulates the least-squares normal equations, A = sum of v·vᵀ with v=(1,x,y), for both
        // maps at once.
        for (int y = Math.Max(STEP, body.Top); y < Math.Min(H - STEP, body.Bottom); y += 8)
            for (int x = Math.Max(STEP, body.Left); x < Math.Min(W - STEP, body.Right); x += 8)
            {
                int idx = y * W + x; var v = new[] { 1.0, x, y };
                for (int i = 0; i < 3; i++)
                {
                    for (int j = 0; j < 3; j++) A[i, j] += v[i] * v[j];
                    bx[i] += v[i] * fxm[idx]; bu[i] += v[i] * fym[idx];
                }
            }
        // ax and au give fx ≈ ax0+ax1·x+ax2·y, and likewise for fy. Their residuals feed Shift.
        var ax = Solve3(A, bx); var au = Solve3(A, bu);
        var dist = new List<double>(); var scx = new List<double>(); var scy = new List<double>(); var sh = new List<double>();
        for (int y = Math.Max(STEP, body.Top); y < Math.Min(H - STEP, body.Bottom); y += 2)
            for (int x = Math.Max(STEP, body.Left); x < Math.Min(W - STEP, body.Right); x += 2)
            {
                int idx = y * W + x;
                double rx = fxm[idx] - (ax[0] + ax[1] * x + ax[2] * y);
                double ry = fym[idx] - (au[0] + au[1] * x + au[2] * y);
                dist.Add(Math.Sqrt(rx * rx + ry * ry));
                if (ink[idx] != 0)
                {
                    // The STEP inset in the loop bounds keeps idx±STEP and idx±STEP·W inside the
                    // map. These are central differences over ±12 columns or rows.
                    scx.Add((fxm[idx + STEP] - fxm[idx - STEP]) / (2 * STEP));
                    scy.Add((fym[idx + STEP * W] - fym[idx - STEP * W]) / (2 * STEP));
                    // Shear is the absolute change of fx one row down.
                    sh.Add(Math.Abs(fxm[idx + W] - fxm[idx]));
                }
            }
        if (dist.Count == 0 || scx.Count == 0) return;
        var d = dist.ToArray(); var a = scx.ToArray(); var b = scy.ToArray();
        r.Shift = Percentile(d, 99);
        r.ScaleXMin = Percentile(a, 1); r.ScaleXMax = Percentile(a, 99);
        r.ScaleYMin = Percentile(b, 1); r.ScaleYMax = Percentile(b, 99);
        r.Shear = Percentile(sh.ToArray(), 99);
    }

    // 三*三线性方程组（高斯消元+部分选主元）
    private static double[] Solve3(double[,] A0, double[] b0)
    {
        // Works on copies, so the caller's arrays are unchanged. This is Gauss-Jordan elimination,
        // which leaves A diagonal.
        var A = (double[,])A0.Clone(); var b = (double[])b0.Clone();
        for (int c = 0; c < 3; c++)
        {
            int piv = c;
            for (int i = c + 1; i < 3; i++) if (Math.Abs(A[i, c]) > Math.Abs(A[piv, c])) piv = i;
            // A pivot below 1e-12 returns {0,1,0} instead of a solution.
            if (Math.Abs(A[piv, c]) < 1e-12) return new[] { 0.0, 1.0, 0.0 };
            if (piv != c)
            {
                for (int j = 0; j < 3; j++) { (A[c, j], A[piv, j]) = (A[piv, j], A[c, j]); }
                (b[c], b[piv]) = (b[piv], b[c]);
            }
            for (int i = 0; i < 3; i++)
            {
                if (i == c) continue;
                double f = A[i, c] / A[c, c];
                for (int j = c; j < 3; j++) A[i, j] -= f * A[c, j];
                b[i] -= f * b[c];
            }
        }
        return new[] { b[0] / A[0, 0], b[1] / A[1, 1], b[2] / A[2, 2] };
    }

    // ================= 工具 =================
    private static byte[] GetBytes(Mat m) { using var c = m.Clone(); var b = new byte[c.Rows * c.Cols]; Marshal.Copy(c.Data, b, 0, b.Length); return b; }
    /// <summary>
    /// Copies Rows·Cols elements, one value per pixel, from a cloned Mat.
    /// </summary>
    private static float[] GetFloats(Mat m) { using var c = m.Clone(); var b = new float[c.Rows * c.Cols]; Marshal.Copy(c.Data, b, 0, b.Length); return b; }

    private static byte[] TextMask(Mat img, bool isGray = false)
    {
        using var gray = isGray ? img.Clone() : Gray(img);
        using var bin = new Mat();
        // Dark strokes become white components that are filtered by size.
        Cv2.AdaptiveThreshold(gray, bin, 255, AdaptiveThresholdTypes.MeanC, ThresholdTypes.BinaryInv, 41, 25);
        using var lab = new Mat(); using var stats = new Mat(); using var cent = new Mat();
        int n = Cv2.ConnectedComponentsWithStats(bin, lab, stats, cent);
        var S = GetInts(stats); var keep = new byte[n];
        for (int i = 1; i < n; i++)
        {
            int w = S[i * 5 + 2], h = S[i * 5 + 3], a = S[i * 5 + 4];
            // Keeps components 8..70 tall, at most 120 wide and with area at least 15. keep[0]
            // stays 0, so background pixels map to 0 and kept pixels to 1.
            if (h >= 8 && h <= 70 && w <= 120 && a >= 15) keep[i] = 1;
        }
        var L = GetInts(lab); var m = new byte[L.Length];
        for (int i = 0; i < L.Length; i++) m[i] = keep[L[i]];
        return m;
    }

    /// <summary>
    /// 提取文字行曲线
    /// </summary>
    private static List<(double[] xs, double[] ys)> TrackLines(byte[] mask, int H, int W, int strip = 110, int minStrips = 5)
    {
        var starts = new List<int>();
        // Strips overlap by half. W=500 and strip 110 give starts 0, 55, ..., 385, which is 8
        // strips.
        for (int x = 0; x <= W - strip; x += strip / 2) starts.Add(x);
        var lines = new List<(double[], double[])>();
        if (starts.Count == 0) return lines;

        var peaks = new int[starts.Count][];
        var prof = new double[H];
        for (int i = 0; i < starts.Count; i++)
        {
            int s = starts[i];
            for (int y = 0; y < H; y++)
            {
                int sum = 0, p = y * W + s;
                for (int xx = 0; xx < strip; xx++) sum += mask[p + xx];
                prof[y] = sum;
            }
            var sm = Gauss1d(prof);
            peaks[i] = FindPeaks(sm, 22, Math.Max(6, sm.Max() * 0.08));
        }
        var stripX = starts.Select(x => x + strip / 2.0).ToArray();
        var used = peaks.Select(p => new bool[p.Length]).ToArray();
        // The middle strip seeds first, then strips by descending peak count. The middle strip
        // appears twice, but used flags skip its peaks.
        var order = Enumerable.Range(0, starts.Count).OrderBy(i => -peaks[i].Length).ToList();
        var seeds = new List<int> { starts.Count / 2 };
        seeds.AddRange(order);

        foreach (int si in seeds)
            for (int pk = 0; pk < peaks[si].Length; pk++)
            {
                if (used[si][pk]) continue;
                double seedY = peaks[si][pk];
                var track = new List<(double x, double y)> { (stripX[si], seedY) };
                used[si][pk] = true;
                // Extends rightward and then leftward from the seed. Each step predicts y from the
                // smoothed slope and accepts the nearest unused peak within 9 px. Up to two
                // consecutive misses are skipped, and the third ends that direction.
                foreach (int dir in new[] { 1, -1 })
                {
                    int cur = si; int miss = 0; double curY = seedY, lastX = stripX[si]; double slope = 0;
                    while (true)
                    {
                        int nxt = cur + dir;
                        if (nxt < 0 || nxt >= starts.Count) break;
                        cur += dir;
                        double exp = curY + slope * (stripX[cur] - lastX);
                        var pklist = peaks[cur];
                        int best = -1; double bd = double.MaxValue;
                        for (int k = 0; k < pklist.Length; k++) { double dd = Math.Abs(pklist[k] - exp); if (dd < bd) { bd = dd; best = k; } }
                        if (best < 0 || Math.Abs(pklist[best] - exp) > 9 || used[cur][best]) { miss++; if (miss > 2) break; continue; }
                        miss = 0;
                        double py = pklist[best]; used[cur][best] = true;
                        double s2 = (py - curY) / (stripX[cur] - lastX);
                        // The first accepted step takes the raw slope. Later steps blend 0.6 of
                        // the old slope with 0.4 of the new. Since slope restarts at 0 for the
                        // left pass, its first step gets 0.4·s2.
                        slope = track.Count == 1 ? s2 : 0.6 * slope + 0.4 * s2;
                        curY = py; lastX = stripX[cur];
                        if (dir == 1) track.Add((stripX[cur], py)); else track.Insert(0, (stripX[cur], py));
                    }
                }
                // Tracks shorter than minStrips points are discarded, but their peaks stay marked
                // as used.
                if (track.Count >= minStrips)
                    lines.Add((track.Select(p => p.x).ToArray(), track.Select(p => p.y).ToArray()));
            }
        return lines;
    }

    /// <summary>深色行条提取：亮度阈值 + 开运算 → 中心线</summary>
    private static List<(double[] xs, double[] ys)> BarLines(Mat gray)
    {
        var lines = new List<(double[], double[])>();
        using var dark = new Mat();
        // Pixels darker than 169 become 1. The 60×5 opening removes dark regions that cannot hold
        // that rectangle.
        Cv2.Threshold(gray, dark, 169, 1, ThresholdTypes.BinaryInv);
        using (var k = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(60, 5)))
            Cv2.MorphologyEx(dark, dark, MorphTypes.Open, k);
        using var lab = new Mat(); using var stats = new Mat(); using var cent = new Mat();
        int n = Cv2.ConnectedComponentsWithStats(dark, lab, stats, cent);
        var S = GetInts(stats);
        int[]? L = null;
        int W = gray.Cols;
        for (int i = 1; i < n; i++)
        {
            int x = S[i * 5], y = S[i * 5 + 1], w = S[i * 5 + 2], h = S[i * 5 + 3];
            // Keeps components wider than 1200 and under 120 tall that do not touch the border.
            if (w <= 1200 || h >= 120 || TouchesEdge(x, y, w, h, W, gray.Rows)) continue;
            L ??= GetInts(lab);
            var xs = new List<double>(); var ys = new List<double>();
            // Samples every 40 px, inset by ExtHalf at both ends. Each point's y is the mean row
            // of that component's pixels in the column.
            for (int xx = x + ExtHalf; xx < x + w - ExtHalf; xx += 40)
            {
                double s = 0; int c = 0;
                for (int yy = y; yy < y + h; yy++) if (L[yy * W + xx] == i) { s += (yy - y); c++; }
                if (c > 0) { xs.Add(xx); ys.Add(y + s / c); }
            }
            if (xs.Count > 0) lines.Add((xs.ToArray(), ys.ToArray()));
        }
        return lines;
    }

    private static bool TouchesEdge(int x, int y, int w, int h, int W, int H)
        => x <= 2 || y <= 2 || x + w >= W - 2 || y + h >= H - 2;

    // y = poly((x - Mx) / Sx)，Mx 为 x 均值（中心化保序）
    private static Poly? PolyFit(double[] x, double[] y, int deg)
    {
        int n = x.Length;
        if (n < deg + 1) return null;
        // Maps x to t in [-1,1] using the largest deviation from the mean. Sx becomes 1 when all x
        // coincide.
        double Mx = x.Average(); double Sx = 0; foreach (double v in x) Sx = Math.Max(Sx, Math.Abs(v - Mx));
        if (Sx < 1e-9) Sx = 1;
        // Augmented normal equations built from power sums of t. pw holds powers up to 2m-1.
        int m = deg + 1; var A = new double[m, m + 1];
        for (int k = 0; k < n; k++)
        {
            double t = (x[k] - Mx) / Sx;
            var pw = new double[2 * m]; pw[0] = 1;
            for (int p = 1; p < 2 * m; p++) pw[p] = pw[p - 1] * t;
            for (int i = 0; i < m; i++)
            {
                for (int j = 0; j < m; j++) A[i, j] += pw[i + j];
                A[i, m] += pw[i] * y[k];
            }
        }
        for (int c = 0; c < m; c++)
        {
            int pivot = c; for (int i = c + 1; i < m; i++) if (Math.Abs(A[i, c]) > Math.Abs(A[pivot, c])) pivot = i;
            // A singular system returns null.
            if (Math.Abs(A[pivot, c]) < 1e-12) return null;
            if (pivot != c) for (int j = 0; j <= m; j++) (A[c, j], A[pivot, j]) = (A[pivot, j], A[c, j]);
            for (int i = 0; i < m; i++)
            {
                if (i == c) continue;
                double f = A[i, c] / A[c, c];
                for (int j = c; j <= m; j++) A[i, j] -= f * A[c, j];
            }
        }
        var co = new double[m];
        for (int i = 0; i < m; i++) co[i] = A[i, m] / A[i, i];
        return new Poly { C = co, Mx = Mx, Sx = Sx };
    }

    // 鲁棒多项式拟合：点数少时回退为线性，阈值=max(3.0，2.5*残差中位数+1.0)
    private static Poly? Fit(double[] x, double[] y, int deg = 3)
    {
        // The degree shrinks with few points: 10 points give min(3,2)=2 and 7 points give 1.
        int d = Math.Min(deg, Math.Max(1, x.Length / 4));
        var poly = PolyFit(x, y, d);
        if (poly == null) return null;
        for (int iter = 0; iter < 2; iter++)
        {
            var res = new double[x.Length];
            for (int i = 0; i < x.Length; i++) res[i] = Math.Abs(y[i] - poly.Val(x[i]));
            // Residuals are measured against all original points in each of the two rounds. A
            // median residual of 2 gives a threshold of max(3,6)=6.
            double thr = Math.Max(3.0, 2.5 * Median(res) + 1.0);
            var keep = Enumerable.Range(0, x.Length).Where(i => res[i] < thr).ToArray();
            var np = PolyFit(keep.Select(i => x[i]).ToArray(), keep.Select(i => y[i]).ToArray(), d);
            // A failed refit keeps the previous polynomial.
            if (np == null) break;
            poly = np;
        }
        return poly;
    }
}
