/*
 * Checks typing of printed pages, done through Digitize and OcrOrientation with local Tesseract
 * data, from the main window and directly, plus the Gemini path through GeminiClient. Pages are
 * drawn with OpenCV: PrintedPage puts black text on white, so word counts and image sizes are
 * known in advance. The Gemini tests replace the client's HTTP handler with Reply, so AnalyzeAsync
 * parses a reply written in the test; the Gemini blocks are then converted to Digitize.Block as
 * the main window does and rebuilt into a page. The settings.json collection keeps these tests
 * apart from others using the same settings file.
 */
using System.Net;
using System.Reflection;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using ElbeBex.Processing;
using ElbeBex.Services;
using OpenCvSharp;
using Xunit;
using static ElbeBex.Tests.EditTests;

namespace ElbeBex.Tests;

/// <summary>Nato-digital (issue 7): Digitize e OcrOrientation pelo Tesseract (dados "por"/"osd" em Assets/tessdata),
/// e o caminho do Gemini com uma resposta escrita aqui.</summary>
[Collection("settings.json")]
public class OcrTests
{
    /// <summary>
    /// Four lines holding 3, 6, 6 and 7 words, 22 words per page.
    /// </summary>
    static readonly string[] Texto =
    {
        "CERTIDAO DE NASCIMENTO", "O registro foi lavrado neste cartorio",
        "no livro numero doze da comarca", "aos quinze dias do mes de marco",
    };

    /// <summary>Uma página impressa: texto preto em fonte grande sobre papel branco.</summary>
    static Mat PrintedPage(params string[] texto)
    {
        // An empty argument list falls back to Texto; lines start at y 200 and are 90 px apart.
        if (texto.Length == 0) texto = Texto;
        var page = new Mat(1400, 1100, MatType.CV_8UC3, Scalar.White);
        for (int i = 0; i < texto.Length; i++)
            Cv2.PutText(page, texto[i], new Point(80, 200 + i * 90), HersheyFonts.HersheyDuplex, 1.3, Scalar.Black, 2, LineTypes.AntiAlias);
        return page;
    }

    /// <summary>
    /// KeepElements is always off here; the threshold and low-confidence handling are what the
    /// tests vary.
    /// </summary>
    static Digitize.Options Opts(double minConf, bool lowConfAsImage = true) =>
        new() { MinConfidence = minConf, KeepLowConfidenceAsImage = lowConfAsImage, KeepElements = false };

    // ---------------------------------------------------------------- Tesseract

    [AvaloniaFact]
    public async Task NatoDigitalFromTheMainWindowTypesThePrintedPages()
    {
        var dir = NewDir();
        // Two printed pages and one blank page.
        var files = new[] { "1.png", "2.png", "3.png" }.Select(f => Path.Combine(dir, f)).ToArray();
        using (var page = PrintedPage()) { Cv2.ImWrite(files[0], page); Cv2.ImWrite(files[1], page); }
        using (var blank = new Mat(1400, 1100, MatType.CV_8UC3, Scalar.White)) Cv2.ImWrite(files[2], blank);
        var w = await OpenWith(files);
        using var before = Pages(w)[0].GetImage();

        Click(w, "btnDigitize");   // disponibilidade na thread da janela, páginas lidas em Task.Run
        // Presses Todas only when fewer than all three pages are selected.
        if (Get<ListBox>(w, "thumbs").Selection.Count < 3) await Press(w, "Todas");
        await Press(w, "Mover");  // confiança mínima: 80 %
        await Press(w, "Sim");
        await Idle(w);

        // Two printed pages of 22 words each give 44 typed words; the blank page adds none.
        Assert.Equal("Nato-digital em 3 página(s): 44 palavra(s) digitada(s), 0 mantida(s) como imagem. Confira o resultado.", Status(w));
        using var after = Pages(w)[0].GetImage();
        // Same size as before, but at least one pixel differs, shown by an infinity norm above
        // zero.
        Assert.Equal(before.Size(), after.Size());
        Assert.True(Cv2.Norm(before, after, NormTypes.INF) > 0);   // o texto foi trocado pelo digitado
    }

