/*
 * Straightens text lines on a page image and composes the correction into the accumulated remap
 * fields totX/totY. FineTuneLines first remaps the image through the current fields, then finds
 * text-line positions on a grid of capture columns. Those come from peak tracing, from wide
 * merged-ink components, and, on the direct path, from extending short lines with the shape of a
 * complete one. Lines that span the justified text width become templates for an affine column
 * map. A smooth per-pixel map built between consecutive lines is composed into totX/totY, which
 * are replaced by ref. Skip is thrown whenever the page has too little text or no usable margins.
 */
namespace ElbeBex.Processing;

using OpenCvSharp;

/// <summary>
/// Planificação (dewarp) de página de livro.
/// </summary>
public static partial class Dewarper
{
    /// <returns>(imagem planificada, x0 da borda esquerda, x1 da borda direita, nº de linhas de
    /// captura, caixa de corte). Joga <see cref="Skip"/> se o livro não tiver texto/margens.</returns>
    private static (Mat img, int x0, int x1, int nLinhas, OpenCvSharp.Rect corte)
        FineTuneLines(Mat im, ref Mat totX, ref Mat totY, bool direct = false)
    {
        // All position arithmetic below uses the remapped image's size, so the mask and every y
        // value are in the frame of the current totX/totY until they are composed at the end.
        int H = im.Rows, W = im.Cols;
        Mat gi = RemapImg(im, totX, totY);                   // linhas de texto vivem no eixo y ORIGINAL
        var (EmpIzq, EmpDer) = ScanBorders(gi);              // bordas do livro
        WhitenBorders(gi, EmpIzq, EmpDer);                   // branqueia fora das bordas
        using var g8 = Gray(gi);
        // m is read as a flat row-major array of length H*W (index r*W+c), where any nonzero value
        // counts as ink.
        var m = TextMask(g8, true);                          // fundo=branco da máscara=texto
        // colunas de captura (sem as bordas dos livros)
        var xs = new List<int>();
        // Columns run every 40 px and stay 50 px inside both book borders. For example, EmpIzq=100
        // and EmpDer=1000 give x = 150, 190, …, 910, which is 20 columns.
        for (int x = Math.Max(50, EmpIzq + 50); x < EmpDer - 50; x += 40)
        {
            xs.Add(x);
        }

        double[] xsD = xs.Select(a => (double)a).ToArray();
        // Fewer than 8 columns cannot support tracing or fitting. gi is disposed on this path and
        // on every later Skip, because it is not under a using.
        if (xs.Count < 8)
        {
            gi.Dispose();
            throw new Skip("área de texto pequena demais");
        }
        // These are the default seed bands: a left band for the free-margin profile and a centre
        // band. x0 is the left start column and semCentro is the x at which each line's YMid is
        // read.
        int semSizq = SeedLeft0, semSder = SeedLeft1, x0 = 400, semCizq = SeedCenter0, semCder = SeedCenter1; double semCentro = RefX;
        if (direct)                                          // scans: margem = borda do livro; centro = meio do texto
        {
            // For W=2000 this gives a centre band of columns 840..1220 with YMid measured at
            // x=1000.
            semCentro = 0.5 * W;
            semCizq = (int)(0.42 * W);
            semCder = (int)(0.61 * W);
        }

        double autoLeft;
        if (direct)                                          // margem esq: faixa adaptativa, só no caminho direto
        {
            autoLeft = AutoLeftMargin(m, H, W);
            // The left band spans autoLeft+10..autoLeft+130, and x0 sits at its middle
            // (autoLeft+70).
            semSizq = (int)(autoLeft + 10);
            semSder = (int)(autoLeft + 130);
            x0 = (int)(autoLeft + 70);
        }

        // ── 1) picos da coluna livre e da coluna central (linhas de TEXTO e diacríticos) ──
        int[] t1 = FindPeaks(Gauss1d(ColBandProfile(m, H, W, semSizq, semSder), 3), 24, 8);
        // Peaks from the centre band are added only when they are more than ExtHalf from every
        // left-band peak, or when the left band found none. This keeps one seed per line, and the
        // SortedSet also drops exact duplicates.
        int[] t2 = FindPeaks(Gauss1d(ColBandProfile(m, H, W, semCizq, semCder), 3), 24, 8);
        var picos = new SortedSet<int>(t1);
        foreach (int pc in t2)
        {
            if (t1.Length == 0 || t1.Min(pp => Math.Abs(pp - pc)) > ExtHalf)
            {
                picos.Add(pc);
            }
        }

        // segue a linha do pico coluna a coluna a partir de col; a previsão é a parábola dos pontos
        // já achados ou, com prior, o desenho da linha do consenso mais próxima. NaN onde falta tinta
        double[] TracePeak(int peak, int col, List<double[]>? prior)
        {
            // There is one slot per capture column, and each slot stays NaN until a sample is
            // accepted there.
            var ys = Enumerable.Repeat(double.NaN, xs.Count).ToArray();
            var samp = new List<int>(512);
            // The forward pass covers col itself and the columns to its right. The backward pass
            // starts at col-1, and when col was sampled it restarts from that sample instead of
            // from the raw peak.
            foreach (int dir in new[] { 1, -1 })
            {
                var px = new List<double>(); var py = new List<double>();
                double cur = peak; int kc = col;
                if (dir < 0 && !double.IsNaN(ys[col])) { px.Add(xs[col]); py.Add(ys[col]); cur = ys[col]; }
                for (int k = dir > 0 ? col : col - 1; k >= 0 && k < xs.Count; k += dir)
                {
                    // From the prior lines defined at both k and kc, this picks the one whose y at
                    // the last accepted column kc is closest to cur. Its rise from kc to k is
                    // added to cur.
                    var pr = prior?.Where(p => !double.IsNaN(p[k]) && !double.IsNaN(p[kc])).MinBy(p => Math.Abs(p[kc] - cur));
                    int nq = Math.Min(8, px.Count);
                    // The fit uses the last up to 8 accepted points. It is quadratic with 5 or
                    // more points, linear with 2–4, and absent with fewer, in which case the
                    // prediction stays at cur.
                    var fit = nq >= 2 ? PolyFit(px.Skip(px.Count - nq).ToArray(), py.Skip(py.Count - nq).ToArray(), nq >= 5 ? 2 : 1) : null;
                    double pred = pr != null ? cur + pr[k] - pr[kc] : fit != null ? fit.Val(xs[k]) : cur;
                    // The search window is 29 rows centred on the prediction and ±ExtHalf columns
                    // around the capture column, clipped to the image.
                    int r0 = Math.Max(0, (int)Math.Round(pred) - 14), r1 = Math.Min(H, (int)Math.Round(pred) + 15);
                    int c0 = Math.Max(0, xs[k] - ExtHalf), c1 = Math.Min(W, xs[k] + ExtHalf);
                    samp.Clear();
                    for (int r = r0; r < r1; r++) for (int c = c0; c < c1; c++) if (m[r * W + c] != 0) samp.Add(r);
                    // pouca tinta, ou salto para a linha vizinha: a coluna fica sem amostra
                    if (samp.Count < 25) continue;
                    // The median ink row of the window becomes the sample. It is rejected when it
                    // lies more than 6 px from the prediction, and a rejected column leaves cur
                    // and kc unchanged.
                    double y = MedianInt(samp);
                    if (Math.Abs(y - pred) > 6) continue;
                    // Advancing kc with each accepted point means prior offsets are always taken
                    // from the last point actually found.
                    ys[k] = y; cur = y; kc = k; px.Add(xs[k]); py.Add(y);
                }
            }
            return ys;
        }
        // caminho de referência: cada pico parte da coluna da sua faixa de sementes
        double[] TracePeakFromSeed(int peak)
        {
            // A peak that came from the left band starts at the column nearest x0; any other peak
            // starts at the column nearest the centre x.
            double xc = t1.Contains(peak) ? x0 : semCentro;
            return TracePeak(peak, Enumerable.Range(0, xs.Count).MinBy(k => Math.Abs(xs[k] - xc)), null);
        }

        var linhas = new List<Line>();
        var tmpStripe = new double[W];
        // ── caminho direto: parábolas por pico a partir da coluna mais próxima da margem ──
        var traced = new Dictionary<int, double[]>();
        List<double[]>? consensus = null;
        if (direct)
        {
            // The strict < keeps the first column when two are equally close to x0.
            int imx = 0;
            double best = double.MaxValue;
            for (int k = 0; k < xs.Count; k++)
            {
                double d = Math.Abs(xs[k] - x0);
                if (d < best)
                {
                    best = d;
                    imx = k;
                }
            }
            foreach (int pc in picos)
            {
                traced[pc] = TracePeak(pc, imx, null);
            }
            // The consensus keeps only traces with at least one sample and every sample inside
            // 0..H-1.
            consensus = traced.Values.Where(ys => InRange(ys, H)).ToList();      // parábolas inicias válidas
            foreach (int pc in picos)
            {
                // With 20 columns, a trace holding 12 or fewer samples is redone, guided by the
                // consensus shapes.
                if (traced[pc].Count(_ => !double.IsNaN(_)) <= 0.6 * xs.Count) // pico frágil → usa o consenso
                {
                    traced[pc] = TracePeak(pc, imx, consensus);
                }
            }
        }
        foreach (int pc in picos)
        {
            double[] ys;
            if (direct)
            {
                ys = traced[pc];
            }
            else
            {
                ys = TracePeakFromSeed(pc);
            }

            // A trace needs at least 6 sampled columns to be kept.
            int[] ok = Enumerable.Range(0, xs.Count).Where(k => !double.IsNaN(ys[k])).ToArray();
            if (ok.Length < 6)
            {
                continue;
            }
            // The gaps are filled by Interp over the sampled columns, giving one y for every
            // capture column, and the result is then passed through Median5Nearest and Gauss1d.
            double[] yys = Gauss1d(Median5Nearest(Interp(xsD, ok.Select(k => (double)xs[k]).ToArray(),
                ok.Select(k => ys[k]).ToArray())), 1.5, true);
            // amostra rasterizada ao longo da linha
            Array.Clear(tmpStripe);
            // Mask values are summed per image column over a square of side 2·ExtHalf+1 around
            // each sampled point, with overlapping squares counted twice. LineExtent turns this
            // profile into the line's horizontal extent, and l0 < 0 rejects the line.
            foreach (int k in ok)
            {
                int x = xs[k];
                int yc = (int)yys[k];
                var (lo, hi) = PySlice(yc - ExtHalf, yc + ExtHalf + 1, H);
                int xaB = Math.Max(x - ExtHalf, 0), xbB = Math.Min(x + ExtHalf + 1, W);
                for (int yy = lo; yy < hi; yy++)
                {
                    int row = yy * W;
                    for (int xx = xaB; xx < xbB; xx++)
                    {
                        tmpStripe[xx] += m[row + xx];
                    }
                }
            }
            var (l0, l1) = LineExtent(tmpStripe, 30, 15);
            if (l0 >= 0)
            {
                linhas.Add(new Line
                {
                    Ys = yys,
                    X0 = l0,
                    X1 = l1,               // do conteúdo de texto, não da banda tracejada
                    YMid = Interp1(semCentro, xsD, yys),
                    CovLo = xsD[ok[0]],
                    CovHi = xsD[ok[ok.Length - 1]],
                    Ok = ys.Select(a => !double.IsNaN(a)).ToArray()
                });
            }
        }
        // After sorting by YMid, each line is compared only with the last kept line. One within 18
        // px replaces it if wider, and is otherwise dropped. So YMids 100, 110 and 125 collapse
        // into one line.
        linhas = linhas.OrderBy(l => l.YMid).ToList();
        var fused = new List<Line>();                    // funde a linha do texto + lixo dos seus diacríticos
        foreach (var l in linhas)
        {
            if (fused.Count > 0 && Math.Abs(l.YMid - fused[fused.Count - 1].YMid) < 18)
            {
                if (l.X1 - l.X0 > fused[fused.Count - 1].X1 - fused[fused.Count - 1].X0)
                {
                    fused[fused.Count - 1] = l;
                }
            }
            else
            {
                fused.Add(l);
            }
        }
        linhas = fused;
        // ── 2) captura por COMPONENTES para linhas que os picos de cruzamento, pelo desenho, rejeitam ──
        int xsMin = xs[0], xsMax = xs[xs.Count - 1];
        using (var mbf = new Mat())
        using (var labelsF = new Mat())
        using (var statsF = new Mat())
        using (var centF = new Mat())
        {
            // BinaryInv with maximum value 1 sets pixels ≤169 to 1 and all others to 0.
            Cv2.Threshold(g8, mbf, 169, 1, ThresholdTypes.BinaryInv);    // o texto conta desde o cinza-claro
            using (var kh = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(60, 5)))
            {
                // The 60×5 closing joins horizontally neighbouring glyphs into one component per
                // line.
                Cv2.MorphologyEx(mbf, mbf, MorphTypes.Close, kh);        // liga letras vizinhas em uma barra
            }
            // Each stats row has 5 ints: left, top, width, height and area. Label 0 is the
            // background and is skipped.
            int ncT = Cv2.ConnectedComponentsWithStats(mbf, labelsF, statsF, centF, PixelConnectivity.Connectivity8);
            var stF = GetInts(statsF);
            int[]? lblF = null;
            for (int c = 1; c < ncT; c++)
            {
                int xo = stF[c * 5], yo = stF[c * 5 + 1], w = stF[c * 5 + 2], hh = stF[c * 5 + 3];
                // Only components wider than 1200 px, shorter than 120 px and not reported by
                // TouchesEdge are used as lines.
                if (w <= 1200 || hh >= 120 || TouchesEdge(xo, yo, w, hh, W, H))
                {
                    continue;
                }
                // The label image is copied out once, on the first component that qualifies.
                lblF ??= GetInts(labelsF);

                var ysb = Enumerable.Repeat(double.NaN, xs.Count).ToArray();
                for (int k = 0; k < xs.Count; k++)
                {
                    int xx = xs[k];
                    // Columns closer than 10 px to the component's left or right box edge are
                    // ignored.
                    if (xx < xo + 10 || xx > xo + w - 10)
                    {
                        continue;
                    }
                    int a2 = -1, b2 = -1;
                    // The sample is the midpoint between the topmost and bottommost rows of this
                    // label in the column. For example, yo=500, a2=20 and b2=40 give y=530.
                    for (int dd = 0; dd < hh; dd++)
                    {
                        if (lblF[(yo + dd) * W + xx] == c)
                        {
                            if (a2 < 0)
                            {
                                a2 = dd;
                            }
                            b2 = dd;
                        }
                    }
                    if (a2 >= 0)
                    {
                        ysb[k] = yo + (a2 + b2) / 2.0;
                    }
                }
                int[] okb = Enumerable.Range(0, xs.Count).Where(k => !double.IsNaN(ysb[k])).ToArray();
                if (okb.Length == 0)
                {
                    continue;
                }
                var ys2 = Gauss1d(Interp(xsD, okb.Select(k => (double)xs[k]).ToArray(), okb.Select(k => ysb[k]).ToArray()), 1.5, true);
                double ym = Interp1(semCentro, xsD, ys2);
                // Every traced line whose YMid is within 35 px of the component's YMid is dropped
                // before the component is added.
                linhas = linhas.Where(l => Math.Abs(l.YMid - ym) >= 35).ToList();  // o texto é substituído pelo componente
                linhas.Add(new Line
                {
                    Ys = ys2,
                    X0 = xo,
                    X1 = xo + w,           // todo o conteúdo: a linha do meio pode começar antes das colunas de parada
                    YMid = ym,
                    CovLo = xsD[okb[0]],
                    CovHi = xsD[okb[okb.Length - 1]],
                    Ok = ysb.Select(a => !double.IsNaN(a)).ToArray()
                });
                linhas = linhas.OrderBy(l => l.YMid).ToList();
            }
        }
        // ── caminho direto: prolonga as extremidades de cada linha incompleta pela forma da linha completa mais próxima ──
        if (direct)
        {
            // Lines traced at every column are complete and serve as shape donors. When no line
            // is complete, nothing is extended.
            var comp = linhas.Where(l => l.Ok.All(_ => _ == true)).ToList();
            if (comp.Count > 0)
            {
                foreach (var o in linhas.ToList())
                {
                    if (comp.Contains(o))
                    {
                        continue;
                    }
                    // Every line here has at least one sampled column, since traces need 6 and
                    // components need 1, so a1 and b1 are valid indices.
                    int a1 = FirstTrue(o.Ok), b1 = LastTrue(o.Ok);
                    // The donor is the complete line nearest by YMid.
                    var nn = comp.OrderBy(n => Math.Abs(n.YMid - o.YMid)).First();
                    var nv = (double[])o.Ys.Clone();
                    for (int i = 0; i < a1; i++)
                    {
                        // Ends are filled with the donor's rise from the anchor column. For
                        // example, o.Ys[a1]=300, nn.Ys[a1]=280 and nn.Ys[0]=270 give nv[0]=290.
                        nv[i] = o.Ys[a1] + nn.Ys[i] - nn.Ys[a1];
                    }
                    for (int i = b1 + 1; i < xs.Count; i++)
                    {
                        nv[i] = o.Ys[b1] + nn.Ys[i] - nn.Ys[b1];
                    }
                    o.Ys = nv;
                    o.YMid = Interp1(semCentro, xsD, nv);
                    // With coverage pushed far out, the neighbour-borrowing step further below
                    // treats every column of this line as covered.
                    o.CovLo = xsD[0] - 1e6;      // toda a extensão: não valida pela 2ª vez
                    o.CovHi = xsD[^1] + 1e6;
                }
                linhas = linhas.OrderBy(l => l.YMid).ToList();
            }
        }
        if (linhas.Count >= 3)
        {
            // LinesConsistency runs only when at least three lines exist.
            LinesConsistency(linhas, xsD, semCentro, W / 1700.0, 3, 7, 250);
        }
        // The map interpolates between pairs of consecutive lines, so at least two lines are
        // required.
        if (linhas.Count < 2)
        {
            gi.Dispose();
            throw new Skip("poucas linhas de texto para planificar");
        }
        // ── 2.5) margens do texto a partir do envelope ALINHADO A ESQUERDA ──
        var (limEsq, limDir) = LeftAligned(linhas.Select(l => (l.X0, l.X1)).ToList(), W);
        // The LeftAligned window is widened by MaxEdgeDifference on both sides before lines are
        // tested for a left-aligned start.
        limDir += MaxEdgeDifference;
        limEsq -= MaxEdgeDifference;
        var vL = linhas.Where(l => l.X0 < limDir && l.X0 >= limEsq).ToList();
        if (vL.Count == 0)
        {
            gi.Dispose();
            throw new Skip("margem esquerda do texto não encontrada");
        }
        // The text block spans the median start and the 75th-percentile end of the left-aligned
        // lines.
        var jsEsq = Median(vL.Select(l => l.X0).ToArray());
        var jsDer = Percentile(vL.Select(l => l.X1).ToArray(), 75);
        foreach (var l in linhas)
        {
            // Justified lines start inside the window and end no more than 1.5% of W short of
            // jsDer, which is 30 px at W=2000.
            l.Just = l.X0 < limDir && l.X0 >= limEsq && l.X1 > jsDer - 0.015 * W;
        }
        List<Line> J = linhas.Where(l => l.Just).ToList();
        if (J.Count == 0 || jsDer - jsEsq < W * 0.2)
        {
            gi.Dispose();
            throw new Skip("margem direita do texto não encontrada");
        }
        foreach (var l in J)
        {
            // The affine map sends output column jsEsq to X0 and jsDer to X1. For example, X0=210,
            // X1=1790, jsEsq=200 and jsDer=1800 give B=0.9875 and A=12.5, and then 200→210 and
            // 1800→1790.
            double bb = (l.X1 - l.X0) / (jsDer - jsEsq);
            l.A = l.X0 - jsEsq * bb;
            l.B = bb;
        }

