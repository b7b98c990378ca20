/*
 * Draws text pages with OpenCV, bends or tilts them with a remap, and measures how far each text
 * row rises and falls, so that the flatten, trim and text-enhancement steps are judged by numbers.
 * The window tests write the drawn pages to a temporary folder and open them through the EditTests
 * helpers. They then wait for the preview dialog to finish and press its buttons by label. The
 * plain facts call Dewarper, FolhaPlana and ImageOps directly. OpenWith disposes every Mat it is
 * given, so callers pass clones of pages they still measure. The shared "settings.json" collection
 * keeps xUnit from running these tests in parallel with the others in that collection.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using ElbeBex.Processing;
using ElbeBex.UI;
using OpenCvSharp;
using Xunit;
using static ElbeBex.Tests.EditTests;
using Window = Avalonia.Controls.Window;

namespace ElbeBex.Tests;

/// <summary>Aplanar papel, aparar bordas e texto nítido (issue 6), em folhas desenhadas aqui.</summary>
[Collection("settings.json")]
public class DewarpTests
{
    // ---- as folhas e a medida das linhas ----

    static readonly string[] Words = "lorem ipsum dolor sit amet consectetur adipiscing elit sed do eiusmod tempor incididunt ut labore et dolore magna aliqua enim minim veniam quis nostrud exercitation ullamco laboris nisi aliquip".Split(' ');

    /// <summary>Folha branca com linhas de texto justificadas, curvada por um remapeamento (a linha desce
    /// <paramref name="bow"/> px no meio) e girada de <paramref name="tilt"/> rad.</summary>
    internal static Mat Page(double bow = 0, double tilt = 0, int w = 1300, int h = 1700)
    {
        // The sheet starts pure white. Text rows begin at y = 120 and repeat every 44 px while y <
        // h - 100, so the default 1700 px height gives 34 rows.
        var flat = new Mat(h, w, MatType.CV_8UC3, Scalar.All(255));
        // A fixed seed makes every call of the same size draw the same words in the same places.
        // This lets a second, unaltered Page serve as the ink mask for a faded copy.
        var rnd = new Random(7);
        // Width in pixels of a word at the same font, scale and thickness used by PutText below.
        int Wd(string s) => Cv2.GetTextSize(s, HersheyFonts.HersheySimplex, 0.9, 2, out _).Width;
        for (int y = 120; y < h - 100; y += 44)
        {
            var line = new List<string>();
            // Words are added while their widths, plus at least 12 px for each gap already taken,
            // fit within w - 200, which leaves 100 px margins on both sides.
            for (var s = Words[rnd.Next(Words.Length)]; line.Sum(Wd) + Wd(s) + 12 * line.Count <= w - 200; s = Words[rnd.Next(Words.Length)]) line.Add(s);
            // The leftover width is spread evenly over the gaps, so every row starts at x = 100
            // and ends at w - 100 and gives straight margins to measure against.
            double gap = (w - 200 - line.Sum(Wd)) / (double)(line.Count - 1), x = 100;
            foreach (var s in line) { Cv2.PutText(flat, s, new OpenCvSharp.Point((int)x, y), HersheyFonts.HersheySimplex, 0.9, Scalar.All(20), 2, LineTypes.AntiAlias); x += Wd(s) + gap; }
        }
        // Without bow or tilt the flat sheet is returned as it is, and no remap maps are built.
        if (bow == 0 && tilt == 0) return flat;
        using var mx = new Mat(h, w, MatType.CV_32FC1); using var my = new Mat(h, w, MatType.CV_32FC1);
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                // Remap reads destination (x, y) from source (mx, my). The bow term moves text
                // down by bow px at mid-width and by nothing at the side edges. With tilt 0.03, w
                // = 1300 and h = 1700, a row's right end sits 19.5 px lower and its left end 19.5
                // px higher than its centre. The top rows shift 25.5 px right and the bottom rows
                // 25.5 px left.
                mx.Set(y, x, (float)(x + tilt * (y - h / 2)));
                my.Set(y, x, (float)(y - bow * Math.Sin(Math.PI * x / w) - tilt * (x - w / 2)));
            }
        var curved = new Mat();
        // Source points that fall outside the sheet are filled white, so the bent sheet gets no
        // dark border of its own.
        Cv2.Remap(flat, curved, mx, my, InterpolationFlags.Linear, BorderTypes.Constant, Scalar.All(255));
        flat.Dispose();
        return curved;
    }

    /// <summary>A folha sobre um fundo escuro, com <paramref name="m"/> px de cada lado.</summary>
    static Mat OnDark(Mat sheet, int m = 80)
    {
        // The background is far darker than Ink's threshold of 128, so any background left after
        // trimming counts as ink.
        var dark = new Mat(sheet.Rows + 2 * m, sheet.Cols + 2 * m, MatType.CV_8UC3, new Scalar(45, 40, 35));
        // The sheet is copied into a region view at (m, m), so the result grows by m on every
        // side: 1460 × 1860 for the default page with m = 80.
        sheet.CopyTo(new Mat(dark, new Rect(m, m, sheet.Cols, sheet.Rows)));
        return dark;
    }

    /// <summary>
    /// Builds a binary ink mask: grey values up to 128 become 255 and lighter ones become 0. A
    /// one-channel image is used as it is.
    /// </summary>
    static Mat Ink(Mat img)
    {
        using var g = new Mat();
        if (img.Channels() == 1) img.CopyTo(g); else Cv2.CvtColor(img, g, ColorConversionCodes.BGR2GRAY);
        var ink = new Mat();
        Cv2.Threshold(g, ink, 128, 255, ThresholdTypes.BinaryInv);
        return ink;
    }

    /// <summary>Quanto as linhas de texto sobem e descem (mediana, entre as linhas, da distância entre o
    /// centro de tinta mais alto e o mais baixo ao longo da linha, em faixas de 50 px) e quanto o início
    /// delas varia de uma linha para outra.</summary>
    static (double bow, int lefts) Lines(Mat img)
    {
        using var ink = Ink(img);
        using var bar = new Mat(); using var lab = new Mat(); using var st = new Mat(); using var ce = new Mat();
        // A 45 × 3 closing joins the letters and words of one row into a horizontal bar, so each
        // text row becomes a single connected component.
        using (var k = Cv2.GetStructuringElement(MorphShapes.Rect, new OpenCvSharp.Size(45, 3))) Cv2.MorphologyEx(ink, bar, MorphTypes.Close, k);
        int n = Cv2.ConnectedComponentsWithStats(bar, lab, st, ce);
        var bows = new List<double>(); var lefts = new List<int>();
        // Label 0 is the background, so the loop starts at 1.
        for (int i = 1; i < n; i++)
        {
            int x0 = st.At<int>(i, 0), y0 = st.At<int>(i, 1), w = st.At<int>(i, 2), h = st.At<int>(i, 3);
            // Components narrower than half the image or taller than 120 px are not taken as text
            // rows.
            if (w < img.Width / 2 || h > 120) continue;
            var cs = new List<double>();
            // The row is cut into whole 50 px bands from its left edge. A trailing strip narrower
            // than 50 px is ignored.
            for (int b = x0; b + 50 <= x0 + w; b += 50)
            {
                double s = 0; int c = 0;
                // Only pixels that are both ink and labelled with this component count, so a
                // neighbouring row inside the bounding box does not pull the centre.
                for (int y = y0; y < y0 + h; y++)
                    for (int x = b; x < b + 50; x++)
                        if (lab.At<int>(y, x) == i && ink.At<byte>(y, x) != 0) { s += y; c++; }
                // A band needs more than 20 ink pixels for its mean y to count, so the gaps
                // between words add no centre.
                if (c > 20) cs.Add(s / c);
            }
            // A row with at least four band centres gives its bow as the highest centre minus the
            // lowest, and its left edge x0 for the margin spread.
            if (cs.Count >= 4) { bows.Add(cs.Max() - cs.Min()); lefts.Add(x0); }
        }
        // Fewer than five measured rows fails the test here instead of returning a median of too
        // few values.
        Assert.True(bows.Count >= 5, "linhas de texto medidas: " + bows.Count);
        // The median is the sorted value at index Count / 2, which is the upper of the two middle
        // values for even counts. lefts is the spread between the rightmost and leftmost row
        // start.
        return (bows.Order().ElementAt(bows.Count / 2), lefts.Max() - lefts.Min());
    }

    static double Bow(Mat img) => Lines(img).bow;

    // ---- a janela principal ----

    static async Task<MainWindow> OpenWith(params Mat[] pages)
    {
        var dir = NewDir();
        // Each page is saved as a lossless PNG named 1.png, 2.png and so on, then disposed, so the
        // caller hands over every Mat it passes in.
        var files = pages.Select((p, i) => { var f = Path.Combine(dir, $"{i + 1}.png"); Cv2.ImWrite(f, p); p.Dispose(); return f; }).ToArray();
        var w = await EditTests.OpenWith(files);
        // Selecting the first thumbnail makes the page actions below work on page one.
        Get<ListBox>(w, "thumbs").Selection.Select(0);
        return w;
    }

    /// <summary>O diálogo de prévia depois de pronta (o texto da conferência traz o tempo gasto).</summary>
    static async Task<Window> Preview(MainWindow w)
    {
        var d = await Dialog(w);
        // The preview counts as ready once some TextBlock's text ends with " s)". It is polled
        // every 50 ms for at most 3600 rounds, about three minutes. On timeout the failure message
        // lists every TextBlock text.
        bool Ready() => d.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text?.EndsWith(" s)") == true);
        for (int i = 0; i < 3600 && !Ready(); i++) await Task.Delay(50);
        Assert.True(Ready(), string.Join(" | ", d.GetLogicalDescendants().OfType<TextBlock>().Select(t => t.Text)));
        return d;
    }

    /// <summary>
    /// Returns the first button whose content is exactly the label. First throws when there is
    /// none.
    /// </summary>
    static Button Btn(Window d, string label) => d.GetLogicalDescendants().OfType<Button>().First(b => b.Content as string == label);

    // ---- uma prova por trabalho ----

    [AvaloniaFact]
    public async Task FlattenStraightensACurvedPageAndUndoBringsItBack()
    {
        using var curved = Page(bow: 30);
        // The bow is measured before opening. The page is cloned for OpenWith, because OpenWith
        // disposes what it receives while curved is still needed here.
        double before = Bow(curved);
        var w = await OpenWith(curved.Clone());
        // The encoded bytes are kept so undo can be checked byte for byte.
        var original = Pages(w)[0].EncodedData;

        Click(w, "btnDewarp");
        // The apply button is pressed only after the preview has finished, because Press looks the
        // button up on the newest dialog.
        await Preview(w);
        await Press(w, "Aplicar nesta página");
        using (var flat = Pages(w)[0].GetImage())
            Assert.True(Bow(flat) < before / 3, $"linhas: {before:0.0} → {Bow(flat):0.0} px");
        Assert.Contains("planificada", Status(w));

        Click(w, "btnUndo");
        Assert.Equal(original, Pages(w)[0].EncodedData);
    }

    [AvaloniaFact]
    public async Task TrimRemovesTheDarkBorderAndKeepsTheText()
    {
        using var sheet = Page();
        using var sheetInk = Ink(sheet);
        // OnDark's result goes straight to OpenWith, which disposes it.
        var w = await OpenWith(OnDark(sheet));

        Click(w, "btnTrimContent");
        await Preview(w);
        await Press(w, "Aplicar nesta página");
        var p = Pages(w)[0];
        // Width and height must stay within 30 px of the 1300 × 1700 sheet, so the 80 px dark
        // border is gone while little paper is lost.
        Assert.InRange(p.Width, 1270, 1330);
        Assert.InRange(p.Height, 1670, 1730);
        using var img = p.GetImage();
        using var ink = Ink(img);
        // The text keeps a 100 px margin, so three-pixel strips along each edge must hold no ink.
        // Any dark background left at an edge would show up there.
        foreach (var edge in new[] { new Rect(0, 0, img.Width, 3), new Rect(0, img.Height - 3, img.Width, 3), new Rect(0, 0, 3, img.Height), new Rect(img.Width - 3, 0, 3, img.Height) })
            Assert.Equal(0, Cv2.CountNonZero(new Mat(ink, edge)));
        // The total ink must be within 10 % of the sheet's own, so the trim neither cut into the
        // text nor kept dark background.
        Assert.InRange(Cv2.CountNonZero(ink), 0.9 * Cv2.CountNonZero(sheetInk), 1.1 * Cv2.CountNonZero(sheetInk));
    }

    [AvaloniaFact]
    public async Task SharpenDarkensFaintInkWhitensThePaperAndKeepsTheChosenGrey()
    {
        using var faint = Page(w: 400, h: 500);
        faint.ConvertTo(faint, faint.Type(), 0.45, 120);                       // tinta 129, papel 235
        Cv2.GaussianBlur(faint, faint, new OpenCvSharp.Size(0, 0), 1.5);
        // The mask comes from an unfaded page, because the faded ink at 129 lies above Ink's 128
        // threshold. The fixed seed in Page puts the same text in the same places.
        using var mask = Ink(Page(w: 400, h: 500));
        var w = await OpenWith(faint.Clone());

        Click(w, "btnEnhance");
        var d = await Dialog(w);
        // With grayscale ticked, the result must come back with one channel and the choice must be
        // saved in settings.
        d.GetLogicalDescendants().OfType<CheckBox>().First(c => c.Content as string == "Converter para tons de cinza").IsChecked = true;
        await Press(w, "Aplicar");
        await Idle(w);
        using var img = Pages(w)[0].GetImage();
        Assert.Equal(1, img.Channels());
        using var paper = new Mat(); Cv2.BitwiseNot(mask, paper);
        // The ink mean must drop by more than 40 grey levels and the paper mean rise by more than
        // 5, both on the same mask. Val0 is the first channel, which equals the others on these
        // grey images.
        Assert.True(Cv2.Mean(img, mask).Val0 < Cv2.Mean(faint, mask).Val0 - 40);
        Assert.True(Cv2.Mean(img, paper).Val0 > Cv2.Mean(faint, paper).Val0 + 5);
        // Settings.Load reads the saved settings back, which proves the grayscale choice was
        // stored.
        Assert.True(Settings.Load().EnhanceGrayscale);
    }

    [AvaloniaFact]
    public async Task ABlankPageIsReportedAsHavingNoTextToMeasure()
    {
        // A white 850 × 650 page has no text rows for the check to measure.
        var w = await OpenWith(new Mat(850, 650, MatType.CV_8UC3, Scalar.All(255)));
        var original = Pages(w)[0].EncodedData;

        Click(w, "btnDewarp");
        var d = await Preview(w);
        Assert.Contains(d.GetLogicalDescendants().OfType<TextBlock>(), t => t.Text?.StartsWith("Pouco texto na página") == true);
        // With nothing measured, apply is disabled, and cancelling must leave the page's bytes
        // unchanged.
        Assert.False(Btn(d, "Aplicar nesta página").IsEnabled);
        await Press(w, "Cancelar");
        Assert.Equal(original, Pages(w)[0].EncodedData);
    }

    // ---- as regras em que os trabalhos se apoiam ----

    [Fact]
    public void TheCheckMeasuresTheBaselinesAndAFlatPageIsLeftAlone()
    {
        using var flat = Page();
        using var curved = Page(bow: 30);
        // Check also returns an image, which is disposed at once; only the line count and the
        // deviation are compared.
        var cf = Dewarper.Check(flat); cf.Image!.Dispose();
        var cc = Dewarper.Check(curved); cc.Image!.Dispose();
        Assert.True(cf.CheckedLines >= 5 && cf.LineDeviation <= Dewarper.MaxLineDeviation);
        // The bent page must deviate by more than three times the allowed maximum.
        Assert.True(cc.LineDeviation > 3 * Dewarper.MaxLineDeviation);

        var r = Dewarper.Flatten(flat);
        Assert.True(r.AlreadyFlat && !r.Applied);
        // An L1 norm of 0 means the returned image equals the input pixel for pixel.
        Assert.Equal(0, Cv2.Norm(r.Image!, flat, NormTypes.L1));
    }

    [Fact]
    public void ATiltedPageComesOutLevelWithAnUprightLeftMargin()
    {
        // A tilt of 0.03 rad slopes each 1100 px text row by about 33 px. It also shifts row
        // starts by about 44 px between the rows at y = 120 and y = 1572, so both measures start
        // large.
        using var tilted = Page(tilt: 0.03);
        var r = Dewarper.Flatten(tilted);
        Assert.Equal(Dewarper.Outcome.Ok, r.Status);
        var (before, after) = (Lines(tilted), Lines(r.Image!));
        Assert.True(after.bow < before.bow / 3);
        // After flattening, the row starts must line up within 6 px.
        Assert.True(before.lefts > 30 && after.lefts <= 6, $"início das linhas: {before.lefts} → {after.lefts} px");
    }

    [Fact]
    public void EachTextSettingMovesThePageItsOwnWay()
    {
        using var faint = Page(w: 400, h: 500);
        faint.ConvertTo(faint, faint.Type(), 0.45, 120);
        Cv2.GaussianBlur(faint, faint, new OpenCvSharp.Size(0, 0), 1.5);
        using var mask = Ink(Page(w: 400, h: 500));
        (double ink, double all, double edges, int ch) Run(ImageOps.EnhanceOptions o)
        {
            using var e = ImageOps.EnhanceText(faint, o);
            using var g = new Mat();
            if (e.Channels() == 1) e.CopyTo(g); else Cv2.CvtColor(e, g, ColorConversionCodes.BGR2GRAY);
            // The spread of the Laplacian grows with edge contrast and serves as the sharpness
            // measure.
            using var lap = new Mat(); Cv2.Laplacian(g, lap, MatType.CV_64F);
            Cv2.MeanStdDev(lap, out _, out var sd);
            // Returns the mean grey under the ink mask, the mean of the whole image, the Laplacian
            // spread and the channel count.
            return (Cv2.Mean(g, mask).Val0, Cv2.Mean(g).Val0, sd.Val0, e.Channels());
        }
        // Each check sets one option to opposite values with everything else at its default.
        // Brightness must move the overall mean by more than 10, contrast must darken the ink by
        // more than 20, and sharpening must raise the edge spread by 30 %. Gamma 0.5 must give a
        // lighter page than 1.5, and intensity 0.2 must leave ink more than 40 levels lighter than
        // 1.
        Assert.True(Run(new() { Brightness = 50 }).all > Run(new() { Brightness = -50 }).all + 10);
        Assert.True(Run(new() { Contrast = 50 }).ink < Run(new() { Contrast = -50 }).ink - 20);
        Assert.True(Run(new() { Sharpen = 200 }).edges > Run(new() { Sharpen = 0 }).edges * 1.3);
        Assert.True(Run(new() { Gamma = 0.5 }).all > Run(new() { Gamma = 1.5 }).all);
        Assert.True(Run(new() { Intensity = 0.2 }).ink > Run(new() { Intensity = 1 }).ink + 40);
        // Default options keep three channels; saturation 0 on its own yields one channel.
        Assert.Equal(3, Run(new()).ch);
        Assert.Equal(1, Run(new() { Saturation = 0 }).ch);
    }

    [Fact]
    public void TrimLeavesAPhotoWithoutASheetAloneAndABlankSheetUnflattened()
    {
        using var dark = new Mat(600, 500, MatType.CV_8UC3, new Scalar(45, 40, 35));
        // A 120 × 160 light patch on a 500 × 600 dark photo must not be taken as the sheet, and
        // the message must say so.
        dark[new Rect(50, 50, 120, 160)].SetTo(Scalar.All(240));    // um papel pequeno, não uma folha
        var none = FolhaPlana.Process(dark);
        Assert.False(none.Applied);
        Assert.Contains("não foi possível encontrar a folha", none.Message);

        // A blank 850 × 650 sheet on dark is trimmed to within 20 px of its width, but with an
        // empty Method and AlreadyFlat false, since there is no text to flatten by.
        using var blank = OnDark(new Mat(850, 650, MatType.CV_8UC3, Scalar.All(255)));
        var r = FolhaPlana.Process(blank);
        Assert.True(r.Applied && r.Method == "" && !r.AlreadyFlat);
        Assert.InRange(r.Image!.Width, 630, 670);
        Assert.Contains("pouco texto", r.Message);
    }
}
