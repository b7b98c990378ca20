/*
 * Rebuilds a 300 dpi page scan as a new picture of the same size. Text is read with Tesseract,
 * using the library or else the `tesseract` command-line program, or it comes from caller-supplied
 * lines or blocks; it is drawn again with SkiaSharp in one font. Regions that are not text are cut
 * from the scan and pasted as semi-transparent patches. Build starts from OCR words: it groups
 * them into lines, masks those lines out of a thresholded copy of the page, classifies the ink
 * clusters that remain and pastes the kept ones beneath the text. BuildFromBlocks takes blocks
 * whose kind is already known and typesets the text paragraph by paragraph. Both render onto a
 * white SKBitmap, which is PNG-encoded and decoded back into an OpenCV Mat.
 */
using OpenCvSharp;
using SkiaSharp;
using Tesseract;
using Rect = OpenCvSharp.Rect;

namespace ElbeBex.Processing;

/// <summary>
/// Reproduces a page as a digital document: reads every piece of text with OCR
/// and re-typeset it in a standard font at its original position, while every
/// non-text element (handwritten signatures, stamps, logos, underlines, seals,
/// cut-out images) is copied over exactly as it was on the scan — colour,
/// handwriting and all. The result is a picture that looks like the
/// original, but with clean type and untouched images.
/// </summary>
public static class Digitize
{
    /// <summary>The page elements we know how to give a name and a place on the page.</summary>
    public enum ElementKind { Leftover, Line, Image, Stamp, Signature }

    /// <summary>
    /// Settings read by Build and BuildFromBlocks; each field is public so a caller can fill them
    /// with an object initializer.
    /// </summary>
    public sealed class Options
    {
        /// <summary>
        /// Read only by Build: when false, no classified cluster is pasted, but low-confidence
        /// fallback words still are.
        /// </summary>
        public bool KeepElements = true;          // copy the non-text elements onto the page
        public bool KeepSignatures = true;        // handwritten ink, which is copied rather than typed
        public bool KeepStamps = true;
        public bool KeepImages = true;
        /// <summary>
        /// In Build this gates pasting of thin, long clusters; in BuildFromBlocks it gates drawing
        /// kind-5 blocks as grey strokes.
        /// </summary>
        public bool KeepLines = true;             // ruled lines, underlines, table borders
        public bool TranscribeHandwriting = true;
        /// <summary>
        /// Read only by BuildFromBlocks, and only when FontSizePx is 0; it is clamped to 40–250, so
        /// a body height of 20 px at 100 gives 20 × 1.15 = 23 px.
        /// </summary>
        public double FontScale = 100;            // per cent of the body size
        /// <summary>
        /// In BuildFromBlocks, 2 and 3 override each block's Align; any other value keeps Align and
        /// also allows justification of multi-line paragraphs.
        /// </summary>
        public int TextAlignMode = 1;             // 1 keep · 2 left · 3 centre
        /// <summary>
        /// Passed to Patch for pasted elements and blocks; fallback words in Build are always
        /// cleaned.
        /// </summary>
        public bool CleanElements = true;         // clean up pasted regions before they go on the page
        /// <summary>
        /// Tesseract language code; Available requires a matching .traineddata file in
        /// Assets/tessdata.
        /// </summary>
        public string Language = "por";
        /// <summary>
        /// Compared with Tesseract's 0–100 word confidence; it changes the output only when
        /// KeepLowConfidenceAsImage is set.
        /// </summary>
        public double MinConfidence = 80;
        /// <summary>
        /// When false, Build sets each line on its lowest word bottom instead of the median word
        /// bottom.
        /// </summary>
        public bool StraightenLines = true;       // ruled text is set straight on one grid
        public bool SnapMargins = true;
        public string FontFamily = "Times New Roman";
        /// <summary>
        /// When positive, BuildFromBlocks uses it directly as the text size in pixels and ignores
        /// FontScale.
        /// </summary>
        public double FontSizePx = 0;             // 0 = derive from the scan
        public bool ItalicHandwriting;
        public double LineSpacing;
        /// <summary>
        /// Chooses whether the finished PNG is decoded into one channel or three.
        /// </summary>
        public bool Grayscale = false;
        /// <summary>
        /// When true, a line whose weakest word is below MinConfidence is split: strong words are
        /// typed and weak ones are pasted from the scan.
        /// </summary>
        public bool KeepLowConfidenceAsImage;
        /// <summary>
        /// A non-empty list makes Build skip OCR. Each entry becomes one word and one line with
        /// confidence 100, so no line grouping or confidence fallback applies.
        /// </summary>
        public List<(string Text, Rect Box)>? ExternalLines = null;
        public bool TranscribeHandwriting2 => false;
    }

    /// <summary>
    /// One recognised word, boxed in the pixel coordinates of the Mat given to the reader.
    /// </summary>
    public sealed class Word
    {
        public string Text = "";
        /// <summary>
        /// Word confidence from the library iterator or the TSV conf column; supplied text is given
        /// 100.
        /// </summary>
        public double Confidence;
        public Rect Box;          // picture coordinates, 300 dpi
    }

    public sealed class Result
    {
        /// <summary>
        /// A new Mat made from the rendered page; it is not disposed here.
        /// </summary>
        public Mat? Image;
        public List<Word> Words = new();
        public string PlainText = "";
        /// <summary>
        /// Build counts every typed word; BuildFromBlocks counts deduplicated text blocks.
        /// </summary>
        public int Typed;          // words re-typeset from the OCR
        /// <summary>
        /// Counts classified elements, fallback word patches and drawn rules; the per-kind counters
        /// below do not include fallback words.
        /// </summary>
        public int Pasted;         // non-text elements copied over
        public int Signatures, Stamps, Images, Lines;
        /// <summary>
        /// Set to true by BuildFromBlocks and when ExternalLines is used; otherwise it holds the
        /// result of Available.
        /// </summary>
        public bool OcrAvailable;
    }

    /// <summary>Block.Kind: texto e manuscrito são digitados, assinatura/carimbo/imagem colados, Outro (fios) traçado.</summary>
    public static class BlockKind
    {
        /// <summary>
        /// The code compares Block.Kind with the literal numbers: 0 and 1 are typed, 2, 3 and 4 are
        /// pasted, and 5 is drawn as a horizontal rule.
        /// </summary>
        public const int Texto = 0, Manuscrito = 1, Assinatura = 2, Carimbo = 3, Imagem = 4, Outro = 5;
    }