        // ── planificação guiada: cada linha nos moldes do conjunto fiel (nada de curva por conta própria) ──
        foreach (var l in linhas)
        {
            if (l.Just)
            {
                continue;
            }
            // Each non-justified line takes A and B from the two nearest justified lines by YMid,
            // weighted 1/(|ΔY|+1), or from the only one when J has a single line.
            var nearest = Enumerable.Range(0, J.Count).OrderBy(a => Math.Abs(J[a].YMid - l.YMid)).Take(2).ToArray();
            double wsum = 0, asum = 0, bsum = 0;
            foreach (int a in nearest)
            {
                double wt = 1 / (Math.Abs(J[a].YMid - l.YMid) + 1);
                wsum += wt;
                asum += J[a].A * wt;
                bsum += J[a].B * wt;
            }
            l.A = asum / wsum;
            l.B = bsum / wsum;
        }
        int n = linhas.Count;
        double[] yMids = linhas.Select(l => l.YMid).ToArray();
        double[][] srcX = new double[n][], srcY = new double[n][];
        // srcX holds the source x for each output column of line i. srcY is the line's traced y
        // interpolated at that source x.
        for (int i = 0; i < n; i++)
        {
            srcX[i] = new double[W];
            for (int cx = 0; cx < W; cx++)
            {
                srcX[i][cx] = linhas[i].A + linhas[i].B * cx;
            }
            srcY[i] = Interp(srcX[i], xsD, linhas[i].Ys);
        }
        // Neighbours are read from this untouched copy, so a line's borrowed values never feed
        // into another line's.
        double[][] srcY0 = srcY.Select(a => (double[])a.Clone()).ToArray();
        for (int i = 0; i < n; i++)
        {
            Line l = linhas[i];
            for (int cx = 0; cx < W; cx++)
            {
                double X = srcX[i][cx];
                // A column is kept when its source x lies within 40 px of the line's covered span.
                // Outside it, the line takes its own YMid plus the weighted mean offset from YMid
                // of the nearest covered line above and the nearest covered line below. With
                // neither present, the column is left unchanged.
                if (X >= l.CovLo - 40 && X <= l.CovHi + 40)
                {
                    continue;
                }
                double ws = 0, acc = 0;
                foreach (int s in new[] { -1, 1 })
                {
                    int j = i + s;
                    while (j >= 0 && j < n)
                    {
                        double X2 = srcX[j][cx];
                        if (X2 >= linhas[j].CovLo && X2 <= linhas[j].CovHi)
                        {
                            double wt = 1 / (Math.Abs(yMids[j] - yMids[i]) + 1);
                            ws += wt;
                            acc += wt * (srcY0[j][cx] - yMids[j]);
                            break;
                        }
                        j += s;
                    }
                }
                if (ws > 0)
                {
                    srcY[i][cx] = yMids[i] + acc / ws;
                }
            }
        }
        // ── grade suave de coordenadas: u = coluna contínua, v = y planificado ──
        int S = W / 8 + 2;
        double[,] pu = new double[Math.Max(0, n - 1), S], pl2 = new double[Math.Max(0, n - 1), S];
        byte[] bkB;
        using (var bk = new Mat())
        {
            // Maximum value 1 makes ink count as 1, so a row's summed window counts ink pixels.
            Cv2.AdaptiveThreshold(g8, bk, 1, AdaptiveThresholdTypes.MeanC, ThresholdTypes.BinaryInv, 41, 25);
            bkB = GetBytes(bk);
        }
        for (int k = 0; k + 1 < n; k++)
        {
            // The search covers rows between 15% below the upper line and 15% above the lower
            // line. It looks for the row with the least ink over 21 px around x, interpolated
            // between the two lines, plus 0.02 per px from the search centre. When the range is
            // empty, mid stays at the midpoint.
            double bD = yMids[k + 1] - yMids[k];
            for (int s = 0; s < S; s++)
            {
                int c = Math.Min(W - 1, s * 8);
                double Yt = srcY[k][c], Yb = srcY[k + 1][c];
                double y0 = Yt + 0.15 * bD, y1 = Yb - 0.15 * bD;
                double X1 = srcX[k][c], X2 = srcX[k + 1][c];
                double mid = (Yt + Yb) / 2;
                double best = double.MaxValue;
                if (y1 > y0)
                {
                    double ym = (y0 + y1) / 2;
                    for (double y = y0; y <= y1; y++)
                    {
                        int yi = (int)Math.Round(y);
                        if (yi < 0 || yi >= H)
                        {
                            continue;
                        }
                        double aa = (y - Yt) / Math.Max(1, Yb - Yt);
                        int xx = (int)Math.Round(X1 * (1 - aa) + X2 * aa);
                        int sm = 0;
                        int row = yi * W;
                        for (int k2 = Math.Max(0, xx - 10); k2 <= Math.Min(W - 1, xx + 10); k2++)
                        {
                            sm += bkB[row + k2];
                        }
                        double c2 = sm + 0.02 * Math.Abs(y - ym);
                        if (c2 < best)
                        {
                            best = c2;
                            mid = y;
                        }
                    }
                }
                // F and b1 place the gap row relative to each line. They coincide when the lines
                // are exactly bD apart in the source.
                double F = (mid - Yt) / bD;
                double b1 = 1 - (Yb - mid) / bD;
                double lo = Math.Min(F, b1), hi = Math.Max(F, b1);
                double wmid = (lo + hi) / 2;
                // With F=b1=0.5, br=0.05, which gives a band of 0.45..0.55. Capping pu at 0.90
                // keeps pu+0.05 below 0.98, so the second Clamp always has min ≤ max.
                double br = Math.Max(0.05, (hi - lo) / 2 + 0.03);
                pu[k, s] = Math.Clamp(wmid - br, 0.02, 0.90);
                pl2[k, s] = Math.Clamp(wmid + br, pu[k, s] + 0.05, 0.98);
            }
            // Two in-place [1,2,1]/4 passes smooth each band along the row, while the end nodes
            // are left as they are.
            for (int passe = 0; passe < 2; passe++)
            {
                for (int j = 1; j + 1 < S; j++)
                {
                    pu[k, j] = (pu[k, j - 1] + 2 * pu[k, j] + pu[k, j + 1]) / 4;
                    pl2[k, j] = (pl2[k, j - 1] + 2 * pl2[k, j] + pl2[k, j + 1]) / 4;
                }
            }
        }
        float[] mapX = new float[H * W], mapY = new float[H * W];
        for (int y = 0; y < H; y++)
        {
            int row = y * W;
            // Rows above the first line, and below the last, copy that line's source coordinates
            // shifted vertically by their distance from its YMid.
            if (y <= yMids[0])
            {
                for (int cx = 0; cx < W; cx++)
                {
                    mapX[row + cx] = (float)srcX[0][cx];
                    mapY[row + cx] = (float)(srcY[0][cx] + (y - yMids[0]));
                }
            }
            else if (y >= yMids[yMids.Length - 1])
            {
                for (int cx = 0; cx < W; cx++)
                {
                    mapX[row + cx] = (float)srcX[srcX.Length - 1][cx];
                    mapY[row + cx] = (float)(srcY[srcY.Length - 1][cx] + (y - yMids[yMids.Length - 1]));
                }
            }
            else
            {
                // Since y lies strictly between yMids[0] and yMids[^1], this k always satisfies yMids[k]
                // ≤ y < yMids[k+1].
                int k = Array.FindIndex(yMids, w => w > y) - 1;
                // aa is the row's fraction of the way across the gap in output space.
                double aa = (y - yMids[k]) / (yMids[k + 1] - yMids[k]);
                double dT = y - yMids[k], dB = y - yMids[k + 1];
                double bD = yMids[k + 1] - yMids[k];
                for (int x = 0; x < W; x++)
                {
                    // The band limits are linearly interpolated between the two grid nodes around
                    // x/8.
                    double fu = (double)x / 8;
                    int s1 = Math.Min(S - 1, (int)fu);
                    int s2 = Math.Min(S - 1, s1 + 1);
                    double fw = fu - s1;
                    double lo = pu[k, s1] * (1 - fw) + pu[k, s2] * fw;
                    double hi = pl2[k, s1] * (1 - fw) + pl2[k, s2] * fw;
                    // garante uma altura mínima para a célula (evita dente de serra quando a margem inferior cruza a superior)
                    double ht = srcY[k + 1][x] - srcY[k][x] - bD;
                    if (ht < 0)
                    {
                        double hmin = Math.Min(0.9, 1.5 * -ht / 0.8 / bD);
                        double cmid = (lo + hi) / 2;
                        if (hi - lo < hmin)
                        {
                            lo = Math.Max(0.05, cmid - hmin / 2);
                            hi = Math.Min(0.95, cmid + hmin / 2);
                        }
                    }
                    // Below lo the row follows the upper line, above hi the lower line, and in
                    // between a smoothstep blends the two.
                    double qq = Math.Clamp((aa - lo) / (hi - lo), 0.0, 1.0);
                    qq = qq * qq * (3 - 2 * qq);
                    mapX[row + x] = (float)(srcX[k][x] * (1 - qq) + srcX[k + 1][x] * qq);
                    // Each line's y is offset by the row's distance from that line's YMid, so rows
                    // keep their spacing around a line.
                    double Yy = (srcY[k][x] + dT) * (1 - qq) + (srcY[k + 1][x] + dB) * qq;
                    // Source y is forced to rise at least 0.2 px per output row, so the map never
                    // folds back on itself.
                    if (y > 0 && Yy < mapY[row - W + x] + 0.2)
                    {
                        Yy = mapY[row - W + x] + 0.2;
                    }
                    mapY[row + x] = (float)Yy;
                }
            }
        }
        // Source x fades back to the identity over 400 rows away from the first line, reaching
        // half at 200 rows.
        for (int y = 0; y < (int)yMids[0]; y++)     // acima da 1ª linha: x volta aos poucos à identidade
        {
            double qq = Math.Min(1, (yMids[0] - y) / 400.0);
            int row = y * W;
            for (int cx = 0; cx < W; cx++)
            {
                mapX[row + cx] = (float)(mapX[row + cx] * (1 - qq) + cx * qq);
            }
        }
        for (int y = (int)yMids[yMids.Length - 1] + 1; y < H; y++)
        {
            if (y < 0)
            {
                continue;
            }
            // This mirrors the fade above, moving downwards from the last line.
            double qq = Math.Min(1, (y - yMids[yMids.Length - 1]) / 400.0);
            int row = y * W;
            for (int cx = 0; cx < W; cx++)
            {
                mapX[row + cx] = (float)(mapX[row + cx] * (1 - qq) + cx * qq);
            }
        }
        gi.Dispose();                                        // totX/totY ainda apontam pro ORIGINAL aqui
        using var mx = FromF(mapX, H, W);
        using var my = FromF(mapY, H, W);
        // The new map is sampled through totX/totY, and the old fields are disposed and replaced
        // through ref so the caller receives the composed map.
        Mat Totnx = RemapLin(totX, mx, my), Totny = RemapLin(totY, mx, my);
        totX.Dispose();
        totY.Dispose();
        totX = Totnx;
        totY = Totny;
        // The output is remapped from the original image through the composed fields, not from gi.
        Mat outImg = RemapImg(im, totX, totY);
        WhitenBorders(outImg, EmpIzq, EmpDer);

        // The crop spans the justified text block horizontally and runs from the first to the last
        // line's YMid vertically. It is clamped to at least 1 px in each direction.
        int cropX = Math.Clamp((int)jsEsq, 0, W - 1);
        int cropX2 = Math.Clamp((int)jsDer, cropX + 1, W);
        int cropY = Math.Clamp((int)yMids[0], 0, H - 1);
        int cropY2 = Math.Clamp((int)yMids[yMids.Length - 1], cropY + 1, H);
        return (outImg, EmpIzq, EmpDer, n, new OpenCvSharp.Rect(cropX, cropY, cropX2 - cropX, cropY2 - cropY));
    }

    /// <summary>Traço com amostras, todas dentro da altura da imagem.</summary>
    private static bool InRange(double[] ys, int H)
        => ys.Any(v => !double.IsNaN(v)) && ys.All(v => double.IsNaN(v) || (v >= 0 && v <= H - 1));

    /// <summary>
    /// These return -1 when no element is true.
    /// </summary>
    private static int FirstTrue(bool[] a) => Array.IndexOf(a, true);
    private static int LastTrue(bool[] a) => Array.LastIndexOf(a, true);
}
