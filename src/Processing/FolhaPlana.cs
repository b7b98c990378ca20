namespace ElbeBex.Processing;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using OpenCvSharp;

/// <summary>
/// Folha plana — processamento de uma foto de página: endireita a página, acha a folha e apaga
/// o que estava fora dela (mesa, tela), planifica as linhas de texto, clareia o papel e limpa
/// linhas escuras e manchas que sobram nas bordas. Usa o motor Python quando ele está disponível
/// e o resultado dele passa na conferência; senão, o processamento interno.
/// </summary>
public static class FolhaPlana
{
    public const string Version = "1.1.0";

    /// <summary>Largura de referência para escalar tamanhos em pixels.</summary>
    private const double RefW = 1703;

    private static readonly Scalar White = new Scalar(255, 255, 255);

    /// <summary>Processa uma foto: endireita, isola a folha, planifica e clareia.</summary>
    public static Dewarper.Result Process(Mat photo, Action<int, string>? progress = null, CancellationToken ct = default)
    {
        void P(int pct, string s) { ct.ThrowIfCancellationRequested(); progress?.Invoke(pct, s); }

        var py = RunPython(photo, P, ct, out var pyLinesOk, out var pyKept);
        if (py is null)
        {
            var r2 = ProcessInternal(photo, progress, ct);
            if (PythonEngine.Enabled && r2.Message.Length > 0)
                r2.Message += $" (motor interno — {PythonEngine.Status})";
            return r2;
        }

        var pq = Dewarper.Check(py.Image);
        pq.Image.Dispose();

        // o resultado do Python vale quando as linhas ficaram retas, o texto foi preservado
        // e a escala vertical não foi distorcida
        var pyOk = pyLinesOk && pyKept >= 0.97
                   && py.ScaleYMin >= 0.8 && py.ScaleYMax <= 1.3;
        if (pyOk)
            return py;

        // senão, tenta também o processamento interno e compara
        Dewarper.Result inc;
        try
        {
            P(50, "");
            inc = ProcessInternal(photo, (pct, s) => P(50 + pct / 2, s), ct);
        }
        catch { py.Image.Dispose(); throw; }   // cancelado: a imagem do Python não é devolvida
        if (!inc.Applied)
        {
            inc.Image?.Dispose();
            return py;                                      // o interno não mexeu — fica o resultado do Python
        }

        var iq = Dewarper.Check(inc.Image);
        iq.Image.Dispose();
        if (iq.LineDeviation + 3 <= pq.LineDeviation || pyKept < 0.97)
        {
            py.Image.Dispose();                             // o interno ficou mais reto ou o Python perdeu letras
            return inc;
        }
        inc.Image.Dispose();
        return py;
    }

    /// <summary>
    /// Processa pelo motor Python e mede o resultado com <see cref="Dewarper.Check"/>.
    /// Devolve <c>null</c> quando o motor não rodou.
    /// </summary>
    private static Dewarper.Result? RunPython(Mat photo, Action<int, string>? P,
        CancellationToken ct, out bool pyLinesOk, out double pyKept)
    {
        pyLinesOk = false;
        pyKept = 0;

        var py = new Dewarper.Result();
        using (var bgr = ToBgr(photo))
        {
            var pOut = PythonEngine.Run(bgr, "folha",
                (p, s) => P?.Invoke(Math.Clamp(p, 1, 99), s), ct, out _);
            if (pOut is null)
                return null;               // o interno assume

            pyLinesOk = pOut.LinesOk;
            pyKept = pOut.TextKept;

            using (pOut.Image)
            {
                var before = Dewarper.Check(photo);
                before.Image.Dispose();
                var after = Dewarper.Check(pOut.Image);
                after.Image.Dispose();

                py.Image = FromBgr(pOut.Image, photo);
                py.Applied = true;
                py.Safe = true;
                py.Passed = pOut.TextKept >= 0.995;
                py.Method = "Python: " + pOut.MethodName;
                py.BeforeDeviation = before.LineDeviation;
                py.BeforeEdge = before.EdgeDifference;
                py.LineDeviation = after.LineDeviation;
                py.EdgeDifference = after.EdgeDifference;
                py.CheckedLines = after.CheckedLines;
                py.ScaleYMin = pOut.ScaleMin;
                py.ScaleYMax = pOut.ScaleMax;
                py.Shear = pOut.Shear;

                string rotPart = Math.Abs(pOut.Rotation) >= 0.05
                    ? $"página endireitada ({pOut.Rotation:0.#}°), " : "";
                string keptPart = $"texto preservado: {100 * Math.Min(pOut.TextKept, 1.0):0.0}% das letras";
                py.Message = $"{rotPart}folha isolada e recortada ({py.Image.Width} x {py.Image.Height} px), papel clareado, texto planificado — "
                             + $"linhas: desvio {after.LineDeviation:0} px; margem direita: {after.EdgeDifference:0} px; "
                             + $"{keptPart} (motor Python, método {pOut.MethodName})"
                             + (py.Passed ? "" : " — confira: algumas letras podem ter se perdido");
            }
        }
        return py;
    }