    public sealed class Block
    {
        public int Kind;
        public Rect Box;
        /// <summary>
        /// Selects the bold typeface for the whole paragraph when set on its first block, and
        /// counts toward heading detection.
        /// </summary>
        public bool Bold;
        /// <summary>
        /// Blocks with the same number are typeset together as one paragraph, ordered top to
        /// bottom.
        /// </summary>
        public int Paragraph;
        public string Text = "";
        /// <summary>
        /// Used when TextAlignMode keeps block alignment: "center" and "right" are recognised, and
        /// any other value sets the text at the left.
        /// </summary>
        public string Align = "left";
    }

    // ------------------------------------------------------------ OCR wiring

    static string TessData => Path.Combine(AppContext.BaseDirectory, "Assets", "tessdata");

    /// <summary>True while the engine can actually run: the library and the data
    /// files, or the external `tesseract` program with data files next to it.</summary>
    public static bool Available(string lang = "por")
        => File.Exists(Path.Combine(TessData, lang + ".traineddata")) && (LibOk(lang) || CliOk());

    /// <summary>
    /// Null until the first probe, then reused for every later call whatever the language.
    /// ReadWordsLib resets _libOk to false after a failure, so later pages go straight to the
    /// program.
    /// </summary>
    static bool? _libOk, _cliOk;

    /// <summary>
    /// Builds and immediately disposes an engine to find out whether the native library and data
    /// files load; any exception counts as unavailable.
    /// </summary>
    static bool LibOk(string lang)
    {
        if (_libOk.HasValue) return _libOk.Value;
        try { using var t = new TesseractEngine(TessData, lang, EngineMode.Default); _libOk = true; }
        catch { _libOk = false; }
        return _libOk.Value;
    }

    /// <summary>
    /// Runs `tesseract --version` with output redirected and no window; if the program cannot be
    /// started, the exception is cached as unavailable.
    /// </summary>
    static bool CliOk()
    {
        if (_cliOk.HasValue) return _cliOk.Value;
        try
        {
            var psi = new System.Diagnostics.ProcessStartInfo("tesseract", "--version")
            { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true };
            using var p = System.Diagnostics.Process.Start(psi);
            if (p == null) { _cliOk = false; return false; }
            // Waits at most four seconds; reading ExitCode on a process that is still running
            // throws, and the catch turns that into false.
            p.WaitForExit(4000);
            _cliOk = p.ExitCode == 0;
        }
        catch { _cliOk = false; }
        return _cliOk.Value;
    }

    /// <summary>Word-level OCR. The NuGet library is tried first; when its native
    /// DLL cannot be loaded, the external `tesseract` program is used as a
    /// fallback with the same data files.</summary>
    public static List<Word> ReadWords(Mat page, string lang)
    {
        // The library is preferred; with neither engine usable, an empty list is returned and the
        // page is simply not typed.
        if (LibOk(lang)) return ReadWordsLib(page, lang);
        if (CliOk()) return ReadWordsCli(page, lang);
        return new List<Word>();
    }

    static List<Word> ReadWordsLib(Mat page, string lang)
    {
        var outp = new List<Word>();
        try
        {
            // The page reaches Tesseract as an in-memory PNG, which Pix.LoadFromMemory decodes.
            byte[] png = page.ImEncode(".png");
            using var engine = new TesseractEngine(TessData, lang, EngineMode.Default);
            // Keeps runs of spaces inside the recognised text instead of collapsing them.
            engine.SetVariable("preserve_interword_spaces", "1");
            using var pix = Tesseract.Pix.LoadFromMemory(png);
            using var result = engine.Process(pix, PageSegMode.Auto);
            using var it = result.GetIterator();
            // A do/while reads the first word before Next advances; `continue` still evaluates
            // Next, so skipped blank or boxless words do not stall the loop.
            it.Begin();
            do
            {
                string txt = it.GetText(Tesseract.PageIteratorLevel.Word) ?? "";
                if (string.IsNullOrWhiteSpace(txt)) continue;
                if (!it.TryGetBoundingBox(Tesseract.PageIteratorLevel.Word, out var r)) continue;
                // Tesseract gives corner coordinates, so the Rect is rebuilt from the top-left
                // corner plus width and height.
                outp.Add(new Word
                {
                    Text = txt.Trim(),
                    Confidence = it.GetConfidence(Tesseract.PageIteratorLevel.Word),
                    Box = new Rect(r.X1, r.Y1, r.Width, r.Height)
                });
            } while (it.Next(Tesseract.PageIteratorLevel.Word));
        }
        // A library that fails mid-page is dropped; the page is read again by the fallback.
        catch { _libOk = false; return ReadWords(page, lang); }
        return outp;
    }

    static List<Word> ReadWordsCli(Mat page, string lang)
    {
        var outp = new List<Word>();
        // A GUID in the name keeps concurrent calls from sharing one temp file.
        string tmp = Path.Combine(Path.GetTempPath(), "bookscan_ocr_" + Guid.NewGuid().ToString("N") + ".png");
        try
        {
            File.WriteAllBytes(tmp, page.ImEncode(".png"));
            var psi = new System.Diagnostics.ProcessStartInfo("tesseract")
            {
                RedirectStandardOutput = true, RedirectStandardError = true,
                UseShellExecute = false, CreateNoWindow = true
            };
            // ArgumentList passes each argument separately, so a temp path with spaces needs no
            // quoting; "stdout" and "tsv" make the program print a word table.
            foreach (var arg in new[] { tmp, "stdout", "-l", lang ?? "", "tsv" }) psi.ArgumentList.Add(arg);
            // Points the program at the same data folder the library uses.
            if (Directory.Exists(TessData)) psi.Environment["TESSDATA_PREFIX"] = TessData;
            using var p = System.Diagnostics.Process.Start(psi);
            if (p == null) return outp;
            // Output is read to the end first; WaitForExit then returns after at most two minutes.
            string tsv = p.StandardOutput.ReadToEnd();
            p.WaitForExit(120_000);
            // Skip(1) drops the header row. A trailing empty row, or any short row, fails the
            // column-count check.
            foreach (var row in tsv.Split('\n').Skip(1))
            {
                var cols = row.Split('\t');
                // level page block par line word left top width height conf text
                if (cols.Length < 12) continue;
                // Columns 6–9 are left, top, width and height. Page, block, paragraph and line
                // rows carry conf -1 and empty text and are dropped below, leaving only word rows.
                if (!int.TryParse(cols[6], out int left) || !int.TryParse(cols[7], out int top) ||
                    !int.TryParse(cols[8], out int w) || !int.TryParse(cols[9], out int h)) continue;
                if (!double.TryParse(cols[10], System.Globalization.NumberStyles.Any,
                    System.Globalization.CultureInfo.InvariantCulture, out double conf)) continue;
                // TrimEnd('\r') handles output with Windows line endings.
                string txt = cols[11].TrimEnd('\r');
                if (string.IsNullOrWhiteSpace(txt) || conf < 0) continue;
                outp.Add(new Word { Text = txt.Trim(), Confidence = conf, Box = new Rect(left, top, w, h) });
            }
        }
        catch { }
        finally { try { File.Delete(tmp); } catch { } }
        // On any failure the words parsed so far are returned, possibly none; the temp file is
        // deleted in every case.
        return outp;
    }

