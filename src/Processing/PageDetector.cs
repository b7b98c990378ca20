using OpenCvSharp;

namespace ElbeBex.Processing;

/// <summary>Detecção da página (suporte/livro) na foto.</summary>
public static class PageDetector
{
    /// <summary>True quando a foto já vem recortada/aberta na tela: as bordas da imagem são claras
    /// (a própria folha), quase sem pontos escuros do fundo.</summary>
    public static bool LooksAlreadyCropped(Mat bgr)
    {
        using var gray = new Mat();
        Cv2.CvtColor(bgr, gray, ColorConversionCodes.BGR2GRAY);
        // The band is a 25th of the shorter side but never under 4 px; a 2000x1500 photo gives a
        // 60 px band.
        int band = Math.Max(4, Math.Min(gray.Width, gray.Height) / 25);
        long dark = 0, total = 0;
        // The side strips start at band and are 2*band shorter, so the corners are counted once,
        // in the top and bottom strips.
        var edges = new[]
        {
            new Rect(0, 0, gray.Width, band), new Rect(0, gray.Height - band, gray.Width, band),
            new Rect(0, band, band, gray.Height - 2 * band),
            new Rect(gray.Width - band, band, band, gray.Height - 2 * band),
        };
        foreach (var e in edges)
        {
            using var sub = new Mat(gray, e);
            using var bin = new Mat();
            // BinaryInv marks pixels at or below 90 as nonzero, so CountNonZero counts the dark
            // pixels.
            Cv2.Threshold(sub, bin, 90, 255, ThresholdTypes.BinaryInv);
            dark += Cv2.CountNonZero(bin);
            total += (long)e.Width * e.Height;
        }
        // The photo counts as cropped only when under 6% of the border is dark; total is zero only
        // if every strip is empty.
        return total > 0 && (double)dark / total < 0.06;
    }

