/*
 * Rectifies, measures, trims and tone-adjusts scanned book pages using OpenCV, with each public
 * method taking a Mat and returning a new Mat, a rectangle, an angle or a ratio, and never
 * changing its input. Most analysis runs on a grayscale copy shrunk so its longer side is at most
 * 1000 or 1400 px, and positions found there are scaled back to source pixels. ContentBounds finds
 * the ink area and the white paper around it through WhiteFaceAround and the FirstSustained scans,
 * and TrimToContent crops from both rectangles. EnhanceText divides out the estimated background,
 * then builds one tone LUT from Percentis that serves both the gray and the color path.
 */
using OpenCvSharp;

namespace ElbeBex.Processing;

public static class ImageOps
{
    /// <summary>Recorta uma região (cantos em ordem TL,TR,BR,BL) com perspectiva retificada.</summary>
    public static Mat WarpQuad(Mat src, Point2f[] quad)
    {
        // Width comes from the top and bottom edges and height from the left and right edges;
        // taking the larger of each keeps the longer side, e.g. top 800 and bottom 780 give w =
        // 800.
        float wTop = Dist(quad[0], quad[1]);
        float wBot = Dist(quad[3], quad[2]);
        float hL = Dist(quad[0], quad[3]);
        float hR = Dist(quad[1], quad[2]);
        int w = (int)Math.Round(Math.Max(wTop, wBot));
        int h = (int)Math.Round(Math.Max(hL, hR));
        // A quad under 10 px on either side returns a copy of the whole source instead of warping
        // a tiny patch.
        if (w < 10 || h < 10) return src.Clone();

        // Target corners follow the same TL,TR,BR,BL order as quad; a different order would mirror
        // or twist the output.
        var dst = new Point2f[]
        {
            new(0, 0), new(w - 1, 0), new(w - 1, h - 1), new(0, h - 1),
        };
        using var m = Cv2.GetPerspectiveTransform(quad, dst);
        var output = new Mat();
        // Cubic interpolation keeps glyph edges smooth, and the replicate border fills any area
        // outside the source with the nearest edge pixels.
        Cv2.WarpPerspective(src, output, m, new Size(w, h), InterpolationFlags.Cubic,
            BorderTypes.Replicate);
        return output;
    }

    public static Mat CropRotated(Mat src, RotatedRect box)
    {
        // RotatedRect corners are put into the TL,TR,BR,BL order WarpQuad needs before warping.
        var pts = PageDetector.OrderQuad(box.Points());
        return WarpQuad(src, pts);
    }

    /// <summary>Estima inclinação do texto (graus) via linhas de escrita projetadas.</summary>
    public static double EstimateSkew(Mat bgr)
    {
        using var gray = new Mat();
        Cv2.CvtColor(bgr, gray, ColorConversionCodes.BGR2GRAY);
        using var small = new Mat();
        // The scale is capped at 1, so the image is only ever shrunk, e.g. 3000x2000 gives 0.333
        // and about 1000x667.
        double scale = Math.Min(1.0, 1000.0 / Math.Max(gray.Width, gray.Height));
        Cv2.Resize(gray, small, new Size(), scale, scale, InterpolationFlags.Area);

        using var bin = new Mat();
        // Otsu picks the threshold, and the inverted result makes dark ink nonzero so contours
        // follow the text.
        Cv2.Threshold(small, bin, 0, 255, ThresholdTypes.Otsu | ThresholdTypes.BinaryInv);
        // funde linhas de texto horizontais
        using var kernel = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(25, 3));
        // The wide 25x3 closing joins the letters of one line into a single long blob.
        Cv2.MorphologyEx(bin, bin, MorphTypes.Close, kernel);

        // The same margin, 3% of the smaller side with a minimum of 2, is cut from all four sides
        // so page edges and border shadows are not read as lines, e.g. 1000x667 gives 20.
        int marginX = Math.Max(2, (int)(Math.Min(bin.Width, bin.Height) * 0.03));
        using var inner = new Mat(bin, new Rect(marginX, marginX,
            bin.Width - 2 * marginX, bin.Height - 2 * marginX));

        Cv2.FindContours(inner, out var contours, out _, RetrievalModes.External,
            ContourApproximationModes.ApproxSimple);

        var angles = new List<(double angle, double weight)>();
        foreach (var c in contours)
        {
            var rect = Cv2.MinAreaRect(c);
            float longSide = Math.Max(rect.Size.Width, rect.Size.Height);
            float shortSide = Math.Min(rect.Size.Width, rect.Size.Height);
            // Only blobs at least 40 px long, 3 px thick and four times longer than thick are
            // taken as text lines.
            if (longSide < 40 || shortSide < 3) continue;
            if (longSide / Math.Max(1f, shortSide) < 4) continue; // só traços alongados (linhas)

            // Adding 90 when width is less than height makes the angle refer to the long side, and
            // the loops fold it into -45..45, e.g. -80 with width < height becomes 10.
            double a = rect.Angle;
            // normaliza para a orientação do retângulo (lado longo horizontal)
            if (rect.Size.Width < rect.Size.Height) a += 90;
            while (a > 45) a -= 90;
            while (a < -45) a += 90;
            // Lines tilted more than 15 degrees are treated as non-text and dropped.
            if (Math.Abs(a) > 15) continue;
            // Each angle is weighted by line length so long lines outweigh short fragments.
            angles.Add((a, longSide));
        }
        // With fewer than three usable lines the result is 0, meaning no rotation.
        if (angles.Count < 3) return 0;

