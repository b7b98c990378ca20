/*
 * Shows a dialog that lets the user set up OCR and page reconstruction for a scanned page, preview
 * the result on that page, and then confirm the settings. The constructor seeds a shared Options
 * object from the saved Settings, copies it into the controls, and builds a two-column layout.
 * Collect copies the controls back into the same Options before each preview and on Apply. Preview
 * either asks Gemini for blocks, which Convert maps to the engine's numeric block kinds, or runs
 * the local build on a background thread. A disabled preview button marks a run in progress, and
 * Apply and closing both wait on it.
 */
using ElbeBex.Processing;
using ElbeBex.Services;
using static ElbeBex.Processing.Digitize;
using Mat = OpenCvSharp.Mat;

namespace ElbeBex.UI;

/// <summary>
/// Tela de reconstrução nato-digital, com uma pré-visualização antes e depois, para que o usuário veja
/// o resultado antes de aplicar. Página à esquerda e, à direita, o motor de OCR e a configuração.
/// </summary>
public sealed class DigitizeForm : Form
{
    /// <summary>
    /// The page being processed: it is shown on the left and passed to every preview run. The form
    /// reads it but never disposes it.
    /// </summary>
    readonly Mat _page;
    readonly CheckBox chkAll;
    readonly Button btnPreview;
    readonly Button btnGemini;
    /// <summary>
    /// Read again on every FillEngines call, so changes made in the Gemini settings dialog show up
    /// in the engine selector.
    /// </summary>
    readonly Settings _s;

    /// <summary>
    /// A single instance that is seeded from Settings in the constructor and overwritten by
    /// Collect. After DialogResult.OK, the caller reads the user's final choices here.
    /// </summary>
    public Options Options { get; }
    /// <summary>
    /// Controls whether the caller applies the settings to every page or only to the selected ones.
    /// </summary>
    public bool ApplyToAll => chkAll.Checked;

    /// <summary>True quando o motor escolhido é o Gemini.</summary>
    public bool UseGemini => cbEngine.SelectedIndex == 1;

    /// <summary>Modelo configurado para o OCR (vazio se não houver modelo padrão).</summary>
    public string GeminiModelId => _s.DefaultGeminiModel?.Id ?? "";

