/*
 * Flattens curved text lines in a page image by estimating how far each pixel must move vertically
 * and applying that as remap maps. SurfacePasses repeatedly remaps the working image through the
 * accumulated maps, traces lines on a mask of the result with TracePoints, fits a smooth height
 * grid to them with FitSurface, turns the grid into a per-pixel row map with SurfaceMap and
 * composes that onto the totals. RefineByTracks does a similar two-pass vertical correction built
 * from track and bar lines and a slope field. Both map-building stages compose new maps onto totX
 * and totY instead of resampling an already warped image. LinesConsistency pulls outlying line
 * shapes toward their neighbours and keeps the lines in top-to-bottom order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using OpenCvSharp;

namespace ElbeBex.Processing
{
    /// <summary>
    /// Estágios da superfície do Dewarper (RefineByTracks, TracePoints, FitSurface, SurfaceMap,
    /// SurfacePasses, LinesConsistency).
    /// </summary>
    public static partial class Dewarper
    {
        /// <summary>Correção fina pós-varredura: linhas horizontais dos traços (ratio de declives) sobre o que já está planificado.</summary>
        private static void RefineByTracks(Mat im, ref Mat totX, ref Mat totY, Mat cur0, CancellationToken ct, Action<int> prog)
        {
            // Each pass measures the remaining bend on the image made by the current totX/totY,
            // and the original im is resampled once from the composed maps, so interpolation blur
            // does not build up across passes. cur0 belongs to the caller and is never disposed
            // here.
            int H = im.Rows, W = im.Cols;
            using Mat xId = IdX(H, W);
            Mat cur = cur0;
            try
            {
                for (int pass = 0; pass < 2; pass++)
                {
                    ct.ThrowIfCancellationRequested();
                    // traços dinâmicos (TrackLines) + tracinhos longos isolados (BarLines)
                    var tracks = TrackLines(TextMask(cur, false), H, W, 110, 5);
                    using (var g = Gray(cur)) tracks.AddRange(BarLines(g));
                    var slopes = SlopeField(tracks, H, W, GS, 40.0);
                    using var magY = BuildMapY(slopes, GS, H, W, W / 2.0);
                    // Composition: each output pixel reads the previous total maps at its own
                    // column and at the row magY gives for it. This pushes a correction measured
                    // in flattened coordinates back to coordinates of im. The old maps are
                    // disposed only after both new ones exist.
                    var newX = RemapLin(totX, xId, magY);
                    var newY = RemapLin(totY, xId, magY);
                    totX.Dispose(); totY.Dispose();
                    totX = newX; totY = newY;
                    var next = RemapImg(im, totX, totY);
                    // The guard keeps the caller's cur0 alive while intermediate images from
                    // earlier passes are released.
                    if (!ReferenceEquals(cur, cur0)) cur.Dispose();
                    cur = next;
                    // Reports 50 after the first pass and 100 after the second.
                    prog((pass + 1) * 50);
                }
            }
            finally
            {
                // The last image is only used to trace the next pass, so it is released here, also
                // when a pass is cancelled; the result returned to the caller is the pair of maps.
                if (!ReferenceEquals(cur, cur0)) cur.Dispose();
            }
        }

        /// <summary>
        /// Follows lines across the mask m (nonzero pixels count) and returns each as (column, row)
        /// points at fixed sample columns. Seeds are peaks of the row profile in three vertical
        /// bands. Each seed is tracked right, then left, with a predicted slope, and the strip it
        /// covers is marked claimed so seeds of the same line from other bands are dropped.
        /// </summary>
        private static List<(double, double)[]> TracePoints(byte[] m, int H, int W, double Lm)
        {
            var xs_list = new List<int>();
            // Sample columns every 40 px, 50 px clear of each edge; for W=1000 that is 50, 90, …,
            // 930, which is 23 columns.
            for (int x = 50; x < W - 50; x += 40) xs_list.Add(x);
            int[] xs = xs_list.ToArray();

            var seeds = new List<(int r, int cCtr)>();
            // Three seed bands sit just right of the left margin Lm, in the middle of the page and
            // in its right part. Each pairs a column range for the row profile with the column
            // where tracing starts.
            foreach (var (v0, v1, cCtr) in new[] { (Lm + 10, Lm + 130, Lm + 70), (0.42 * W, 0.61 * W, 0.5 * W), (0.75 * W, 0.92 * W, 0.83 * W) })
            {
                int v0i = (int)v0, v1i = (int)v1;
                // c1 is kept above c0, so a band squeezed against the right edge still has at
                // least one column.
                int c0 = Math.Clamp(v0i, 0, W - 1), c1 = Math.Clamp(v1i, c0 + 1, W);
                foreach (int p in FindPeaks(Gauss1d(ColBandProfile(m, H, W, c0, c1), 3.0, false), 24.0, 8.0))
                    seeds.Add((p, (int)cCtr));
            }

            var found = new List<(double, double)[]>();
            var claimed = new bool[H * W];           // extensão de linha já traçada (sem duplicar)
            var samp = new List<int>(512);
            foreach (var (rGuess, cStart) in seeds)
            {
                int sc = 0; double sd = double.MaxValue;                     // ponto de partida ≈ coluna da semente
                // Starts at the sample column nearest the seed; with the xs above and a seed at
                // 500, 490 (distance 10) wins over 530.
                for (int k = 0; k < xs.Length; k++) { double dd = Math.Abs(xs[k] - cStart); if (dd < sd) { sd = dd; sc = k; } }
                // Only the starting point is checked against claimed pixels, so a seed that lands
                // inside an already traced line is skipped.
                if (rGuess < 0 || rGuess >= H || claimed[rGuess * W + xs[sc]]) continue;

                var ys = Enumerable.Repeat(double.NaN, xs.Length).ToArray();
                // varre para a direita (+1) e depois para a esquerda (-1)
                foreach (int dir in new[] { +1, -1 })
                {
                    double curRow = rGuess, curCol = xs[sc], slope = 0; int nVal = 0;
                    // The right sweep includes the start column. The left sweep begins one column
                    // left of it, again from the seed row with zero slope.
                    for (int j = (dir == 1 ? sc : sc - 1); j >= 0 && j < xs.Length; j += dir)
                    {
                        double col = xs[j];
                        double rowPred = curRow + slope * (col - curCol);
                        // The search window is 29 rows centred on the predicted row and up to 100
                        // columns wide, wider than the 40 px step, so neighbouring windows
                        // overlap.
                        int pr = (int)Math.Round(rowPred) - 14, pr1 = (int)Math.Round(rowPred) + 14 + 1;
                        int pc = Math.Max((int)col - 50, 0), pc1 = Math.Min((int)col + 50, W);
                        pr = Math.Max(pr, 0); pr1 = Math.Min(pr1, H);
                        if (pr >= pr1) continue;
                        samp.Clear();
                        // Collects the row offset of every nonzero pixel in the window. Their
                        // median becomes the line's row there, which keeps a few stray marks above
                        // or below from moving it.
                        for (int r = pr; r < pr1; r++) { int rb = r * W; for (int c = pc; c < pc1; c++) if (m[rb + c] != 0) samp.Add(r - pr); }
                        // Windows with fewer than 25 pixels, or whose median is more than 6 rows
                        // from the prediction, leave the point as NaN. curRow and curCol then stay
                        // put, so the next prediction extrapolates across the gap.
                        if (samp.Count < 25) continue;
                        double refined = MedianInt(samp) + pr;
                        if (Math.Abs(refined - rowPred) > 6) continue;
                        ys[j] = refined;
                        if (nVal > 0 && col != curCol)
                        {
                            double s_new = (refined - curRow) / (col - curCol);
                            // The first measured step sets the slope outright. Later steps blend
                            // 60% of the old slope with 40% of the new one, which damps jitter.
                            slope = (nVal == 1) ? s_new : 0.6 * slope + 0.4 * s_new;
                        }
                        curRow = refined; curCol = col; nVal++;
                    }
                }
                int[] valid = Enumerable.Range(0, xs.Length).Where(j => !double.IsNaN(ys[j])).ToArray();
                // Lines with fewer than four found points are dropped and claim nothing.
                if (valid.Length < 4) continue;
                // Marks 17 rows and 2·ExtHalf columns around each accepted point as claimed.
                foreach (int j in valid)
                {
                    int cr = (int)ys[j]; int xc = xs[j];
                    for (int rr = Math.Max(cr - 8, 0); rr < Math.Min(cr + 9, H); rr++)
                        for (int cc = Math.Max(xc - ExtHalf, 0); cc < Math.Min(xc + ExtHalf, W); cc++)
                            claimed[rr * W + cc] = true;
                }
                found.Add(valid.Select(j => ((double)xs[j], ys[j])).ToArray());
            }
            return found;
        }

        /// <summary>Ajuste robusto (CGLS + pesos de Huber) de uma grelha bilinear de alturas às linhas traçadas, com um deslocamento por linha. Retorna a grelha e o passo.</summary>
        private static (double[,] F, int Gx, int Gy) FitSurface(List<(double, double)[]> lines, int H, int W,
            double lam, double refX, int gx = 40, int gy = 80, int iters = 5)
        {
            // Each traced point is modelled as its line's offset plus a bilinear height surface F,
            // so F holds the bend and the offsets hold each line's flat row. The grid has one node
            // every gx columns and every gy rows, plus two spare nodes per axis; W=1000, H=1400
            // with the defaults gives 27 × 19 nodes.
            int nx = W / gx + 2, ny = H / gy + 2;
            int nCol = nx * ny, nLin = lines.Count;
            int nVar = nCol + nLin;                               // F (colunas) + offsets (linhas)

            var oIdx = new List<int[]>(); var oVal = new List<double[]>(); var oTargets = new List<double>();
            for (int i = 0; i < nLin; i++)
                foreach (var (Lx, Ly) in lines[i])
                {
                    // For point (490, 300): fu is 12.25 and fv is 3.75, giving weights 0.1875,
                    // 0.0625, 0.5625 and 0.1875 on the four nodes (summing to 1), plus 1 on the
                    // line's offset. Points whose cell lies outside the grid are dropped.
                    double fu = Lx / gx, fv = Ly / gy;
                    int iu = (int)fu, iv = (int)fv;
                    double du = fu - iu, dv = fv - iv;
                    if (iu + 1 >= nx || iv + 1 >= ny || iu < 0 || iv < 0) continue;
                    oIdx.Add(new[] { iv * nx + iu, iv * nx + iu + 1, (iv + 1) * nx + iu, (iv + 1) * nx + iu + 1, nCol + i });
                    oVal.Add(new[] { (1 - du) * (1 - dv), du * (1 - dv), (1 - du) * dv, du * dv, 1.0 });
                    oTargets.Add(Ly);
                }
            int nObs = oTargets.Count;

            var rIdx = new List<int[]>(); var rVal = new List<double[]>();
            int Id(int ix, int iy) => iy * nx + ix;
            // Smoothness rows are second differences of F along each grid row and each grid
            // column; Apply scales them by lam.
            for (int iy = 0; iy < ny; iy++)
                for (int ix = 1; ix < nx - 1; ix++) { rIdx.Add(new[] { Id(ix - 1, iy), Id(ix, iy), Id(ix + 1, iy) }); rVal.Add(new[] { 1.0, -2, 1 }); }
            for (int iy = 1; iy < ny - 1; iy++)
                for (int ix = 0; ix < nx; ix++) { rIdx.Add(new[] { Id(ix, iy - 1), Id(ix, iy), Id(ix, iy + 1) }); rVal.Add(new[] { 1.0, -2, 1 }); }
            int ixRef = Math.Clamp((int)Math.Round(refX / gx), 0, nx - 1);
            // Pins F to zero along the grid column nearest refX with weight 10·lam. This measures
            // the bend relative to that column and removes the constant that a line offset could
            // otherwise trade with F.
            for (int iy = 0; iy < ny; iy++) { rIdx.Add(new[] { Id(ixRef, iy) }); rVal.Add(new[] { 10.0 }); }
            int nR = rIdx.Count;

            var wts = Enumerable.Repeat(1.0, nObs).ToArray();
            var x0 = new double[nVar];
            // Starts from a flat surface, with each offset at the mean row of its line.
            for (int i = 0; i < nLin; i++) x0[nCol + i] = lines[i].Average(p => p.Item2);

            int nRow = nObs + nR;
            var res = new double[nObs]; var Zz = new double[nRow];
            var rhs = new double[nRow]; var r = new double[nVar]; var pv = new double[nVar];

            for (int it = 0; it < iters; it++)
            {
                // Apply multiplies by the stacked system [diag(wts)·A; lam·S], and ApplyT
                // multiplies by its transpose. Both read wts, so they see the weights updated at
                // the end of each outer iteration.
                void Apply(double[] xv, double[] outv)
                {
                    for (int i = 0; i < nObs; i++)
                    {
                        double s = 0; var ix = oIdx[i]; var vv = oVal[i];
                        for (int k = 0; k < ix.Length; k++) s += vv[k] * xv[ix[k]];
                        outv[i] = wts[i] * s;
                    }
                    for (int i = 0; i < nR; i++)
                    {
                        double s = 0; var ix = rIdx[i]; var vv = rVal[i];
                        for (int k = 0; k < ix.Length; k++) s += vv[k] * xv[ix[k]];
                        outv[nObs + i] = lam * s;
                    }
                }
                void ApplyT(double[] rvv, double[] outv)
                {
                    Array.Clear(outv, 0, outv.Length);
                    for (int i = 0; i < nObs; i++)
                    {
                        double q = wts[i] * rvv[i];
                        if (q == 0) continue;
                        var ix = oIdx[i]; var vv = oVal[i];
                        for (int k = 0; k < ix.Length; k++) outv[ix[k]] += vv[k] * q;
                    }
                    for (int i = 0; i < nR; i++)
                    {
                        double q = lam * rvv[nObs + i];
                        if (q == 0) continue;
                        var ix = rIdx[i]; var vv = rVal[i];
                        for (int k = 0; k < ix.Length; k++) outv[ix[k]] += vv[k] * q;
                    }
                }

                Apply(x0, Zz);
                // rhs is the residual of the current x0, so CGLS solves for a correction and adds
                // it to x0 in place; each outer iteration warm-starts from the previous solution.
                for (int i = 0; i < nObs; i++) rhs[i] = wts[i] * oTargets[i] - Zz[i];
                for (int i = 0; i < nR; i++) rhs[nObs + i] = -Zz[nObs + i];

                // CGLS (min ||diag(w)(Ax−y)||² + λ²·||Sx||²) a partir do x atual
                ApplyT(rhs, r);
                Array.Copy(r, pv, nVar);
                double gamma = r.Sum(v => v * v);
                double gamma_init = gamma;
                // Stops after 4000 steps; when the normal-equation residual drops below
                // 1e-18·max(1, start) or below 1e-14 of its start; or when the search direction
                // maps to zero.
                for (int k = 0; k < 4000 && gamma > 1e-18 * Math.Max(1.0, gamma_init); k++)
                {
                    Apply(pv, Zz);
                    double mq = 0; for (int i = 0; i < nRow; i++) mq += Zz[i] * Zz[i];
                    if (mq <= 0) break;
                    double alpha = gamma / mq;
                    for (int i = 0; i < nVar; i++) x0[i] += alpha * pv[i];
                    for (int i = 0; i < nRow; i++) rhs[i] -= alpha * Zz[i];
                    ApplyT(rhs, r);
                    double gam = 0; for (int i = 0; i < nVar; i++) gam += r[i] * r[i];
                    if (gam < 1e-14 * gamma_init) { gamma = gam; break; }
                    double beta = gam / gamma; gamma = gam;
                    for (int i = 0; i < nVar; i++) pv[i] = r[i] + beta * pv[i];
                }

                // pesos de Huber
                for (int i = 0; i < nObs; i++)
                {
                    double s = 0; var ix = oIdx[i]; var vv = oVal[i];
                    for (int k = 0; k < ix.Length; k++) s += vv[k] * x0[ix[k]];
                    res[i] = s - oTargets[i];
                }
                // Residuals up to 3 px keep weight 1 and larger ones get 3/|r|; a 6 px miss gets
                // weight 0.5 on its row in the next iteration.
                for (int i = 0; i < nObs; i++) { double ar = Math.Abs(res[i]); wts[i] = ar <= 3.0 ? 1.0 : 3.0 / Math.Max(ar, 1e-6); }
            }

            var F = new double[ny, nx];
            for (int iy = 0; iy < ny; iy++)
                for (int ix = 0; ix < nx; ix++)
                    F[iy, ix] = x0[iy * nx + ix];
            return (F, gx, gy);
        }

        /// <summary>Mapa de remapeamento: para cada pixel de saída a coordenada (u', v') de onde puxar.</summary>
        private static Mat SurfaceMap(double[,] f, int gx, int gy, int H, int W, int colStep = 8)
        {
            // F is evaluated only every colStep output columns and interpolated between them;
            // W=1000 with colStep 8 gives 125 coarse columns.
            int nyC = f.GetLength(0), nxC = f.GetLength(1);
            int nOutCols = (W + colStep - 1) / colStep;

            var vOut = new float[H * nOutCols];
            var downCol = new double[H];
            var yGrid = new double[H];
            for (int i = 0; i < H; i++) yGrid[i] = i;

            for (int jC = 0; jC < nOutCols; jC++)
            {
                double xp = (double)(jC * colStep) / gx;
                int x0 = (int)Math.Floor(xp); double dx = xp - x0;
                // Indices are clamped to the last node, so past the grid the last node column or
                // row supplies the value.
                int x1 = Math.Min(x0 + 1, nxC - 1); x0 = Math.Min(x0, nxC - 1);

                double prev = double.MinValue;
                for (int y = 0; y < H; y++)
                {
                    double yp = (double)y / gy;
                    int y0 = (int)Math.Floor(yp); double dy = yp - y0;
                    int y1 = Math.Min(y0 + 1, nyC - 1); y0 = Math.Min(y0, nyC - 1);
                    double s = f[y0, x0] * (1 - dx) * (1 - dy) + f[y0, x1] * dx * (1 - dy)
                             + f[y1, x0] * (1 - dx) * dy + f[y1, x1] * dx * dy;
                    // downCol is where source row y lands (y minus its bend). The running maximum
                    // keeps it non-decreasing down each column, so the remap can never fold or
                    // reverse text order even where the fitted surface bends faster than one pixel
                    // per row.
                    prev = Math.Max(prev, y - s);              // ajuste de rastreamento (monotônico)
                    downCol[y] = prev;
                }
                // Interpolating with downCol as the abscissa inverts it: for each output row, the
                // source row that lands there (y plus the bend), as a float column per output column.
                var vs = Interp(yGrid, downCol, yGrid);
                for (int y = 0; y < H; y++) vOut[y * nOutCols + jC] = (float)vs[y];
            }

            using var vMap = FromF(vOut, H, nOutCols);
            var vFull = new float[H * W]; var ufull = new float[H * W];
            for (int y = 0; y < H; y++)
                for (int x = 0; x < W; x++)
                {
                    int k = y * W + x;
                    // Coarse column for each output pixel is x/colStep, clamped so x=996 (124.5)
                    // reads column 124 instead of reaching past the end; rows map to themselves.
                    vFull[k] = Math.Min((float)x / colStep, nOutCols - 1);
                    ufull[k] = y;
                }
            using var xMap = FromF(vFull, H, W);
            using var uMap = FromF(ufull, H, W);
            // Returns an H×W map of source rows. SurfacePasses pairs it with an identity column
            // map, so this surface moves pixels only vertically.
            return RemapLin(vMap, xMap, uMap);
        }

        /// <summary>
        /// Runs up to nPass rounds of trace, fit and compose on work and returns the accumulated
        /// column and row maps, which the caller then owns. Each round fits only the bend left
        /// after the earlier rounds.
        /// </summary>
        private static (Mat, Mat) SurfacePasses(Mat work, int nPass, double lam, CancellationToken ct)
        {
            int H = work.Rows, W = work.Cols;
            Mat totX = IdX(H, W), totY = IdY(H, W);
            // On any exception, cancellation included, both maps are disposed before rethrowing.
            try
            {
                for (int pass = 0; pass < nPass; pass++)
                {
                    ct.ThrowIfCancellationRequested();
                    using var cur = RemapImg(work, totX, totY);
                    var mp = TextMask(cur, false);
                    double LmAuto = AutoLeftMargin(mp, H, W);
                    var pts = TracePoints(mp, H, W, LmAuto);
                    // With fewer than 3 lines or 60 points in total, the first round throws Skip
                    // because there is nothing to fit. Later rounds keep the maps gathered so far.
                    if (pts.Count < 3 || pts.Sum(l => l.Length) < 60)
                    {
                        if (pass == 0) throw new Skip("poucas linhas de texto para a superfície");
                        break;
                    }
                    // Rounds after the first use half the smoothing weight, so the smaller
                    // remaining bend can follow finer detail.
                    double lamNow = pass == 0 ? lam : lam * 0.5;
                    // The reference column, where the bend is pinned to zero, is the page centre.
                    var (F, gx, gy) = FitSurface(pts, H, W, lamNow, 0.5 * W, 40, 80, 5);
                    using var magS = SurfaceMap(F, gx, gy, H, W, 8);
                    using var xIdS = IdX(H, W);
                    var newX = RemapLin(totX, xIdS, magS);
                    var newY = RemapLin(totY, xIdS, magS);
                    totX.Dispose(); totY.Dispose();
                    totX = newX; totY = newY;
                }
                return (totX, totY);
            }
            catch { totX.Dispose(); totY.Dispose(); throw; }
        }

        /// <summary>
        /// Corrects each line's rows at the shared columns xs from up to K neighbours on each side,
        /// then enforces vertical order, changing Ys and YMid in place. List order is treated as
        /// top-to-bottom order.
        /// </summary>
        private static void LinesConsistency(List<Line> L, double[] xs, double refX, double sc,
            int K = 3, double tol = 7.0, double maxDist = 250.0)
        {
            int nL = L.Count, m = xs.Length;
            // Tolerances scale with sc but never drop below half their base value; sc=2 gives tol
            // 14 and maxDist 500, and sc=0.3 gives 3.5 and 125.
            tol *= Math.Max(0.5, sc);
            maxDist *= Math.Max(0.5, sc);
            int jref = 0; double bd = double.MaxValue;
            for (int j = 0; j < m; j++) { double dd = Math.Abs(xs[j] - refX); if (dd < bd) { bd = dd; jref = j; } }
            // T holds each line's mid height; it is used both for the neighbour distance test and
            // for the ordering gap.
            var T = L.Select(ln => ln.YMid).ToArray();
            // alturas relativas à coluna de referência
            var Y0 = L.Select(ln => ln.Ys.Select(y => y - ln.Ys[jref]).ToArray()).ToArray();
            var OK = L.Select(ln => ln.Ok).ToArray();
            var outS = new double[nL][];
            for (int i = 0; i < nL; i++)
            {
                outS[i] = (double[])L[i].Ys.Clone();
                // Neighbours are lines within K positions in the list whose mid heights lie within
                // maxDist; at least two are needed.
                var nb = Enumerable.Range(Math.Max(0, i - K), Math.Min(nL, i + K + 1) - Math.Max(0, i - K))
                                   .Where(q => q != i && Math.Abs(T[q] - T[i]) <= maxDist).ToList();
                if (nb.Count < 2) continue;

                var outp = (double[])Y0[i].Clone();
                bool changed = false;
                var vals = new List<double>();
                for (int j = 0; j < m; j++)
                {
                    vals.Clear();
                    // Shapes are compared relative to each line's reference column, so neighbours
                    // at different heights can vote. Y0 and OK are never updated, so a line
                    // corrected earlier does not sway later ones.
                    foreach (int q in nb) if (OK[q][j]) vals.Add(Y0[q][j]);
                    if (vals.Count < 2) continue;
                    double med = Median(vals.ToArray());
                    // A column takes the neighbours' median when it is not marked ok or differs
                    // from that median by more than tol.
                    if (!OK[i][j] || Math.Abs(Y0[i][j] - med) > tol) { outp[j] = med; changed = true; }
                }
                if (changed)
                {
                    double y0 = L[i].Ys[jref];
                    // The corrected shape is shifted back to the line's own row at the reference
                    // column and lightly smoothed.
                    outS[i] = Gauss1d(outp.Select(v => v + y0).ToArray(), 1.0, true);
                }
            }
            for (int i = 1; i < nL; i++)
            {
                double gap = Math.Max(4.0, 0.5 * (T[i] - T[i - 1]));
                // Each line is pushed down to stay at least gap below the previous, already
                // adjusted line. With mid heights 100 and 130 the gap is 15, so a point at 210
                // under a neighbour at 200 becomes 215.
                for (int j = 0; j < m; j++) outS[i][j] = Math.Max(outS[i][j], outS[i - 1][j] + gap);
            }
            // YMid is recomputed at refX from the corrected rows.
            for (int i = 0; i < nL; i++) { L[i].Ys = outS[i]; L[i].YMid = Interp1(refX, xs, outS[i]); }
        }
    }
}
