/*
 * Edits the Gemini part of a shared Settings object: an on/off flag, an API key and a list of
 * models, one of them marked as the default. The constructor takes a copy of those three values,
 * builds the layout, and wires the buttons. The buttons change _s.GeminiModels directly and then
 * call Reload, which redraws the ListView from that list. Apply copies the checkbox and key into
 * the settings before a test or a save. When the form closes without DialogResult.OK, the
 * FormClosed handler writes the copy back.
 */
using ElbeBex.Services;

namespace ElbeBex.UI;

/// <summary>Chave do Gemini e <b>lista de modelos</b>. Cada um pode ser marcado como padrão.
/// Só serve para o Nato-digital, opcional.</summary>
public sealed class GeminiSettingsForm : Form
{
    private const int W = 620;
    private readonly Settings _s;
    private readonly CheckBox chkEnabled = new() { Text = "Usar o Gemini no OCR do Nato-digital", AutoSize = true };
    /// <summary>
    /// The key is masked at first; the chkShow handler flips UseSystemPasswordChar whenever the box
    /// is ticked or cleared.
    /// </summary>
    private readonly TextBox txtKey = new() { UseSystemPasswordChar = true, Width = W - 80 };
    private readonly CheckBox chkShow = new() { Text = "Mostrar chave", AutoSize = true };
    /// <summary>
    /// MultiSelect is off, so Current only ever has to read SelectedItems[0].
    /// </summary>
    private readonly ListView list = new() { View = View.Details, FullRowSelect = true, HideSelection = false, Width = W - 80, Height = 200, MultiSelect = false };
    private readonly TextBox txtId = new() { Width = 260 }, txtName = new() { Width = 200 };
    /// <summary>
    /// A MaximumSize height of 0 leaves the height unbounded, so long messages such as exception
    /// text wrap at W - 80 and the label grows downward.
    /// </summary>
    private readonly Label lblResult = new() { AutoSize = true, MaximumSize = new Size(W - 80, 0), Font = Theme.SmallFont, ForeColor = Theme.Muted };

    public GeminiSettingsForm(Settings s)
    {
        _s = s;
        // This runs before the copy on the next line is taken, so Cancel restores the list as it
        // stands after this call. The copy builds new GeminiModel objects, so later IsDefault
        // changes to the live objects do not reach it.
        _s.EnsureGeminiModels();
        // What the dialog found, put back unless it closes with Salvar.
        var (enabled, key, models) = (s.GeminiEnabled, s.GeminiApiKey, s.GeminiModels.Select(m => new GeminiModel { Id = m.Id, Name = m.Name, IsDefault = m.IsDefault }).ToList());
        Text = "OCR com Gemini"; StartPosition = FormStartPosition.CenterParent;
        BackColor = Theme.Bg; Font = Theme.BaseFont;
        FormBorderStyle = FormBorderStyle.Sizable;
        MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false;

        var cab = new Panel { BackColor = Theme.Header, Width = W, Height = 68 };
        cab.Controls.Add(new Label { Text = "OCR com Gemini", Font = new Font("Segoe UI Semibold", 14f), ForeColor = Color.White, AutoSize = true, Location = new Point(24, 12) });
        cab.Controls.Add(new Label { Text = "Chave da API e modelos disponíveis para o Nato-digital", Font = Theme.SmallFont, ForeColor = Theme.HeaderText, AutoSize = true, Location = new Point(25, 42) });

        list.Columns.Add("Modelo (id)", 260); list.Columns.Add("Nome", 200); list.Columns.Add("Padrão", 70);

        var body = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Width = W, BackColor = Theme.Card, Padding = new Padding(32, 16, 32, 16) };
        // Equal minimum and maximum widths pin the body to W, while AutoSize lets its height
        // follow the content.
        body.MinimumSize = new Size(W, 0); body.MaximumSize = new Size(W, 0);
        chkEnabled.Margin = new Padding(0, 0, 0, 10);
        body.Controls.Add(chkEnabled);
        body.Controls.Add(Field("Chave da API (Google AI Studio)", txtKey,
            "A chave fica apenas nesta estação, em settings.json"));
        chkShow.Margin = new Padding(0, 0, 0, 10);
        body.Controls.Add(chkShow);