    readonly PictureBox picBefore = new() { SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.White, BorderStyle = BorderStyle.FixedSingle, Dock = DockStyle.Fill };
    readonly PictureBox picAfter = new() { SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.White, BorderStyle = BorderStyle.FixedSingle, Dock = DockStyle.Fill };
    readonly CheckBox chkSign = new() { Text = "Assinaturas e anotações à mão", AutoSize = true };
    readonly CheckBox chkStamp = new() { Text = "Carimbos", AutoSize = true };
    readonly CheckBox chkImg = new() { Text = "Brasões, logotipos e timbrados", AutoSize = true };
    readonly CheckBox chkLines = new() { Text = "Linhas e fios do formulário", AutoSize = true };
    readonly CheckBox chkHand = new() { Text = "Transcrever manuscrito legível (nomes, datas)", AutoSize = true };
    readonly CheckBox chkItalic = new() { Text = "Manuscrito transcrito em itálico", AutoSize = true };
    readonly CheckBox chkClean = new() { Text = "Limpar os recortes colados (papel branco)", AutoSize = true };
    readonly CheckBox chkGray = new() { Text = "Resultado em tons de cinza", AutoSize = true };
    readonly CheckBox chkStraight = new() { Text = "Endireitar as linhas e uniformizar o corpo do texto", AutoSize = true };
    readonly CheckBox chkMargins = new() { Text = "Alinhar o início das linhas à margem", AutoSize = true };
    readonly ComboBox cbFont = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 280 };
    readonly ComboBox cbAlign = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 280 };
    /// <summary>
    /// Percent of the original size, from 40 to 250 in steps of 5. The constructor clamps the saved
    /// value into this range, because setting Value outside Minimum/Maximum throws
    /// ArgumentOutOfRangeException.
    /// </summary>
    readonly NumericUpDown nudScale = new() { Minimum = 40, Maximum = 250, Increment = 5, Value = 100, Width = 80, Font = new Font("Segoe UI", 11) };
    /// <summary>
    /// A fixed size in pixels, where 0 means automatic (as the field's label says). The range is 0
    /// to 400.
    /// </summary>
    readonly NumericUpDown nudPx = new() { Minimum = 0, Maximum = 400, Increment = 1, Value = 0, Width = 80, Font = new Font("Segoe UI", 11) };
    /// <summary>
    /// Minimum confidence from 50 to 99. Collect copies it into Options.MinConfidence as a double.
    /// </summary>
    readonly NumericUpDown nudConf = new() { Minimum = 50, Maximum = 99, Value = 80, Width = 80, Font = new Font("Segoe UI", 11) };
    readonly Label lblStats = new() { AutoSize = true, MaximumSize = new Size(300, 0), ForeColor = Theme.Muted, Font = Theme.SmallFont };
    readonly ComboBox cbEngine = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 280 };

    /// <summary>
    /// selectedCount and totalCount are used only for the text of the "apply to all" checkbox.
    /// </summary>
    public DigitizeForm(Settings s, Mat page, int selectedCount, int totalCount)
    {
        _s = s;
        _page = page;
        // Every reconstruction option starts from the last saved settings, so the dialog reopens
        // with the user's previous choices.
        Options = new Options
        {
            MinConfidence = s.DigitizeMinConfidence,
            FontFamily = s.DigitizeFont,
            KeepElements = s.DigitizeKeepElements,
            CleanElements = s.DigitizeCleanElements,
            Grayscale = s.DigitizeGrayscale,
            KeepSignatures = s.DigitizeKeepSignatures,
            KeepStamps = s.DigitizeKeepStamps,
            KeepImages = s.DigitizeKeepImages,
            KeepLines = s.DigitizeKeepLines,
            TranscribeHandwriting = s.DigitizeTranscribeHand,
            ItalicHandwriting = s.DigitizeItalicHand,
            FontScale = s.DigitizeFontScale,
            FontSizePx = s.DigitizeFontSizePx,
            TextAlignMode = s.DigitizeAlignMode,
            StraightenLines = s.DigitizeStraighten,
            SnapMargins = s.DigitizeSnapMargins,
            KeepLowConfidenceAsImage = s.DigitizeLowConfAsImage
        };

        Text = "Nato-digital — OCR e reconstrução da página";
        StartPosition = FormStartPosition.CenterParent;
        BackColor = Theme.Bg;
        Font = Theme.BaseFont;
        MinimumSize = new Size(1040, 660);
        Size = new Size(1240, 800);
        FormBorderStyle = FormBorderStyle.Sizable;
        MaximizeBox = true;
        MinimizeBox = false;
        ShowInTaskbar = false;

        chkAll = new CheckBox
        {
            Text = $"Aplicar a TODAS as {totalCount} páginas (em vez das {selectedCount} selecionadas)",
            AutoSize = true,
            Margin = new Padding(0, 10, 0, 0)
        };

        chkSign.Checked = Options.KeepSignatures;
        chkStamp.Checked = Options.KeepStamps;
        chkImg.Checked = Options.KeepImages;
        chkLines.Checked = Options.KeepLines;
        chkClean.Checked = Options.CleanElements;
        chkGray.Checked = Options.Grayscale;
        chkHand.Checked = Options.TranscribeHandwriting;
        chkItalic.Checked = Options.ItalicHandwriting;
        chkStraight.Checked = Options.StraightenLines;
        chkMargins.Checked = Options.SnapMargins;
        // Clamped for the same reason as the other numeric fields. For example, a saved value of
        // 30 shows as 50 and one of 120 shows as 99.
        nudConf.Value = (decimal)Math.Clamp(Options.MinConfidence, 50, 99);

        foreach (string f in new[] { "Times New Roman", "Arial", "Calibri", "Georgia", "Segoe UI", "Courier New" })
            cbFont.Items.Add(f);
        // If the saved font family is not one of the six listed, the selector falls back to Times
        // New Roman instead of being left empty.
        cbFont.SelectedItem = cbFont.Items.Contains(Options.FontFamily) ? Options.FontFamily : "Times New Roman";

        foreach (string mode in new[] { "Como no original", "Justificado", "Alinhado à esquerda", "Centralizado" })
            cbAlign.Items.Add(mode);
        // There are four alignment entries, so the saved mode is clamped to 0–3. The index itself
        // is the value Collect writes back into TextAlignMode.
        cbAlign.SelectedIndex = Math.Clamp(Options.TextAlignMode, 0, 3);

        nudScale.Value = (decimal)Math.Clamp(Options.FontScale, 40, 250);
        nudPx.Value = (decimal)Math.Clamp(Options.FontSizePx, 0, 400);

        // Duas colunas: página à esquerda, motor do OCR e configuração à direita.
        var shell = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2, Padding = new Padding(14) };
        // The left column takes the remaining width for the previews, and the right column is
        // fixed at 330 px for the settings panel.
        shell.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        shell.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 330));
        shell.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        // The second row sizes itself to the button bar, which sits only under the settings
        // column.
        shell.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        var preview = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2 };
        preview.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        preview.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        preview.RowStyles.Add(new RowStyle(SizeType.Absolute, 24));
        preview.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        preview.Controls.Add(Cap("Original"), 0, 0);
        preview.Controls.Add(Cap("Nato-digital"), 1, 0);
        preview.Controls.Add(picBefore, 0, 1);
        preview.Controls.Add(picAfter, 1, 1);
        shell.Controls.Add(preview, 0, 0);

        var side = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoScroll = true,
            Padding = new Padding(14, 0, 4, 0)
        };
        side.Controls.Add(Title("Reconstrução"));
        var intro = Theme.Caption("A página é analisada inteira: TODO o texto legível — impresso e manuscrito — é redigitado com o mesmo corpo de letra, em linhas retas. Assinaturas, carimbos e brasões são recortados do original; os fios do formulário são redesenhados.");
        intro.MaximumSize = new Size(300, 0);
        side.Controls.Add(intro);

        side.Controls.Add(Field("Motor do OCR", cbEngine));
        btnGemini = Theme.Outline("Configurar Gemini...", Theme.Info, 280, 32);
        btnGemini.Margin = new Padding(0, 6, 0, 0);
        // The Gemini dialog is modal and edits the same Settings object. FillEngines runs
        // afterwards so the engine label and its readiness reflect any new key or model.
        btnGemini.Click += (_, _) =>
        {
            using GeminiSettingsForm g = new(_s) { Icon = Icon };
            g.ShowDialog(this);
            FillEngines();
        };
        side.Controls.Add(btnGemini);
        side.Controls.Add(Field("Fonte do texto", cbFont));
        side.Controls.Add(Field("Alinhamento do texto", cbAlign));

        var sizeRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0) };
        sizeRow.Controls.Add(Field("Tamanho (% do original)", nudScale));
        var px = Field("ou fixo (px, 0 = auto)", nudPx);
        px.Margin = new Padding(12, 10, 0, 0);
        sizeRow.Controls.Add(px);
        side.Controls.Add(sizeRow);

        // Gives the checkboxes a uniform top spacing. They are then added grouped under their
        // headings, in a different order from this list.
        foreach (CheckBox c in new[] { chkClean, chkGray, chkStraight, chkMargins, chkSign, chkStamp, chkImg, chkLines })
            c.Margin = new Padding(0, 6, 0, 0);
        chkHand.Margin = chkItalic.Margin = new Padding(0, 6, 0, 0);
        side.Controls.Add(chkHand);
        side.Controls.Add(chkItalic);
        side.Controls.Add(chkStraight);
        side.Controls.Add(chkMargins);
        Label keep = Theme.SectionTitle("Preservar do original");
        keep.Margin = new Padding(0, 12, 0, 4);
        side.Controls.Add(keep);
        side.Controls.Add(chkSign);
        side.Controls.Add(chkStamp);
        side.Controls.Add(chkImg);
        side.Controls.Add(chkLines);
        side.Controls.Add(chkClean);
        side.Controls.Add(chkGray);
        btnPreview = Theme.Solid("Gerar prévia desta página", Theme.Info, 280, 36);
        btnPreview.Margin = new Padding(0, 14, 0, 8);
        // The handler is async, so the UI thread stays responsive while the OCR runs.
        btnPreview.Click += async (_, _) => await Preview();
        side.Controls.Add(btnPreview);
        side.Controls.Add(lblStats);
        side.Controls.Add(chkAll);
        var warn = Theme.Caption("Confira sempre o resultado: OCR pode errar nomes, números e datas. O original permanece na biblioteca — use o nato-digital como cópia de leitura, não como substituto do acervo.");
        warn.MaximumSize = new Size(300, 0);
        warn.ForeColor = Theme.Warning;
        warn.Margin = new Padding(0, 10, 0, 0);
        side.Controls.Add(warn);
        shell.Controls.Add(side, 1, 0);

        var buttons = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.RightToLeft,
            AutoSize = true,
            Padding = new Padding(0, 10, 0, 0)
        };
        Button apply = Theme.Solid("Aplicar", Theme.Success, 130, 38);
        Button cancel = Theme.Outline("Cancelar", Theme.Neutral, 120, 38);
        apply.Click += (_, _) =>
        {
            // A preview still running reads Options and the page; Apply and closing wait for it.
            if (!btnPreview.Enabled) return;
            Collect();
            DialogResult = DialogResult.OK;
            Close();
        };
        cancel.Click += (_, _) =>
        {
            DialogResult = DialogResult.Cancel;
            Close();
        };
        buttons.Controls.Add(apply);
        buttons.Controls.Add(cancel);
        shell.Controls.Add(buttons, 1, 1);

        Controls.Add(shell);
        AcceptButton = apply;
        CancelButton = cancel;

        FillEngines();
        picBefore.Image = ToBitmap(_page);
        // While a preview is running, the button is disabled and closing is refused, so the window
        // stays open until the background build has finished using Options and the page.
        FormClosing += (_, e) => e.Cancel |= !btnPreview.Enabled;
        FormClosed += (_, _) =>
        {
            // These bitmaps are copies created by ToBitmap and owned by the form, so they are
            // released when the window closes.
            picBefore.Image?.Dispose();
            picAfter.Image?.Dispose();
        };
    }

    /// <summary>Preenche o seletor do motor e respeita o Gemini configurado.</summary>
    void FillEngines()
    {
        // The index is read before Items.Clear resets it to -1, so a rebuild keeps the user's
        // current choice.
        int prev = cbEngine.SelectedIndex;
        cbEngine.Items.Clear();
        cbEngine.Items.Add("Tesseract (local, offline)");
        GeminiModel? m = _s.DefaultGeminiModel;
        // The Gemini entry shows the model's Name, or its Id if Name is empty, or a "configure"
        // hint when there is no default model.
        string label = m == null ? "Gemini (configurar)" : "Gemini — " + (m.Name.Length > 0 ? m.Name : m.Id);
        cbEngine.Items.Add(label);
        // Gemini counts as ready only when it is enabled, the API key is not blank after trimming,
        // and a default model exists.
        bool ready = _s.GeminiEnabled && _s.GeminiApiKey.Trim().Length > 0 && m != null;
        // On the first fill prev is -1, so Gemini is preselected when ready and Tesseract
        // otherwise. After that, the previous choice is kept.
        cbEngine.SelectedIndex = prev >= 0 ? prev : ready ? 1 : 0;
        // If Gemini was selected but is no longer ready (for example, the key was cleared in the
        // settings dialog), the selection falls back to Tesseract.
        if (!ready && cbEngine.SelectedIndex == 1)
            cbEngine.SelectedIndex = 0;
    }

    void Collect()
    {
        Options.MinConfidence = (double)nudConf.Value;
        Options.FontFamily = cbFont.SelectedItem?.ToString() ?? "Times New Roman";
        Options.KeepSignatures = chkSign.Checked;
        Options.KeepStamps = chkStamp.Checked;
        Options.KeepImages = chkImg.Checked;
        Options.KeepLines = chkLines.Checked;
        Options.TranscribeHandwriting = chkHand.Checked;
        Options.ItalicHandwriting = chkItalic.Checked;
        Options.TextAlignMode = cbAlign.SelectedIndex;
        Options.FontScale = (double)nudScale.Value;
        Options.FontSizePx = (double)nudPx.Value;
        // KeepElements is not a control of its own. It is true when any of the four preserve boxes
        // is checked. For example, with only Carimbos checked it is true, and with all four
        // cleared it is false.
        Options.KeepElements = chkSign.Checked || chkStamp.Checked || chkImg.Checked || chkLines.Checked;
        Options.CleanElements = chkClean.Checked;
        Options.Grayscale = chkGray.Checked;
        Options.StraightenLines = chkStraight.Checked;
        Options.SnapMargins = chkMargins.Checked;
    }

    async Task Preview()
    {
        // Options must reflect the current controls before the run, because both build paths read
        // it.
        Collect();
        // The disabled state also works as the busy flag checked by Apply and by FormClosing.
        btnPreview.Enabled = false;
        lblStats.Text = "Lendo a página com OCR...";
        // The engine is read once, so a choice changed during the run does not relabel the result.
        bool useGemini = UseGemini;
        try
        {
            Result r;
            if (useGemini)
            {
                lblStats.Text = "Analisando a página com o Gemini (" + GeminiModelId + ")...";
                GeminiClient gemini = new(_s);
                // The Gemini request is awaited on the UI thread's context. Only the page
                // reconstruction below is moved to the thread pool.
                List<GeminiClient.Block> blocks = await gemini.AnalyzeAsync(_page, GeminiModelId);
                List<Block> conv = Convert(blocks, Options);
                r = await Task.Run(() => Digitize.BuildFromBlocks(_page, conv, Options));
            }
            else
            {
                // The Tesseract path clears ExternalLines in the shared Options before building.
                Options.ExternalLines = null;
                r = await Task.Run(() => Digitize.Build(_page, Options));
            }
            // The result's Mat is disposed once it has been copied into a Bitmap. The displayed
            // image is replaced before the old one is disposed, so the PictureBox never holds a
            // disposed image.
            using (r.Image)
            {
                var old = picAfter.Image;
                picAfter.Image = ToBitmap(r.Image);
                old?.Dispose();
            }
            string preserved = $"{r.Signatures} assinatura(s), {r.Stamps} carimbo(s), {r.Images} imagem(ns), {r.Lines} linha(s) do formulário";
            // In Gemini mode, Words.Count is reported as lines of text. With Tesseract, a false
            // OcrAvailable replaces the counts with a hint about the missing language data.
            lblStats.Text = useGemini
                ? $"Gemini: {r.Words.Count} linha(s) de texto; preservados {preserved}."
                : r.OcrAvailable
                    ? $"{r.Words.Count} palavra(s); {r.Typed} digitada(s). Preservados {preserved}."
                    : "OCR indisponível: confira se Assets/tessdata tem por.traineddata (no macOS, instale o tesseract).";
        }
        catch (Exception ex)
        {
            // Any failure in either engine is only shown in the label. The finally block below
            // still re-enables the button, so the dialog can be closed or retried.
            lblStats.Text = "Falha: " + ex.Message;
        }
        finally
        {
            // Re-enabling here unblocks Apply and closing, whether the run succeeded or failed.
            btnPreview.Enabled = true;
        }
    }

    /// <summary>
    /// Converte os blocos do Gemini (tipo em texto) para o formato do motor (tipo numérico).
    /// O tipo do manuscrito respeita o que o usuário pediu.
    /// </summary>
    public static List<Block> Convert(List<GeminiClient.Block> blocks, Options o)
    {
        var result = new List<Block>();
        foreach (GeminiClient.Block b in blocks)
        {
            // Handwriting becomes kind 1 when transcription is on. When it is off, it gets kind 2,
            // the same kind as a signature. Any kind not listed becomes 5.
            int kind = b.Kind switch
            {
                GeminiClient.BlockKind.Texto => 0,
                GeminiClient.BlockKind.Manuscrito => o.TranscribeHandwriting ? 1 : 2,
                GeminiClient.BlockKind.Assinatura => 2,
                GeminiClient.BlockKind.Carimbo => 3,
                GeminiClient.BlockKind.Imagem => 4,
                _ => 5
            };
            // Only the kind is translated. Text, box, alignment, bold and paragraph are copied
            // across unchanged.
            result.Add(new Block
            {
                Kind = kind,
                Text = b.Text,
                Box = b.Box,
                Align = b.Align,
                Bold = b.Bold,
                Paragraph = b.Paragraph
            });
        }
        return result;
    }

    /// <summary>
    /// A centred bold caption that fills its cell above each preview image.
    /// </summary>
    static Control Cap(string t) => new Label
    {
        Text = t,
        Dock = DockStyle.Fill,
        TextAlign = ContentAlignment.MiddleCenter,
        Font = Theme.BoldFont,
        ForeColor = Theme.Muted
    };

    static Control Title(string t)
    {
        Control c = Theme.SectionTitle(t);
        c.Margin = new Padding(0, 0, 0, 8);
        return c;
    }

    /// <summary>
    /// Stacks a bold label above the input. The input's margin is reset to zero so it lines up with
    /// the label's left edge.
    /// </summary>
    static Control Field(string label, Control input)
    {
        var row = new FlowLayoutPanel
        {
            AutoSize = true,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            Margin = new Padding(0, 10, 0, 0)
        };
        row.Controls.Add(new Label { Text = label, Font = Theme.BoldFont, AutoSize = true, Margin = new Padding(0, 0, 0, 4) });
        input.Margin = new Padding(0);
        row.Controls.Add(input);
        return row;
    }

    static Bitmap ToBitmap(Mat m)
    {
        // The Mat is encoded to PNG and decoded by GDI+, which avoids converting the pixel format
        // by hand.
        byte[] bytes = m.ImEncode(".png");
        using var ms = new MemoryStream(bytes);
        using var bmp = new Bitmap(ms);
        // A Bitmap loaded from a stream needs that stream to stay open for its whole lifetime.
        // Copying it into a new Bitmap detaches it, so the stream and the temporary image can both
        // be disposed here.
        return new Bitmap(bmp);
    }
}
