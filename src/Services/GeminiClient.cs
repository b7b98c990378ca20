/*
 * Sends a scanned page image to the Gemini generateContent endpoint and turns the JSON the model
 * returns into pixel rectangles on the original page. OcrAsync asks for a flat list of text lines
 * and converts them through Parse. AnalyzeAsync asks for typed layout blocks through AskAsync and
 * expands text and handwriting blocks into one Block per visual line. Both paths shrink the page
 * to at most 2200 px on its longer side and send it as JPEG. Both then scale the 0–1000 normalized
 * boxes back up by the inverse factor, so callers always get coordinates in the page they passed
 * in. TestAsync reuses OcrAsync on a small synthetic image to check the key, the model and the
 * network.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using OpenCvSharp;
using Json = System.Text.Json;

namespace ElbeBex.Services;

/// <summary>
/// OCR em nuvem via Google Gemini (<c>generateContent</c>). Devolve o texto reconhecido de uma
/// página escaneada como uma lista de <see cref="OcrLine"/>.
///
/// A API do Gemini não faz OCR com coordenadas nativas, então pedimos ao modelo um JSON com o
/// texto e a caixa (<c>box_2d</c>, normalizada em 0–1000) de cada linha.
/// </summary>
public sealed class GeminiClient
{
    /// <summary>
    /// Settings supplies the API key; it is read on every call, so a key changed in the settings
    /// object takes effect without building a new client.
    /// </summary>
    private readonly Settings _s;
    /// <summary>
    /// One static HttpClient is shared by every instance; a request that runs past three minutes is
    /// aborted by the client and surfaces as a cancellation exception.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(3) };

    public GeminiClient(Settings s) => _s = s;

    /// <summary>Uma linha reconhecida, com sua caixa na imagem original.</summary>
    public sealed class OcrLine
    {
        /// <summary>
        /// Box is in pixel coordinates of the page passed to OcrAsync, not of the reduced image
        /// that was sent.
        /// </summary>
        public OpenCvSharp.Rect Box;
        public string Text = "";
        /// <summary>
        /// Parse never assigns this, so every line it returns keeps the default of 100.
        /// </summary>
        public double Confidence = 100;
    }

    /// <summary>
    /// The box_2d order it asks for, [ymin, xmin, ymax, xmax], is the order Parse reads; changing
    /// one without the other swaps axes.
    /// </summary>
    const string Prompt =
        """
        Você é um OCR de alta precisão para documentos de cartório brasileiros (registro civil).
        Extraia APENAS o texto impresso ou datilografado legível desta página.

        Regras:
        - Uma entrada por LINHA de texto, na ordem de leitura.
        - Transcreva exatamente como está, preservando acentuação, pontuação, números e caixa alta.
        - NÃO transcreva assinaturas, rubricas manuscritas, carimbos, impressões digitais nem o brasão.
        - NÃO invente, complete nem corrija conteúdo; se um trecho estiver ilegível, use "" no lugar dele.
        - box_2d = [ymin, xmin, ymax, xmax] com coordenadas normalizadas de 0 a 1000.

        - Transcreva a página INTEIRA, sem pular linhas, cabeçalhos, rodapés, números ou observações
          à margem; texto muito pequeno também deve ser transcrito.
        - Cada objeto deve ter EXATAMENTE duas chaves, "text" e "box_2d", sem repeti-las.

        Responda SOMENTE com JSON, sem markdown, no formato:
        [{"text": "...", "box_2d": [0, 0, 0, 0]}]
        """;

    /// <summary>Reconhece <paramref name="page"/> com o <paramref name="model"/> informado.</summary>
    public async Task<List<OcrLine>> OcrAsync(Mat page, string model, CancellationToken ct)
    {
        // Checked before any image work, so a missing key fails fast without encoding or sending
        // anything.
        if (string.IsNullOrWhiteSpace(_s.GeminiApiKey))
            throw new InvalidOperationException("Chave da API do Gemini não configurada.");

        using var small = new Mat();
        // reduz para no máximo 2200px (a resposta traz as caixas na mesma escala reduzida)
        double scale = Math.Min(1.0, 2200.0 / Math.Max(page.Width, page.Height));
        // Area interpolation suits shrinking; because scale is capped at 1.0, small pages are sent
        // at their own size and never enlarged.
        Cv2.Resize(page, small, new Size(), scale, scale, InterpolationFlags.Area);
        byte[] jpg = small.ImEncode(".jpg", new[] { new ImageEncodingParam(ImwriteFlags.JpegQuality, 92) });

        // The response_schema below forces an array of objects with text and an integer box_2d,
        // and temperature 0 keeps the output as repeatable as the service allows.
        var body = new Json.Nodes.JsonObject
        {
            ["contents"] = new Json.Nodes.JsonArray
            {
                new Json.Nodes.JsonObject
                {
                    ["role"] = "user",
                    ["parts"] = new Json.Nodes.JsonArray
                    {
                        new Json.Nodes.JsonObject { ["text"] = Prompt },
                        new Json.Nodes.JsonObject
                        {
                            ["inline_data"] = new Json.Nodes.JsonObject
                            {
                                ["mime_type"] = "image/jpeg",
                                ["data"] = Convert.ToBase64String(jpg)
                            }
                        }
                    }
                }
            },
            ["generationConfig"] = new Json.Nodes.JsonObject
            {
                ["temperature"] = 0,
                ["response_mime_type"] = "application/json",
                ["response_schema"] = new Json.Nodes.JsonObject
                {
                    ["type"] = "ARRAY",
                    ["items"] = new Json.Nodes.JsonObject
                    {
                        ["type"] = "OBJECT",
                        ["properties"] = new Json.Nodes.JsonObject
                        {
                            ["text"] = new Json.Nodes.JsonObject { ["type"] = "STRING" },
                            ["box_2d"] = new Json.Nodes.JsonObject
                            {
                                ["type"] = "ARRAY",
                                ["items"] = new Json.Nodes.JsonObject { ["type"] = "INTEGER" }
                            }
                        },
                        ["required"] = new Json.Nodes.JsonArray { "text", "box_2d" }
                    }
                }
            }
        };

        // The model name is escaped because it becomes part of the URL path.
        string url = "https://generativelanguage.googleapis.com/v1beta/models/"
                   + Uri.EscapeDataString(model) + ":generateContent";
        using var req = new HttpRequestMessage(HttpMethod.Post, url);
        // header em separado (x-goog-api-key) — remove qualquer espaço/quebra colados por engano junto da chave
        req.Headers.Add("x-goog-api-key", _s.GeminiApiKey.Trim());
        req.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");

        // The cancellation token covers both sending and reading the body.
        using var resp = await Http.SendAsync(req, ct);
        string payload = await resp.Content.ReadAsStringAsync(ct);
        // On failure the service's error.message is preferred; if the body is not JSON or lacks
        // that field, the raw body is used instead.
        if (!resp.IsSuccessStatusCode)
        {
            string msg = payload;
            try
            {
                using var err = JsonDocument.Parse(payload);
                if (err.RootElement.TryGetProperty("error", out var e) &&
                    e.TryGetProperty("message", out var m))
                    msg = m.GetString() ?? payload;
            }
            catch { /* corpo fora do padrão */ }
            // The message is cut to 300 characters by Trim, and the numeric HTTP status is kept in
            // front of it.
            throw new InvalidOperationException($"Gemini ({(int)resp.StatusCode}): {Trim(msg)}");
        }

        // A success body that is not valid JSON makes JsonDocument.Parse throw here; this is not
        // caught.
        using var doc = JsonDocument.Parse(payload);
        var content = new StringBuilder();
        // Only the first candidate is read; a response with no candidates yields empty text and
        // therefore an empty list.
        if (doc.RootElement.TryGetProperty("candidates", out var cands) && cands.GetArrayLength() > 0)
        {
            var cand = cands[0];
            if (cand.TryGetProperty("content", out var ccon) &&
                ccon.TryGetProperty("parts", out var parts))
            {
                // The text of every part is concatenated, because the JSON answer can arrive split
                // across several parts.
                foreach (var p in parts.EnumerateArray())
                    if (p.TryGetProperty("text", out var t)) content.Append(t.GetString());
            }
        }

        string textJson = content.ToString();
        // Empty or blank model output means no lines rather than an error.
        if (string.IsNullOrWhiteSpace(textJson)) return new List<OcrLine>();
        // Example: a 4400×3000 page gives scale 0.5, a 2200×1500 image and back 2, so xmin 500
        // maps to 500/1000·2200·2 = 2200 px on the original; the 1e-6 floor keeps the division
        // finite.
        return Parse(textJson, small.Width, small.Height, 1.0 / Math.Max(scale, 1e-6));
    }

    // --------------------------------------------------------------------------------
    // Análise por blocos para reconstrução fiel
    // --------------------------------------------------------------------------------

    /// <summary>Um bloco de conteúdo estruturado, com caixa própria e corpo identificados.</summary>
    public sealed class Block
    {
        /// <summary>
        /// Any block type the model reports that is not recognized falls back to Texto.
        /// </summary>
        public BlockKind Kind = BlockKind.Texto;
        public OpenCvSharp.Rect Box;
        public string Text = "";
        /// <summary>
        /// Holds whatever lowercase string the model sent; when align is missing, Str returns ""
        /// and that replaces this default.
        /// </summary>
        public string Align = "left"; // left | center | right
        /// <summary>
        /// Only a JSON literal true sets this; the string "true" leaves it false. Non-text blocks
        /// never set it.
        /// </summary>
        public bool Bold;
        /// <summary>Parágrafo ao qual a linha pertence (blocos com o mesmo número são um parágrafo só).</summary>
        public int Paragraph;
    }

    /// <summary>
    /// The members match the "type" values requested in PromptBlocos, in the same order.
    /// </summary>
    public enum BlockKind { Texto, Manuscrito, Assinatura, Carimbo, Imagem, Linha }

    /// <summary>
    /// Its fields match SchemaBlocos; "lines" carries the per-line text and boxes that AnalyzeAsync
    /// turns into Block entries.
    /// </summary>
    const string PromptBlocos =
        """
        Analise esta página de livro de cartório (registro civil) e descreva TODOS os elementos dela,
        na ordem de leitura, para que ela seja reconstruída como um documento digital idêntico.

        Devolva um array de blocos. Cada bloco tem:
        - "type": "texto" (impresso/datilografado), "manuscrito" (escrito à mão e LEGÍVEL),
                  "assinatura" (rubrica/traço do nome, ilegível como texto), "carimbo", "imagem"
                  (brasão, logotipo, timbrado, foto) ou "linha" (fio/sublinhado do formulário).
        - "align": "left", "center" ou "right".
        - "bold": true se o texto é negrito/destacado.
        - "box_2d": [ymin, xmin, ymax, xmax] normalizados de 0 a 1000, envolvendo o bloco inteiro.
        - "lines": SOMENTE para "texto" e "manuscrito": a lista das LINHAS VISUAIS do bloco, na ordem,
          cada uma com "text" (transcrição exata da linha, preservando acentos, pontuação, números e
          caixa alta) e "box_2d" justo à altura das letras daquela linha.

        Regras:
        - Um parágrafo = um bloco com várias "lines"; um título ou uma linha isolada = um bloco com uma
          linha. Nunca repita a mesma linha em dois blocos.
        - TRANSCREVA TUDO que for legível, inclusive o manuscrito (nomes, datas, números). Um nome
          escrito à mão no meio de uma frase impressa é um bloco "manuscrito" próprio.
        - Só é "assinatura" o traço/rubrica que não se lê como texto.
        - Não invente, não complete e não corrija. Trecho ilegível: "[ilegível]".
        - Texto muito pequeno (rodapés, números de folha, anotações à margem) também entra.
        """;

    /// <summary>
    /// Analisa a página inteira e devolve os blocos descritos, com texto e manuscrito separados
    /// linha a linha.
    /// </summary>
    public async Task<List<Block>> AnalyzeAsync(Mat page, string model, CancellationToken ct)
    {
        // AskAsync returns the reduced image size and the factor back to the original, which BoxOf
        // needs for every box.
        var (text, w, h, back) = await AskAsync(page, model, PromptBlocos, SchemaBlocos(), ct);
        var list = new List<Block>();

        // Clean strips code fences and any text around the outer array before parsing.
        string raw = Clean(text);
        JsonDocument doc;
        // Unparseable output yields an empty list instead of an exception.
        try { doc = JsonDocument.Parse(raw); } catch { return list; }
        using (doc)
        {
            if (doc.RootElement.ValueKind != JsonValueKind.Array) return list;
            // Counts array elements, starting at 1; it also advances for elements that add no
            // block, so paragraph numbers can skip values.
            int paragraph = 0;
            foreach (var el in doc.RootElement.EnumerateArray())
            {
                if (el.ValueKind != JsonValueKind.Object) continue;
                // A missing type becomes "" and so maps to Texto in the switch below.
                string type = Str(el, "type").ToLowerInvariant();
                string align = Str(el, "align").ToLowerInvariant();
                bool bold = el.TryGetProperty("bold", out var bEl) && bEl.ValueKind == JsonValueKind.True;
                var kind = type switch
                {
                    "manuscrito" => BlockKind.Manuscrito,
                    "assinatura" => BlockKind.Assinatura,
                    "carimbo" => BlockKind.Carimbo,
                    "imagem" => BlockKind.Imagem,
                    "linha" => BlockKind.Linha,
                    _ => BlockKind.Texto
                };

                // The block box may be null when box_2d is missing, short or degenerate; line
                // boxes can still stand in for it.
                var box = BoxOf(el, w, h, back);
                paragraph++;   // blocos do mesmo bloco original viram um parágrafo só

                // texto/manuscrito vem linha a linha, cada uma com sua própria caixa
                if (kind == BlockKind.Texto || kind == BlockKind.Manuscrito)
                {
                    // Tracks whether any line was emitted, so the block-level fallback below runs
                    // only when the lines array is missing, empty, or all its entries were
                    // dropped.
                    bool added = false;
                    if (el.TryGetProperty("lines", out var linesEl) && linesEl.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var le in linesEl.EnumerateArray())
                        {
                            string lt = Str(le, "text").Trim();
                            // A line without a usable box inherits the block's box; if neither
                            // exists, the line is dropped.
                            var lb = BoxOf(le, w, h, back) ?? box;
                            if (lt.Length == 0 || lb == null) continue;
                            list.Add(new Block { Kind = kind, Text = lt, Box = lb.Value,
                                                 Align = align, Bold = bold, Paragraph = paragraph });
                            added = true;
                        }
                    }
                    // Falls back to a "text" property on the block itself, emitted as a single
                    // line with the block box.
                    if (!added)
                    {
                        string bt = Str(el, "text").Trim();
                        if (bt.Length > 0 && box != null)
                            list.Add(new Block { Kind = kind, Text = bt, Box = box.Value,
                                                 Align = align, Bold = bold, Paragraph = paragraph });
                    }
                }
                else if (box != null)
                {
                    // Signatures, stamps, images and rules carry only a box and alignment; a box
                    // is required or the block is skipped.
                    list.Add(new Block { Kind = kind, Box = box.Value, Align = align, Paragraph = paragraph });
                }
            }
        }
        return list;
    }

    /// <summary>
    /// Returns the first property with this exact, case-sensitive name; non-string values come back
    /// as their raw JSON text, for example 5 as "5", and a missing property gives "".
    /// </summary>
    static string Str(JsonElement e, string name)
    {
        foreach (var p in e.EnumerateObject())
            if (p.NameEquals(name)) return p.Value.ValueKind == JsonValueKind.String ? p.Value.GetString() ?? "" : p.Value.ToString();
        return "";
    }

    /// <summary>
    /// Only the first box_2d array is looked at; if it has fewer than four values the result is
    /// null even if another box_2d follows.
    /// </summary>
    static Rect? BoxOf(JsonElement e, int w, int h, double back)
    {
        foreach (var p in e.EnumerateObject())
        {
            if (!p.NameEquals("box_2d") || p.Value.ValueKind != JsonValueKind.Array) continue;
            // Numbers are read directly; strings are parsed with the invariant culture, and
            // anything unparseable counts as 0.
            var v = p.Value.EnumerateArray().Select(x => x.ValueKind == JsonValueKind.Number
                     ? x.GetDouble()
                     : double.TryParse(x.GetString(), System.Globalization.NumberStyles.Any,
                           System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : 0).ToArray();
            if (v.Length < 4) return null;
            // Index 1 and 3 are x, 0 and 2 are y; each is scaled from 0–1000 to the reduced width
            // or height and then multiplied by back to reach original pixels.
            int x0 = (int)(v[1] / 1000.0 * w * back), y0 = (int)(v[0] / 1000.0 * h * back);
            int x1 = (int)(v[3] / 1000.0 * w * back), y1 = (int)(v[2] / 1000.0 * h * back);
            // A zero-width, zero-height or inverted box yields null, so callers never get an empty
            // rectangle.
            return x1 > x0 && y1 > y0 ? new Rect(x0, y0, x1 - x0, y1 - y0) : null;
        }
        return null;
    }

    /// <summary>Schema forçado na resposta do Gemini (campos aninhados incluídos).</summary>
    static Json.Nodes.JsonObject SchemaBlocos() => new()
    {
        ["type"] = "ARRAY",
        ["items"] = new Json.Nodes.JsonObject
        {
            ["type"] = "OBJECT",
            ["properties"] = new Json.Nodes.JsonObject
            {
                ["type"] = new Json.Nodes.JsonObject { ["type"] = "STRING" },     // texto|manuscrito|assinatura|carimbo|imagem|linha
                ["align"] = new Json.Nodes.JsonObject { ["type"] = "STRING" },
                ["bold"] = new Json.Nodes.JsonObject { ["type"] = "BOOLEAN" },
                ["box_2d"] = new Json.Nodes.JsonObject { ["type"] = "ARRAY", ["items"] = new Json.Nodes.JsonObject { ["type"] = "INTEGER" } },
                ["lines"] = new Json.Nodes.JsonObject
                {
                    ["type"] = "ARRAY",
                    ["items"] = new Json.Nodes.JsonObject
                    {
                        ["type"] = "OBJECT",
                        ["properties"] = new Json.Nodes.JsonObject
                        {
                            ["text"] = new Json.Nodes.JsonObject { ["type"] = "STRING" },
                            ["box_2d"] = new Json.Nodes.JsonObject { ["type"] = "ARRAY", ["items"] = new Json.Nodes.JsonObject { ["type"] = "INTEGER" } }
                        },
                        ["required"] = new Json.Nodes.JsonArray { "text", "box_2d" }
                    }
                }
            },
            ["required"] = new Json.Nodes.JsonArray { "type", "box_2d" }
        }
    };

    /// <summary>
    /// Same cleanup that Parse performs inline: remove a fenced wrapper, then keep the span from
    /// the first '[' to the last ']'.
    /// </summary>
    static string Clean(string content)
    {
        string s = content.Trim();
        // After the backticks are gone, a leading "json" language tag is removed letter by letter
        // before trimming again.
        if (s.StartsWith("```")) s = s.Trim('`').TrimStart('j', 's', 'o', 'n').Trim();
        int i = s.IndexOf('['), j = s.LastIndexOf(']');
        // With no bracket pair the trimmed text is returned as is, and the later parse usually
        // fails and gives an empty list.
        return i >= 0 && j > i ? s[i..(j + 1)] : s;
    }

    /// <summary>
    /// Faz a chamada ao Gemini com o prompt e schema dados. Devolve o texto bruto da resposta e as
    /// dimensões da imagem efetivamente enviada (após a redução), para converter as caixas depois.
    /// </summary>
    async Task<(string text, int w, int h, double back)> AskAsync(
        Mat page, string model, string prompt, Json.Nodes.JsonObject schema, CancellationToken ct)
    {
        // Same key check, resizing, request and error handling as OcrAsync, but the prompt and
        // schema come from the caller.
        if (string.IsNullOrWhiteSpace(_s.GeminiApiKey))
            throw new InvalidOperationException("Chave da API do Gemini não configurada.");

        using var small = new Mat();
        double scale = Math.Min(1.0, 2200.0 / Math.Max(page.Width, page.Height));
        Cv2.Resize(page, small, new Size(), scale, scale, InterpolationFlags.Area);
        byte[] jpg = small.ImEncode(".jpg", new[] { new ImageEncodingParam(ImwriteFlags.JpegQuality, 92) });

        // The schema passed in is placed straight into generationConfig, so it must follow the
        // service's schema format.
        var body = new Json.Nodes.JsonObject
        {
            ["contents"] = new Json.Nodes.JsonArray
            {
                new Json.Nodes.JsonObject
                {
                    ["role"] = "user",
                    ["parts"] = new Json.Nodes.JsonArray
                    {
                        new Json.Nodes.JsonObject { ["text"] = prompt },
                        new Json.Nodes.JsonObject
                        {
                            ["inline_data"] = new Json.Nodes.JsonObject
                            {
                                ["mime_type"] = "image/jpeg",
                                ["data"] = Convert.ToBase64String(jpg)
                            }
                        }
                    }
                }
            },
            ["generationConfig"] = new Json.Nodes.JsonObject
            {
                ["temperature"] = 0,
                ["response_mime_type"] = "application/json",
                ["response_schema"] = schema
            }
        };

        string url = "https://generativelanguage.googleapis.com/v1beta/models/"
                   + Uri.EscapeDataString(model) + ":generateContent";
        using var req = new HttpRequestMessage(HttpMethod.Post, url);
        req.Headers.Add("x-goog-api-key", _s.GeminiApiKey.Trim());
        req.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");

        using var resp = await Http.SendAsync(req, ct);
        string payload = await resp.Content.ReadAsStringAsync(ct);
        if (!resp.IsSuccessStatusCode)
        {
            string msg = payload;
            try
            {
                using var err = JsonDocument.Parse(payload);
                if (err.RootElement.TryGetProperty("error", out var e) && e.TryGetProperty("message", out var m))
                    msg = m.GetString() ?? payload;
            }
            catch { /* corpo fora do padrão */ }
            throw new InvalidOperationException($"Gemini ({(int)resp.StatusCode}): {Trim(msg)}");
        }

        // As in OcrAsync, only the first candidate's text parts are joined; here the raw text is
        // returned and the caller parses it.
        using var doc = JsonDocument.Parse(payload);
        var sb = new StringBuilder();
        if (doc.RootElement.TryGetProperty("candidates", out var cands) && cands.GetArrayLength() > 0)
        {
            var cand = cands[0];
            if (cand.TryGetProperty("content", out var ccon) && ccon.TryGetProperty("parts", out var parts))
                foreach (var p in parts.EnumerateArray())
                    if (p.TryGetProperty("text", out var t)) sb.Append(t.GetString());
        }
        // w and h are the size of the image actually sent, and back is the inverse scale used to
        // map boxes onto the original page.
        return (sb.ToString(), small.Width, small.Height, 1.0 / Math.Max(scale, 1e-6));
    }

    /// <summary>Envia uma imagem de teste pequena para validar chave, modelo e rede.</summary>
    public async Task<string> TestAsync(string model, CancellationToken ct)
    {
        // A 400×120 white three-channel image with black text; at this size scale stays 1.0, so no
        // resizing takes place.
        using var img = new Mat(120, 400, MatType.CV_8UC3, Scalar.White);
        Cv2.PutText(img, "EvvoTro BookScan OCR", new Point(12, 70), HersheyFonts.HersheySimplex, 1, Scalar.Black, 2);
        // Errors from OcrAsync, such as a missing key or an HTTP failure, pass through to the
        // caller unchanged.
        var lines = await OcrAsync(img, model, ct);
        // Recognized lines are joined with spaces; an empty result becomes a readable placeholder
        // rather than "".
        return lines.Count > 0 ? string.Join(" ", lines.Select(l => l.Text)) : "(sem texto reconhecido)";
    }

    /// <summary>
    /// Cuts error messages to at most 300 characters.
    /// </summary>
    static string Trim(string s) => s.Length <= 300 ? s : s[..300];

    /// <summary>
    /// Converts the model's JSON line list into OcrLine objects in original page pixels; w and h
    /// are the sent image size and back the inverse scale.
    /// </summary>
    static List<OcrLine> Parse(string content, int w, int h, double back)
    {
        var lines = new List<OcrLine>();
        string s = content.Trim();
        // A leading "json" tag left after removing the fence is trimmed character by character.
        if (s.StartsWith("```")) s = s.Trim('`').TrimStart('j', 's', 'o', 'n').Trim();
        // pega o primeiro array JSON da resposta (o modelo às vezes envolve em texto)
        int i = s.IndexOf('['), j = s.LastIndexOf(']');
        if (i >= 0 && j > i) s = s[i..(j + 1)];

        JsonDocument doc;
        // Invalid JSON yields an empty list instead of an exception.
        try { doc = JsonDocument.Parse(s); } catch { return lines; }
        using (doc)
        {
            if (doc.RootElement.ValueKind != JsonValueKind.Array) return lines;
            foreach (var el in doc.RootElement.EnumerateArray())
            {
                if (el.ValueKind != JsonValueKind.Object) continue;
                string text = "";
                double[]? box = null;
                foreach (var p in el.EnumerateObject())
                {
                    // The first non-empty string text wins, so a repeated key does not overwrite
                    // it; an empty first value lets a later one in.
                    if (p.NameEquals("text") && text.Length == 0 && p.Value.ValueKind == JsonValueKind.String)
                        text = p.Value.GetString() ?? "";
                    else if (p.NameEquals("box_2d") && box == null && p.Value.ValueKind == JsonValueKind.Array)
                    {
                        // Numbers are read directly; strings are parsed with the invariant
                        // culture, and anything unparseable becomes 0.
                        var vals = p.Value.EnumerateArray().Select(v =>
                            v.ValueKind == JsonValueKind.Number ? v.GetDouble() :
                            double.TryParse(v.GetString(), System.Globalization.NumberStyles.Any,
                                System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : 0).ToArray();
                        // A box_2d with fewer than four values is ignored, so a later box_2d in
                        // the same object can still be used.
                        if (vals.Length >= 4) box = vals;
                    }
                }
                // Entries with blank text or no usable box are skipped.
                if (string.IsNullOrWhiteSpace(text) || box == null) continue;
                // box_2d = [ymin, xmin, ymax, xmax] em escala 0–1000 da imagem reduzida
                double ymin = box[0], xmin = box[1], ymax = box[2], xmax = box[3];
                // Example with back 2 on a 2200×1500 sent image: ymin 100 gives y0 =
                // 100/1000·1500·2 = 300 px on the original.
                int x0 = (int)(xmin / 1000.0 * w * back), y0 = (int)(ymin / 1000.0 * h * back);
                int x1 = (int)(xmax / 1000.0 * w * back), y1 = (int)(ymax / 1000.0 * h * back);
                // Drops zero-size or inverted boxes after the int truncation.
                if (x1 <= x0 || y1 <= y0) continue;
                // Text is trimmed; Confidence keeps its default.
                lines.Add(new OcrLine { Text = text.Trim(), Box = new Rect(x0, y0, x1 - x0, y1 - y0) });
            }
        }
        // Lines are kept in the order the model listed them.
        return lines;
    }
}