        body.Controls.Add(Theme.SectionTitle("Modelos"));
        body.Controls.Add(list);

        var add = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 8, 0, 0) };
        add.Controls.Add(Field("Identificador do modelo", txtId, "ex.: gemini-3.1-flash-lite"));
        var nameField = Field("Nome (opcional)", txtName); nameField.Margin = new Padding(12, 0, 0, 0);
        add.Controls.Add(nameField);
        body.Controls.Add(add);

        var btnAdd = Theme.Solid("Adicionar", Theme.Primary, 120, 34);
        var btnDefault = Theme.Outline("Tornar padrão", Theme.Info, 140, 34);
        var btnDel = Theme.Outline("Excluir", Theme.Danger, 110, 34);
        var btnTest = Theme.Outline("Testar modelo", Theme.Info, 140, 34);
        // WrapContents lets the four buttons drop to a second row if they do not fit in W - 64.
        var acoes = new FlowLayoutPanel { AutoSize = true, WrapContents = true, Width = W - 64, Margin = new Padding(0, 10, 0, 0) };
        foreach (var b in new[] { btnAdd, btnDefault, btnDel, btnTest }) { b.Margin = new Padding(0, 0, 8, 6); acoes.Controls.Add(b); }
        body.Controls.Add(acoes);
        body.Controls.Add(lblResult);

        // RightToLeft puts the first control added, btnOk, at the right edge; its left margin of 8
        // separates it from Cancel.
        var rod = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, Width = W, Height = 70, Padding = new Padding(24, 14, 24, 16), BackColor = Theme.Bg, WrapContents = false };
        var btnOk = Theme.Solid("Salvar", Theme.Success, 120, 38);
        var btnNo = Theme.Outline("Cancelar", Theme.Neutral, 110, 38);
        btnOk.Margin = new Padding(8, 0, 0, 0);
        rod.Controls.AddRange(new Control[] { btnOk, btnNo });

        Theme.FitDialog(this, cab, body, rod, W);
        // Enter clicks Salvar and Esc clicks Cancelar, so both keyboard paths go through the same
        // handlers.
        AcceptButton = btnOk; CancelButton = btnNo;

        chkEnabled.Checked = s.GeminiEnabled;
        txtKey.Text = s.GeminiApiKey;
        chkShow.CheckedChanged += (_, _) => txtKey.UseSystemPasswordChar = !chkShow.Checked;
        Reload();

        btnAdd.Click += (_, _) =>
        {
            var id = txtId.Text.Trim();
            // The id is trimmed first, so "  ab " counts as 2 characters and is rejected.
            if (id.Length < 3) { Result("Informe o identificador do modelo.", Theme.Danger); return; }
            // The comparison ignores case, so "Gemini-X" is refused when "gemini-x" is already
            // listed.
            if (_s.GeminiModels.Any(m => m.Id.Equals(id, StringComparison.OrdinalIgnoreCase)))
            { Result("Esse modelo já está na lista.", Theme.Warning); return; }
            // Only a model added to an empty list becomes the default; the name may be left empty.
            _s.GeminiModels.Add(new GeminiModel { Id = id, Name = txtName.Text.Trim(), IsDefault = _s.GeminiModels.Count == 0 });
            txtId.Clear(); txtName.Clear(); Reload(); Result("Modelo adicionado.", Theme.Success);
        };

        btnDefault.Click += (_, _) =>
        {
            // With no row selected the click does nothing.
            var m = Current(); if (m == null) return;
            // Every flag is cleared before one is set, so exactly one model is the default
            // afterwards.
            foreach (var x in _s.GeminiModels) x.IsDefault = false;
            m.IsDefault = true; Reload();
            Result(m.Id + " agora é o modelo padrão.", Theme.Success);
        };

        btnDel.Click += (_, _) =>
        {
            var m = Current(); if (m == null) return;
            // The last remaining model cannot be deleted, so the list is never emptied here.
            if (_s.GeminiModels.Count == 1) { Result("Mantenha ao menos um modelo na lista.", Theme.Warning); return; }
            if (MessageBox.Show(this, "Excluir o modelo " + m.Id + "?", "Modelos", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            _s.GeminiModels.Remove(m);
            // Removing the default leaves no entry flagged by this handler, and EnsureGeminiModels
            // is called again before redrawing.
            _s.EnsureGeminiModels();
            Reload();
        };

        btnTest.Click += async (_, _) =>
        {
            // With no row selected, the test falls back to the default model; if that is null too,
            // nothing happens.
            var m = Current() ?? _s.DefaultGeminiModel; if (m == null) return;
            // Apply runs first so the GeminiClient built from _s uses the key as typed, even if it
            // was never saved. It also changes the shared settings, which FormClosed undoes unless
            // the dialog is saved. The button stays disabled until the finally block, so tests
            // cannot overlap.
            Apply(); btnTest.Enabled = false;
            Result("Testando " + m.Id + "...", Theme.Muted);
            try
            {
                // With CancellationToken.None the test cannot be stopped from the dialog. The
                // await resumes on the WinForms UI thread, so Result can update the label
                // afterwards.
                var r = await new GeminiClient(_s).TestAsync(m.Id, CancellationToken.None);
                Result($"OK — {m.Id} respondeu: \"{r}\"", Theme.Success);
            }
            catch (Exception ex) { Result("Falha: " + ex.Message, Theme.Danger); }
            finally { btnTest.Enabled = true; }
        };

        // Apply must run before Save so that the flag and key on screen are the values written.
        btnOk.Click += (_, _) =>
        {
            // Only Salvar writes to disk and keeps the edits; Cancel, or closing the window any
            // other way, puts the shared Settings object back as it was on opening.
            Apply(); _s.Save(); DialogResult = DialogResult.OK; Close();
        };
        btnNo.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
        // The whole model list object is swapped back, which discards every add, delete and
        // default change made through the buttons.
        FormClosed += (_, _) => { if (DialogResult != DialogResult.OK) (_s.GeminiEnabled, _s.GeminiApiKey, _s.GeminiModels) = (enabled, key, models); };
    }

    /// <summary>
    /// Returns the GeminiModel stored in the row's Tag, which is the live object in
    /// _s.GeminiModels, so edits through it change the settings directly.
    /// </summary>
    private GeminiModel? Current()
        => list.SelectedItems.Count > 0 ? list.SelectedItems[0].Tag as GeminiModel : null;

    /// <summary>Guarda o que ainda estava no formulário antes de um Salvar/Testar.</summary>
    private void Apply()
    {
        _s.GeminiEnabled = chkEnabled.Checked;
        _s.GeminiApiKey = txtKey.Text.Trim();
    }

    private void Result(string msg, Color c) { lblResult.ForeColor = c; lblResult.Text = msg; }

    /// <summary>
    /// Rebuilds every row from _s.GeminiModels after each change, then selects the first row so
    /// Current has something to return.
    /// </summary>
    private void Reload()
    {
        list.Items.Clear();
        foreach (var m in _s.GeminiModels)
        {
            var it = new ListViewItem(m.Id) { Tag = m };
            it.SubItems.Add(m.Name);
            it.SubItems.Add(m.IsDefault ? "✓" : "");
            // The default model's row is shown in bold as well as with the check mark.
            if (m.IsDefault) it.Font = Theme.BoldFont;
            list.Items.Add(it);
        }
        if (list.Items.Count > 0) list.Items[0].Selected = true;
    }

    /// <summary>
    /// Stacks a bold label, the input and an optional caption hint top to bottom; the input's
    /// margin is reset so it lines up under the label.
    /// </summary>
    private static Control Field(string label, Control input, string? hint = null)
    {
        var p = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Margin = new Padding(0, 0, 0, 10) };
        p.Controls.Add(new Label { Text = label, Font = Theme.BoldFont, AutoSize = true, Margin = new Padding(0, 0, 0, 4) });
        input.Margin = new Padding(0); p.Controls.Add(input);
        if (hint != null) { var h = Theme.Caption(hint); h.Margin = new Padding(0, 3, 0, 0); p.Controls.Add(h); }
        return p;
    }
}