    private static Dewarper.Result ProcessInternal(Mat photo, Action<int, string>? progress, CancellationToken ct)
    {
        void P(int pct, string s) { ct.ThrowIfCancellationRequested(); progress?.Invoke(pct, s); }
        var r = new Dewarper.Result();

        P(1, "");
        Mat pg;
        double angle;
        using (var bgr0 = ToBgr(photo))
        {
            // 1) endireita a página
            (pg, angle) = NormalizeRotation(bgr0);
        }

        // razão de área entre a foto e a página girada (a rotação expande o quadro)
        double memBudget = Math.Min(1.0, (double)photo.Rows * photo.Cols
                                         / ((double)pg.Rows * pg.Cols));

        using var _pg = pg;
        P(2, "");
        // 2) acha a folha (papel claro) e recorta em volta dela
        using var m0 = PaperMask(pg, 0.25 * memBudget);
        if (m0 is null)
        {
            r.Image = photo.Clone();
            r.Applied = false;
            r.Message = "não foi possível encontrar a folha na imagem (papel claro sobre fundo escuro)";
            return r;
        }

        var mbb = Cv2.BoundingRect(m0);
        int pad0 = Math.Max(mbb.X - 10, 0), pad1 = Math.Max(mbb.Y - 10, 0);
        var rect = new Rect(pad0, pad1,
                            Math.Min(mbb.Right + 10, pg.Cols) - pad0,
                            Math.Min(mbb.Bottom + 10, pg.Rows) - pad1);
        using var work = new Mat(pg, rect).Clone();
        using var mask = new Mat(m0, rect).Clone();
        int n = work.Rows, W = work.Cols;

        // 3) o texto entra na máscara; as folhas vizinhas do livro aberto saem dela
        using var keep = new Mat(n, W, MatType.CV_8UC1, Scalar.All(0));
        var (tL, tR) = KeepText(work, mask, keep);
        int othL, othR;
        (othL, othR) = OtherLeaves(work, mask, tL, tR);
        if (othL > 0) mask[new Rect(0, 0, othL, n)].SetTo(0);
        if (othR < W) mask[new Rect(othR, 0, W - othR, n)].SetTo(0);

        // o que está fora da folha vira branco
        using var ready = work.Clone();
        using (var inv = new Mat())
        { Cv2.BitwiseNot(mask, inv); ready.SetTo(White, inv); }

        // 4) planificação; só é aceita quando convergiu ou passou na conferência
        var d = Dewarper.Flatten(ready, true, (p, s) => P(5 + p * 85 / 100, s), ct);
        bool dewarpWins = d.Applied && d.MapX is not null
                          && (d.Status == Dewarper.Outcome.Ok
                              || (d.Safe && d.LineDeviation <= Dewarper.MaxLineDeviation
                                  && d.EdgeDifference <= d.BeforeEdge + 2
                                  && d.ScaleYMin >= 0.6 && d.ScaleYMax <= 1.3));
        using var mapX = dewarpWins ? d.MapX! : IdMap(n, W, true);
        using var mapY = dewarpWins ? d.MapY! : IdMap(n, W, false);
        if (!dewarpWins) { d.MapX?.Dispose(); d.MapY?.Dispose(); }

        Mat resultBgr = dewarpWins ? ToBgr(d.Image) : ready.Clone();
        d.Image.Dispose();
        P(92, "");
        using (var work1 = resultBgr)
        {
            // 5) leva a máscara da folha (e o texto) pelo mesmo mapa da planificação
            using var mI = new Mat(); mask.ConvertTo(mI, MatType.CV_8UC1, 255);
            using var scan = new Mat();
            Cv2.Remap(mI, scan, mapX, mapY, InterpolationFlags.Linear, BorderTypes.Constant, Scalar.Black);
            Cv2.Threshold(scan, scan, 127, 255, ThresholdTypes.Binary);
            using (var kD = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(15, 15)))
                Cv2.MorphologyEx(scan, scan, MorphTypes.Open, kD);
            using (var mapped = new Mat())
            {
                Cv2.Remap(keep, mapped, mapX, mapY, InterpolationFlags.Nearest, BorderTypes.Constant, Scalar.Black);
                Cv2.BitwiseOr(scan, mapped, scan);
            }

            // 6) retângulo da folha: linhas e colunas com maioria dentro da máscara
            using var row = new Mat(); using var col = new Mat();
            Cv2.Reduce(scan, row, ReduceDimension.Column, ReduceTypes.Avg, MatType.CV_32F);
            Cv2.Reduce(scan, col, ReduceDimension.Row, ReduceTypes.Avg, MatType.CV_32F);
            int ti = -1, bi = -1, lj = -1, rj = -1;
            for (int i = 0; i < n; i++) if (row.At<float>(i, 0) > 127.5f) { if (ti < 0) ti = i; bi = i; }
            for (int jx = 0; jx < W; jx++) if (col.At<float>(0, jx) > 127.5f) { if (lj < 0) lj = jx; rj = jx; }
            if (ti < 0 || lj < 0 || bi - ti < n * 0.2 || rj - lj < W * 0.2) { ti = 0; bi = n - 1; lj = 0; rj = W - 1; }

            // 7) fundo branco, papel clareado, recorte e limpeza das bordas
            using (var inv2 = new Mat()) { Cv2.BitwiseNot(scan, inv2); work1.SetTo(White, inv2); }
            using var flat = FlatField(work1);
            var crop = new Rect(lj, ti, rj - lj + 1, bi - ti + 1);
            using var c0 = new Mat(flat, crop).Clone();
            using var c1 = TrimEdgeStrips(c0, 0.06);
            using var c2 = ClearEdgeLines(c1, 0.06, 61);
            using var c3 = ClearBorderBlobs(c2);

            r.Image = FromBgr(c3, photo);
        }

        r.Applied = true;
        r.Method = dewarpWins ? d.Method : "";
        r.BeforeDeviation = d.BeforeDeviation; r.BeforeEdge = d.BeforeEdge;
        r.LineDeviation = dewarpWins ? d.LineDeviation : d.BeforeDeviation;
        r.EdgeDifference = dewarpWins ? d.EdgeDifference : d.BeforeEdge;
        r.CheckedLines = d.CheckedLines; r.Lines = d.Lines;
        r.Safe = true; r.Passed = true; r.AlreadyFlat = d.AlreadyFlat;

