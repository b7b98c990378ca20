using OpenCvSharp;

namespace ElbeBex.Processing;

/// <summary>
/// Orientação da página pelo texto (sem OCR): tinta → blobs → orientação do texto e
/// ladeamento. Decide a rotação (0/90/180/270).
/// </summary>
public static class Orientation
{
    public sealed class Result
    {
        public int Rotation;            // 0, 90, 180, 270 (sentido horário na imagem)
        public double Confidence;       // 0..1 — nota de separação geral, usada pelo seletor de candidatos
        public string Detail = "";
    }

    public static Result Detect(Mat src)
    {
        using var gray = new Mat();
        if (src.Channels() == 1) src.CopyTo(gray); else Cv2.CvtColor(src, gray, ColorConversionCodes.BGR2GRAY);

        // Only shrinks: pages whose long side is at most 1100 px keep their size.
        double s = Math.Min(1.0, 1100.0 / Math.Max(gray.Width, gray.Height));    // escala p/ ler melhor as letras
        using var small = new Mat();
        Cv2.Resize(gray, small, new Size(), s, s, InterpolationFlags.Area);

        // binarização local (sobrevive a papel amarelado/claro); mantém tinta em branco
        using var ink = new Mat();
        Cv2.AdaptiveThreshold(small, ink, 255, AdaptiveThresholdTypes.GaussianC, ThresholdTypes.BinaryInv, 41, 25);

        // zera a borda larga — sombras da digitalização viram traços grossos que dominam
        // o perfil; margens legítimas têm bem menos que isso
        int band = Math.Max(4, Math.Min(ink.Width, ink.Height) / 40);
        // Cv2.Rectangle centres the stroke on the image border, so a thickness of 2·band blacks
        // out about band px on each side.
        Cv2.Rectangle(ink, new Rect(0, 0, ink.Width, ink.Height), Scalar.Black, band * 2);

        // arquiva/negrito costuma dobrar blobs e atrapalhar o alinhamento — leve abertura
        using var open = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(2, 2));
        Cv2.MorphologyEx(ink, ink, MorphTypes.Open, open);

        // orientação do texto (vertical ⇒ coluna ⇒ testa 90/270; horizontal ⇒ 0/180)
        double varCols = ProfileVariance(ink, rows: false);   // variância de coluna
        double varRows = ProfileVariance(ink, rows: true);
        // A tie counts as horizontal, so 0/180 is tried.
        bool textHorizontal = varRows >= varCols;