    // ------------------------------------------------------- reading order

    private sealed class Line
    {
        public List<Word> Words = new();
        /// <summary>
        /// While grouping, Baseline holds the mean vertical centre of the line's words; GroupLines
        /// then overwrites it with the median word bottom.
        /// </summary>
        public double Baseline, Height;
        public double Left, Right;
    }

    /// <summary>
    /// Greedy clustering: words are visited top to bottom by centre, and each joins the first line
    /// whose running centre is within tol and which already has a word overlapping it vertically;
    /// otherwise it starts a new line.
    /// </summary>
    static List<Line> GroupLines(List<Word> words)
    {
        var lines = new List<Line>();
        if (words.Count == 0) return lines;
        double med = Median(words.Select(w => (double)w.Box.Height).ToList());
        // Tolerance is 60% of the median word height, never under 4 px: a 30 px median gives 18
        // px, and a 5 px median gives 4 px.
        double tol = Math.Max(4, med * 0.6);
        foreach (var w in words.OrderBy(w => w.Box.Y + w.Box.Height / 2.0))
        {
            double c = w.Box.Y + w.Box.Height / 2.0;
            var line = lines.FirstOrDefault(l => Math.Abs(l.Baseline - c) <= tol && Overlaps(l, w));
            if (line == null) { line = new Line { Baseline = c }; lines.Add(line); }
            line.Words.Add(w);
            // The running centre is the mean of all member centres, so the line follows its words
            // as they are added.
            line.Baseline = line.Words.Average(x => x.Box.Y + x.Box.Height / 2.0);
        }
        // Final pass: words go left to right, Height becomes the median word height, and Baseline
        // becomes the median word bottom, which tall or low outliers barely move.
        foreach (var line in lines)
        {
            line.Words = line.Words.OrderBy(w => w.Box.X).ToList();
            line.Height = Median(line.Words.Select(w => (double)w.Box.Height).ToList());
            line.Baseline = Median(line.Words.Select(w => (double)w.Box.Bottom).ToList());
            line.Left = line.Words.Min(w => w.Box.X);
            line.Right = line.Words.Max(w => w.Box.Right);
        }
        // Lines come back ordered top to bottom by that final baseline.
        return lines.OrderBy(l => l.Baseline).ToList();
    }

    /// <summary>
    /// True when the word's vertical span intersects the span of any word already in the line;
    /// horizontal position is ignored.
    /// </summary>
    static bool Overlaps(Line l, Word w)
    {
        int y1 = w.Box.Y, y2 = w.Box.Bottom;
        return l.Words.Any(o => y1 < o.Box.Bottom && y2 > o.Box.Y);
    }

    /// <summary>
    /// Returns the intersection area divided by the area of a only, so it is asymmetric: a 10×10
    /// box inside a 100×100 box gives 1.0 one way and 0.01 the other.
    /// </summary>
    static double Overlap(Rect a, Rect b)
    {
        int x = Math.Max(a.X, b.X), y = Math.Max(a.Y, b.Y);
        int x2 = Math.Min(a.Right, b.Right), y2 = Math.Min(a.Bottom, b.Bottom);
        if (x2 <= x || y2 <= y) return 0;
        // The divisor is at least 1, so an empty box gives 0 or a finite value rather than a
        // division by zero.
        return (double)(x2 - x) * (y2 - y) / Math.Max(1.0, (double)a.Width * a.Height);
    }

    /// <summary>
    /// Returns 0 for an empty list, which callers treat as no size known. An even count averages
    /// the two middle values: {2,4,6,8} gives 5.
    /// </summary>
    static double Median(List<double> v)
    {
        if (v.Count == 0) return 0;
        var s = v.OrderBy(x => x).ToList();
        int m = s.Count / 2;
        return s.Count % 2 == 1 ? s[m] : (s[m - 1] + s[m]) / 2.0;
    }

    // ------------------------------------------------------ page ASSEMBLY

