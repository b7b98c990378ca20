using OpenCvSharp;

namespace ElbeBex.Processing;

/// <summary>Retificação de folhas (dewarping) por análise das linhas de texto em vez dos
/// bordos da própria página.</summary>
public static partial class Dewarper
{
    static (Mat lin, Mat grid, Rect crop, int nLinhas) LineModel(Mat im, CancellationToken ct)
    {
        int H = im.Rows, W = im.Cols, nG = W / GS + 2;

        // 1. componentes de texto: threshold adaptativo seguido de componentes conexas
        using var gray = Gray(im);
        using var thr = new Mat();
        // Inverted threshold, so ink is 255. Block size 41 and offset 25 set how dark a pixel must
        // be relative to its neighbourhood.
        Cv2.AdaptiveThreshold(gray, thr, 255, AdaptiveThresholdTypes.MeanC, ThresholdTypes.BinaryInv, 41, 25);
        using var lab = new Mat();
        using var sts = new Mat();
        using var cent = new Mat();
        int nc = Cv2.ConnectedComponentsWithStats(thr, lab, sts, cent, PixelConnectivity.Connectivity8, MatType.CV_32S);

        var sInt = GetInts(sts);
        var all = new List<Comp>();
        // Label 0 is the background, so the loop starts at 1.
        for (int i = 1; i < nc; i++)
        {
            // Each row of stats holds 5 ints: left, top, width, height, area.
            int w = sInt[i * 5 + 2], h = sInt[i * 5 + 3], a = sInt[i * 5 + 4];
            // Keeps only text-sized blobs. Rules, pictures and specks are left out.
            if (h >= 8 && h <= 90 && w <= 150 && a >= 15)
                all.Add(new Comp { X = sInt[i * 5], Y = sInt[i * 5 + 1], W = w, H = h });
        }
        // Below 60 components, the line statistics that follow would be unreliable.
        if (all.Count < 60) throw new Skip("pouco texto na página para medir a ondulação");

        double hc = Median(all.Select(c => (double)c.H).ToArray());

        // 2. componentes coladas ao canto superior esquerdo e mais baixas que o texto são
        //    descartadas; as restantes ficam ordenadas por X
        var cs = all.Where(c => !(c.X == 0 && c.Y <= 2 && c.H < 0.68 * hc))
            .OrderBy(c => c.X).ToList();
        ct.ThrowIfCancellationRequested();

        // 3. sucessor de cada componente: a vizinha à direita, na mesma linha de base, com
        //    menor custo (afastamento + desnível). Pesquisa por bisecção sobre o array ordenado
        int N = cs.Count;
        var succ = Enumerable.Repeat(-1, N).ToArray();
        var succC = new double[N];
        var pred = Enumerable.Repeat(-1, N).ToArray();
        var best = Enumerable.Repeat(double.MaxValue, N).ToArray();
        var xs = cs.Select(c => c.X).ToArray();

        for (int k = 0; k < N; k++)
        {
            var L = cs[k];
            // The search window in X is relative to L's right edge. With hc = 20 and that edge at
            // 100, candidates start from X 88 up to X 180, so a small overlap is allowed.
            double lo = L.X + L.W - 0.6 * hc, hi = L.X + L.W + 4 * hc;
            int j0 = LowerBound(xs, (int)Math.Floor(lo));
            int j = -1;
            double jc = double.MaxValue;
            for (int m = j0; m < N && cs[m].X <= hi; m++)
            {
                if (m == k) continue;
                var R = cs[m];
                // só vizinhas cujo centro fica à direita
                if (R.Cx <= L.Cx + 0.2 * hc) continue;
                double gap = Math.Max(0, R.X - (L.X + L.W));
                // Short components, such as punctuation or marks, only link when the gap is at
                // most 1.5*hc.
                bool isShort = Math.Min(L.H, R.H) < 0.7 * hc;
                // componentes baixas só se ligam de perto
                if (isShort && gap > 1.5 * hc) continue;
                double tol = LinePlateau * Math.Min(gap, 1.5 * hc);
                // The vertical overlap must reach 40% of the smaller height. The tolerance grows
                // with the gap, capped at 1.5*hc.
                if (Math.Min(L.Bottom, R.Bottom) - Math.Max(L.Y, R.Y)
                    < 0.4 * Math.Min(L.H, R.H) - tol) continue;
                double dLB = Math.Abs(L.Bottom - R.Bottom);
                double dVC = Math.Abs((L.Y + L.Bottom) - (R.Y + R.Bottom)) / 2.0;
                if (Math.Min(dLB, dVC) > 0.6 * hc) continue;
                // Vertical misalignment weighs three times as much as the gap. With gap 10,
                // misalignment 4 and hc 20: 0.5 + 0.6 = 1.1.
                double cost = gap / hc + 3.0 * Math.Min(dLB, dVC) / hc;
                if (cost < jc) { jc = cost; j = m; }
            }
            if (j >= 0) { succ[k] = j; succC[k] = jc; }
        }

        // 4. emparelhamento mútuo mais próximo e extração de cadeias rectas
        for (int k = 0; k < N; k++)
            if (succ[k] >= 0 && succC[k] < best[succ[k]])
            {
                // A cheaper claimant takes over the target. The old predecessor loses its link, so
                // each component keeps at most one incoming link: the cheapest.
                if (pred[succ[k]] >= 0) succ[pred[succ[k]]] = -1;
                pred[succ[k]] = k; best[succ[k]] = succC[k];
            }
        // Drop any link that was not confirmed as the target's best. Only mutual pairs remain, and
        // the chains become simple lists with no branches.
        for (int k = 0; k < N; k++)
            if (succ[k] >= 0 && pred[succ[k]] != k) succ[k] = -1;

        var lines = new List<TLine>();
        for (int k = 0; k < N; k++)
        {
            // Chains start only at components with no predecessor. Unlinked components form
            // one-item chains that the size test rejects.
            if (pred[k] >= 0) continue;
            var tl = new TLine();
            for (int j = k; j >= 0; j = succ[j]) tl.C.Add(cs[j]);
            // A chain needs at least 5 components and must span 6*hc. With hc = 20 that is 120
            // pixels from the first left edge to the last right edge.
            if (tl.C.Count >= 5 && tl.C[^1].X + tl.C[^1].W - tl.C[0].X >= 6 * hc)
                lines.Add(tl);
        }
        if (lines.Count < 3) throw new Skip("poucas linhas de texto para planificar");
        ct.ThrowIfCancellationRequested();

        double sig = 2 * hc;

        // linha de base de uma cadeia: em cada coluna da grelha, recta ponderada (gaussiana de
        // largura sig) pelos pés das letras; pés longe da mediana local (descendentes, marcas) ficam de fora
        void FitLine(TLine t)
        {
            var feet = t.C.Where(c => Math.Abs(c.Bottom - Median(t.C.Where(d => Math.Abs(d.Cx - c.Cx) <= sig)
                .Select(d => (double)d.Bottom).ToArray())) <= LinePlateau * hc).ToList();
            t.X0 = t.C.Min(c => c.X); t.X1 = t.C.Max(c => c.X + c.W);
            t.B = Enumerable.Repeat(double.NaN, nG).ToArray();
            for (int j = 0; j < nG && feet.Count > 0; j++)
            {
                double x = j * GS;
                if (x < feet.Min(c => c.Cx) || x > feet.Max(c => c.Cx)) continue;
                double sw = 0, sx = 0, sy = 0, sxx = 0, sxy = 0;
                foreach (var c in feet)
                {
                    double dx = c.Cx - x, w = Math.Exp(-0.5 * dx * dx / (sig * sig));
                    sw += w; sx += w * dx; sy += w * c.Bottom; sxx += w * dx * dx; sxy += w * dx * c.Bottom;
                }
                double den = sw * sxx - sx * sx;
                t.B[j] = den > 1e-9 ? (sy * sxx - sx * sxy) / den : sy / sw;
            }
            t.Long = t.X1 - t.X0 >= 6 * hc;
        }

        // 5. marcas soltas nos extremos das cadeias saem antes de ajustar cada linha
        foreach (var t in lines) t.C = DropEndMarks(t.C, hc);
        foreach (var t in lines) FitLine(t);

        // 6. junta os fragmentos da mesma linha de texto
        lines = lines.Where(t => t.Covered >= 3).ToList();
        lines = JoinPieces(lines, nG, hc);

        // 6b. segue as cadeias até aos seus extremos; se alguma mudou, volta a ajustá-las
        if (TraceEnds(lines, cs, hc))
            foreach (var t in lines) if (t.C.Count > 0) FitLine(t);

        lines = lines.Where(t => t.Long).ToList();

        // 6c. fitas escuras horizontais entram como linhas gráficas, ajustadas por polinómio
        foreach (var band in ThinBars(gray, hc))
        {
            var (bxs, bys) = band;
            var tb = new TLine
            {
                Graphic = true,
                B = Enumerable.Repeat(double.NaN, nG).ToArray(),
                X0 = bxs.Min(), X1 = bxs.Max(),
                Up = 0.8 * hc, Down = 0.8 * hc,
            };
            var fit = Fit(bxs, bys, 3);
            for (int j = 0; j < nG; j++)
            {
                double x = j * GS;
                if (x < tb.X0 + hc || x > tb.X1 - hc) continue;
                tb.B[j] = fit != null ? fit.Val(x) : Interp1(x, bxs, bys);
            }
            if (tb.Covered >= 3) lines.Add(tb);
        }

        // 7. faixa central do texto (35–65% entre os percentis 3 e 97 em x): as linhas que a
        //    cobrem por inteiro são longas e a sua altura média é o T de referência
        double[] cxs = cs.Select(c => c.Cx).OrderBy(v => v).ToArray();
        double c1 = Percentile(cxs, 3), c2 = Percentile(cxs, 97);
        // v1 and v2 are grid column indices. With c1 = 100 and c2 = 1700: v1 = round(660/16) = 41
        // and v2 = round(1140/16) = 71.
        int v1 = (int)Math.Round((c1 + 0.35 * (c2 - c1)) / GS);
        int v2 = (int)Math.Round((c1 + 0.65 * (c2 - c1)) / GS);
        foreach (var t in lines)
        {
            // A line counts as long only if it has a value in every column of the central band. T
            // is then the mean baseline over that band.
            t.Long = Enumerable.Range(v1, v2 - v1 + 1).All(j => !double.IsNaN(t.B[j]));
            if (t.Long) t.T = Enumerable.Range(v1, v2 - v1 + 1).Average(j => t.B[j]);
        }

        var graded = lines.Where(t => t.Long).OrderBy(t => t.T).ToList();
        graded = Monotone(graded, v1, v2, hc);
        if (graded.Count < 3) throw new Skip("poucas linhas de texto longas para medir a ondulação");

        foreach (var t in graded)
            t.Dy = t.B.Select(v => double.IsNaN(v) ? double.NaN : v - t.T).ToArray();
        FillDy(graded, nG);

        // 8. base de medida: as linhas longas, para estimar o desvio das outras
        var src = graded.Where(t => t.Long).ToList();
        // If fewer than two long lines exist, all graded lines serve as the reference.
        if (src.Count < 2) src = graded;

        // 9. estende cada linha até aos bordos da grelha
        foreach (var t in graded)
        {
            int first = Array.FindIndex(t.B, v => !double.IsNaN(v));
            int last = Array.FindLastIndex(t.B, v => !double.IsNaN(v));
            if (first >= 0) ExtendEnds(t, first, last, nG, null);
        }

        // 10. T das restantes linhas: mediana da altura medida menos o desvio estimado
        var declared = lines.Where(t => t.Declared).ToList();
        foreach (var t in declared)
        {
            var ms = new List<double>();
            for (int j = 0; j < nG; j++)
            {
                if (double.IsNaN(t.B[j])) continue;
                double m = DyMeasured(graded, j, t.B[j], hc);
                if (!double.IsNaN(m)) ms.Add(t.B[j] - m);
            }
            // With fewer than 3 measured deviations, the median is too weak, so T is recomputed
            // from the reference lines alone.
            if (ms.Count < 3)
            {
                // poucas medidas: recorre ao desvio das linhas de base
                ms.Clear();
                for (int j = 0; j < nG; j++)
                    if (!double.IsNaN(t.B[j])) ms.Add(t.B[j] - DyAtSource(src, j, t.B[j]));
            }
            t.T = Median(ms.ToArray());
        }
        var lns = graded.Concat(declared).OrderBy(t => t.T).ToList();

        // 10b. linhas vizinhas com T próximo: uma fita gráfica funde-se com a linha de texto
        //      ao lado; duas linhas de texto juntam-se se quase não se sobrepõem, senão fica
        //      a que cobre mais colunas
        var merged = new List<TLine>();
        foreach (var t in lns)
        {
            var prev = merged.Count > 0 ? merged[^1] : null;
            // Exactly one of the pair is a graphic band, and their T values are within hc.
            if (prev != null && (t.Graphic || prev.Graphic) && !(t.Graphic && prev.Graphic)
                && Math.Abs(t.T - prev.T) < hc)
            {
                var tl = prev.Graphic ? t : prev;
                var cb = prev.Graphic ? prev : t;
                double off = cb.T - tl.T;
                // afastamento medido entre a linha e a fita; fora da fita (até 8 colunas) esta é
                // prolongada pela inclinação dos seus últimos pontos
                var gridC = Enumerable.Range(0, nG).Where(j => !double.IsNaN(cb.B[j])).ToArray();
                if (gridC.Length >= 4)
                {
                    var asc = new List<double>();
                    for (int j = 0; j < nG; j++)
                    {
                        if (double.IsNaN(tl.B[j]) || gridC.Min(c => Math.Abs(c - j)) > 8) continue;
                        double ycb;
                        if (!double.IsNaN(cb.B[j])) ycb = cb.B[j];
                        else
                        {
                            // Beyond the band, its height is extrapolated from the slope across up
                            // to six measured columns on that side.
                            var idx = (j < gridC[0] ? gridC.Take(6) : gridC.Skip(Math.Max(0, gridC.Length - 6))).ToArray();
                            double slope = (cb.B[idx[^1]] - cb.B[idx[0]]) / Math.Max(1, idx[^1] - idx[0]);
                            int anchor = j < gridC[0] ? gridC[0] : gridC[^1];
                            ycb = cb.B[anchor] + slope * (j - anchor);
                        }
                        asc.Add(ycb - tl.B[j]);
                    }
                    // The measured offset replaces the T difference only if it lies between
                    // -0.5*hc and hc.
                    if (asc.Count >= 3) { double av = Median(asc.ToArray()); if (av > -0.5 * hc && av < 1.0 * hc) off = av; }
                }
                // Over repeated merges, the largest offset below the line is kept.
                tl.UnderOff = double.IsNaN(tl.UnderOff) ? off : Math.Max(tl.UnderOff, off);
                for (int j = 0; j < nG; j++)
                    if (double.IsNaN(tl.B[j]) && !double.IsNaN(cb.B[j])) tl.B[j] = cb.B[j] - off;
                tl.X0 = Math.Min(tl.X0, cb.X0); tl.X1 = Math.Max(tl.X1, cb.X1);
                if (tl.Long && tl.Dy.Length == nG)
                    for (int j = 0; j < nG; j++)
                        if (!double.IsNaN(tl.B[j])) tl.Dy[j] = tl.B[j] - tl.T;
                merged[^1] = tl; continue;
            }
            if (prev != null && Math.Abs(t.T - prev.T) < 0.5 * hc)
            {
                if (Enumerable.Range(0, nG).Count(j => !double.IsNaN(t.B[j]) && !double.IsNaN(prev.B[j])) <= 3)
                {
                    // quase sem sobreposição: é a mesma linha, as colunas em falta passam para a anterior
                    if (prev.Long)
                    {
                        for (int j = 0; j < nG; j++)
                            if (double.IsNaN(prev.B[j]) && !double.IsNaN(t.B[j]))
                            { prev.B[j] = t.B[j]; prev.Dy[j] = t.B[j] - prev.T; }
                    }
                    else
                    {
                        for (int j = 0; j < nG; j++)
                            if (double.IsNaN(prev.B[j])) prev.B[j] = t.B[j];
                        // T becomes a mean weighted by component counts.
                        prev.T = (prev.T * prev.C.Count + t.T * t.C.Count) / (prev.C.Count + t.C.Count);
                    }
                    prev.C.AddRange(t.C);
                    prev.X0 = Math.Min(prev.X0, t.X0); prev.X1 = Math.Max(prev.X1, t.X1);
                }
                // sobrepõem-se de facto: fica a que cobre mais colunas
                else if (t.Covered > prev.Covered) merged[^1] = t;
            }
            else merged.Add(t);
        }

        TraceMergedEnds(merged, cs, nG, hc);

        // 11. ancora as linhas curtas às vizinhas e calcula o desvio em todas as colunas
        AnchorShortsToNeighbors(merged, nG, hc);

        merged.Sort((p, q) => p.T.CompareTo(q.T));
        foreach (var t in merged.Where(t => t.B != null))
        {
            t.Dy = new double[nG];
            int first = Array.FindIndex(t.B!, v => !double.IsNaN(v));
            int last = Array.FindLastIndex(t.B!, v => !double.IsNaN(v));
            for (int j = 0; j < nG; j++)
                if (!double.IsNaN(t.B![j])) t.Dy[j] = t.B![j] - t.T;
                else t.Dy[j] = DyAtTarget(src, j, t.T);
            if (first >= 0) ExtendEnds(t, first, last, nG, src);
        }

        // 11b. entre o primeiro e o último ponto medido, as lacunas são interpoladas
        foreach (var t in merged)
        {
            int first = Array.FindIndex(t.B, v => !double.IsNaN(v));
            int last = Array.FindLastIndex(t.B, v => !double.IsNaN(v));
            if (first < 0) continue;
            var xsG = Enumerable.Range(first, last - first + 1).Where(j => !double.IsNaN(t.B[j])).Select(j => (double)j).ToArray();
            var ysG = xsG.Select(j => t.Dy[(int)j]).ToArray();
            for (int j = first; j <= last; j++)
                if (double.IsNaN(t.B[j])) t.Dy[j] = Interp1(j, xsG, ysG);
        }

        // 11b'. para além dos extremos, o desvio acompanha as linhas vizinhas
        FollowNeighborsBeyondEnds(merged, nG, hc);

        // 11c. suavização do desvio ao longo de cada linha
        foreach (var t in merged) t.Dy = Gauss1d(t.Dy!, 1.5, true);
        ct.ThrowIfCancellationRequested();

        // 12. componentes candidatas a descendentes soltos e a marcas acima das letras
        var below = all.Where(c => c.H <= hc).ToList();
        var above = all.Where(c => c.H < 0.9 * hc).ToList();

        // 13. alturas acima (Up, UpCore) e abaixo (Down) da linha de base de cada linha de texto
        foreach (var t in merged.Where(t => !t.Graphic))
        {
            var ups = new List<double>();
            var downs = new List<double>();
            foreach (var c in t.C)
            {
                int jj = (int)Math.Round(c.Cx / GS);
                if (jj >= 0 && jj < nG && !double.IsNaN(t.B[jj]))
                {
                    ups.Add(t.B[jj] - c.Y);
                    downs.Add(Math.Max(0, c.Bottom - t.B[jj]));
                }
            }
            foreach (var c in below)
            {
                int jj = (int)Math.Round(c.Cx / GS);
                if (jj >= 0 && jj < nG && !double.IsNaN(t.B[jj])
                    && !(c.Cx < t.X0 - hc) && !(c.Cx > t.X1 + hc)
                    && c.Y > t.B[jj] - 0.6 * hc && c.Y < t.B[jj] + 0.1 * hc && c.Bottom > t.B[jj])
                    downs.Add(c.Bottom - t.B[jj]);
            }
            // UpCore is clamped to between 0.9*hc and 2.6*hc. Without measurements it defaults to
            // 1.2*hc.
            t.UpCore = ups.Count > 0 ? Math.Clamp(Percentile(ups.ToArray(), 90), 0.9 * hc, 2.6 * hc) : 1.2 * hc;
            // marcas pousadas sobre as letras da linha (acentos, pontos)
            double hat = 0;
            foreach (var c in t.C)
            {
                int jj = (int)Math.Round(c.Cx / GS);
                if (jj < 0 || jj >= nG || double.IsNaN(t.B[jj])) continue;
                foreach (var d in above)
                    if (Math.Abs(d.Cx - c.Cx) < 0.7 * hc && d.Bottom <= c.Y + LinePlateau * hc
                        && d.Bottom >= c.Y - 0.6 * hc)
                        hat = Math.Max(hat, t.B[jj] - d.Y);
            }
            double up99 = ups.Count > 0 ? Math.Clamp(Percentile(ups.ToArray(), 99), 0.9 * hc, 2.6 * hc) : 1.3 * hc;
            // Up takes the larger of the 99th-percentile ascender plus a margin and the highest
            // mark above the letters.
            t.Up = Math.Max(up99 + 0.45 * hc, Math.Min(hat, 2.8 * hc) + 0.15 * hc);
            t.Down = (downs.Count > 0
                ? Math.Clamp(Percentile(downs.ToArray(), 99), 0.25 * hc, 0.8 * hc)
                : 0.35 * hc) + 0.2 * hc;
            // A positive UnderOff, from a merged band below, extends Down, capped at 1.2*hc.
            if (!double.IsNaN(t.UnderOff) && t.UnderOff > 0)
                t.Down = Math.Max(t.Down, Math.Min(t.UnderOff + 0.25 * hc, 1.2 * hc));
        }

        // 14. mapa vertical por coluna da grelha: cada faixa segue o desvio da sua linha, e
        //     entre linhas que colidem a costura passa pela fila com menos tinta
        var bin = GetBytes(thr);
        var fVals = new float[H * nG];
        for (int j = 0; j < nG; j++)
        {
            var rows = new List<TLine>();
            foreach (var t in merged)
            {
                if (rows.Count > 0)
                {
                    var prev = rows[^1];
                    // A line that coincides with, or crosses, the previous kept line in this
                    // column is left out for this column only. This keeps the rows strictly
                    // ordered by T and by displaced height.
                    if (t.T <= prev.T + 2 || t.T + t.Dy[j] <= prev.T + prev.Dy[j] + 2)
                        continue;  // coincide ou cruza a linha anterior nesta coluna
                }
                rows.Add(t);
            }
            var (lo, hiStr) = Bands(rows);
            int nSegs = rows.Count;
            var warpStr = Enumerable.Repeat(double.NaN, nSegs).ToArray();

            for (int i = 0; i + 1 < nSegs; i++)
            {
                double dy0 = rows[i].Dy[j], dy1 = rows[i + 1].Dy[j];
                double vl = hiStr[i] + dy0, vLow = lo[i + 1] + dy1;
                // The bands count as overlapping when they come within 1 pixel of each other.
                bool ov = lo[i + 1] <= hiStr[i] + 1;
                if (!(vl <= vLow) || ov)
                {
                    double py = rows[i].T + dy0, vB = rows[i + 1].T + dy1;
                    double qu = double.IsNaN(rows[i + 1].UpCore) ? rows[i + 1].Up : rows[i + 1].UpCore;
                    double un = !double.IsNaN(rows[i].UnderOff) && rows[i].UnderOff > 0 ? rows[i].UnderOff + 0.12 * hc : 0.1 * hc;
                    double lowV = py + un, upV = vB - qu;
                    double vUsed = upV > lowV ? (lowV + upV) / 2 : (py + vB - qu) / 2;
                    // The fallback seam height stays at least 1 pixel inside both baselines.
                    vUsed = Math.Clamp(vUsed, py + 1, vB - 1);
                    // costura: a fila com menos pixéis de tinta à volta da coluna, preferindo o meio
                    int ya = (int)Math.Max(0, py + Math.Min(un, vB - py - 0.5 * hc));
                    int yb = (int)Math.Min(H - 1, vB - 0.4 * hc);
                    int xa = Math.Max(0, j * GS - GS), xb = Math.Min(W, j * GS + GS);
                    double bestC = double.MaxValue, mid = (ya + yb) / 2.0;
                    for (int y = ya; y <= yb; y++)
                    {
                        int ink = 0, o = y * W;
                        for (int x = xa; x < xb; x++)
                            if (bin[o + x] != 0) ink++;
                        // Ink count dominates the cost. The 0.01 per row of distance from the
                        // middle only breaks ties: 100 rows away costs as much as one ink pixel.
                        double cost = ink + Math.Abs(y - mid) * 0.01;
                        if (cost < bestC) { bestC = cost; vUsed = y; }
                    }
                    if (vl <= vLow)
                    {
                        double h0 = vUsed - dy0, l1 = vUsed - dy1;
                        // The bands are only narrowed if neither one would pass its own line's T.
                        if (!(h0 < rows[i].T) && !(l1 > rows[i + 1].T))
                        {
                            hiStr[i] = h0;
                            lo[i + 1] = l1;
                        }
                    }
                    else
                    {
                        hiStr[i] = Math.Min(hiStr[i], vUsed - dy0);
                        lo[i + 1] = Math.Max(lo[i + 1], vUsed - dy1);
                        // The band ends are clamped so a band never excludes its own line's
                        // baseline.
                        if (hiStr[i] < rows[i].T) hiStr[i] = rows[i].T;
                        if (lo[i + 1] > rows[i + 1].T) lo[i + 1] = rows[i + 1].T;
                        warpStr[i] = vUsed;
                    }
                }
            }

            // percorre as filas da imagem, faixa a faixa
            int s = 0;
            for (int r = 0; r < H; r++)
            {
                while (s < nSegs - 1 && r > hiStr[s] && r >= lo[s + 1]) s++;
                double dy;
                if (r < lo[0]) dy = rows[0].Dy[j];
                else if (r <= hiStr[s]) dy = rows[s].Dy[j];
                else if (s == nSegs - 1) dy = rows[s].Dy[j];
                else if (!double.IsNaN(warpStr[s]))
                {
                    double vb = hiStr[s] + rows[s].Dy[j];
                    double vD = lo[s + 1] + rows[s + 1].Dy[j];
                    double interp = lo[s + 1] > hiStr[s] ? (r - hiStr[s]) / (lo[s + 1] - hiStr[s]) : 1.0;
                    dy = vb + (vD - vb) * Math.Clamp(interp, 0, 1) - r;
                }
                else
                {
                    double t = GapT(r, hiStr[s], lo[s + 1],
                        Math.Abs(rows[s + 1].Dy[j] - rows[s].Dy[j]), hc);
                    dy = rows[s].Dy[j] * (1 - t) + rows[s + 1].Dy[j] * t;
                    // o mapa nunca recua em relação à fila anterior
                    if (r > 0 && r + dy < fVals[(r - 1) * nG + j] + 0.2)
                        dy = fVals[(r - 1) * nG + j] + 0.2 - r;
                }
                // Holds the source row for output row r in grid column j. Later it is resampled
                // across x to form the full grid.
                fVals[r * nG + j] = (float)(r + dy);
            }
        }

        // 15. inclinação horizontal do desvio em cada linha longa, integrada ao longo de y
        var Sy = new double[H];
        var slopeT = new List<double>();
        var slopes = new List<double>();
        foreach (var t in merged.Where(t => t.Long).OrderBy(t => t.T))
        {
            var d = t.Dy;
            var sl = new List<double>();
            for (int j = 1; j < nG - 1; j++)
                if (!double.IsNaN(t.B[j])) sl.Add((d[j + 1] - d[j - 1]) / (2.0 * GS));
            // A T within 1 of the previous kept T is skipped, so the abscissas for Interp1 keep
            // strictly increasing.
            if (sl.Count >= 4 && (slopeT.Count == 0 || !(t.T <= slopeT[^1] + 1)))
            {
                slopeT.Add(t.T);
                slopes.Add(Math.Clamp(Median(sl.ToArray()), -0.3, 0.3));
            }
        }
        if (slopeT.Count >= 2)
        {
            var sm = Gauss1d(slopes.ToArray(), 1.0, true);
            var ta = slopeT.ToArray();
            // Integration is anchored at the median T row, where Sy is 0.
            int r0 = Math.Clamp((int)Median(ta), 0, H - 1);
            var sAt = new double[H];
            for (int y = 0; y < H; y++) sAt[y] = Interp1(y, ta, sm);
            // Trapezoid rule. With the slope at 0.1 on two neighbouring rows, Sy drops by 0.1 per
            // row.
            for (int y = r0 + 1; y < H; y++) Sy[y] = Sy[y - 1] - 0.5 * (sAt[y] + sAt[y - 1]);
            for (int y = r0 - 1; y >= 0; y--) Sy[y] = Sy[y + 1] + 0.5 * (sAt[y] + sAt[y + 1]);
        }

        // 16. margens esquerda e direita: se as linhas alinhadas mantêm a largura, cada fila
        //     da imagem é reposta entre as duas margens
        int nL = merged.Count;
        double xRef = 0;
        var offs = new double[H];
        var scales = Enumerable.Repeat(1.0, H).ToArray();
        foreach (var t in merged.Where(t => t.C.Count > 0))
            (t.X0, t.X1) = Extent(t.C, hc);
        var aligned = merged.Where(t => t.Long).ToList();
        var (laLo, laHi) = LeftAligned(aligned.Select(t => (t.X0, t.X1)).ToList(), W);
        var leftAl = aligned.Where(t => t.X0 >= laLo && t.X0 <= laHi).ToList();
        if (leftAl.Count >= 3)
        {
            var (inL, leftFit) = MarginFit(leftAl, t => t.X0, hc);
            if (inL.Count >= 3)
            {
                double right0 = Percentile(inL.Select(t => t.X1).ToArray(), 75);
                var (inR, rightFit) = MarginFit(inL.Where(t => t.X1 >= right0 - 2 * hc).ToList(), t => t.X1, hc);
                if (inR.Count >= 3)
                {
                    double tMid = Median(inL.Select(t => t.T).ToArray());
                    double l0 = leftFit(tMid), rr0 = rightFit(tMid);
                    var tsM = new List<double>();
                    var lefts = new List<double>();
                    var scs = new List<double>();
                    // Both margin fits must be more than a quarter of the width apart at the
                    // middle line.
                    bool ok = rr0 - l0 > W * 0.25;
                    foreach (var t in aligned.OrderBy(t => t.T))
                    {
                        double lv = inL.Contains(t) ? t.X0 : leftFit(t.T);
                        double sc = ((inR.Contains(t) ? t.X1 : rightFit(t.T)) - lv) / (rr0 - l0);
                        // A width ratio outside 0.9 to 1.1 on any aligned line abandons the margin
                        // correction. The negated tests also reject NaN.
                        if (!(sc > 0.9) || !(sc < 1.1)) { ok = false; break; }
                        if (tsM.Count == 0 || !(t.T <= tsM[^1] + 1))
                        {
                            tsM.Add(t.T);
                            lefts.Add(lv);
                            scs.Add(sc);
                        }
                    }
                    if (ok && tsM.Count >= 2)
                    {
                        xRef = l0;
                        var ta = tsM.ToArray();
                        var la = lefts.ToArray();
                        var sa = scs.ToArray();
                        var offL = merged.Select(t => Interp1(t.T, ta, la)).ToArray();
                        var scL = merged.Select(t => Interp1(t.T, ta, sa)).ToArray();
                        var (blo, bhi) = Bands(merged);
                        int seg = 0;
                        for (int r = 0; r < H; r++)
                        {
                            while (seg < nL - 1 && r > bhi[seg] && r >= blo[seg + 1]) seg++;
                            if (r < blo[0] || r <= bhi[seg] || seg == nL - 1)
                            {
                                offs[r] = offL[seg];
                                scales[r] = scL[seg];
                            }
                            else
                            {
                                double g = GapT(r, bhi[seg], blo[seg + 1],
                                    Math.Abs(offL[seg + 1] - offL[seg]) + Math.Abs(scL[seg + 1] - scL[seg]) * W, hc);
                                offs[r] = offL[seg] * (1 - g) + offL[seg + 1] * g;
                                scales[r] = scL[seg] * (1 - g) + scL[seg + 1] * g;
                            }
                        }
                    }
                }
            }
        }

        // desvio horizontal da fila y: desfaz o cisalhamento da inclinação das linhas quando as
        // margens (passo 16) não repuseram as filas
        double ShiftX(double x, int y) => xRef == 0 ? Sy[y] : 0;
        // 17. mapa horizontal por pixel e remapeamento da grelha vertical para a imagem inteira
        var fi = new float[H * W];
        for (int y = 0; y < H; y++)
        {
            int o = y * W;
            // An xRef of 0 means no margin model was accepted, and the mapping is the identity
            // before ShiftX.
            double off = xRef == 0 ? 0 : offs[y];
            double sc = xRef == 0 ? 1 : scales[y];
            for (int x = 0; x < W; x++)
            {
                double xx = off + (x - xRef) * sc;
                fi[o + x] = (float)(xx + ShiftX(xx, y));
            }
        }
        var lin = FromF(fi, H, W);
        var fx = FromF(fVals, H, nG);
        // The temporaries are disposed on every path. lin and grid are returned, and the caller
        // owns them.
        try
        {
            var colInGrid = new float[H * W];
            var rowIdx = new float[H * W];
            for (int y = 0; y < H; y++)
                for (int x = 0; x < W; x++)
                {
                    int o = y * W + x;
                    // Dividing by 16 turns pixel x into a grid column coordinate for fx, which has
                    // only nG columns.
                    colInGrid[o] = fi[o] / GS;
                    rowIdx[o] = y;
                }
            var colMap = FromF(colInGrid, H, W);
            try
            {
                var rowMap = FromF(rowIdx, H, W);
                try
                {
                    var grid = RemapLin(fx, colMap, rowMap);
                    // The crop spans the 3rd to 97th percentile of the component centres in x, and
                    // from the smallest to the largest line T in y.
                    var crop = new Rect((int)Math.Clamp(c1, 0, W - 2),
                        (int)Math.Clamp(merged.Min(t => t.T), 0, H - 2), 1, 1);
                    crop.Width = Math.Max(1, (int)Math.Min(W, c2) - crop.X);
                    crop.Height = Math.Max(1, (int)Math.Min(H, merged.Max(t => t.T)) - crop.Y);
                    return (lin, grid, crop, merged.Count);
                }
                finally { rowMap.Dispose(); }
            }
            finally { colMap.Dispose(); }
        }
        finally { fx.Dispose(); }
    }
}