        int[] candidates = textHorizontal ? new[] { 0, 180 } : new[] { 90, 270 };
        // Candidates are rotated and scored, and the highest score wins; on equal scores the first
        // candidate is kept.
        double best = double.NegativeInfinity; int bestRot = candidates[0];
        var parts = new List<string>();
        foreach (var rot in candidates)
        {
            using var r = RotateBin(ink, rot);
            double sc = UprightScore(r, out string det);
            parts.Add($"{rot}°: {sc:+0.000;-0.000} ({det})");
            if (sc > best) { best = sc; bestRot = rot; }
        }
        // melhor score entre as demais rotações candidatas
        double other = candidates
            .Where(r => r != bestRot)
            .Select(r => { using var m = RotateBin(ink, r); return UprightScore(m, out _); })
            .Where(v => v < best)
            .DefaultIfEmpty(best).Max();
        // Confidence is the raw score gap clamped to 0..1, not a probability.
        double separation = Math.Abs(best - other);
        return new Result { Rotation = bestRot, Confidence = Math.Clamp(separation, 0, 1),
            Detail = string.Join("  |  ", parts) + "  |  linhas " + (textHorizontal ? "horizontais" : "verticais") };
    }

    private static Mat RotateBin(Mat bin, int rot)
    {
        var d = new Mat();
        switch (rot)
        {
            case 90: Cv2.Rotate(bin, d, RotateFlags.Rotate90Clockwise); break;
            case 180: Cv2.Rotate(bin, d, RotateFlags.Rotate180); break;
            case 270: Cv2.Rotate(bin, d, RotateFlags.Rotate90Counterclockwise); break;
            default: bin.CopyTo(d); break;
        }
        return d;
    }

    /// <summary>Perfil de linhas/colunas do texto: variância alta indica texto no eixo (texto horizontal tem linhas bem separadas).</summary>
    private static double ProfileVariance(Mat bin, bool rows)
    {
        using var sum = new Mat();
        // Reducing along Column gives one average per row, a column vector.
        Cv2.Reduce(bin, sum, rows ? ReduceDimension.Column : ReduceDimension.Row, ReduceTypes.Avg, MatType.CV_32F);
        // `rows` reduz as colunas (média por linha); senão, média por coluna.
        var indexer = sum.GetGenericIndexer<float>();
        int n = rows ? sum.Rows : sum.Cols;
        double mean = 0, mean2 = 0;
        for (int i = 0; i < n; i++)
        {
            float v = rows ? indexer[i, 0] : indexer[0, i];
            mean += v; mean2 += v * v;
        }
        mean /= n;
        // Population variance, E[v²] − E[v]².
        return mean2 / n - mean * mean;
    }

    /// <summary>Para texto horizontal: linhas empilhadas + caracteres centralizados em cada linha ⇒ orientação correta.</summary>
    private static double UprightScore(Mat bin, out string detail)
    {
        int w = bin.Width, h = bin.Height;
        // a unidade mínima de leitura é a PALAVRA (fragmento largo), não as letras soltas:
        // "I-A" em andar perdia o traço do I e virava um blob esparso na base — parecia
        // invertida. Fechar só na horizontal junta letras, mas preserva as margens (miolo
        // mais limpo = limiar mais alto).
        using var run = new Mat();
        // The kernel is at least 15 px wide and grows with the page width at w / 45.
        using var hk = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(Math.Max(15, w / 45), 1));
        Cv2.MorphologyEx(bin, run, MorphTypes.Close, hk);
        Cv2.FindContours(run, out var comps, out _, RetrievalModes.External, ContourApproximationModes.ApproxSimple);
        var indexer = bin.GetGenericIndexer<byte>();

        double yLinha = 0;   // massa vertical DENTRO de cada palavra: linha de texto pesa acima do centro
        int fragmentos = 0;
        var lefts = new List<double>();   // base da esquerda/direita entre linhas: travessão (dash)
        var rights = new List<double>();  // é centralizado nos DOIS lados; texto é flush em um

        foreach (var c in comps)
        {
            var r = Cv2.BoundingRect(c);
            // Blobs narrower than 12% of the width or outside 6 px..6% of the height are left out,
            // so only line-like words count.
            if (r.Width < w * 0.12) continue;
            if (r.Height < 6 || r.Height > h * 0.06) continue;

            double rowSum = 0; long count = 0;
            for (int y = r.Y; y < r.Y + r.Height; y++)
                for (int x = r.X; x < r.X + r.Width; x += 2)
                    if (indexer[y, x] != 0) { rowSum += y; count++; }
            if (count < 20) continue;                     // ruído

            double cy = rowSum / count;
            double center = r.Y + r.Height / 2.0;
            // Positive when the ink sits above the box centre (ascenders, capitals and accents
            // outweigh descenders), which is read as upright. Dividing by the height keeps each
            // fragment's term within about ±0.5.
            yLinha += (center - cy) / r.Height;           // normalizado: número, travessão e tarja não dobram a conta
            lefts.Add(r.X); rights.Add(r.X + r.Width); fragmentos++;
        }
        // With fewer than three fragments the score is 0, so that rotation can never beat a
        // positive score.
        if (fragmentos < 3) { detail = "poucas linhas"; return 0; }
        yLinha /= fragmentos;                             // pesa linhas, não o tamanho delas
        double alinhE = Std(lefts) / w, alinhD = Std(rights) / w;
        // Positive when the right edges vary more than the left ones, which is read as a
        // flush-left, upright block.
        double alinh = alinhD - alinhE;

        detail = $"{fragmentos} linhas, massa {yLinha:+0.000;-0.000}, alinhamento {alinh:+0.000;-0.000}";
        // The weights 6 and 4 set how much the mass term counts against the alignment term.
        return yLinha * 6.0 + alinh * 4.0;
    }

    private static double Std(List<double> v)
    {
        // Average throws on an empty list; UprightScore only calls this when it has three or more
        // entries.
        double mean = v.Average();
        return Math.Sqrt(v.Sum(x => (x - mean) * (x - mean)) / v.Count);
    }
}