    /// <summary>Rebuild a page. <paramref name="page"/> is the cropped sheet at
    /// 300 dpi; the result is a clean, flat picture of the same size that looks
    /// exactly like the corrected scan except its running text is set in type.</summary>
    public static Result Build(Mat page, Options o)
    {
        int W = page.Width, H = page.Height;
        List<Word> words;
        List<Line> lines;
        var R = new Result();

        // Supplied lines get confidence 100, so the low-confidence split below never applies to
        // them.
        if (o.ExternalLines != null && o.ExternalLines.Count > 0)
        {
            R.OcrAvailable = true;
            words = o.ExternalLines.Select(e => new Word { Text = e.Text, Box = e.Box, Confidence = 100 }).ToList();
            lines = words.Select(w => new Line { Words = new List<Word> { w }, Baseline = w.Box.Bottom, Height = w.Box.Height, Left = w.Box.X, Right = w.Box.Right }).OrderBy(l => l.Baseline).ToList();
        }
        else
        {
            R.OcrAvailable = Available(o.Language);
            // Boxes up to 3 px wide or up to 5 px tall, and empty text, are dropped as specks
            // before grouping.
            words = (R.OcrAvailable ? ReadWords(page, o.Language) : new List<Word>())
                    .Where(w => w.Box.Width > 3 && w.Box.Height > 5 && w.Text.Length > 0).ToList();
            lines = GroupLines(words);
        }

        // With four or more lines, lines taller than 3.5 times the median (over 105 px for a 30 px
        // median) and lines with no width are discarded; with fewer lines every line is kept.
        if (lines.Count >= 4)
        {
            double medH = Median(lines.Select(l => (double)l.Height).ToList());
            lines = lines.Where(l => l.Height <= medH * 3.5 && l.Right > l.Left).ToList();
        }

        // Words keeps every word read, including those in discarded lines; PlainText holds only
        // the kept lines, one per row.
        R.Words = words;
        R.PlainText = string.Join("\n", lines.Select(l => string.Join(" ", l.Words.Select(w => w.Text))));

        // the page has one left margin; pull stray columns onto it once reading order is known
        double margin = 0;
        // The margin is the median left edge, so a minority of indented lines does not move it.
        if (o.SnapMargins && lines.Count >= 4)
            margin = Median(lines.Select(l => l.Left).OrderBy(x => x).ToList());

        // ── the running text, straightened and re-typeset in a standard face
        var textItems = new List<(string Text, double X, double Baseline, double Height, double Width)>();
        var fallback = new List<(Word Word, double Baseline, double Height, double X)>();
        foreach (var line in lines)
        {
            // A line whose left edge is within 2% of the page width of the margin is shifted onto
            // it. With W 2480 the limit is 49.6 px, so a line at 210 with margin 200 moves by −10.
            // A margin of 0 turns snapping off.
            double dx = margin > 0 && Math.Abs(line.Left - margin) <= W * 0.02 ? margin - line.Left : 0;
            double baseline = o.StraightenLines ? line.Baseline : line.Words.Max(w => w.Box.Bottom);
            double h = o.StraightenLines ? line.Height : Median(line.Words.Select(w => (double)w.Box.Height).ToList());

            // A whole line is typed when its weakest word reaches MinConfidence or pasting is off;
            // otherwise each word is judged on its own.
            if (line.Words.Min(w => w.Confidence) >= o.MinConfidence || !o.KeepLowConfidenceAsImage)
            {
                // The line is typed as one string, with its scanned span kept as the width to fit.
                textItems.Add((string.Join(" ", line.Words.Select(w => w.Text)), line.Left + dx, baseline, h, line.Right - line.Left));
                R.Typed += line.Words.Count;
            }
            else
                foreach (var w in line.Words)
                {
                    if (w.Confidence >= o.MinConfidence)
                    {
                        textItems.Add((w.Text, w.Box.X + dx, baseline, h, w.Box.Width));
                        R.Typed++;
                    }
                    else fallback.Add((w, baseline, h, w.Box.X + dx));
                }
        }

        // Body size is the median line height. Below 6 px, or with no lines, it becomes H/90 but
        // at least 8, so a 3508 px page gives about 39 px.
        double bodySize = Median(lines.Select(l => (double)l.Height).ToList());
        if (bodySize < 6) bodySize = Math.Max(8, H / 90.0);

        // ── the non-text elements: everything that survived ink removal
        using var ink = new Mat(H, W, MatType.CV_8UC1, Scalar.Black);
        foreach (var l in lines)
        {
            var r = new Rect((int)l.Left, (int)(l.Baseline - l.Height * 1.35), (int)(l.Right - l.Left), (int)(l.Height * 1.75));
            Cv2.Rectangle(ink, Pad(r, (int)(bodySize * 0.35), W, H), Scalar.White, -1);
        }

        using var gray = new Mat();
        if (page.Channels() == 1) page.CopyTo(gray);
        else Cv2.CvtColor(page, gray, ColorConversionCodes.BGR2GRAY);
        using var sharp = new Mat();
        // Adaptive threshold over a 41 px neighbourhood with offset 20, inverted so ink becomes
        // 255 on black.
        Cv2.AdaptiveThreshold(gray, sharp, 255, AdaptiveThresholdTypes.GaussianC, ThresholdTypes.BinaryInv, 41, 20);
        // strip the scanned edges, which thresholding turns into a black frame
        int marginPx = Math.Max(3, Math.Min(W, H) / 80);
        Cv2.Rectangle(sharp, new Rect(0, 0, W, H), Scalar.Black, marginPx * 2);
        using var ecraBm = new Mat();
        Cv2.BitwiseNot(ink, ecraBm);
        // The result keeps only ink outside the masked text lines: the threshold ANDed with the
        // inverted mask.
        Cv2.BitwiseAnd(sharp, ecraBm, ecraBm);
        using var elementos = Cv2.GetStructuringElement(MorphShapes.Rect, new OpenCvSharp.Size(9, 5));
        // A 9×5 closing joins nearby specks, so a signature or stamp forms one contour instead of
        // many.
        Cv2.MorphologyEx(ecraBm, ecraBm, MorphTypes.Close, elementos);

        // ── the elements go down first, the re-typeset text on top of them
        using var pagina = new SKBitmap(W, H, SKColorType.Bgra8888, SKAlphaType.Premul);
        using (var cv = new SKCanvas(pagina))
        {
            cv.Clear(SKColors.White);

            // the non-text elements that survived ink removal, in reading order
            if (o.KeepElements)
            {
                // HSV is made only for three-channel pages; otherwise cor is null and Classify
                // skips the saturation test.
                using var cor = page.Channels() == 3 ? new Mat().Apply(m => Cv2.CvtColor(page, m, ColorConversionCodes.BGR2HSV)) : null;
                Cv2.FindContours(ecraBm, out var contornos, out _, RetrievalModes.External, ContourApproximationModes.ApproxSimple);
                // Minimum cluster area is 0.0008% of the page but at least 40 px²; a 2480×3508
                // page gives 69.
                int areaMin = Math.Max(40, (int)(W * H * 0.000008));
                foreach (var c in contornos)
                {
                    var r = Cv2.BoundingRect(c);
                    if (r.Width * r.Height < areaMin) continue;
                    // how much of the specks are ink, and whether the cluster touches any text
                    double preenc;
                    // Fill is the share of set mask pixels inside the bounding box; loose strokes
                    // give a low value and solid pictures a high one.
                    using (var mk = new Mat(ecraBm, r)) preenc = Cv2.CountNonZero(mk);
                    double fill = preenc / Math.Max(1.0, (double)r.Width * r.Height);
                    // The band tested here is slightly smaller than the mask band and unpadded;
                    // more than 45% of the cluster's own box inside a line band marks it as text
                    // residue.
                    bool temTexto = lines.Any(l => Overlap(r, new Rect((int)l.Left, (int)(l.Baseline - l.Height * 1.3), (int)(l.Right - l.Left), (int)(l.Height * 1.7))) > 0.45);
                    ElementKind k = Classify(ecraBm, cor, r, fill, bodySize, temTexto);
                    // Leftover is never pasted; each other kind follows its own Keep flag.
                    bool apl = k switch
                    {
                        ElementKind.Line => o.KeepLines,
                        ElementKind.Image => o.KeepImages,
                        ElementKind.Stamp => o.KeepStamps,
                        ElementKind.Signature => o.KeepSignatures,
                        _ => false
                    };
                    if (!apl) continue;
                    // A 2 px pad keeps anti-aliased stroke edges that lie just outside the
                    // contour.
                    var ri = Pad(r, 2, W, H);
                    using var patch = Patch(page, ri, o.CleanElements);
                    using var img = SKImage.FromBitmap(patch);
                    cv.DrawImage(img, new SKRect(ri.X, ri.Y, ri.Right, ri.Bottom));
                    R.Pasted++;
                    switch (k) { case ElementKind.Signature: R.Signatures++; break; case ElementKind.Stamp: R.Stamps++; break;
                                 case ElementKind.Image: R.Images++; break; case ElementKind.Line: R.Lines++; break; }
                }
            }
            // ...words OCR could not read, copied pixel for pixel
            foreach (var (w, baseline, h, x) in fallback)
            {
                var r = Pad(w.Box, 1, W, H);
                using var patch = Patch(page, r, true);
                using var img = SKImage.FromBitmap(patch);
                // drawn at its size on the line, not blown up to fill the gap next to the text
                float scale = (float)(h / Math.Max(1, (double)w.Box.Height));
                float dh = r.Height * scale, dw = r.Width * scale;
                // The scaled word bottom is placed on the line's baseline: baseline − (Bottom −
                // r.Y) × scale.
                float dy = (float)(baseline - (w.Box.Bottom - r.Y) * scale);
                cv.DrawImage(img, new SKRect((float)x, dy, (float)x + dw, dy + dh));
                R.Pasted++;
            }

            using var typeface   = SKTypeface.FromFamilyName(o.FontFamily, SKFontStyle.Normal) ?? SKTypeface.Default;
            using var paint      = new SKPaint { Color = SKColors.Black, IsAntialias = true, Typeface = typeface, TextAlign = SKTextAlign.Left, IsLinearText = true, LcdRenderText = false };

            // each line keeps its height near the body size and is fitted to its own width
            foreach (var (text, x, baseline, height, width) in textItems)
            {
                // Size stays within 0.6–1.8 times the body size, so a 30 px body allows 18 to 54
                // px whatever the line height measured.
                double size = Math.Clamp(height, bodySize * 0.6, bodySize * 1.8);
                paint.TextSize = (float)(size * 0.92);
                paint.TextScaleX = 1f;
                float medida = paint.MeasureText(text);
                // Room is the scanned line width when that exceeds the body size. Otherwise it is
                // the space to the right edge less one body size, but never less than the text's
                // own width.
                double room = width > bodySize ? width : Math.Max((double)medida, W - x - bodySize);
                if (medida > 1f)
                {
                    double sc = room / medida;
                    // Text needing more than 12% compression is first reduced in size, to no less
                    // than 55%, and remeasured. For room 800 and width 1000, sc is 0.8, the size
                    // shrinks by 0.87, and the new sc is about 0.92.
                    if (sc < 0.88)
                    {
                        paint.TextSize = (float)(paint.TextSize * Math.Max(0.55, sc / 0.92));
                        medida = paint.MeasureText(text);
                        sc = room / Math.Max(1f, medida);
                    }
                    // Whatever remains is absorbed by horizontal stretching limited to ±10%.
                    paint.TextScaleX = (float)Math.Clamp(sc, 0.9, 1.1);
                }
                // Keeps the whole text inside the page; text wider than the page starts at 0.
                float tx = (float)Math.Clamp(x, 0d, (double)Math.Max(0f, W - paint.MeasureText(text)));
                // Drawn 16% of the size above the stored baseline, which is a word bottom rather
                // than a typographic baseline.
                cv.DrawText(text, tx, (float)(baseline - size * 0.16), paint);
            }
        }

        // The canvas is PNG-encoded and decoded, giving a BGR or single-channel Mat that the
        // caller owns.
        var tom = new Mat();
        using (var sk = SKImage.FromBitmap(pagina))
        using (var d = sk.Encode(SKEncodedImageFormat.Png, 100))
        using (var dec = Cv2.ImDecode(d.ToArray(), o.Grayscale ? ImreadModes.Grayscale : ImreadModes.Color))
            dec.CopyTo(tom);
        pagina.Dispose();
        R.Image = tom;
        return R;
    }