        string rotPart = Math.Abs(angle) >= 0.05 ? $"página endireitada ({angle:0.#}°), " : "";
        string cropPart = $"folha isolada e recortada ({r.Image.Width} x {r.Image.Height} px), papel clareado";
        r.Message = dewarpWins
            ? $"{rotPart}{cropPart}, texto planificado — linhas:"
            + $" desvio {d.BeforeDeviation:0} → {d.LineDeviation:0} px;"
            + $" margem direita: {d.BeforeEdge:0} → {d.EdgeDifference:0} px"
            : d.AlreadyFlat
                ? $"{rotPart}{cropPart}; o texto já estava reto"
                : d.Applied
                    ? $"{rotPart}{cropPart}; a planificação ficou de fora porque não passou na conferência ({d.Message})"
                    : $"{rotPart}{cropPart}; sem planificação ({d.Message})";
        P(100, "");
        return r;
    }

    /// <summary>
    /// Endireita a página: escolhe entre a orientação original e a girada 90°, acha o ângulo das
    /// linhas de texto e desvira a página quando ela está de cabeça para baixo. Devolve a imagem
    /// e o ângulo aplicado (em graus, entre -180 e 180).
    /// </summary>
    public static (Mat result, double angle) NormalizeRotation(Mat im)
    {
        // pontuação de um ângulo: soma dos quadrados das diferenças entre linhas vizinhas da
        // projeção horizontal — texto reto dá picos e vales bem marcados
        static double Score(Mat mk, double ang)
        {
            using var r = Cv2.GetRotationMatrix2D(new Point2f(mk.Cols / 2f, mk.Rows / 2f), ang, 1);
            using var rot = new Mat();
            Cv2.WarpAffine(mk, rot, r, mk.Size(), InterpolationFlags.Nearest, BorderTypes.Constant);
            using var rows = new Mat();
            Cv2.Reduce(rot, rows, ReduceDimension.Column, ReduceTypes.Sum, MatType.CV_32S);
            double s = 0; int p = rows.At<int>(0, 0);
            for (int i = 1; i < rows.Rows; i++) { int q = rows.At<int>(i, 0); s += (double)(q - p) * (q - p); p = q; }
            return s;
        }
        // gira expandindo o quadro para não cortar os cantos
        static Mat RotExpand(Mat img, double ang)
        {
            int H = img.Rows, W = img.Cols;
            using var rm = Cv2.GetRotationMatrix2D(new Point2f(W / 2f, H / 2f), ang, 1);
            double co = Math.Abs(rm.At<double>(0, 0)), si = Math.Abs(rm.At<double>(0, 1));
            int ow = (int)(H * si + W * co), oh = (int)(H * co + W * si);
            rm.Set(0, 2, rm.At<double>(0, 2) + ow / 2.0 - W / 2.0);
            rm.Set(1, 2, rm.At<double>(1, 2) + oh / 2.0 - H / 2.0);
            var rot = new Mat();
            Cv2.WarpAffine(img, rot, rm, new Size(ow, oh), InterpolationFlags.Cubic, BorderTypes.Constant, Scalar.Black);
            return rot;
        }

        var g = GlyphMask(im, out int H, out int W);
        using var small = new Mat(H, W, MatType.CV_8UC1);
        Marshal.Copy(g, 0, small.Data, g.Length);
        if (g.Sum(v => (long)v) < 200)
            return (im.Clone(), 0);

        // ângulo nas duas orientações: varredura grossa de 1° e fina de 0,1°
        using var smallT = new Mat();
        Cv2.Rotate(small, smallT, RotateFlags.Rotate90Clockwise);
        var cands = new List<(double s, int o, double a)>();
        foreach (var (o, c) in new[] { (0, small), (1, smallT) })
        {
            double bestA = 0; double best = double.MinValue;
            for (double ang = -45; ang <= 45.001; ang += 1)
            {
                double s = Score(c, ang);
                if (s > best) { best = s; bestA = ang; }
            }
            double ba = bestA, bs = double.MinValue;
            for (double ang = bestA - 1; ang <= bestA + 1.0001; ang += 0.1)
            {
                double s = Score(c, ang);
                if (s > bs) { bs = s; ba = ang; }
            }
            cands.Add((bs, o, ba));
        }
        var bestC = cands.OrderByDescending(c => c.s).First();
        if (bestC.o == 1 && bestC.s < 1.3 * cands[0].s) bestC = cands[0];

        var result = bestC.o == 1 ? new Mat() : im.Clone();
        if (bestC.o == 1)
            Cv2.Rotate(im, result, RotateFlags.Rotate90Clockwise);
        double angle = 90.0 * bestC.o * -1;
        if (Math.Abs(bestC.a) >= 2)
        {
            var rotc = RotExpand(result, bestC.a);
            result.Dispose();
            result = rotc;
            angle += bestC.a;
        }

        // muito mais letras no terço de baixo que no de cima: página de cabeça para baixo
        var g2 = GlyphMask(result, out int h2, out int w2);
        long topSum = 0, botSum = 0;
        for (int y = 0; y < h2 / 3; y++)
            for (int x = 0; x < w2; x++)
                topSum += g2[y * w2 + x];
        for (int y = 2 * h2 / 3; y < h2; y++)
            for (int x = 0; x < w2; x++)
                botSum += g2[y * w2 + x];
        if (botSum > 1.6 * topSum)
        {
            var r180 = new Mat();
            Cv2.Rotate(result, r180, RotateFlags.Rotate180);
            result.Dispose();
            result = r180;
            angle += 180;
        }

        angle = (angle % 360 + 540) % 360 - 180;
        return (result, angle);
    }

    /// <summary>
    /// Máscara da folha (papel claro e pouco saturado) numa página já endireitada, ou <c>null</c>
    /// quando nenhuma região clara ocupa ao menos <paramref name="minFrac"/> da imagem.
    /// Tenta primeiro um limiar fixo e depois o de Otsu.
    /// </summary>
    public static Mat? PaperMask(Mat im, double minFrac = 0.25)
    {
        int H = im.Rows, W = im.Cols;

        using var gray = new Mat();
        Cv2.CvtColor(im, gray, ColorConversionCodes.BGR2GRAY);
        using var hsv = new Mat();
        Cv2.CvtColor(im, hsv, ColorConversionCodes.BGR2HSV);
        using var sat = new Mat();
        Cv2.ExtractChannel(hsv, sat, 1);

        foreach (double hi in new[] { 228, -1 })
        {
            using var lo = new Mat(); using var okSat = new Mat(); using var comb = new Mat();
            double hiV = hi;
            if (hiV < 0)
            {
                using (var g = new Mat())
                {
                    hiV = Cv2.Threshold(gray, g, 0, 255, ThresholdTypes.Otsu);
                    hiV = Math.Min(hiV + 10, 228);
                }
            }
            Cv2.Threshold(gray, lo, hiV, 1, ThresholdTypes.Binary);
            Cv2.Threshold(sat, okSat, hi < 0 ? 59 : 44, 1, ThresholdTypes.BinaryInv);
            Cv2.BitwiseAnd(lo, okSat, comb);
            using (var kC = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(5, 5)))
                Cv2.MorphologyEx(comb, comb, MorphTypes.Open, kC);

            using var labels = new Mat(); using var stats = new Mat(); using var cents = new Mat();
            int cnt = Cv2.ConnectedComponentsWithStats(comb, labels, stats, cents, PixelConnectivity.Connectivity4);
            if (cnt < 2)
                continue;
            int best = 1, bestArea = 0;
            for (int i = 1; i < cnt; i++)
            {
                int ar = stats.At<int>(i, 4);
                if (ar > bestArea)
                    { bestArea = ar; best = i; }
            }
            if (bestArea < minFrac * H * W)                   // região clara pequena demais para ser a folha
                continue;

            var fg = new Mat();
            Cv2.Compare(labels, new Scalar(best), fg, CmpTypes.EQ);
            using var bg = new Mat();
            Cv2.BitwiseNot(fg, bg);
            // o fundo ligado aos cantos é marcado; o resto (folha e buracos dentro dela) vira folha
            using var ffMask = new Mat(H + 2, W + 2, MatType.CV_8UC1, Scalar.All(0));
            foreach (var seed in new[] { new Point(0, 0), new Point(W - 1, 0), new Point(0, H - 1), new Point(W - 1, H - 1) })
            {
                if (bg.At<byte>(seed.Y, seed.X) == 255)
                    Cv2.FloodFill(bg, ffMask, seed, new Scalar(128));
            }
            Cv2.Compare(bg, new Scalar(128), fg, CmpTypes.NE);
            using var ko = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(9, 9));
            Cv2.MorphologyEx(fg, fg, MorphTypes.Open, ko);
            return fg;
        }
        return null;
    }

    /// <summary>
    /// Limites da folha principal quando as folhas vizinhas do livro aberto entram na máscara:
    /// a partir de cada borda, procura onde a mediana de cinza das colunas volta ao nível do papel.
    /// Os limites nunca cortam o texto (<paramref name="tL"/>/<paramref name="tR"/>).
    /// </summary>
    public static (int left, int right) OtherLeaves(Mat im, Mat M, int tL, int tR)
    {
        int H = im.Rows, W = im.Cols;
        using var gA = new Mat();
        Cv2.CvtColor(im, gA, ColorConversionCodes.BGR2GRAY);
        int top = -1, bot = -1;
        using (var rm = new Mat())
        {
            Cv2.Reduce(M, rm, ReduceDimension.Column, ReduceTypes.Avg, MatType.CV_32F);
            for (int y = 0; y < H; y++)
            {
                if (rm.At<float>(y, 0) > 127)
                {
                    if (top < 0) top = y;
                    bot = y;
                }
            }
        }
        if (top < 0 || bot - top < 50)
            { return (0, W); }
        top += (bot - top) / 20; bot -= (bot - top) / 20;   // sem as linhas de borda da página

        int xa = W, xb = 0;
        using (var cm = new Mat())
        {
            Cv2.Reduce(M, cm, ReduceDimension.Row, ReduceTypes.Avg, MatType.CV_32F);
            for (int x = 0; x < W; x++)
            {
                if (cm.At<float>(0, x) > 40) { xa = Math.Min(xa, x); xb = Math.Max(xb, x); }
            }
        }
        if (xb <= xa)
            { return (0, W); }

        // mediana de cinza da coluna, só dentro da máscara
        double ColMed(int x)
        {
            var vs = new List<byte>();
            for (int y = top; y < bot; y += 3)
                if (M.At<byte>(y, x) != 0) vs.Add(gA.At<byte>(y, x));
            if (vs.Count < 10)
                { return -1; }
            vs.Sort();
            return vs[vs.Count / 2];
        }
        // nível do papel: mediana das colunas do terço central
        var ms = new List<double>();
        for (int x = xa + (xb - xa) / 3; x < xa + 2 * (xb - xa) / 3; x += 25)
        {
            double v = ColMed(x);
            if (v >= 0) ms.Add(v);
        }
        if (ms.Count == 0)
            { return (0, W); }
        ms.Sort(); double paper = ms[ms.Count / 2];
        int span = (int)(W * 0.05);                           // procura só nos 5% junto de cada borda
        int left = 0, right = W;
        {   // seis colunas seguidas no nível do papel marcam o começo da folha principal
            int hitL = 0;
            for (int runL = xa; runL < Math.Min(W, xa + span); runL++)
            {
                double cm = ColMed(runL);
                if (cm < 0)
                { hitL = 0; continue; }
                if (cm < paper - 10)
                { hitL = 0; continue; }
                if (++hitL < 6) continue;
                int start = runL - 5;
                if (start - xa > 2) left = start + 3;
                break;
            }
            int hitR = 0;
            for (int runR = xb; runR > Math.Max(0, xb - span); runR--)
            {
                double cm = ColMed(runR);
                if (cm < 0)
                { hitR = 0; continue; }
                if (cm < paper - 10)
                { hitR = 0; continue; }
                if (++hitR < 6) continue;
                int start = runR + 5;
                if (xb - start > 2) right = start - 3;
                break;
            }
        }
        // o corte nunca entra no texto
        if (tL > 0) left = Math.Min(left, tL - 8);
        if (tR < W) right = Math.Max(right, tR + 8);
        return (Math.Max(0, left), Math.Min(W, right));
    }

    // =========================================================================
    //  texto preservado
    // =========================================================================
    /// <summary>
    /// Acha as letras (componentes do tamanho de letra com vizinhas na mesma linha), desenha em
    /// <paramref name="hull"/> faixas que cobrem o texto e acrescenta as letras a <paramref name="M"/>.
    /// Devolve as bordas esquerda e direita do texto (percentis 1% e 99%), ou (0, largura) quando
    /// há pouco texto.
    /// </summary>
    private static (int left, int right) KeepText(Mat im, Mat M, Mat hull)
    {
        int W = im.Cols;
        using var gray = new Mat();
        Cv2.CvtColor(im, gray, ColorConversionCodes.BGR2GRAY);
        using var bw = new Mat();
        Cv2.AdaptiveThreshold(gray, bw, 255, AdaptiveThresholdTypes.MeanC, ThresholdTypes.BinaryInv, 41, 25);
        double sc = Math.Max(0.5, W / RefW);
        using (var mD = new Mat())
        {
            int kd = Odd(60 * sc);
            using (var kM = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(kd, kd)))
                Cv2.Dilate(M, mD, kM);
            Cv2.BitwiseAnd(bw, mD, bw);                       // só o que está na folha ou perto dela
        }
        using var lab = new Mat(); using var stats = new Mat(); using var cents = new Mat();
        int cnt = Cv2.ConnectedComponentsWithStats(bw, lab, stats, cents);
        var keep = new byte[cnt];
        var xs = new List<int>(); var xe = new List<int>();
        for (int i = 1; i < cnt; i++)            // componentes com tamanho e proporção de letra
        {
            int bw_ = stats.At<int>(i, 2), bh_ = stats.At<int>(i, 3), area = stats.At<int>(i, 4);
            if (bh_ >= 8 * sc && bh_ <= 50 * sc && bw_ <= 80 * sc && area >= 12 && bw_ >= 0.2 * bh_)
                { keep[i] = 255; xs.Add(stats.At<int>(i, 0)); xe.Add(stats.At<int>(i, 0) + bw_); }
        }
        if (xs.Count < 50)                       // pouco texto
            return (0, W);

        // fica só a letra com ao menos duas vizinhas na mesma linha
        int[] cand = Enumerable.Range(1, cnt - 1).Where(i => keep[i] != 0).ToArray();
        double[] cx = cand.Select(i => stats.At<int>(i, 0) + stats.At<int>(i, 2) / 2.0).ToArray();
        double[] cy = cand.Select(i => stats.At<int>(i, 1) + stats.At<int>(i, 3) / 2.0).ToArray();
        xs.Clear(); xe.Clear();
        for (int a = 0; a < cand.Length; a++)
        {
            int ns = 0;
            for (int b = 0; b < cand.Length && ns < 2; b++)
                if (b != a && Math.Abs(cx[b] - cx[a]) < 80 * sc && Math.Abs(cy[b] - cy[a]) < 10 * sc) ns++;
            if (ns < 2) { keep[cand[a]] = 0; continue; }
            xs.Add(stats.At<int>(cand[a], 0)); xe.Add(stats.At<int>(cand[a], 0) + stats.At<int>(cand[a], 2));
        }
        if (xs.Count < 50)
            return (0, W);

        // faixas horizontais: em cada uma, do começo ao fim das letras, com folga
        int seg = Math.Max(8, (int)(24 * sc));
        int padX = (int)(12 * sc);
        int H = im.Rows;
        int[] topC = Enumerable.Repeat(int.MaxValue, H / seg + 2).ToArray();
        int[] botC = Enumerable.Repeat(int.MinValue, H / seg + 2).ToArray();
        for (int i = 1; i < cnt; i++)
        {
            if (keep[i] == 0) continue;
            int l0 = stats.At<int>(i, 0), y0 = stats.At<int>(i, 1), bw_ = stats.At<int>(i, 2), bh_ = stats.At<int>(i, 3);
            for (int s = y0 / seg; s <= (y0 + bh_) / seg && s < topC.Length; s++)
            { topC[s] = Math.Min(topC[s], l0); botC[s] = Math.Max(botC[s], l0 + bw_); }
        }
        hull.SetTo(0);
        for (int s = 0; s < topC.Length; s++)
        {
            if (topC[s] == int.MaxValue) continue;
            int y0 = Math.Max(0, s * seg - padX), y1 = Math.Min(H, (s + 1) * seg + padX);
            int x0 = Math.Max(0, topC[s] - padX), x1 = Math.Min(W, botC[s] + padX);
            if (y1 > y0 && x1 > x0) hull[new Rect(x0, y0, x1 - x0, y1 - y0)].SetTo(255);
        }

        using (var g = new Mat(lab.Size(), MatType.CV_8UC1))
        {
            var li = lab.GetGenericIndexer<int>(); var gi = g.GetGenericIndexer<byte>();
            var hi = hull.GetGenericIndexer<byte>();
            for (int i = 1; i < cnt; i++)        // pontuação e sinais pequenos dentro das faixas também ficam
            {
                if (keep[i] != 0) continue;
                int w = stats.At<int>(i, 2), h = stats.At<int>(i, 3);
                if (h <= 50 * sc && w <= 80 * sc && hi[stats.At<int>(i, 1) + h / 2, stats.At<int>(i, 0) + w / 2] != 0)
                    keep[i] = 255;
            }
            for (int y = 0; y < lab.Rows; y++)
                for (int q = 0; q < lab.Cols; q++)
                    gi[y, q] = keep[li[y, q]];
            using (var kD = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(5, 5)))
                Cv2.Dilate(g, g, kD);
            Cv2.BitwiseOr(M, g, M);
        }
        xs.Sort(); xe.Sort();
        return (xs[(int)(xs.Count * 0.01)], xe[(int)(xe.Count * 0.99)]);
    }

    // =========================================================================
    //  faixas escuras nas extremidades, linhas da borda e manchas
    // =========================================================================
    /// <summary>
    /// Corta faixas escuras nas laterais (até <paramref name="maxFrac"/> da largura), onde a
    /// mediana das colunas fica abaixo do branco do papel. Não corta se sobraria menos da metade.
    /// </summary>
    public static Mat TrimEdgeStrips(Mat page, double maxFrac = 0.06)
    {
        using var gray = new Mat();
        Cv2.CvtColor(page, gray, ColorConversionCodes.BGR2GRAY);
        int rows = gray.Rows, W = gray.Cols;
        int y0 = (int)(rows * 0.10), y1 = (int)(rows * 0.90);
        double ColMed(int x)
        {
            var vs = new List<byte>();
            for (int y = y0; y < y1; y += 2)
                vs.Add(gray.At<byte>(y, x));
            vs.Sort(); return vs.Count > 0 ? vs[vs.Count / 2] : 255;
        }
        int a = 0, b = W;
        int lim = (int)(W * maxFrac);
        while (a < lim && ColMed(a) < 235) a++;
        while (b > W - lim && ColMed(b - 1) < 235) b--;
        int left = a > 0 ? a + 4 : 0, right = b < W ? b - 4 : W;
        return right - left < W / 2
            ? page.Clone()                                    // sobraria menos da metade: não corta
            : new Mat(page, new Rect(left, 0, right - left, rows)).Clone();
    }

    /// <summary>
    /// Apaga linhas escuras e manchas nas margens (fora da área do texto): colunas escuras
    /// verticais nas laterais, linhas escuras no alto e embaixo, e componentes escuros pequenos,
    /// encostados em cima/embaixo ou finos e verticais nas laterais.
    /// </summary>
    public static Mat ClearEdgeLines(Mat page, double frac = 0.06, int minLen = 61)
    {
        int H = page.Rows, W = page.Cols;
        double sc = W / RefW;
        using var gr = new Mat();
        Cv2.CvtColor(page, gr, ColorConversionCodes.BGR2GRAY);
        var grayPx = new byte[H * W];
        Marshal.Copy(gr.Data, grayPx, 0, grayPx.Length);
        var M = new byte[H * W];

        // letras: componentes com tamanho de letra
        using (var bin = new Mat())
        {
            Cv2.AdaptiveThreshold(gr, bin, 255, AdaptiveThresholdTypes.MeanC, ThresholdTypes.BinaryInv,
                                  Odd(41 * Math.Max(0.5, sc)), 25);
            using var lab = new Mat(); using var st = new Mat(); using var ce = new Mat();
            int cnt = Cv2.ConnectedComponentsWithStats(bin, lab, st, ce);
            var txt = new bool[cnt];
            for (int i = 1; i < cnt; i++)
            {
                int w = st.At<int>(i, 2), h = st.At<int>(i, 3), area = st.At<int>(i, 4);
                txt[i] = h >= 8 * sc && h <= 70 * sc && w <= 120 * sc && area >= 15 * sc * sc;
            }
            var li = lab.GetGenericIndexer<int>();
            for (int y = 0; y < H; y++)
                for (int q = 0; q < W; q++)
                    if (txt[li[y, q]]) M[y * W + q] = 1;
        }

        // área do texto: colunas e linhas com muitas letras
        var col = new int[W];
        var rowv = new int[H];
        for (int y = 0; y < H; y++)
            for (int x = 0; x < W; x++)
                if (M[y * W + x] != 0) { rowv[y]++; if (y >= H / 10 && y < H * 9 / 10) col[x]++; }
        double longT = 150 * sc;
        int spG = -1, spE = -1, tt = -1, tb = -1;
        for (int x = 0; x < W; x++) if (col[x] > longT) { if (spG < 0) spG = x; spE = x; }
        int e = (int)(W * frac);
        int padE = Math.Max(4, (int)(10 * sc));
        int longTC = Math.Max(10, (int)(40 * sc));   // lacuna máxima entre linhas de texto de um mesmo bloco

        void Run(int a, int b)
        {
            if (a >= H - e || b < e) return;
            if (tt < 0) tt = a;
            tb = b;
        }

        {
            int rs = -1, re = -1;
            for (int y = 0; y < H; y++)
            {
                if (rowv[y] > longT * 0.5)
                {
                    if (rs < 0) rs = y;
                    else if (y - re > longTC) { Run(rs, re); rs = y; }
                    re = y;
                }
            }
            if (rs >= 0) Run(rs, re);
        }
        if (spG < 0) { spG = (int)(W * frac); spE = W - (int)(W * frac); }
        if (tt < 0) { tt = (int)(H * frac); tb = H - (int)(H * frac); }
        int zl = Math.Max(0, Math.Min(e, spG - padE)), zr = Math.Min(W, Math.Max(W - e, spE + padE));
        int zt = Math.Max(0, Math.Min(e, tt - padE)), zb = Math.Min(H, Math.Max(H - e, tb + padE));

        bool InSide(int x) => x < zl || x >= zr;
        bool InTopBot(int y) => y < zt || y >= zb;

        using var mask = new Mat(H, W, MatType.CV_8UC1, Scalar.All(0));
        var ml = mask.GetGenericIndexer<byte>();

        // colunas escuras verticais nas laterais
        using (var darkRaw = new Mat(H, W, MatType.CV_8UC1, Scalar.All(0)))
        {
            var dw = darkRaw.GetGenericIndexer<byte>();
            for (int y = 0; y < H; y++)
                for (int x = 0; x < W; x++)
                    if (InSide(x) && grayPx[y * W + x] < 250) dw[y, x] = 1;
            using (var vk = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(1, Math.Max(3, (int)(15 * sc)))))
                Cv2.MorphologyEx(darkRaw, darkRaw, MorphTypes.Close, vk);
            using var dark = new Mat();
            using (var vLong = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(1, Math.Max(15, (int)(minLen * sc)))))
                Cv2.MorphologyEx(darkRaw, dark, MorphTypes.Open, vLong);
            var db = new byte[H * W];
            Marshal.Copy(darkRaw.Data, db, 0, db.Length);

            // coluna escura em pelo menos 35% dos segmentos verticais: linha da borda inteira
            int seg = Math.Max(20, (int)(50 * sc));
            int nSeg = Math.Max(1, H / seg);
            var colSeen = new int[W];
            for (int s = 0; s < nSeg; s++)
                for (int x = 0; x < W; x++)
                    if (InSide(x))
                        for (int y = s * seg; y < (s + 1) * seg; y++)
                            if (db[y * W + x] != 0) { colSeen[x]++; break; }
            var seeColumn = new bool[W];
            for (int x = 0; x < W; x++)
                if (colSeen[x] >= 0.35 * nSeg)
                    for (int k = -2; k <= 2; k++)
                        if (x + k >= 0 && x + k < W) seeColumn[x + k] = true;
            var dl = dark.GetGenericIndexer<byte>();
            for (int x = 0; x < W; x++)
                if (seeColumn[x] && InSide(x))
                    for (int y = 0; y < H; y++) dl[y, x] = 1;
            using (var kD = Cv2.GetStructuringElement(MorphShapes.Rect,
                       new Size(Math.Max(3, (int)(7 * sc)) | 1, Math.Max(5, (int)(25 * sc)) | 1)))
                Cv2.Dilate(dark, dark, kD);
            for (int y = 0; y < H; y++)
                for (int x = 0; x < W; x++)
                    if (InSide(x) && dl[y, x] != 0) ml[y, x] = 255;
        }

        // linhas escuras horizontais no alto e embaixo
        {
            int seg = Math.Max(20, (int)(50 * sc));
            int nSeg = Math.Max(1, W / seg);
            var seeRow = new bool[H];
            for (int y = 0; y < H; y++)
            {
                if (!InTopBot(y)) continue;
                int seen = 0;
                for (int s = 0; s < nSeg; s++)
                    for (int x = s * seg; x < (s + 1) * seg; x++)
                        if (grayPx[y * W + x] < 240) { seen++; break; }
                if (seen >= 0.35 * nSeg)
                    for (int k = -2; k <= 2; k++)
                        if (y + k >= 0 && y + k < H && InTopBot(y + k)) seeRow[y + k] = true;
            }
            for (int y = 0; y < H; y++)
                if (seeRow[y])
                    for (int x = 0; x < W; x++) ml[y, x] = 255;
        }

        // componentes escuros nas margens
        using (var darkAll = new Mat(H, W, MatType.CV_8UC1, Scalar.All(0)))
        {
            var da = darkAll.GetGenericIndexer<byte>();
            for (int y = 0; y < H; y++)
                for (int x = 0; x < W; x++)
                    if ((InSide(x) || InTopBot(y)) && grayPx[y * W + x] < 245) da[y, x] = 255;
            using var lab = new Mat(); using var st = new Mat(); using var ce = new Mat();
            int cnt = Cv2.ConnectedComponentsWithStats(darkAll, lab, st, ce);
            var bad = new bool[cnt];
            bool anyBad = false;
            for (int i = 1; i < cnt; i++)
            {
                int x0 = st.At<int>(i, 0), y0 = st.At<int>(i, 1), w = st.At<int>(i, 2), h = st.At<int>(i, 3), area = st.At<int>(i, 4);
                if (w > 0.4 * W && h < 120 * sc) continue;   // linha de texto larga e baixa: fica
                bool small = area < 80 * sc * sc;
                bool edgeStrip = (y0 <= 1 || y0 + h >= H - 1) && h < e;
                bool sideLine = (x0 + w <= zl || x0 >= zr)
                                && ((h >= minLen * sc && w <= Math.Max(6 * sc, h / 4.0)) || (h > 60 * sc && h > 3 * w));
                if (small || edgeStrip || sideLine) { bad[i] = true; anyBad = true; }
            }
            if (anyBad)
            {
                var li2 = lab.GetGenericIndexer<int>();
                for (int y = 0; y < H; y++)
                    for (int x = 0; x < W; x++)
                        if (bad[li2[y, x]]) ml[y, x] = 255;
            }
        }

        // nada é apagado dentro da área do texto
        for (int y = 0; y < H; y++)
            for (int x = 0; x < W; x++)
                if (!InSide(x) && !InTopBot(y)) ml[y, x] = 0;

        var outp = page.Clone();
        outp.SetTo(White, mask);
        return outp;
    }

    /// <summary>
    /// Apaga manchas que não são texto: regiões claras junto à borda, resquícios de cor e
    /// cinzas claros que sobraram no recorte.
    /// </summary>
    public static Mat ClearBorderBlobs(Mat page)
    {
        int H = page.Rows, W = page.Cols;
        using var hsv = new Mat();
        Cv2.CvtColor(page, hsv, ColorConversionCodes.BGR2HSV);
        using var sat = new Mat(); Cv2.ExtractChannel(hsv, sat, 1);
        using var gray = new Mat(); Cv2.CvtColor(page, gray, ColorConversionCodes.BGR2GRAY);
        using var wash = new Mat(); using var faint = new Mat();
        Cv2.Threshold(sat, wash, 8, 255, ThresholdTypes.Binary);          // com alguma cor
        Cv2.Threshold(gray, faint, 241, 255, ThresholdTypes.BinaryInv);   // mais escuro que o papel
        using var mask0 = new Mat();
        Cv2.BitwiseOr(wash, faint, mask0);
        using (var ringK = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(9, 9)))
            Cv2.MorphologyEx(mask0, mask0, MorphTypes.Close, ringK);
        using var labels = new Mat(); using var stats = new Mat(); using var cents = new Mat();
        int cnt = Cv2.ConnectedComponentsWithStats(mask0, labels, stats, cents);
        var wback = new bool[cnt];
        bool anyWash = false;
        var minV = Enumerable.Repeat(255, cnt).ToArray();   // pixel mais escuro de cada componente
        var meanV = new double[cnt]; var meanS = new double[cnt]; var area = new int[cnt];
        var li = labels.GetGenericIndexer<int>(); var gi = gray.GetGenericIndexer<byte>(); var si = sat.GetGenericIndexer<byte>();
        for (int y = 0; y < H; y++)
            for (int x = 0; x < W; x++)
            {
                int i = li[y, x]; if (i == 0) continue;
                byte v = gi[y, x];
                if (v < minV[i]) minV[i] = v;
                meanV[i] += v; meanS[i] += si[y, x]; area[i]++;
            }
        int outerRing = Math.Max(10, (int)(30 * W / RefW));
        for (int i = 1; i < cnt; i++)
        {
            int x0 = stats.At<int>(i, 0), y0 = stats.At<int>(i, 1);
            int w = stats.At<int>(i, 2), h = stats.At<int>(i, 3), area2 = stats.At<int>(i, 4);
            bool onEdge = x0 == 0 || y0 == 0 || x0 + w >= W || y0 + h >= H;
            bool nearEdge = x0 <= outerRing || y0 <= outerRing || x0 + w >= W - outerRing || y0 + h >= H - outerRing;
            double mv = area[i] > 0 ? meanV[i] / area[i] : 255;
            double ms = area[i] > 0 ? meanS[i] / area[i] : 0;
            bool whiteRing = area2 > 1500 && onEdge && w < W * 0.5 && h < H * 0.5;
            bool leafRing = nearEdge && area2 > 300 && mv > 190 && w < W * 0.5 && h < H * 0.5;
            bool extra = (area2 > 40 && minV[i] > 225 && ms > 8) || (area2 > 300 && minV[i] > 200 && mv > 235 && ms > 8);
            if (w > 0.4 * W && h < 120 * W / RefW) continue;   // linha de texto larga e baixa: fica
            if (whiteRing || leafRing || extra) { wback[i] = true; anyWash = true; }
        }
        var outp = page.Clone();
        if (!anyWash) return outp;
        using var ring = new Mat(H, W, MatType.CV_8UC1, Scalar.All(0));
        var li2 = labels.GetGenericIndexer<int>(); var ri = ring.GetGenericIndexer<byte>();
        for (int y = 0; y < H; y++)
            for (int x = 0; x < W; x++)
                if (wback[li2[y, x]]) ri[y, x] = 255;
        using (var kD = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(15, 15)))
            Cv2.Dilate(ring, ring, kD);
        outp.SetTo(White, ring);
        return outp;
    }

    // =========================================================================
    //  campo plano
    // =========================================================================
    /// <summary>
    /// Divide cada canal pelo fundo estimado (fechamento morfológico que apaga as letras,
    /// suavizado por um desfoque gaussiano) e estica o resultado para que o papel fique branco.
    /// </summary>
    public static Mat FlatField(Mat img)
    {
        double sc = Math.Max(0.5, img.Cols / RefW);
        int kClose = Odd(45 * sc);              // maior que a espessura das letras
        int kSigma = Odd(61 * sc);
        Cv2.Split(img, out var ch);
        var outCh = new Mat[ch.Length];
        using (var kM = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(kClose, kClose)))
        {
            for (int i = 0; i < ch.Length; i++)
            {
                using var bg = new Mat();
                Cv2.MorphologyEx(ch[i], bg, MorphTypes.Close, kM);
                using var blur = new Mat();
                Cv2.GaussianBlur(bg, blur, new Size(kSigma, kSigma), 0);
                using var bgF = new Mat(); blur.ConvertTo(bgF, MatType.CV_32F);
                Cv2.Max(bgF, 1, bgF);
                using var chF = new Mat(); ch[i].ConvertTo(chF, MatType.CV_32F);
                using var rel = new Mat();
                Cv2.Divide(chF, bgF, rel, 255);
                outCh[i] = new Mat();
                rel.ConvertTo(outCh[i], MatType.CV_8U, 255.0 / 215, -30 * 255.0 / 215);   // estica 30..245 para 0..255
                ch[i].Dispose();
            }
        }
        var mergedLocal = new Mat();
        Cv2.Merge(outCh, mergedLocal);
        foreach (var m in outCh) m.Dispose();
        return mergedLocal;
    }

    private static int Odd(double v) { int k = (int)Math.Round(v); return k % 2 != 0 ? k : k + 1; }

    /// <summary>Mapa identidade para <c>Remap</c> (coordenada x ou y de cada pixel).</summary>
    private static Mat IdMap(int H, int W, bool x)
    {
        var m = new Mat(H, W, MatType.CV_32FC1);
        var mi = m.GetGenericIndexer<float>();
        for (int y = 0; y < H; y++)
            for (int q = 0; q < W; q++)
                mi[y, q] = x ? q : y;
        return m;
    }

    private static Mat ToBgr(Mat src)
    {
        var o = new Mat();
        if (src.Channels() == 1) Cv2.CvtColor(src, o, ColorConversionCodes.GRAY2BGR);
        else if (src.Channels() == 4) Cv2.CvtColor(src, o, ColorConversionCodes.BGRA2BGR);
        else src.CopyTo(o);
        return o;
    }

    private static Mat FromBgr(Mat bgr, Mat like)
    {
        var o = new Mat();
        if (like.Channels() == 1) Cv2.CvtColor(bgr, o, ColorConversionCodes.BGR2GRAY);
        else if (like.Channels() == 4) Cv2.CvtColor(bgr, o, ColorConversionCodes.BGR2BGRA);
        else bgr.CopyTo(o);
        return o;
    }

    /// <summary>
    /// Máscara (0/1) dos componentes do tamanho de letra numa cópia reduzida a 1000 px no lado
    /// maior; <paramref name="h"/> e <paramref name="w"/> recebem o tamanho da cópia.
    /// </summary>
    internal static byte[] GlyphMask(Mat img, out int h, out int w)
    {
        using var gA = new Mat(); Cv2.CvtColor(img, gA, ColorConversionCodes.BGR2GRAY);
        double k = 1000.0 / Math.Max(gA.Rows, gA.Cols);
        using var gG0 = new Mat(); Cv2.Resize(gA, gG0, new Size(Math.Max(1, (int)(gA.Cols * k)),
                                                        Math.Max(1, (int)(gA.Rows * k))), 0, 0, InterpolationFlags.Area);

        using var bw = new Mat();
        Cv2.AdaptiveThreshold(gG0, bw, 1, AdaptiveThresholdTypes.MeanC, ThresholdTypes.BinaryInv, 25, 15);
        using var lab = new Mat(); using var st = new Mat(); using var ce = new Mat();
        int cnt = Cv2.ConnectedComponentsWithStats(bw, lab, st, ce);
        var keep = new bool[cnt];
        for (int i = 1; i < cnt; i++)
        {
            int bw_ = st.At<int>(i, 2), bh = st.At<int>(i, 3), ar = st.At<int>(i, 4);
            keep[i] = ar >= 6 && ar <= 400 && bw_ <= 30 && bh <= 30;
        }
        int hh = gG0.Rows, ww = gG0.Cols;
        var mm = new byte[hh * ww];
        var lbl = lab.GetGenericIndexer<int>();
        for (int y = 0; y < hh; y++)
            for (int x = 0; x < ww; x++) if (keep[lbl[y, x]]) mm[y * ww + x] = 1;
        h = hh; w = ww;
        return mm;
    }
}
