using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using OpenCvSharp;

namespace ElbeBex.Processing;

/// <summary>
/// De-warping óptico da página. Corrige os DOIS relevos a partir das linhas visíveis do texto:
/// 1) ページ対向歪み — relevo no SENTIDO DA LINHA, por deslocamento vertical;
/// 2) 面の高さ歪み — margens das linhas desalinhadas, por deslocamento horizontal.
/// </summary>
public static partial class Dewarper
{
    /// <summary>
    /// For each text line not marked Long, in descending Covered order, this picks the text line
    /// nearest in T (within 4*hc) that is Long or has at least twice the Covered value and shares
    /// at least 4 columns of non-NaN B. It then moves L.T to best.T plus the median per-column B
    /// difference. Example with hc=10: best.T=100 and a median difference of 25 give T2=125. That
    /// value is accepted only if |25| ≥ 12 and no other text line lies within 8 of 125.
    /// </summary>
    static void AnchorShortsToNeighbors(List<TLine> merged, int nG, double hc)
    {
        var txt = merged.Where(L => !L.Graphic).ToList();
        // Lines are processed one at a time and T is updated in place, so a line moved earlier
        // changes the nearest-neighbour distances and collision checks for the lines after it.
        foreach (var L in txt.Where(L => !L.Long).OrderByDescending(L => L.Covered).ToList())
        {
            TLine? best = null; double bestP = double.MaxValue;
            foreach (var N in txt)
            {
                if (ReferenceEquals(N, L) || Math.Abs(N.T - L.T) > 4 * hc) continue;
                if (!(N.Long || N.Covered >= 2 * L.Covered)) continue;
                int n = Enumerable.Range(0, nG).Count(j => !double.IsNaN(L.B[j]) && !double.IsNaN(N.B[j]));
                if (n < 4) continue;
                double d = Math.Abs(N.T - L.T);
                if (d < bestP) { bestP = d; best = N; }
            }
            if (best == null) continue;
            double dy = Median(Enumerable.Range(0, nG)
                .Where(j => !double.IsNaN(L.B[j]) && !double.IsNaN(best.B[j])).Select(j => L.B[j] - best.B[j]).ToArray());
            if (Math.Abs(dy) < 1.2 * hc) continue;
            double T2 = best.T + dy;
            // The collision check keeps two text lines from ending up on the same T.
            if (!txt.Any(o => !ReferenceEquals(o, L) && Math.Abs(o.T - T2) < 0.8 * hc)) L.T = T2;
        }
    }

    static (double xLo, double xHi) Extent(List<Comp> cs, double hc)
    {
        // Trimming works on the list sorted by X. It drops a component among the first or last
        // three when the gap to the rest exceeds 3*hc, and repeats while something was trimmed and
        // at least five components remain.
        var seg = cs.OrderBy(c => c.X).ToList();
        int a = 0, b = seg.Count - 1; bool tr = true;
        while (tr && b - a >= 4)
        {
            tr = false;
            for (int i = a; i < Math.Min(a + 3, b); i++) if (seg[i + 1].X - (seg[i].X + seg[i].W) > 3 * hc) { a = i + 1; tr = true; break; }
            for (int i = b; i > Math.Max(b - 3, a); i--)
            {
                // The right-side gap is measured from the widest right edge among all kept
                // components before i, not just seg[i-1], because an earlier long component can
                // reach past its neighbours.
                int rmax = seg.Take(i).Skip(a).Max(c => c.X + c.W), lx = seg[i].X;
                if (lx - rmax > 3 * hc) { b = i - 1; tr = true; break; }
            }
        }
        // The result is the left X of the first kept component and the largest right edge among
        // the kept ones.
        return (seg[a].X, seg.Skip(a).Take(b - a + 1).Max(c => c.X + c.W));
    }