    /// <summary>Rejeita quadriláteros que não parecem página de livro (ângulos distorcidos por
    /// sombra ou pelo cenário escuro, área minúscula ou proporção impossível).</summary>
    public static bool IsPlausibleQuad(Point2f[] q)
    {
        for (int i = 0; i < 4; i++)
        {
            // a and c are the neighbours of corner b, wrapping so corner 0 pairs with corners 3
            // and 1.
            var a = q[(i + 3) % 4]; var b = q[i]; var c = q[(i + 1) % 4];
            double dot = (a.X - b.X) * (c.X - b.X) + (a.Y - b.Y) * (c.Y - b.Y);
            double n = Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y)) *
                       Math.Sqrt((c.X - b.X) * (c.X - b.X) + (c.Y - b.Y) * (c.Y - b.Y));
            // A repeated point leaves a side of zero length and no angle, so the quad is rejected.
            if (n == 0) return false;
            // The 1e-6 guards the division for very short sides, and the clamp keeps rounding
            // from pushing Acos outside [-1, 1].
            double ang = Math.Acos(Math.Clamp(dot / (n + 1e-6), -1, 1)) * 180 / Math.PI;
            // Every corner must lie within 30 degrees of a right angle.
            if (ang < 60 || ang > 120) return false;
        }
        // Width and height take the longer of each pair of opposite sides, which assumes q is
        // ordered as OrderQuad returns it.
        double w = Math.Max(Dist(q[0], q[1]), Dist(q[3], q[2]));
        double h = Math.Max(Dist(q[0], q[3]), Dist(q[1], q[2]));
        // Max(1, h) guards against a zero height; the ratio must stay strictly between 1:4 and
        // 4:1.
        double ratio = w / Math.Max(1, h);
        return ratio > 0.25 && ratio < 4.0;
    }

    static double Dist(Point2f a, Point2f b) =>
        Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));

    /// <summary>Encontra as regiões de página, de cima para baixo e da esquerda para a direita.</summary>
    public static List<PageRegion> Detect(Mat bgr, double minAreaPercent)
    {
        using var gray = new Mat();
        Cv2.CvtColor(bgr, gray, ColorConversionCodes.BGR2GRAY);

        // A foto do livro aberto é escura; o suporte (e as folhas) são claros. Trabalha em escala
        // reduzida: a área e a forma não dependem da resolução e isso corta o custo de tudo abaixo.
        const double targetSide = 1200.0;
        // ds is at most 1, so only larger photos shrink: a 4800 px long side gives ds = 0.25.
        double ds = Math.Min(1.0, targetSide / Math.Max(gray.Width, gray.Height));
        using var workGray = new Mat();
        if (ds < 1.0) Cv2.Resize(gray, workGray, new Size(), ds, ds, InterpolationFlags.Area);
        else gray.CopyTo(workGray);

        using var blur = new Mat();
        Cv2.GaussianBlur(workGray, blur, new Size(5, 5), 0);
        // Otsu, com o sentido escolhido pela borda: o suporte escuro apoiado sobre claro continua detectável.
        using var bin = new Mat();
        // EdgeMean reads the blurred, downscaled image; a dark border (mean under 100) picks the
        // straight threshold so the light sheet becomes foreground.
        bool lightBg = EdgeMean(blur) < 100;
        Cv2.Threshold(blur, bin, 0, 255,
            (lightBg ? ThresholdTypes.Binary : ThresholdTypes.BinaryInv) | ThresholdTypes.Otsu);

        using var kernel = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(15, 15));
        // Closing twice fills text and gaps inside the page before opening removes small specks,
        // so the order of these two steps matters.
        Cv2.MorphologyEx(bin, bin, MorphTypes.Close, kernel, iterations: 2);
        Cv2.MorphologyEx(bin, bin, MorphTypes.Open, kernel);

        Cv2.FindContours(bin, out var contours, out _, RetrievalModes.External,
            ContourApproximationModes.ApproxSimple);

        // Areas here are in work-image pixels; minAreaPercent is a percentage, so 2 keeps contours
        // covering at least 2% of the image.
        double total = (double)workGray.Width * workGray.Height;
        double minArea = total * (minAreaPercent / 100.0);
        var regions = new List<PageRegion>();

        foreach (var contour in contours)
        {
            double area = Cv2.ContourArea(contour);
            // A contour covering over 98.5% of the image is taken as the whole frame, not a page.
            if (area < minArea || area > total * 0.985) continue;

            var hull = Cv2.ConvexHull(contour);
            double peri = Cv2.ArcLength(hull, true);
            // The hull is simplified with a tolerance of 2% of its perimeter; only an exact
            // 4-point result becomes a quad here.
            var approx = Cv2.ApproxPolyDP(hull, 0.02 * peri, true);

            // The rotated box comes from the raw contour, so every region gets a Box and Bounds
            // even when no quad is found.
            var rect = Cv2.MinAreaRect(contour);
            Point2f[]? quad = null;
            if (approx.Length == 4)
                quad = OrderQuad(approx.Select(p => new Point2f(p.X, p.Y)).ToArray());
            else
            {
                // Página curvada em L: afrouxa a aproximação até virar um quadrilátero.
                for (double eps = 0.03; eps <= 0.08 && quad == null; eps += 0.01)
                {
                    var ap = Cv2.ApproxPolyDP(hull, eps * peri, true);
                    if (ap.Length == 4)
                        quad = OrderQuad(ap.Select(p => new Point2f(p.X, p.Y)).ToArray());
                }
            }
            // An implausible quad is dropped rather than the region, leaving Quad null.
            if (quad != null && !IsPlausibleQuad(quad)) quad = null;

            // Volta tudo à resolução original.
            float inv = (float)(1.0 / ds);
            if (quad != null)
                quad = quad.Select(p => new Point2f(p.X * inv, p.Y * inv)).ToArray();
            // inv is 1/ds, so a work point at x = 300 with ds = 0.25 maps back to x = 1200.
            var box = new RotatedRect(new Point2f(rect.Center.X * inv, rect.Center.Y * inv),
                new Size2f(rect.Size.Width * inv, rect.Size.Height * inv), rect.Angle);
            var br = Cv2.BoundingRect(contour);
            // The int casts truncate, so scaled bounds can fall a pixel short; ClampRect then
            // keeps them inside the original image.
            var bounds = new Rect((int)(br.X * inv), (int)(br.Y * inv),
                (int)(br.Width * inv), (int)(br.Height * inv));
            bounds = ClampRect(bounds, bgr.Size());
            regions.Add(new PageRegion
            {
                Quad = quad,
                Box = box,
                Bounds = bounds,
                Area = area * inv * inv,
            });
        }

        // Esquerda→direita, de cima para baixo: página 1 e página 2 viram 1 e 2 nessa ordem.
        return regions.OrderBy(r => r.Bounds.Y / Math.Max(1, (int)(r.Bounds.Height * 0.5)))
                      .ThenBy(r => r.Bounds.X)
                      .ToList();
    }

    /// <summary>Média da cor de fundo lendo só a borda da imagem.</summary>
    static double EdgeMean(Mat gray)
    {
        int band = Math.Max(4, Math.Min(gray.Width, gray.Height) / 40);
        double sum = 0;
        int n = 0;
        var edges = new[]
        {
            new Rect(0, 0, gray.Width, band),
            new Rect(0, gray.Height - band, gray.Width, band),
            new Rect(0, 0, band, gray.Height),
            new Rect(gray.Width - band, 0, band, gray.Height),
        };
        foreach (var e in edges)
        {
            using var sub = new Mat(gray, e);
            sum += sub.Mean().Val0;
            n++;
        }
        // n is always 4, so this is the plain mean of the four strip means.
        return sum / n;
    }

    /// <summary>Ordena 4 pontos em topo-esquerda, topo-direita, base-direita, base-esquerda.</summary>
    public static Point2f[] OrderQuad(Point2f[] pts)
    {
        // The smallest x+y is top-left and the largest bottom-right; with y-x, the smallest is
        // top-right and the largest bottom-left.
        var byXY = pts.OrderBy(p => p.X + p.Y).ToArray();
        var tl = byXY[0];
        var br = byXY[3];
        var byD = pts.OrderBy(p => p.Y - p.X).ToArray();
        var tr = byD[0];
        var bl = byD[3];
        // For a strongly rotated quad the two sorts can pick the same point twice; IsPlausibleQuad
        // then rejects it through its angle test.
        return new[] { tl, tr, br, bl };
    }

    public static Rect ClampRect(Rect r, Size s)
    {
        int x = Math.Max(0, r.X), y = Math.Max(0, r.Y);
        // Width and height are cut at the image edge, and a rectangle fully outside still comes
        // back with size at least 1x1.
        int w = Math.Min(s.Width - x, r.Width), h = Math.Min(s.Height - y, r.Height);
        // Max(1, ...) keeps the size positive so a Mat built from this rectangle is never empty.
        return new Rect(x, y, Math.Max(1, w), Math.Max(1, h));
    }
}