    /// <summary>Drop empty and duplicate blocks, and blocks held inside a larger one, in reading order.</summary>
    private static List<Block> Dedup(List<Block> blocks)
    {
        // Blocks with blank text are removed before comparison.
        var bl = blocks.Where(b => b.Text.Trim().Length > 0).ToList();
        // Normalize keeps only letters and digits in lower case, so "Rua, 5." and "rua 5" compare
        // equal.
        var norm = bl.Select(b => Normalize(b.Text)).ToList();
        bool[] drop = new bool[bl.Count];
        for (int i = 0; i < bl.Count; i++)
        {
            if (drop[i] || norm[i].Length == 0) continue;
            for (int j = 0; j < bl.Count; j++)
            {
                if (i == j || drop[j] || norm[j].Length == 0) continue;
                
                // Of two identical texts, the larger box survives; on a tie the earlier block i
                // survives.
                if (norm[i] == norm[j])
                {
                    if ((long)bl[i].Box.Width * bl[i].Box.Height >= (long)bl[j].Box.Width * bl[j].Box.Height) drop[j] = true;
                    else { drop[i] = true; break; }
                }
                else if (norm[j].Length >= 10 && norm[i].Contains(norm[j]) && Overlap(bl[j].Box, bl[i].Box) > 0.5)
                {
                    drop[j] = true;
                }
            }
        }
        // The survivors are sorted top to bottom, then left to right.
        return bl.Where((_, k) => !drop[k]).OrderBy(b => b.Box.Y).ThenBy(b => b.Box.X).ToList();
    }