    static List<(double[] Xs, double[] Yc)> ThinBars(Mat gray, double hc)
    {
        var out_ = new List<(double[], double[])>();
        int W = gray.Cols, H = gray.Rows;
        using var ink = new Mat();
        // Ink becomes 1 and background 0. The horizontal opening then keeps only runs at least
        // horz pixels wide, and the wider closing bridges gaps between them before labelling.
        Cv2.Threshold(gray, ink, 169, 1, ThresholdTypes.BinaryInv);
        int horz = Math.Max(8, (int)(LinePlateau * hc));
        using (var wide = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(horz, 1)))
            Cv2.MorphologyEx(ink, ink, MorphTypes.Open, wide);
        // The opened image is saved before closing, so later checks can tell real ink from pixels
        // added by the closing.
        using var opened = ink.Clone();
        using (var rc = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(3 * horz, 5)))
            Cv2.MorphologyEx(ink, ink, MorphTypes.Close, rc);
        byte[] inkDat = GetBytes(opened);

        using var labI = new Mat(); using var st = new Mat(); using var cen = new Mat();
        int nb = Cv2.ConnectedComponentsWithStats(ink, labI, st, cen, PixelConnectivity.Connectivity8, MatType.CV_32S);
        int[] s = GetInts(st); int[]? labD = null;
        var comps = new List<(double x0, double x1, List<double> pX, List<double> pY)>();
        for (int l = 1; l < nb; l++)
        {
            int x = s[l * 5], y = s[l * 5 + 1], w = s[l * 5 + 2], h = s[l * 5 + 3], arRaw = s[l * 5 + 4];
            // These cheap filters run first: too narrow, too thick on average (area over width),
            // or touching the border. The full label buffer is copied only once some component
            // passes them.
            if (w < 3 * hc || (double)arRaw / w > 1.5 * hc || TouchesEdge(x, y, w, h, W, H)) continue;
            labD ??= GetInts(labI);
            int dd = 0;
            for (int xx = x; xx < x + w; xx++)
                for (int yy = y; yy < y + h; yy++) if (labD[yy * W + xx] == l && inkDat[yy * W + xx] != 0) { dd++; break; }
            if (dd < 0.85 * w) continue;
            var px = new List<double>(); var py = new List<double>();
            // Sampling skips 10 pixels at each end. Each sample keeps the midpoint of the label's
            // vertical span, but only where that span is thinner than 0.6*hc.
            for (int xx = x + 10; xx < x + w - 10; xx += ExtHalf)
            {
                int y0 = -1, y1 = -1;
                for (int yy = y; yy < y + h; yy++) if (labD[yy * W + xx] == l) { if (y0 < 0) y0 = yy; y1 = yy; }
                if (y0 >= 0 && y1 - y0 < 0.6 * hc) { px.Add(xx); py.Add((y0 + y1) / 2.0); }
            }
            if (px.Count >= 2) comps.Add((px[0], px[^1], px, py));
        }
        comps = comps.OrderBy(f => f.x0).ToList();
        var used = new bool[comps.Count];
        // Chaining runs left to right. The slope over the last six or fewer points predicts y at
        // each unused component's start, which must lie between hc behind and 8*hc ahead of the
        // chain's end. The component with the smallest deviation under 0.6*hc is appended, keeping
        // only points to the right of the current end.
        for (int i = 0; i < comps.Count; i++)
        {
            if (used[i]) continue;
            used[i] = true;
            var X = new List<double>(comps[i].pX); var Y = new List<double>(comps[i].pY);
            bool grew = true;
            while (grew)
            {
                grew = false;
                double x1 = X[^1], y1 = Y[^1];
                int a0 = Math.Max(0, X.Count - 6);
                double ahead = X.Count >= 2 ? (Y[^1] - Y[a0]) / Math.Max(1, X[^1] - X[a0]) : 0;
                int cand = -1; double bestY = double.MaxValue;
                for (int j = 0; j < comps.Count; j++)
                {
                    if (used[j]) continue;
                    var cmp = comps[j];
                    double dx = cmp.x0 - x1; if (dx < -hc || dx > 8 * hc) continue;
                    double dy = Math.Abs(cmp.pY[0] - (y1 + ahead * dx));
                    if (dy < 0.6 * hc && dy < bestY) { bestY = dy; cand = j; }
                }
                if (cand >= 0)
                {
                    used[cand] = true; grew = true;
                    for (int k = 0; k < comps[cand].pX.Count; k++)
                        if (comps[cand].pX[k] > X[^1]) { X.Add(comps[cand].pX[k]); Y.Add(comps[cand].pY[k]); }
                }
            }
            // A chain is returned only if it spans at least a quarter of the image width with five
            // or more points.
            if (X[^1] - X[0] >= W * 0.25 && X.Count >= 5) out_.Add((X.ToArray(), Y.ToArray()));
        }
        return out_;
    }

    static void ExtendEnds(TLine L, int f0, int f1, int nG, List<TLine>? longs)
    {
        // This is a least-squares slope of B against column index over [a,q] clipped to [f0,f1],
        // ignoring NaN. It returns 0 with fewer than three points or zero variance.
        double Slope(int a, int q)
        {
            var xs = new List<double>(); var vs = new List<double>();
            for (int j = Math.Max(a, f0); j <= Math.Min(q, f1); j++)
                if (!double.IsNaN(L.B[j])) { xs.Add(j); vs.Add(L.B[j]); }
            if (xs.Count < 3) return 0;
            double mx = xs.Average(), my = vs.Average(), sxx = 0, sxy = 0;
            for (int i = 0; i < xs.Count; i++) { sxx += (xs[i] - mx) * (xs[i] - mx); sxy += (xs[i] - mx) * (vs[i] - my); }
            return sxx > 0 ? sxy / sxx : 0;
        }
        // The old Dy values are copied first because the loops below overwrite Dy while still
        // reading the old shape.
        var refs = (double[])L.Dy.Clone();
        double s0 = Slope(f0, f0 + 7), s1 = Slope(f1 - 7, f1);
        double E0 = L.B[f0] - L.T, E1 = L.B[f1] - L.T;
        for (int j = 0; j < f0; j++)
        {
            int d = f0 - j;
            // Left of f0, the linear extrapolation from the end offset E0 blends into the old Dy
            // shape shifted to meet E0. The weight reaches 1 at 12 columns. Example: E0=3, s0=0.5,
            // d=4 gives pred=1, weighted 2/3 with the tracked value weighted 1/3.
            double pred = E0 - s0 * d;
            double track = longs != null ? E0 + refs[j] - refs[f0] : pred;
            double w = Math.Min(1.0, d / 12.0);
            L.Dy[j] = pred * (1 - w) + track * w;
            // Without longs, the slope is extrapolated for at most 12 columns, and beyond that Dy
            // follows the old curve relative to its value 12 columns out.
            if (longs == null) L.Dy[j] = E0 - s0 * Math.Min(d, 12) + (refs[j] - refs[Math.Max(0, f0 - 12)]) * (d > 12 ? 1 : 0);
        }
        for (int j = f1 + 1; j < nG; j++)
        {
            int d = j - f1;
            double pred = E1 + s1 * d;
            double track = longs != null ? E1 + refs[j] - refs[f1] : pred;
            double w = Math.Min(1.0, d / 12.0);
            L.Dy[j] = pred * (1 - w) + track * w;
            if (longs == null) L.Dy[j] = E1 + s1 * Math.Min(d, 12) + (refs[j] - refs[Math.Min(nG - 1, f1 + 12)]) * (d > 12 ? 1 : 0);
        }
    }

    static List<TLine> Monotone(List<TLine> ls, int c0, int c1, double hc)
    {
        var mono = new List<TLine>();
        foreach (var L in ls)
        {
            if (mono.Count > 0)
            {
                var P = mono[^1];
                // Lines are accepted in input order and must stay more than 0.5*hc below the last
                // kept line in every column c0..c1. NaN columns never count as a conflict because
                // the comparison is false. A conflicting line replaces the kept one only when it
                // has more C entries.
                if (Enumerable.Range(c0, c1 - c0 + 1).Any(j => L.B[j] <= P.B[j] + 0.5 * hc))
                {
                    if (L.C.Count > P.C.Count) mono[^1] = L;
                    continue;
                }
            }
            mono.Add(L);
        }
        return mono;
    }

    static void FillDy(List<TLine> longs, int nG)
    {
        var has = new bool[nG];
        // In each column, lines with NaN Dy are interpolated by T from the lines that do have a
        // value there.
        for (int j = 0; j < nG; j++)
        {
            var ts = new List<double>(); var ys = new List<double>();
            foreach (var L in longs) if (!double.IsNaN(L.Dy[j])) { ts.Add(L.T); ys.Add(L.Dy[j]); }
            if (ts.Count == 0) continue;
            has[j] = true;
            var tsA = ts.ToArray(); var ysA = ys.ToArray();
            foreach (var L in longs) if (double.IsNaN(L.Dy[j])) L.Dy[j] = Interp1(L.T, tsA, ysA);
        }
        // Columns with no value on any line copy from the nearest column that was filled in the
        // first loop, preferring the lower index on ties. If no column had data, they become 0.
        for (int j = 0; j < nG; j++)
        {
            if (has[j]) continue;
            int best = -1;
            for (int k = 0; k < nG; k++) if (has[k] && (best < 0 || Math.Abs(k - j) < Math.Abs(best - j))) best = k;
            if (best < 0) { foreach (var L in longs) L.Dy[j] = 0; continue; }
            foreach (var L in longs) L.Dy[j] = L.Dy[best];
        }
    }

    static double DyMeasured(List<TLine> longs, int j, double ySrc, double hc)
    {
        TLine? above = null, below = null; double above0 = double.MaxValue, below0 = double.MaxValue;
        foreach (var L in longs)
        {
            if (j >= L.B.Length || double.IsNaN(L.B[j])) continue;
            double yy = L.B[j];
            // This finds the nearest line at or above ySrc and the nearest below it, using B in
            // column j.
            if (yy <= ySrc) { if (ySrc - yy < above0) { above0 = ySrc - yy; above = L; } }
            else { if (yy - ySrc < below0) { below0 = yy - ySrc; below = L; } }
        }
        if (above != null && below != null && above0 < 6 * hc && below0 < 6 * hc)
            return above.Dy[j] + (below.Dy[j] - above.Dy[j]) * above0 / (above0 + below0);
        if (above != null && above0 < 3 * hc && (below == null || below0 >= 6 * hc)) return above.Dy[j];
        if (below != null && below0 < 3 * hc && (above == null || above0 >= 6 * hc)) return below.Dy[j];
        // NaN is returned when neither rule applies, for example when the only close line is
        // between 3*hc and 6*hc away.
        return double.NaN;
    }

    static double DyAtSource(List<TLine> longs, int j, double ySrc)
    {
        // The keys are T+Dy, so the lookup is by position in the source image. DyAtTarget looks up
        // by T instead.
        var keys = longs.Select(L => L.T + L.Dy[j]).ToArray();
        var vals = longs.Select(L => L.Dy[j]).ToArray();
        return Interp1(ySrc, keys, vals);
    }

    static double DyAtTarget(List<TLine> longs, int j, double t)
    {
        var ts = longs.Select(L => L.T).ToArray();
        var dys = longs.Select(L => L.Dy[j]).ToArray();
        return Interp1(t, ts, dys);
    }

    static int LowerBound(int[] a, int v)
    {
        int lo = 0, hi = a.Length;
        // The array must be sorted ascending. This returns the first index whose value is ≥ v, or
        // Length if none is. Example: {2,4,4,7} with v=4 gives 1.
        while (lo < hi) { int m = (lo + hi) >> 1; if (a[m] < v) lo = m + 1; else hi = m; }
        return lo;
    }

    // ---------- dois relevos sobre as linhas visíveis ----------

    /// <summary>
    /// PASSO 1 — retira o relevo no sentido das linhas (ページ対向歪み), por deslocamento
    /// vertical. Em quatro rodadas segue as linhas de texto da imagem já corrigida e acumula
    /// o mapa vertical (janela 70 na primeira rodada, 45 nas seguintes).
    /// </summary>
    static (Mat mapY, Mat img) FlattenSlant(Mat im, CancellationToken ct, Action<int> prog)
    {
        int H = im.Rows, W = im.Cols;
        using var mx = IdX(H, W);
        var my = IdY(H, W);
        var cur = im;
        try
        {
            for (int it = 0; it < 4; it++)
            {
                ct.ThrowIfCancellationRequested();
                // Lines are tracked on the image corrected so far, so each round measures only the
                // slant left over from earlier rounds.
                var rows = TrackLines(TextMask(cur, isGray: false), H, W, 110, 5);
                if (it == 0 && rows.Count < 3) throw new Skip("pouco texto na página para medir a ondulação");
                using var m = BuildMapY(SlopeField(rows, H, W, GS, it == 0 ? 70 : 45), GS, H, W, W / 2.0);
                // The accumulated Y map is resampled through this round's map. The original image
                // is then remapped once with the composed map, so it is not resampled again each
                // round.
                var my2 = RemapLin(my, mx, m);
                my.Dispose(); my = my2;
                var cur2 = RemapImg(im, mx, my);
                // The input image belongs to the caller and is never disposed here. Only
                // intermediate images are.
                if (!ReferenceEquals(cur, im)) cur.Dispose();
                cur = cur2;
                prog((it + 1) * 25);
            }
        }
        catch
        {
            // A cancelled or failed pass releases the map and the image built so far.
            my.Dispose();
            if (!ReferenceEquals(cur, im)) cur.Dispose();
            throw;
        }
        var res = JpegRoundtrip(cur);
        cur.Dispose();
        return (my, res);
    }

    /// <summary>
    /// PASSO 2 — alinha as margens esquerda e direita das linhas (面の高さ歪み), por
    /// deslocamento horizontal. Fica em identidade se houver poucas linhas alinhadas à
    /// esquerda ou se a coluna de texto for estreita demais.
    /// </summary>
    static (Mat mapX, Mat mapY, Mat img) AlignMargins(Mat im, Mat mapY, Mat cur)
    {
        int H = im.Rows, W = im.Cols;
        var mk = TextMask(cur, isGray: false);
        int rgt = (int)(W * 0.93);
        // Columns at and beyond 93% of the width are cleared before profiling.
        for (int r = 0; r < H; r++) Array.Clear(mk, r * W + rgt, W - rgt);
        var prof = new double[H];
        for (int r = 0; r < H; r++) { int sp = 0; int o = r * W; for (int c = 0; c < W; c++) sp += mk[o + c]; prof[r] = sp; }
        prof = Gauss1d(prof, 4, false);
        var lines = new List<(double cy, double x0, double x1)>();
        foreach (int p in FindPeaks(prof, 22, Math.Max(6, prof.Max() * 0.08)))
        {
            var c = new double[W];
            for (int r = Math.Max(p - 10, 0); r < Math.Min(p + 10, H); r++) { int o = r * W; for (int k = 0; k < W; k++) c[k] += mk[o + k]; }
            int d = 0, x0 = -1, x1 = -1; double se = 0;
            for (int k = 0; k < Math.Min(7, W); k++) se += c[k];
            for (int k = 0; k < W; k++)
            {
                // After this update, se sums the column counts c[k-7..k+7]. Any ink in that
                // 15-column window marks column k as covered and extends x0/x1.
                if (k + 7 < W) se += c[k + 7]; if (k - 8 >= 0) se -= c[k - 8];
                if (se > 0.5) { d++; if (x0 < 0) x0 = k; x1 = k; }
            }
            if (d >= 50) lines.Add((p, x0, x1));
        }
        var (laLo, la) = LeftAligned(lines.Select(r => (r.x0, r.x1)).ToList(), W);
        var lab = lines.Where(r => r.x0 < la && r.x0 >= laLo).ToList();
        // With fewer than three left-aligned lines, the result is copies of the inputs with an X
        // map from IdX.
        if (lab.Count < 3) return (IdX(H, W), mapY.Clone(), cur.Clone());
        var lbx0 = lab[0].cy - 1; var lbx1 = lab[^1].cy + 1;
        var lbA = lab.Where(r => r.cy > lbx0 && r.cy < lbx1).ToArray();
        var cy = lbA.Select(r => r.cy).ToArray();
        var x0a = lbA.Select(r => r.x0).ToArray();
        var x1a = lbA.Where((r, i) => okR(i)).Select(r => r.x1).ToArray();
        var cya = lbA.Where((r, i) => okR(i)).Select(r => r.cy).ToArray();
        // A right edge is used only if it is within 45 pixels of the largest right edge among its
        // two neighbours on each side, so short lines do not pull the right margin inward.
        bool okR(int i) { double maxX1 = double.MinValue; for (int k = Math.Max(i - 2, 0); k < Math.Min(i + 3, lbA.Length); k++) maxX1 = Math.Max(maxX1, lbA[k].x1); return lbA[i].x1 >= maxX1 - 45; }
        double ox0 = Median(x0a), ox1b = Median(x1a);
        if (cya.Length < 2 || ox1b - ox0 < W * 0.2) return (IdX(H, W), mapY.Clone(), cur.Clone());
        var keys = new double[H]; for (int r = 0; r < H; r++) keys[r] = r;
        var smx0 = Gauss1d(Interp(keys, cy, x0a), 60, false);
        var smx1 = Gauss1d(Interp(keys, cya, x1a), 60, false);
        var dxF = new float[H * W];
        // em cada linha, as margens medianas [ox0, ox1b] vão às margens suavizadas da linha
        for (int r = 0; r < H; r++)
        {
            // This maps each row linearly: column ox0 goes to smx0[r] and ox1b to smx1[r].
            // Example: ox0=100, ox1b=900, smx0=110, smx1=930 give sc=1.025, so column 500 samples
            // source x=520.
            double sc = (smx1[r] - smx0[r]) / (ox1b - ox0);
            double b0 = smx0[r];
            for (int c = 0; c < W; c++) dxF[r * W + c] = (float)(b0 + (c - ox0) * sc);
        }
        Mat mxB = FromF(dxF, H, W);
        using Mat mapY2 = IdY(H, W);
        // The Y map is resampled through the new X map so the two stay consistent. The original
        // image is then remapped once with both. mxB is returned undisposed for the caller to own.
        var mapYw = RemapLin(mapY, mxB, mapY2);
        using var imB = RemapImg(im, mxB, mapYw);
        return (mxB, mapYw, JpegRoundtrip(imB));
    }
}