    [Fact]
    public void WordsBelowTheConfidenceKeepTheirCrop()
    {
        using var page = PrintedPage();

        // At 99 percent no word qualifies: kept as images every word is pasted as its crop, and
        // with that option off every word is typed regardless.
        var crops = Digitize.Build(page, Opts(99));             // nenhuma palavra chega a 99 %
        var forced = Digitize.Build(page, Opts(99, lowConfAsImage: false));

        Assert.All(crops.Words, w => Assert.True(w.Confidence < 99));
        Assert.Equal((0, crops.Words.Count), (crops.Typed, crops.Pasted));
        Assert.Equal((forced.Words.Count, 0), (forced.Typed, forced.Pasted));
    }

    [Fact]
    public void PageWithoutTextComesBackUnchanged()
    {
        using var page = new Mat(1400, 1100, MatType.CV_8UC3, Scalar.White);

        var r = Digitize.Build(page, Opts(80));

        Assert.True(r.OcrAvailable);
        Assert.Equal((0, 0, ""), (r.Typed, r.Words.Count, r.PlainText));
        // An infinity norm of zero means no pixel changed.
        Assert.Equal(0, Cv2.Norm(page, r.Image!, NormTypes.INF));
    }

    [Fact]
    public void OcrWithoutItsDataIsUnavailable()
    {
        using var page = PrintedPage();

        // A language with no data makes OCR unavailable, and nothing is typed.
        var r = Digitize.Build(page, new Digitize.Options { Language = "xyz" });

        Assert.True(Digitize.Available("por"));
        Assert.False(Digitize.Available("xyz"));   // MainWindow: "OCR indisponível..."
        Assert.False(r.OcrAvailable);
        Assert.Equal((0, 0), (r.Typed, r.Words.Count));
    }

    [Fact]
    public void OrientationIsReadByOsd()
    {
        using var page = PrintedPage();
        using var turned = new Mat();
        // The same page turned 90 degrees clockwise.
        Cv2.Rotate(page, turned, RotateFlags.Rotate90Clockwise);

        var up = OcrOrientation.Detect(page);
        var side = OcrOrientation.Detect(turned);

        Assert.Equal("OCR", up.Source);
        // ExtraRotation is added to every reading, so an upright page reports ExtraRotation modulo
        // 360.
        Assert.Equal(OcrOrientation.ExtraRotation % 360, up.Rotation);
        Assert.Equal((270 + OcrOrientation.ExtraRotation) % 360, side.Rotation);   // girar 270° põe o texto em pé

        // Três linhas curtas: o OSD as lê com confiança 0,2, abaixo do mínimo; a heurística decide.
        using var few = PrintedPage("o registro foi lavrado", "no livro numero doze", "aos quinze dias do mes");
        var low = OcrOrientation.Detect(few);
        Assert.Equal(("heurística", OcrOrientation.ExtraRotation % 360), (low.Source, low.Rotation));
    }

    // ---------------------------------------------------------------- Gemini

    /// <summary>Answers every request of GeminiClient's HttpClient with a reply written here: its handler is
    /// swapped, since Google is out of reach and the client offers no other way in.</summary>
    sealed class Reply(HttpStatusCode code, string body) : HttpMessageHandler
    {
        /// <summary>
        /// Answers every request with the same status and body, whatever was sent.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            Task.FromResult(new HttpResponseMessage(code) { Content = new StringContent(body) });

        public void Install()
        {
            var http = typeof(GeminiClient).GetField("Http", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null);
            // The handler is swapped on the client's static HttpClient, so it stays in force until
            // the next test installs its own Reply.
            typeof(HttpMessageInvoker).GetField("_handler", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(http, this);
        }
    }

    /// <summary>
    /// Wraps the text as candidates[0].content.parts[0].text, the shape the client reads.
    /// </summary>
    static string Envelope(string text) =>
        new System.Text.Json.Nodes.JsonObject
        {
            ["candidates"] = new System.Text.Json.Nodes.JsonArray
            {
                new System.Text.Json.Nodes.JsonObject
                {
                    ["content"] = new System.Text.Json.Nodes.JsonObject
                    { ["parts"] = new System.Text.Json.Nodes.JsonArray { new System.Text.Json.Nodes.JsonObject { ["text"] = text } } }
                }
            }
        }.ToJsonString();

    static Settings WithKey(string key)
    {
        // GeminiEnabled is set with the given key, and EnsureGeminiModels runs before the client
        // is built.
        var s = new Settings { GeminiEnabled = true, GeminiApiKey = key };
        s.EnsureGeminiModels();
        return s;
    }