        // mediana ponderada pelo tamanho
        var ordered = angles.OrderBy(x => x.angle).ToList();
        // Weighted median: sorted by angle, the first angle whose running weight reaches half the
        // total is returned, e.g. -1 (w 100), 0.5 (w 50), 2 (w 300) give half 225, reached only at
        // 2.
        double total = ordered.Sum(x => x.weight);
        double acc = 0;
        foreach (var (angle, weight) in ordered)
        {
            acc += weight;
            if (acc >= total / 2) return angle;
        }
        return 0;
    }

    /// <summary>Divide o scan em duas páginas. vertical=true → corta na largura (livro aberto).</summary>
    public static (Mat left, Mat right) SplitHalf(Mat src, bool vertical)
    {
        if (vertical)
        {
            // Integer halving gives the odd extra column or row to the second half, e.g. width
            // 1001 splits 500 and 501.
            int c = src.Width / 2;
            // Clone makes each half own its pixels rather than view the source.
            return (new Mat(src, new Rect(0, 0, c, src.Height)).Clone(),
                    new Mat(src, new Rect(c, 0, src.Width - c, src.Height)).Clone());
        }
        int r = src.Height / 2;
        return (new Mat(src, new Rect(0, 0, src.Width, r)).Clone(),
                new Mat(src, new Rect(0, r, src.Width, src.Height - r)).Clone());
    }

    /// <summary>Proporção de pixels com forma de texto (tinta escura) em imagem bin/gray.</summary>
    public static double InkRatio(Mat img)
    {
        using var gray = new Mat();
        // Accepts single-channel or BGR input.
        if (img.Channels() == 1) img.CopyTo(gray);
        else Cv2.CvtColor(img, gray, ColorConversionCodes.BGR2GRAY);
        double scale = Math.Min(1.0, 1000.0 / Math.Max(gray.Width, gray.Height));
        using var small = new Mat();
        Cv2.Resize(gray, small, new Size(), scale, scale, InterpolationFlags.Area);
        // 4% of each axis, at least 2 px, is ignored on every side so margins and edge shadows do
        // not count as ink.
        int mx = Math.Max(2, (int)(small.Width * 0.04));
        int my = Math.Max(2, (int)(small.Height * 0.04));
        // An inner area under 10 px on either side gives 0.
        if (small.Width - 2 * mx < 10 || small.Height - 2 * my < 10) return 0;
        using var inner = new Mat(small, new Rect(mx, my, small.Width - 2 * mx, small.Height - 2 * my));
        using var blur = new Mat();
        Cv2.GaussianBlur(inner, blur, new Size(3, 3), 0);
        using var bin = new Mat();
        // Janela LARGA tem de bater com a do ContentBounds (41).
        Cv2.AdaptiveThreshold(blur, bin, 255, AdaptiveThresholdTypes.GaussianC, ThresholdTypes.BinaryInv, 41, 25);
        // Abertura pequena: remove granulado de fundo sem matar hastes de caractere fino.
        using var kopen = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(2, 2));
        Cv2.MorphologyEx(bin, bin, MorphTypes.Open, kopen);
        // The result is the fraction, 0 to 1, of inner pixels still marked after the opening.
        return (double)Cv2.CountNonZero(bin) / (bin.Width * bin.Height);
    }

    // ── Limite do CONTEÚDO (texto + imagens) ─────────
    // pageRect = face branca do papel em torno do conteúdo (ou a maior região clara, se não há conteúdo).
    public static Rect? ContentBounds(Mat src, out Rect pageRect)
    {
        // Assigned first so the out parameter has a value; both return paths then replace it.
        pageRect = new Rect(0, 0, src.Width, src.Height);
        using var gray = new Mat();
        if (src.Channels() == 1) src.CopyTo(gray);
        else Cv2.CvtColor(src, gray, ColorConversionCodes.BGR2GRAY);

        // Shrinks to at most 1400 px on the longer side; inv maps small-image coordinates back,
        // e.g. scale 0.5 gives inv 2.
        double scale = Math.Min(1.0, 1400.0 / Math.Max(gray.Width, gray.Height));
        using var small = new Mat();
        Cv2.Resize(gray, small, new Size(), scale, scale, InterpolationFlags.Area);
        float inv = (float)(1.0 / scale);

        // claro, contíguo e espesso = página impressa (tolera creme dos scans coloridos/bege)
        using var bright = new Mat();
        // A fixed threshold of 150 marks light pixels; the 15x15 closing fills text holes in the
        // paper and the opening then removes small bright specks.
        Cv2.Threshold(small, bright, 150, 255, ThresholdTypes.Binary);
        using var k = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(15, 15));
        Cv2.MorphologyEx(bright, bright, MorphTypes.Close, k);
        Cv2.MorphologyEx(bright, bright, MorphTypes.Open, k);
        Cv2.FindContours(bright, out var pcontours, out _, RetrievalModes.External,
            ContourApproximationModes.ApproxSimple);
        var pfb = new Rect(0, 0, small.Width, small.Height);
        double pbest = 0;
        foreach (var pc in pcontours)
        {
            var pr = Cv2.BoundingRect(pc);
            double pa = (double)pr.Width * pr.Height;
            // Keeps the largest bright bounding box covering more than 15% of the image; without
            // one, the paper is taken to be the whole image.
            if (pa > pbest && pa > small.Width * small.Height * 0.15) { pbest = pa; pfb = pr; }
        }
        Rect fallback = pfb;
        // An inset of 1/40 of the paper's smaller side, at least 4 px, keeps paper edges out of
        // the ink search, e.g. 1000x1400 gives 25.
        int mrg = Math.Max(4, Math.Min(pfb.Width, pfb.Height) / 40);
        var ref_ = PageDetector.ClampRect(new Rect(
            pfb.X + mrg, pfb.Y + mrg, pfb.Width - 2 * mrg, pfb.Height - 2 * mrg), small.Size());
        // crop is a view into small, so ink positions below are relative to ref_ and are offset
        // back later.
        using var crop = new Mat(small, ref_);

        // tinta escura (texto + imagens) por limiar adaptativo
        using var adaptive = new Mat();
        // The constant 28 is slightly stricter than InkRatio's 25, so faint marks are less likely
        // to count as content.
        Cv2.AdaptiveThreshold(crop, adaptive, 255, AdaptiveThresholdTypes.GaussianC,
            ThresholdTypes.BinaryInv, 41, 28);
        using var kopen = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(2, 2));
        Cv2.MorphologyEx(adaptive, adaptive, MorphTypes.Open, kopen);

        Cv2.FindContours(adaptive, out var contours, out _, RetrievalModes.External,
            ContourApproximationModes.ApproxSimple);

        // band is the edge strip, 1/40 of the crop's smaller side and at least 6 px, where marks
        // are treated as suspect.
        int band = Math.Max(6, Math.Min(crop.Width, crop.Height) / 40);
        using var keep = Mat.Zeros(crop.Size(), MatType.CV_8UC1).ToMat();
        // Components smaller than 0.002% of the crop, at least 6 px, are ignored, e.g. a 1000x1300
        // crop gives 26.
        int minArea = Math.Max(6, (int)(crop.Width * crop.Height * 0.00002));
        foreach (var c in contours)
        {
            var r = Cv2.BoundingRect(c);
            if (r.Width * r.Height < minArea) continue;
            // Marks in the edge band that span over half the crop or are more than 12 times longer
            // than thick are dropped as rules, borders or gutter shadow.
            bool hugsMargin = r.X <= band || r.Y <= band || r.Right >= crop.Width - band ||
                              r.Bottom >= crop.Height - band;
            bool wideLine = r.Width > crop.Width * 0.5 || r.Height > crop.Height * 0.5 ||
                            Math.Max(r.Width, r.Height) > 12 * Math.Min(r.Width, r.Height);
            if (hugsMargin && wideLine) continue;
            // tinta pequena presa à margem (ex.: número de página, sujeira) não conta
            if (hugsMargin && r.Width * r.Height < minArea * 6) continue;
            // Kept components are filled solid, so letter holes also count toward the row and
            // column sums.
            Cv2DrawContour(keep, c);
        }
        // limite por linhas/colunas SUSTENTADAS: ignora glifos isolados e ruído
        using var rowSum = new Mat();
        using var colSum = new Mat();
        // Reducing over columns gives one sum per row (Hx1) and reducing over rows gives one sum
        // per column (1xW); each marked pixel adds 255.
        Cv2.Reduce(keep, rowSum, ReduceDimension.Column, ReduceTypes.Sum, MatType.CV_32S);
        Cv2.Reduce(keep, colSum, ReduceDimension.Row, ReduceTypes.Sum, MatType.CV_32S);

        // A row must hold at least 0.4% of the crop width in marked pixels, at least 3, e.g. width
        // 1000 needs 4 px, a sum of 1020.
        double needRow = 255.0 * Math.Max(3, crop.Width * 0.004);
        double needCol = 255.0 * Math.Max(3, crop.Height * 0.004);
        // Three consecutive qualifying rows or columns are required from each side, so a single
        // stray glyph line does not set a bound.
        int top = FirstSustained(rowSum, needRow, crop.Height, 3, fromEnd: false);
        int bottom = FirstSustained(rowSum, needRow, crop.Height, 3, fromEnd: true);
        int left = FirstSustainedCol(colSum, needCol, crop.Width, 3, fromEnd: false);
        int right = FirstSustainedCol(colSum, needCol, crop.Width, 3, fromEnd: true);
        keep.Dispose();
        // If any side is missing or the bounds are inverted, there is no content; pageRect falls
        // back to the scaled-up paper box and null is returned.
        if (top < 0 || bottom < 0 || left < 0 || right < 0 || bottom <= top || right <= left)
        {
            pageRect = PageDetector.ClampRect(new Rect(
                (int)(fallback.X * inv), (int)(fallback.Y * inv),
                (int)(fallback.Width * inv), (int)(fallback.Height * inv)), src.Size());
            return null;
        }
        // Adding ref_ turns crop coordinates into coordinates in the shrunk image, which is what
        // the bright mask uses.
        int ox1 = ref_.X + left, ox2 = ref_.X + right;
        int oy1 = ref_.Y + top, oy2 = ref_.Y + bottom;

        // Grows outward from the content box through the light-paper mask to find the white face
        // around it.
        var face = WhiteFaceAround(bright, ox1, oy1, ox2, oy2);
        pageRect = PageDetector.ClampRect(new Rect(
            (int)(face.X * inv), (int)(face.Y * inv),
            (int)(face.Width * inv), (int)(face.Height * inv)), src.Size());
        // The bounds are inclusive, so widths add 1 before scaling by inv.
        return PageDetector.ClampRect(new Rect(
            (int)(ox1 * inv), (int)(oy1 * inv),
            (int)((right - left + 1) * inv), (int)((bottom - top + 1) * inv)), src.Size());
    }

    /// <summary>
    /// Grows the content box outward one row or column at a time while the next line of the mask is
    /// mostly light.
    /// </summary>
    static Rect WhiteFaceAround(Mat bright, int x1, int y1, int x2, int y2)
    {
        var idx = bright.GetGenericIndexer<byte>();
        bool RowBright(int y, int a, int b)
        {
            int n = 0, ok = 0;
            // Samples every second pixel; a line counts as light when at least 75% of its samples
            // are nonzero.
            for (int x = a; x <= b; x += 2) { n++; if (idx[y, x] != 0) ok++; }
            return n > 0 && ok >= n * 0.75;
        }
        bool ColBright(int x, int a, int b)
        {
            int n = 0, ok = 0;
            for (int y = a; y <= b; y += 2) { n++; if (idx[y, x] != 0) ok++; }
            return n > 0 && ok >= n * 0.75;
        }

        // Rows are extended first and columns are then tested over the grown ty..by span, so
        // changing the order changes the result.
        int W = bright.Width, H = bright.Height;
        int ty = y1, by = y2, lx = x1, rx = x2;
        while (ty > 0 && RowBright(ty - 1, x1, x2)) ty--;
        while (by < H - 1 && RowBright(by + 1, x1, x2)) by++;
        while (lx > 0 && ColBright(lx - 1, ty, by)) lx--;
        while (rx < W - 1 && ColBright(rx + 1, ty, by)) rx++;
        // Edges are inclusive, hence the +1 in width and height.
        return new Rect(lx, ty, rx - lx + 1, by - ty + 1);
    }
    /// <summary>
    /// Filling the whole polygon with 255 marks the component's interior, not just its outline.
    /// </summary>
    static void Cv2DrawContour(Mat dst, Point[] contour) =>
        Cv2.FillPoly(dst, new[] { contour }, Scalar.White);
    /// <summary>
    /// Walks forward or backward and returns the first index of the first run of `run` entries at
    /// or above thr in walk order, or -1; e.g. forward over qualifying 10,11,12 returns 10, and
    /// backward over 90,89,88 returns 90.
    /// </summary>
    static int FirstSustained(Mat rowSum, double thr, int n, int run, bool fromEnd)
    {
        int cons = 0;
        for (int k = 0; k < n; k++)
        {
            int i = fromEnd ? n - 1 - k : k;
            if (rowSum.At<int>(i, 0) >= thr) { if (++cons >= run) return fromEnd ? i + run - 1 : i - run + 1; }
            else cons = 0;
        }
        return -1;
    }
    /// <summary>
    /// Same scan as FirstSustained, reading a 1xN vector with index (0, i).
    /// </summary>
    static int FirstSustainedCol(Mat colSum, double thr, int n, int run, bool fromEnd)
    {
        int cons = 0;
        for (int k = 0; k < n; k++)
        {
            int i = fromEnd ? n - 1 - k : k;
            if (colSum.At<int>(0, i) >= thr) { if (++cons >= run) return fromEnd ? i + run - 1 : i - run + 1; }
            else cons = 0;
        }
        return -1;
    }

    /// <summary>Remove as áreas vazias em torno do trecho com conteúdo (texto/ilustração).</summary>
    public static Mat? TrimToContent(Mat src, int marginPx, bool keepFullHeight = true, int edgePx = 0)
    {
        var content = ContentBounds(src, out var page);
        // No detected content means no crop; the caller gets null.
        if (content is null) return null;
        var b = content.Value;

        // edgePx pulls the paper limits inward before the margin is applied.
        int x1 = page.X + edgePx, x2 = page.Right - edgePx;
        int y1 = page.Y + edgePx, y2 = page.Bottom - edgePx;
        // The margin around the content cannot pass beyond the adjusted paper limits.
        int left = Math.Max(x1, b.X - marginPx);
        int right = Math.Min(x2, b.Right + marginPx);
        // With keepFullHeight, top and bottom come from the paper, not the content.
        int top = keepFullHeight ? y1 : Math.Max(y1, b.Y - marginPx);
        int bottom = keepFullHeight ? y2 : Math.Min(y2, b.Bottom + marginPx);
        // These four steps let the content win over the paper limits, e.g. when a large edgePx
        // would cut into it.
        left = Math.Min(left, b.X);   // nunca corta dentro do conteúdo
        right = Math.Max(right, b.Right);
        top = Math.Min(top, b.Y);
        bottom = Math.Max(bottom, b.Bottom);

        var crop = PageDetector.ClampRect(new Rect(left, top, right - left, bottom - top), src.Size());
        // Crops under 20 px on either side give null.
        if (crop.Width < 20 || crop.Height < 20) return null;
        return new Mat(src, crop).Clone();
    }

    /// <summary>
    /// Mutable settings for EnhanceText with defaults; EnhanceText clamps every numeric field, so
    /// out-of-range values are tolerated.
    /// </summary>
    public sealed class EnhanceOptions
    {
        public double Intensity = 0.8;   // 0-1, peso do ajuste visual
        public double Gamma = 0.75;      // <1 clareia o fundo
        public double Sharpen = 60;      // 0-200
        public double Flatten = 100;     // 0-100, removeSombra de iluminação
        public double Saturation = 100;  // 0-200, % (ignorado em escala de cinza)
        public double Brightness = 0;    // -100..100, desloca a faixa de tons p/ cima/baixo
        public double Contrast = 0;      // -100..100, amplia/retrai a faixa de tons (níveis)
        public bool Grayscale = false;   // forçar cinza após o ajuste de cor
        public static EnhanceOptions Padrao() => new();
    }

    /// <summary>
    /// Ajusta papel/iluminação de páginas digitalizadas de livros: equaliza iluminação,
    /// abre a faixa de tons e levanta o fundo para branco, mantendo a cor quando a
    /// imagem é colorida.
    /// </summary>
    public static Mat EnhanceText(Mat src, EnhanceOptions o)
    {
        // k is the blend weight used both in the LUT and in sharpening; 0 leaves tones unchanged.
        double k = Math.Clamp(o.Intensity, 0.0, 1.0);
        // Single-channel input is converted to BGR so every later step sees three channels.
        using var bgr = src.Channels() == 1
            ? new Mat().Apply(m => Cv2.CvtColor(src, m, ColorConversionCodes.GRAY2BGR))
            : src.Clone();
        using var g = new Mat();
        Cv2.CvtColor(bgr, g, ColorConversionCodes.BGR2GRAY);

        // 1) equaliza iluminação em escala de cinza: divide pelo fundo estimado.
        //    Flatten < 100 mistura o fundo estimado com seu valor médio antes da divisão,
        //    reduzindo a equalização.
        double flat = Math.Clamp(o.Flatten / 100.0, 0.0, 1.0);
        using var fundo = new Mat();
        {
            using var bg = new Mat();
            using var kbg = Cv2.GetStructuringElement(MorphShapes.Ellipse, new Size(21, 21));
            // Closing with a 21x21 ellipse removes dark text and leaves an estimate of paper
            // brightness; the blur size is 1/12 of the smaller side made odd, at least 31, e.g.
            // 2400 gives 201.
            Cv2.MorphologyEx(g, bg, MorphTypes.Close, kbg);
            int bs = Math.Max(31, (Math.Min(bgr.Width, bgr.Height) / 12) | 1);
            Cv2.GaussianBlur(bg, bg, new Size(bs, bs), 0);
            bg.ConvertTo(fundo, MatType.CV_32FC1);
            // A floor of 1 keeps the division from dividing by zero.
            Cv2.Max(fundo, 1.0, fundo);
            // With flat below 1, the background is blended toward its mean; at 0 it is constant
            // and the division only rescales globally.
            if (flat < 1.0)
                using (var media = new Mat(fundo.Size(), MatType.CV_32FC1, Cv2.Mean(fundo)))
                    Cv2.AddWeighted(fundo, flat, media, 1.0 - flat, 0, fundo);
        }

        using var g32 = new Mat();
        using var div = new Mat();
        using var eq = new Mat();
        g.ConvertTo(g32, MatType.CV_32FC1);
        // eq = 255*g/background, so paper matching the estimate becomes 255; conversion to 8-bit
        // saturates larger values.
        Cv2.Divide(g32, fundo, div, 255);
        div.ConvertTo(eq, MatType.CV_8UC1);

        // 2) níveis (percentis 2–92) → clareia o papel e escurece o texto.
        //    Brightness desloca a faixa de tons; Contrast a amplia/retrai (equivalente
        //    a "níveis de entrada/saída" editáveis).
        var (lo, hi) = Percentis(eq, 0.02, 0.92);
        // lo is raised by 10% of the span, e.g. lo 40 and hi 220 give loAdj 58 and range 162.
        double loAdj = lo + (hi - lo) * 0.1, hiAdj = hi;
        double range = Math.Max(20, hiAdj - loAdj);
        double ctr = Math.Clamp(o.Contrast, -100, 100) / 100.0;
        // Contrast 1 with range 162 adds about 56.7 to the black point and removes 40.5 from the
        // white point, narrowing the window.
        loAdj += range * 0.35 * ctr;   // contraste: eleva o preto (mais separação no texto)
        hiAdj -= range * 0.25 * ctr;
        double bri = Math.Clamp(o.Brightness, -100, 100) / 100.0;
        // Brightness moves both ends by the same amount; positive values lower the window and so
        // lighten the result.
        loAdj -= range * 0.35 * bri;   // brilho: desloca a faixa inteira (claro/escuro)
        hiAdj -= range * 0.35 * bri;
        // The window is kept at least 12 levels wide.
        if (hiAdj - loAdj < 12) hiAdj = loAdj + 12;   // nunca colapsa em preto total
        double gamma = Math.Clamp(o.Gamma, 0.4, 2.0);

        // LUT: 255*((x-lo)/(hi-lo))^gamma, com blend Intensity entre original e ajustado
        using var lut = new Mat(1, 256, MatType.CV_8UC1);
        var ii = lut.GetGenericIndexer<byte>();
        for (int x = 0; x < 256; x++)
        {
            // Example with loAdj 58, hiAdj 220, gamma 0.75 and k 0.8: x = 139 gives n 0.5, adj
            // about 151.7, and stored 139 + 12.7*0.8, about 149.
            double n = Math.Clamp((x - loAdj) / (hiAdj - loAdj), 0.0, 1.0);
            double adj = 255.0 * Math.Pow(n, gamma);
            ii[0, x] = (byte)Math.Clamp(x + (adj - x) * k, 0, 255);
        }

        // Returns a one-channel result when Grayscale is set or Saturation is 0 or less; otherwise
        // V in HSV gets the same background division and LUT, hue is kept and saturation is
        // scaled.
        Mat Colorir()
        {
            if (o.Grayscale || o.Saturation <= 0)
            {
                var r = new Mat();
                Cv2.LUT(eq, lut, r);
                return r;
            }
            using var hsv = new Mat();
            Cv2.CvtColor(bgr, hsv, ColorConversionCodes.BGR2HSV);
            var ch = Cv2.Split(hsv); // H, S, V
            try
            {
                using var div2 = new Mat();
                using var vAdj = new Mat();
                // g32 is reused as scratch; its earlier content is no longer needed after the
                // division.
                ch[2].ConvertTo(g32, MatType.CV_32FC1);
                Cv2.Divide(g32, fundo, div2, 255);
                div2.ConvertTo(vAdj, MatType.CV_8UC1);
                Cv2.LUT(vAdj, lut, ch[2]);
                double sat = Math.Clamp(o.Saturation / 100.0, 0.0, 2.0);
                if (Math.Abs(sat - 1.0) > 0.01)
                    ch[1].ConvertTo(ch[1], MatType.CV_8UC1, sat);
                using var merged = new Mat();
                Cv2.Merge(ch, merged);
                var outBgr = new Mat();
                Cv2.CvtColor(merged, outBgr, ColorConversionCodes.HSV2BGR);
                return outBgr;
            }
            finally
            {
                // The split channels are disposed even if a step throws.
                foreach (var chan in ch) chan.Dispose();
            }
        }

        var enhanced = Colorir();

        // Unsharp mask leve (intensifica folhas e fios), blend por Intensity
        double sharp = Math.Clamp(o.Sharpen, 0, 200) / 100.0;
        if (sharp > 0.01)
        {
            using var blur = new Mat();
            // Unsharp mask with sigma 1.2: output = enhanced*(1+s*k) - blur*s*k, e.g. Sharpen 60
            // and k 0.8 give 1.48 and -0.48.
            Cv2.GaussianBlur(enhanced, blur, new Size(0, 0), 1.2);
            Cv2.AddWeighted(enhanced, 1 + sharp * k, blur, -sharp * k, 0, enhanced);
        }
        return enhanced;
    }

    static (double pLo, double pHi) Percentis(Mat gray8, double pLo, double pHi)
    {
        using var hist = new Mat();
        // 256 single-value bins covering 0..255.
        Cv2.CalcHist(new[] { gray8 }, new[] { 0 }, null, hist, 1, new[] { 256 }, new[] { new Rangef(0, 256) });
        double total = gray8.Rows * gray8.Cols;
        double acc = 0, lo = 0, hi = 255;
        for (int i = 0; i < 256; i++)
        {
            acc += hist.At<float>(i);
            // lo is the first gray level whose running count reaches pLo of all pixels; the second
            // loop finds hi the same way.
            if (acc >= total * pLo) { lo = i; break; }
        }
        acc = 0;
        for (int i = 0; i < 256; i++)
        {
            acc += hist.At<float>(i);
            if (acc >= total * pHi) { hi = i; break; }
        }
        // A flat image with hi not above lo gets hi = lo + 40, at most 255.
        if (hi <= lo) hi = Math.Min(255, lo + 40);
        return (lo, hi);
    }

    public static Mat CropRect(Mat src, Rect r)
    {
        // The rectangle passes through ClampRect before the view is made, and Clone copies it so
        // the result does not share the source.
        r = PageDetector.ClampRect(r, src.Size());
        return new Mat(src, r).Clone();
    }

    public static Mat Rotate90(Mat src, bool clockwise)
    {
        var dst = new Mat();
        Cv2.Rotate(src, dst, clockwise ? RotateFlags.Rotate90Clockwise : RotateFlags.Rotate90Counterclockwise);
        return dst;
    }

    public static Mat Rotate(Mat src, double angleDeg)
    {
        // Angles under 0.05 degrees return a copy without resampling.
        if (Math.Abs(angleDeg) < 0.05) return src.Clone();
        var center = new Point2f(src.Width / 2f, src.Height / 2f);
        using var m = Cv2.GetRotationMatrix2D(center, angleDeg, 1.0);
        var dst = new Mat();
        // The canvas keeps the source size, so rotated corners are cut off and uncovered areas are
        // filled white; positive angles turn counterclockwise.
        Cv2.WarpAffine(src, dst, m, src.Size(), InterpolationFlags.Cubic, BorderTypes.Constant, Scalar.White);
        return dst;
    }

    /// <summary>Aparta da página as bordas tingidas de fundo claro (mesa/suporte do scanner).</summary>
    public static Mat TrimBorders(Mat bgr, int marginPx, double maxPercent = 12.5)
    {
        using var gray = new Mat();
        Cv2.CvtColor(bgr, gray, ColorConversionCodes.BGR2GRAY);
        using var bright = new Mat();
        // Otsu splits paper (255) from darker scanner borders (0).
        Cv2.Threshold(gray, bright, 0, 255, ThresholdTypes.Otsu | ThresholdTypes.Binary);

        int left = 0, right = bgr.Width - 1, top = 0, bottom = bgr.Height - 1;
        // maxPercent is clamped to 0..45 and caps how far each edge may move inward, e.g. width
        // 2000 at 12.5 allows 250 px.
        double frac = Math.Clamp(maxPercent, 0, 45) / 100.0;
        int maxX = (int)(bgr.Width * frac);
        int maxY = (int)(bgr.Height * frac);

        using var colSum = new Mat();
        using var rowSum = new Mat();
        // Per-column and per-row averages of the mask range 0..255.
        Cv2.Reduce(bright, colSum, ReduceDimension.Row, ReduceTypes.Avg, MatType.CV_32F);
        Cv2.Reduce(bright, rowSum, ReduceDimension.Column, ReduceTypes.Avg, MatType.CV_32F);

        // An average of 153 means a line needs at least 60% paper pixels to stop the inward walk.
        const float z = 128f + 25f;
        while (left < maxX && colSum.At<float>(0, left) < z) left++;
        while (right > bgr.Width - maxX && colSum.At<float>(0, right) < z) right--;
        while (top < maxY && rowSum.At<float>(top, 0) < z) top++;
        while (bottom > bgr.Height - maxY && rowSum.At<float>(bottom, 0) < z) bottom--;

        // Otsu suprime cedilha/acento que raspa a borda; reforço com corte fixo pela mediana.
        using var gray2 = new Mat();
        using var row2 = new Mat();
        using var col2 = new Mat();
        Cv2.CvtColor(bgr, gray2, ColorConversionCodes.BGR2GRAY);
        Cv2.Reduce(gray2, row2, ReduceDimension.Row, ReduceTypes.Avg, MatType.CV_32F);
        Cv2.Reduce(gray2, col2, ReduceDimension.Column, ReduceTypes.Avg, MatType.CV_32F);
        // Second pass on raw gray means: row2 holds one mean per column and col2 one per row; the
        // cut-off is the median row mean minus 28, and the walk continues from the first pass's
        // positions.
        float fixo = MedianOf(col2) - 28f;
        while (left < maxX && row2.At<float>(0, left) < fixo) left++;
        while (right > bgr.Width - maxX && row2.At<float>(0, right) < fixo) right--;
        while (top < maxY && col2.At<float>(top, 0) < fixo) top++;
        while (bottom > bgr.Height - maxY && col2.At<float>(bottom, 0) < fixo) bottom--;

        // marginPx is applied after both passes, trimming further inward.
        left += marginPx; top += marginPx; right -= marginPx; bottom -= marginPx;
        // A result under 20 px on either side returns a copy of the whole image.
        if (right - left < 20 || bottom - top < 20) return bgr.Clone();
        // right and bottom are inclusive indices, hence the +1.
        using var sub = new Mat(bgr, new Rect(left, top, right - left + 1, bottom - top + 1));
        return sub.Clone();
    }

    public static Mat NormalizeLighting(Mat bgr)
    {
        // Blur size is 1/10 of the smaller side made odd, at least 31.
        int sz = Math.Max(31, (Math.Min(bgr.Width, bgr.Height) / 10) | 1);
        var channels = Cv2.Split(bgr);
        var outCh = new Mat[channels.Length];
        try
        {
            for (int c = 0; c < channels.Length; c++)
            {
                using var bg = new Mat();
                using var k = Cv2.GetStructuringElement(MorphShapes.Ellipse, new Size(21, 21));
                // Each channel gets its own background estimate so colored casts are evened out
                // per channel.
                Cv2.MorphologyEx(channels[c], bg, MorphTypes.Close, k);
                Cv2.GaussianBlur(bg, bg, new Size(sz, sz), 0);
                using var c32 = new Mat();
                using var bg32 = new Mat();
                channels[c].ConvertTo(c32, MatType.CV_32FC1);
                bg.ConvertTo(bg32, MatType.CV_32FC1);
                Cv2.Max(bg32, 1.0, bg32);
                using var div = new Mat();
                // Dividing with scale 235 maps the background to 235 instead of 255, e.g. 180 over
                // a background of 200 gives about 211.
                Cv2.Divide(c32, bg32, div, 235.0);
                outCh[c] = new Mat();
                div.ConvertTo(outCh[c], MatType.CV_8UC1);
            }
            var merged = new Mat();
            Cv2.Merge(outCh, merged);
            return merged;
        }
        finally
        {
            foreach (var m in channels) m.Dispose();
            // Both arrays are disposed in finally; outCh entries may still be null if a channel
            // step throws.
            foreach (var m in outCh) m?.Dispose();
        }
    }

    public static Mat ApplyColorMode(Mat bgr, ColorMode mode)
    {
        switch (mode)
        {
            // Grayscale returns a single-channel Mat.
            case ColorMode.Grayscale:
            {
                var g = new Mat();
                Cv2.CvtColor(bgr, g, ColorConversionCodes.BGR2GRAY);
                return g;
            }
            case ColorMode.BlackWhite:
            {
                using var gray = new Mat();
                Cv2.CvtColor(bgr, gray, ColorConversionCodes.BGR2GRAY);
                var bw = new Mat();
                // Block 51 and constant 15 give white paper and black ink in a single channel.
                Cv2.AdaptiveThreshold(gray, bw, 255, AdaptiveThresholdTypes.GaussianC,
                    ThresholdTypes.Binary, 51, 15);
                return bw;
            }
            default:
                // Color mode returns a copy, so the caller always receives a new Mat.
                return bgr.Clone();
        }
    }

    /// <summary>Localiza a dobra central (regiao mais escura na horizontal) em um livro aberto.</summary>
    public static int FindGutterX(Mat bgr)
    {
        using var gray = new Mat();
        Cv2.CvtColor(bgr, gray, ColorConversionCodes.BGR2GRAY);
        using var colMean32 = new Mat();
        // One mean brightness per column; the gutter is taken as the darkest vertical band.
        Cv2.Reduce(gray, colMean32, ReduceDimension.Row, ReduceTypes.Avg, MatType.CV_32F);

        int W = gray.Width;
        int center = W / 2;
        // Searches W/6 either side of the center, averaging ±W/200 columns (at least 3), e.g. W
        // 3000 scans 1000..2000 with ±15.
        int halfWin = W / 6;
        int best = center;
        float bestScore = float.MaxValue;
        int smooth = Math.Max(3, W / 200);
        for (int x = center - halfWin; x <= center + halfWin; x++)
        {
            float acc = 0;
            int n = 0;
            for (int dx = -smooth; dx <= smooth; dx++)
            {
                int xx = x + dx;
                if (xx < 0 || xx >= W) continue;
                acc += colMean32.At<float>(0, xx);
                n++;
            }
            float avg = acc / Math.Max(1, n);
            // A penalty of 0.02 per pixel from center means 100 px off center costs 2 gray levels.
            avg += Math.Abs(x - center) * 0.02f; // leve preferência pelo centro
            if (avg < bestScore) { bestScore = avg; best = x; }
        }
        return best;
    }

    static float MedianOf(Mat colVector)
    {
        float[] vals = new float[colVector.Rows];
        for (int i = 0; i < colVector.Rows; i++) vals[i] = colVector.At<float>(i, 0);
        Array.Sort(vals);
        // Sorts a copy of the values; even counts return the upper of the two middle values.
        return vals[vals.Length / 2];
    }

    /// <summary>
    /// Euclidean distance between two points.
    /// </summary>
    static float Dist(Point2f a, Point2f b) => (float)Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));
}