    /// <summary>Real blocks of text can be spread out to form a justified margin column.</summary>
    private static void DrawJustified(SkiaSharp.SKCanvas cv, SkiaSharp.SKPaint paint, string text, float x, float baseline, float width, float corpo)
    {
        // Text with fewer than two words is drawn plainly, since there is no gap to widen.
        var parts = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 2) { cv.DrawText(text, x, baseline, paint); return; }
        float totalWords = parts.Sum(p => paint.MeasureText(p));
        float spaceW = paint.MeasureText(" ");
        // The slack is shared equally between words: width 600, words 480 and 5 words give a gap
        // of 30.
        float gap = (width - totalWords) / (parts.Length - 1);
        // Gaps under 60% or over four times a space look wrong, so the line is drawn unjustified;
        // with a 10 px space, 6 to 40 px is accepted.
        if (gap < spaceW * 0.6f || gap > spaceW * 4) { cv.DrawText(text, x, baseline, paint); return; }
        
        float cx = x;
        foreach (var p in parts)
        {
            cv.DrawText(p, cx, baseline, paint);
            // Each word advances by its own measured width plus the shared gap.
            cx += paint.MeasureText(p) + gap;
        }
    }

    private static bool TrySplitAtGap(string text, out string antes, out string depois)
    {
        antes = depois = "";
        // Markers are tried in list order and the first one found wins, so a comma pair takes
        // precedence over a plain double space.
        foreach (var gap in new[] { ", ,", ",  ,", " , ", "  ", " ______", "____" })
        {
            int i = text.IndexOf(gap, StringComparison.Ordinal);
            // A marker at index 0 is ignored, so there is always text before the split.
            if (i > 0)
            {
                // A comma that opens the marker stays at the end of the first part.
                antes = text.Substring(0, i).TrimEnd() + (gap.StartsWith(",") ? "," : "");
                depois = text.Substring(i + gap.Length).TrimStart();
                // For comma pairs the second part also starts with a comma: "Nome, , morada"
                // splits into "Nome," and ", morada".
                if (gap == ", ," || gap == ",  ,") depois = "," + (depois.StartsWith(",") ? depois.Substring(1) : " " + depois);
                depois = depois.Trim();
                // Succeeds only if something follows the marker.
                return depois.Length > 0;
            }
        }
        return false;
    }

    // Wrapper for wrapping text if needed
    private static List<string> Wrap(string text, SkiaSharp.SKPaint paint, float width)
    {
        var linhas = new List<string>();
        var words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var atual = new System.Text.StringBuilder();
        foreach (var p in words)
        {
            string cand = atual.Length == 0 ? p : atual + " " + p;
            if (paint.MeasureText(cand) <= width || atual.Length == 0) { atual.Clear(); atual.Append(cand); }
            else { linhas.Add(atual.ToString()); atual.Clear(); atual.Append(p); }
        }
        if (atual.Length > 0) linhas.Add(atual.ToString());
        return linhas.Count > 0 ? linhas : new List<string> { text };
    }

    /// <summary>Decide which name/place an element figure deserves.</summary>
    static ElementKind Classify(Mat mask, Mat? hsv, OpenCvSharp.Rect r, double fill, double medianTextH, bool overlapsText)
    {
        double w = r.Width, h = r.Height;
        double aspect = Math.Max(w, h) / Math.Max(1, Math.Min(w, h));

        // Any cluster lying mostly on a text line is treated as residue and never pasted.
        if (overlapsText) return ElementKind.Leftover;
        // A thin, long shape is a rule: thickness at most max(3, 25% of body) and aspect over 10.
        // A 30 px body allows up to 7.5 px thick.
        if (Math.Min(w, h) <= Math.Max(3, medianTextH * 0.25) && aspect > 10) return ElementKind.Line;
        // Small specks, under half the body thick and under one body long, are residue.
        if (Math.Min(w, h) < medianTextH * 0.5 && Math.Max(w, h) < medianTextH) return ElementKind.Leftover;

        // saturation separates coloured stamps from black ink
        double sat = 0;
        if (hsv != null)
        {
            using var cr = new Mat(hsv, r);
            var ch = Cv2.Split(cr);
            using var mr = new Mat(mask, r);
            // Mean saturation is taken only over mask pixels, so the paper around a stamp does not
            // dilute it.
            sat = Cv2.Mean(ch[1], mr).Val0;
            foreach (var m in ch) m.Dispose();
        }

        // Large means the shorter side exceeds 2.5 times the body height, 75 px for a 30 px body.
        bool grande = Math.Min(w, h) > medianTextH * 2.5;
        // Large, dense (over 28% filled) and not too elongated is treated as a picture.
        if (grande && fill > 0.28 && aspect < 4) return ElementKind.Image;
        if (grande && sat > 45 && aspect < 6) return ElementKind.Stamp;
        // Sparse strokes longer than two body heights are taken for handwriting.
        if (fill < 0.3 && Math.Max(w, h) > medianTextH * 2) return ElementKind.Signature;
        return grande ? ElementKind.Image : ElementKind.Signature;
    }

    /// <summary>Typeset the whole page from structural blocks, keeping every
    /// non-text element from the scan in place — colour, handwriting and all.</summary>
    public static Result BuildFromBlocks(Mat page, List<Block> blocks, Options o)
    {
        int W = page.Width, H = page.Height;
        var R = new Result { OcrAvailable = true };

        // Only kinds 0 and 1 with non-blank text are typeset, after duplicates and contained
        // repeats are removed.
        var deduped = Dedup(blocks.Where(b => b.Kind is 0 or 1 && b.Text.Trim().Length > 0).ToList());
        R.Words = deduped.Select(b => new Word { Text = b.Text, Box = b.Box, Confidence = 100 }).ToList();
        R.PlainText = string.Join("\n", deduped.OrderBy(b => b.Box.Y).Select(b => b.Text));
        R.Typed = deduped.Count;

        // body text size comes from regular text, not from headings or handwriting
        var heights = deduped.Where(b => b.Kind == 0).Select(b => (double)b.Box.Height).ToList();
        // With fewer than three regular text blocks, the heights of all typed blocks are used
        // instead.
        if (heights.Count < 3) heights = deduped.Select(b => (double)b.Box.Height).ToList();
        double bodySize = Median(heights);
        // Below 6 px, the body size becomes H/90 with a floor of 10.
        if (bodySize < 6) bodySize = Math.Max(10, H / 90.0);

        using var pagina = new SKBitmap(W, H, SKColorType.Bgra8888, SKAlphaType.Premul);
        using (var cv = new SKCanvas(pagina))
        {
            cv.Clear(SKColors.White);

            // the scan's own non-text elements, copied readable pixel for pixel
            foreach (var b in blocks)
            {
                bool apl = b.Kind switch
                {
                    2 => o.KeepSignatures && !o.TranscribeHandwriting2,
                    3 => o.KeepStamps,
                    4 => o.KeepImages,
                    _ => false,
                };
                if (b.Kind == 2) apl = o.KeepSignatures;
                if (!apl) continue;
                // Pasted blocks get a 3 px pad, and slivers under 4 px in either direction are
                // skipped.
                var r = Pad(b.Box, 3, W, H);
                if (r.Width < 4 || r.Height < 4) continue;
                using var patch = Patch(page, r, o.CleanElements);
                using var img = SKImage.FromBitmap(patch);
                cv.DrawImage(img, new SKRect(r.X, r.Y, r.Right, r.Bottom));
                R.Pasted++;
                if (b.Kind == 2) R.Signatures++; else if (b.Kind == 3) R.Stamps++; else R.Images++;
            }

            // ruled, cross-ruled and table lines, drawn as plain rules
            if (o.KeepLines)
            {
                // Rules are drawn dark grey, with a stroke 6% of the body size and at least 1 px.
                using var lp = new SKPaint { Color = new SKColor(0x3C, 0x3C, 0x3C), IsAntialias = true, StrokeWidth = Math.Max(1f, (float)(bodySize * 0.06)) };
                foreach (var b in blocks.Where(b => b.Kind == 5))
                {
                    // Each rule block becomes one horizontal line through its vertical centre,
                    // spanning the block's width.
                    float y = b.Box.Y + b.Box.Height / 2f;
                    cv.DrawLine(b.Box.X, y, b.Box.Right, y, lp);
                    R.Lines++; R.Pasted++;
                }
            }

            using var typeface   = SKTypeface.FromFamilyName(o.FontFamily, SKFontStyle.Normal) ?? SKTypeface.Default;
            // Bold and italic faces fall back to the regular face when the family has no such
            // style.
            using var boldTypeface = SKTypeface.FromFamilyName(o.FontFamily, SKFontStyle.Bold) ?? typeface;
            using var italicTypeface = SKTypeface.FromFamilyName(o.FontFamily, SKFontStyle.Italic) ?? typeface;
            using var paint      = new SKPaint { Color = SKColors.Black, IsAntialias = true, IsLinearText = true };

            // Example: a 20 px body at FontScale 100 gives 23 px; a positive FontSizePx replaces
            // the calculation.
            double corpoBase = o.FontSizePx > 0 ? o.FontSizePx : bodySize * 1.15 * Math.Clamp(o.FontScale, 40, 250) / 100.0;
            // Signature and stamp boxes are obstacles that typed lines are split around.
            var ignore = blocks.Where(b => b.Kind is 2 or 3).Select(b => b.Box).ToList();
            // Records every line drawn so far, so later lines can be moved clear of them.
            var placed = new List<(float X, float Baseline, float Width, float Height)>();

            // Typeset text block by block
            foreach (var g in deduped.GroupBy(b => b.Paragraph).OrderBy(g => g.Min(b => b.Box.Y)))
            {
                var ps = g.OrderBy(b => b.Box.Y).ThenBy(b => b.Box.X).ToList();
                var first = ps[0];
                var last = ps[^1];

                // A heading is regular text, bold or centred, of at most two blocks and 60
                // characters in its first block.
                bool isHeading = first.Kind == 0 && (first.Bold || first.Align == "center") && ps.Count <= 2 && first.Text.Length <= 60;
                // A heading is sized at 72% of its first box height, kept within 1 to 1.6 times
                // the base size: a 50 px box with a 23 px base gives 36 px.
                double corpo = isHeading ? Math.Clamp(first.Box.Height * 0.72, corpoBase, corpoBase * 1.6) : corpoBase;

                paint.Typeface = first.Bold ? boldTypeface : (first.Kind == 1 && o.ItalicHandwriting ? italicTypeface : typeface);
                paint.TextSize = (float)corpo;

                double baseInicial = first.Box.Y + first.Box.Height / 2.0;
                double baseFinal = last.Box.Y + last.Box.Height / 2.0;
                // Lines are spaced evenly between the first and last block centres: five blocks
                // with centres from 100 to 300 are 50 px apart.
                double lineHeight = ps.Count > 1 ? (baseFinal - baseInicial) / (ps.Count - 1) : 0;
                // Spacing tighter than 1.05 times the text size is replaced by 1.2 times it, so
                // lines cannot touch.
                if (ps.Count > 1 && lineHeight < corpo * 1.05) lineHeight = corpo * 1.2;

                double margemEsq = ps.Min(q => q.Box.X);
                double limiteDireito = ps.Max(q => q.Box.Right);

                for (int i = 0; i < ps.Count; i++)
                {
                    var b = ps[i];
                    double targetY = baseInicial + lineHeight * i;
                    // The baseline is set 36% of the size below the block's vertical centre.
                    float baseline = (float)(targetY + corpo * 0.36);

                    paint.TextScaleX = 1f;
                    float medida = paint.MeasureText(b.Text);
                    // Usable width is the block width when that exceeds two text sizes, otherwise
                    // the space to the page edge less 8. It never extends past that edge and is
                    // never below 40.
                    float uteis = Math.Max(40f, Math.Min(b.Box.Width > corpo * 2 ? (float)b.Box.Width : W - b.Box.X - 8f, W - b.Box.X - 8f));
                    // Text more than 3% too wide is condensed horizontally, to no less than 86%.
                    if (medida > uteis * 1.03f)
                    {
                        paint.TextScaleX = (float)Math.Max(0.86, uteis / medida);
                        medida = paint.MeasureText(b.Text);
                    }

                    string align = o.TextAlignMode switch { 2 => "left", 3 => "center", _ => b.Align };
                    // Only mode 1 justifies, and only non-last lines of multi-block, non-heading
                    // paragraphs.
                    bool justify = o.TextAlignMode == 1 && ps.Count > 1 && i < ps.Count - 1 && !isHeading;
                    
                    float x = align switch
                    {
                        "center" => b.Box.X + (b.Box.Width - medida) / 2f,
                        "right" => (float)(b.Box.Right - medida),
                        _ => ps.Count > 1 ? (float)margemEsq : (float)b.Box.X
                    };
                    x = (float)Math.Clamp(x, 0, Math.Max(0, W - medida));

                    // push the line down below text already set in the same place
                    foreach (var prev in placed)
                    {
                        if (x < prev.X + prev.Width && x + medida > prev.X && Math.Abs(baseline - prev.Baseline) < corpo * 0.85)
                            baseline = (float)(prev.Baseline + corpo * 1.2);
                    }
                    // A line that would fall below the page ends the rest of this paragraph.
                    if (baseline > H - 2) break;

                    // a line running across a pasted element is split around it
                    var im = ignore.FirstOrDefault(q => q.Y < baseline && q.Bottom > baseline - corpo && q.X > b.Box.X + corpo && q.Right < b.Box.Right - corpo);
                    // FirstOrDefault yields an empty Rect when nothing matches, so a zero width
                    // means no obstacle.
                    if (im.Width > 0 && TrySplitAtGap(b.Text, out string antes, out string depois))
                    {
                        cv.DrawText(antes, x, baseline, paint);
                        // The second part resumes 0.4 sizes to the right of the obstacle, kept
                        // inside the page.
                        float x2 = (float)Math.Min(im.Right + corpo * 0.4, W - paint.MeasureText(depois));
                        cv.DrawText(depois, x2, baseline, paint);
                        // The recorded extent runs from the start of the first part to the end of
                        // the second.
                        placed.Add((x, baseline, x2 + paint.MeasureText(depois) - x, (float)corpo));
                        continue;
                    }
                    
                    if (justify)
                    {
                        // Justified lines span the paragraph's column width, limited to 4 px short
                        // of the page edge.
                        float larguraJus = (float)Math.Min(limiteDireito - margemEsq, W - x - 4);
                        DrawJustified(cv, paint, b.Text, x, baseline, larguraJus, (float)corpo);
                        placed.Add((x, baseline, larguraJus, (float)corpo));
                    }
                    else
                    {
                        cv.DrawText(b.Text, x, baseline, paint);
                        placed.Add((x, baseline, medida, (float)corpo));
                    }
                }
            }
        }

        // Same PNG round trip as Build, so both builders return Mats in the same format.
        var tom = new Mat();
        using (var sk = SKImage.FromBitmap(pagina))
        using (var d = sk.Encode(SKEncodedImageFormat.Png, 100))
        using (var dec = Cv2.ImDecode(d.ToArray(), o.Grayscale ? ImreadModes.Grayscale : ImreadModes.Color))
            dec.CopyTo(tom);
        pagina.Dispose();
        R.Image = tom;
        return R;
    }

    /// <summary>
    /// Used only for comparison; the drawn text keeps its original form.
    /// </summary>
    static string Normalize(string t) => new string(t.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();

    /// <summary>
    /// Grows a box by p on every side, clamped to the page: (100, 50, 40, 20) padded by 3 becomes
    /// (97, 47, 46, 26).
    /// </summary>
    static Rect Pad(Rect r, int p, int W, int H)
    {
        int x = Math.Max(0, r.X - p), y = Math.Max(0, r.Y - p);
        return new Rect(x, y, Math.Min(W - x, r.Width + 2 * p), Math.Min(H - y, r.Height + 2 * p));
    }

    /// <summary>Cut an element out of the scan: white turns transparent, darker
    /// pixels keep their colour and grow more opaque the darker they are.</summary>
    static SKBitmap Patch(Mat page, Rect r, bool clean)
    {
        // The crop is a view into the page, taken before any cleaning.
        using var recortado = new Mat(page, r);
        // With clean set, the crop passes through ImageOps.EnhanceText with fixed settings;
        // otherwise a plain copy is used.
        using var trabe = clean
            ? ImageOps.EnhanceText(recortado, new ImageOps.EnhanceOptions
            { Intensity = 0.9, Gamma = 0.8, Sharpen = 30, Flatten = 100 })
            : recortado.Clone();

        using var cinza = new Mat();
        if (trabe.Channels() == 1) trabe.CopyTo(cinza);
        else Cv2.CvtColor(trabe, cinza, ColorConversionCodes.BGR2GRAY);
        // A colour copy is kept, so grey pages also yield BGR pixels for the loop.
        using var cor = trabe.Channels() == 1
            ? new Mat().Apply(m => Cv2.CvtColor(trabe, m, ColorConversionCodes.GRAY2BGR))
            : trabe.Clone();

        // Unpremultiplied, so colour and alpha can be set independently for each pixel.
        var bmp = new SKBitmap(r.Width, r.Height, SKColorType.Bgra8888, SKAlphaType.Unpremul);
        var g = cinza.GetGenericIndexer<byte>();
        var c = cor.GetGenericIndexer<Vec3b>();
        for (int y = 0; y < r.Height; y++)
            for (int x = 0; x < r.Width; x++)
            {
                byte v = g[y, x];
                // white is transparent; everything darker keeps its colour, stronger where it is darker
                byte a = (byte)Math.Clamp((235 - v) * 255 / 200, 0, 255);
                var px = c[y, x];
                // Vec3b is BGR, so Item2 supplies red and Item0 blue.
                bmp.SetPixel(x, y, new SKColor(px.Item2, px.Item1, px.Item0, a));
            }
        return bmp;
    }
}