    [Fact]
    public async Task GeminiAnswerIsRebuiltFromBlocks()
    {
        // Página de 1000 px: as caixas 0–1000 do Gemini caem em pixels iguais.
        using var page = new Mat(1000, 1000, MatType.CV_8UC3, Scalar.White);
        // Ink inside the area the reply marks as a signature, from x 500 to 900 and y 700 to 800.
        Cv2.Line(page, new Point(520, 780), new Point(880, 720), Scalar.Blue, 6);
        // Boxes are [top, left, bottom, right] on a 0 to 1000 scale, so on this 1000-pixel page
        // [100, 200, 150, 800] becomes Rect(200, 100, 600, 50); the reply sits in a json code
        // fence and one box uses strings.
        new Reply(HttpStatusCode.OK, Envelope("""
            ```json
            [{"type": "texto", "align": "center", "bold": true, "box_2d": [100, 100, 150, 900],
              "lines": [{"text": "CERTIDAO DE NASCIMENTO", "box_2d": [100, 200, 150, 800]}]},
             {"type": "texto", "box_2d": [200, 100, 400, 900],
              "lines": [{"text": "O registro foi lavrado", "box_2d": [200, 100, 250, 900]},
                        {"text": "neste cartorio", "box_2d": ["260", "100", "310", "500"]},
                        {"text": "sem caixa"}]},
             {"type": "assinatura", "box_2d": [700, 500, 800, 900]},
             {"type": "carimbo"},
             {"type": "linha", "box_2d": [650, 100, 655, 900]}]
            ```
            """)).Install();

        var blocks = await new GeminiClient(WithKey("k")).AnalyzeAsync(page, "gemini-3.1-flash-lite", CancellationToken.None);

        // Paragraph is the block's position in the reply, so the line keeps 5 even though the
        // stamp before it is dropped for having no box.
        Assert.Equal(new[]
        {
            (GeminiClient.BlockKind.Texto, "CERTIDAO DE NASCIMENTO", new Rect(200, 100, 600, 50), 1, true, "center"),
            (GeminiClient.BlockKind.Texto, "O registro foi lavrado", new Rect(100, 200, 800, 50), 2, false, ""),
            (GeminiClient.BlockKind.Texto, "neste cartorio", new Rect(100, 260, 400, 50), 2, false, ""),
            (GeminiClient.BlockKind.Texto, "sem caixa", new Rect(100, 200, 800, 200), 2, false, ""),   // a caixa do bloco
            (GeminiClient.BlockKind.Assinatura, "", new Rect(500, 700, 400, 100), 3, false, ""),
            (GeminiClient.BlockKind.Linha, "", new Rect(100, 650, 800, 5), 5, false, ""),             // carimbo sem caixa: fora
        }, blocks.Select(b => (b.Kind, b.Text, b.Box, b.Paragraph, b.Bold, b.Align)));

        // Como MainWindow.DigitizeAsync passa os blocos ao Digitize.
        var conv = blocks.Select(b => new Digitize.Block
        {
            Kind = b.Kind switch
            {
                GeminiClient.BlockKind.Texto => Digitize.BlockKind.Texto,
                GeminiClient.BlockKind.Assinatura => Digitize.BlockKind.Assinatura,
                _ => Digitize.BlockKind.Outro
            },
            Text = b.Text, Box = b.Box, Align = b.Align, Bold = b.Bold, Paragraph = b.Paragraph
        }).ToList();
        var r = Digitize.BuildFromBlocks(page, conv, new Digitize.Options());

        // Four text lines are typed, the signature block counts once, and the line block, mapped
        // to Outro, counts as one line.
        Assert.Equal((4, 1, 1), (r.Typed, r.Signatures, r.Lines));
        Assert.Equal(page.Size(), r.Image!.Size());
    }

    [Fact]
    public async Task GeminiFailuresEndInTheProgramsMessage()
    {
        using var page = new Mat(100, 100, MatType.CV_8UC3, Scalar.White);
        new Reply(HttpStatusCode.Forbidden, """{"error": {"code": 403, "message": "API key not valid."}}""").Install();

        // A blank key fails with the missing-key message, not the 403 from the installed reply.
        var noKey = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            new GeminiClient(WithKey(" ")).AnalyzeAsync(page, "m", CancellationToken.None));
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            new GeminiClient(WithKey("k")).AnalyzeAsync(page, "m", CancellationToken.None));

        Assert.Equal("Chave da API do Gemini não configurada.", noKey.Message);
        // A refused request reports the HTTP status code with the error message from the body.
        Assert.Equal("Gemini (403): API key not valid.", refused.Message);
    }
}
