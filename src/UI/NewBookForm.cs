/*
 * Builds a modal dialog that creates a new Book or edits the one passed in, asking for its type,
 * number, sheet count, year, page layout and an optional project. The constructor lays out a
 * header, a card of fields and a button footer. It then fills the type and project lists and loads
 * any existing values, and only after that wires the change events, so UpdatePreview runs once up
 * front and again on every edit. Save validates the fields and checks for a duplicate, writes into
 * Book only when every check passes, and closes with DialogResult.OK.
 */
using ElbeBex.Library;

namespace ElbeBex.UI;

/// <summary>Cadastro de um livro: tipo, número, contagem de folhas, ano e projeto (cartório).</summary>
public sealed class NewBookForm : Form
{
    /// <summary>
    /// When editing, this is the same object that was passed in, so a successful Save changes the
    /// caller's book in place.
    /// </summary>
    public Book Book { get; }

    private readonly ComboBox cbType;
    private readonly TextBox txtNumber, txtSheets, txtYear;
    private readonly Label lblPreview, lblError;
    private readonly RadioButton rbDuplex, rbSimplex;
    private readonly ComboBox cbProject;
    /// <summary>
    /// Holds one CNS per entry of cbProject.Items, in the same order, so a combo index maps
    /// straight to a project. Index 0 is the empty string for "no project".
    /// </summary>
    private readonly List<string> _projectCns;
    private readonly Button btnOk, btnCancel;

    private const int FieldW = 400; // campos de texto: mais largos (respiração)
    /// <summary>
    /// The body card has 32 px of padding on each side, so its inner width is 464 - 64 = 400, which
    /// equals FieldW.
    /// </summary>
    private const int W = 464;      // cartão e rodapé, alinhados entre si

    public NewBookForm(Book? existing, Settings settings, string defaultCns = "")
    {
        Book = existing ?? new Book();
        Text = existing == null ? "Novo livro" : "Editar livro";
        FormBorderStyle = FormBorderStyle.Sizable;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        BackColor = Theme.Bg;
        Font = Theme.BaseFont;
        AutoScaleMode = AutoScaleMode.Dpi;
        cbType = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = FieldW, Font = new Font("Segoe UI", 10.5f) };
        txtNumber = new TextBox { Width = FieldW, MaxLength = 6, Font = new Font("Segoe UI", 10.5f), BorderStyle = BorderStyle.FixedSingle };
        txtSheets = new TextBox { Width = FieldW, MaxLength = 5, Font = new Font("Segoe UI", 10.5f), BorderStyle = BorderStyle.FixedSingle };
        txtYear = new TextBox { Width = FieldW, MaxLength = 4, Font = new Font("Segoe UI", 10.5f), BorderStyle = BorderStyle.FixedSingle };
        lblPreview = new Label { AutoSize = true, Font = new Font("Segoe UI Semibold", 11f), ForeColor = Theme.Header, Margin = new Padding(0) };
        lblError = new Label { AutoSize = true, ForeColor = Theme.Danger, Font = Theme.SmallFont, MaximumSize = new Size(FieldW, 0), Margin = new Padding(0) };
        btnOk = Theme.Solid("Salvar livro", Theme.Success, 140, 38);
        btnCancel = Theme.Outline("Cancelar", Theme.Neutral, 110, 38);
        rbDuplex = new RadioButton { Text = "Frente e verso — cada folha tem 2 páginas (300 folhas = 600 páginas)", AutoSize = true, Checked = true };
        rbSimplex = new RadioButton { Text = "Só frente (folhas corridas) — 1 página por folha (300 folhas = 300 páginas)", AutoSize = true };
        cbProject = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = FieldW, Font = new Font("Segoe UI", 10.5f) };
        _projectCns = [];

        // A janela é um FlowLayout vertical; o conteúdo dos cartões é um segundo (listas largura-cheia).
        var form = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Margin = new Padding(0), Padding = new Padding(0), Location = new Point(0, 0) };

        // ---------------- cabeçalho ----------------
        var hdr = new Panel { BackColor = Theme.Header, Width = W, Height = 68, Margin = new Padding(0) };
        var ht = new Label { Text = existing == null ? "Cadastrar novo livro" : "Editar livro", Font = new Font("Segoe UI Semibold", 14f), ForeColor = Color.White, AutoSize = true, Location = new Point(24, 12) };
        var hs = new Label { Text = "Registro civil — tipo, número, folhas e ano", Font = Theme.SmallFont, ForeColor = Theme.HeaderText, AutoSize = true, Location = new Point(25, 42) };
        hdr.Controls.AddRange(new Control[] { ht, hs });
        form.Controls.Add(hdr);

        // ---------------- formulário ----------------
        var body = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Width = W, BackColor = Theme.Card, Padding = new Padding(32, 22, 32, 18), Margin = new Padding(0) };
        // Equal minimum and maximum widths pin the auto-sized card to W while its height still
        // grows with the fields.
        body.MinimumSize = new Size(W, 0);
        body.MaximumSize = new Size(W, 0);

        body.Controls.Add(Field("Tipo do livro", cbType));
        // Número, Folhas e Ano mais largos e lado a lado (usam a largura do cartão).
        foreach (var tb in new[] { txtNumber, txtSheets, txtYear }) tb.Width = 125;
        var nums = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0) };
        var fNum = Field("Número", txtNumber, "Somente números");
        var fFolhas = Field("Folhas", txtSheets, "Frente e verso");
        var fAno = Field("Ano", txtYear, "4 dígitos");
        fNum.Margin = new Padding(0, 0, 12, 12); fFolhas.Margin = new Padding(0, 0, 12, 12); fAno.Margin = new Padding(0, 0, 0, 12);
        nums.Controls.AddRange(new Control[] { fNum, fFolhas, fAno });
        body.Controls.Add(nums);

        cbProject.Items.Add("— Sem projeto (fora de qualquer cartório)");
        _projectCns.Add("");
        foreach (var p in settings.Projects.OrderBy(p => p.Name))
        {
            // The city suffix is added only when City is non-empty, as in "CNS 123 — Name (City)".
            cbProject.Items.Add($"CNS {p.Cns} — {p.Name}{(p.City.Length > 0 ? $" ({p.City})" : "")}");
            _projectCns.Add(p.Cns);
        }
        // The existing book's Cns takes precedence over defaultCns. An unknown CNS gives -1 and
        // falls back to index 0, the no-project entry.
        var preIdx = _projectCns.IndexOf(existing?.Cns ?? defaultCns);
        cbProject.SelectedIndex = preIdx >= 0 ? preIdx : 0;
        {
            var grp = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Margin = new Padding(0, 0, 0, 12), Width = FieldW };
            rbDuplex.MaximumSize = rbSimplex.MaximumSize = new Size(FieldW, 0);
            grp.Controls.Add(new Label { Text = "Contagem de folhas", Font = Theme.BoldFont, ForeColor = Theme.Text, AutoSize = true, Margin = new Padding(0, 0, 0, 4) });
            grp.Controls.Add(rbDuplex);
            grp.Controls.Add(rbSimplex);
            body.Controls.Add(grp);
        }
        body.Controls.Add(Field("Projeto (cartório)", cbProject, "Livros sem projeto não são sincronizados"));

        var previewGroup = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Margin = new Padding(0, 14, 0, 0) };
        var previewCaption = Theme.Caption("Identificação");
        previewCaption.Margin = new Padding(0, 0, 0, 2);
        previewGroup.Controls.AddRange(new Control[] { previewCaption, lblPreview, lblError });
        body.Controls.Add(previewGroup);

        form.Controls.Add(body);

        // ---------------- rodapé ----------------
        var footer = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, Width = W, Height = 70, Padding = new Padding(24, 14, 24, 16), BackColor = Theme.Bg, WrapContents = false, Margin = new Padding(0) };
        // The footer flows right to left, so btnOk, added first, sits at the right edge and its 8
        // px left margin separates it from Cancel.
        btnOk.Margin = new Padding(8, 0, 0, 0);
        btnCancel.Margin = new Padding(0);
        footer.Controls.AddRange(new Control[] { btnOk, btnCancel });
        form.Controls.Add(footer);

        Theme.FitDialog(this, hdr, body, footer, W);

        AcceptButton = btnOk;
        CancelButton = btnCancel;

        // The items are added in BookTypes.All order, which lets SelectedIndex index BookTypes.All
        // directly in UpdatePreview and Save.
        foreach (var t in BookTypes.All) cbType.Items.Add(BookTypes.Label(t));
        // The digit filter is attached before the preview handlers below, so pasted text is
        // stripped before UpdatePreview calls int.Parse on the sheet count.
        foreach (var tb in new[] { txtNumber, txtSheets, txtYear }) DigitsOnly(tb);
        // A new Book keeps its default Type. If that type is not in BookTypes.All, the first type
        // is selected.
        cbType.SelectedIndex = Array.IndexOf(BookTypes.All, Book.Type) is var i && i >= 0 ? i : 0;
        if (existing != null)
        {
            txtNumber.Text = $"{existing.Number}";
            txtSheets.Text = $"{existing.Sheets}";
            txtYear.Text = $"{existing.Year}";
            rbDuplex.Checked = existing.Duplex;
            rbSimplex.Checked = !existing.Duplex;
        }
        UpdatePreview();

        cbType.SelectedIndexChanged += (_, _) => UpdatePreview();
        txtNumber.TextChanged += (_, _) => UpdatePreview();
        txtYear.TextChanged += (_, _) => UpdatePreview();
        txtSheets.TextChanged += (_, _) => UpdatePreview();
        // Only rbDuplex is watched because checking either radio button flips rbDuplex.Checked.
        rbDuplex.CheckedChanged += (_, _) => UpdatePreview();

        btnOk.Click += (_, _) =>
        {
            if (!int.TryParse(txtNumber.Text, out int num) || num <= 0) { Fail("Informe o número do livro.", txtNumber); return; }
            if (!int.TryParse(txtSheets.Text, out int sheets) || sheets <= 0) { Fail("Informe a quantidade de folhas.", txtSheets); return; }
            // The year must be exactly four characters and fall between 1800 and 2100. For
            // example, "0999" passes the length check but fails the range.
            if (txtYear.Text.Length != 4 || !int.TryParse(txtYear.Text, out int year) || year is < 1800 or > 2100) { Fail("Informe o ano com 4 dígitos.", txtYear); return; }
            var type = BookTypes.All[cbType.SelectedIndex];
            if (BookStore.Exists(type, num, year, Book.Id)) { Fail($"Já existe um livro {BookTypes.Category(type)} nº {num} de {year} na biblioteca.", txtNumber); return; }
            // Book is written only after every check has passed, so a failed Save leaves the book
            // unchanged.
            Book.Type = type; Book.Number = num; Book.Sheets = sheets; Book.Year = year; Book.Duplex = rbDuplex.Checked;
            Book.Cns = _projectCns[cbProject.SelectedIndex];
            DialogResult = DialogResult.OK;
            Close();
        };
        btnCancel.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
        // Editing starts on the type combo, while a new book starts on the number field.
        Shown += (_, _) => (existing != null ? cbType : (Control)txtNumber).Focus();
    }

    /// <summary>
    /// The message stays visible until the next edit, because UpdatePreview clears lblError.
    /// </summary>
    void Fail(string msg, Control focus) { lblError.Text = msg; focus.Focus(); }

    void UpdatePreview()
    {
        // Any change to an input clears the last validation message.
        lblError.Text = "";
        // This falls back to BookType.Registro while the type combo has no selection.
        var t = cbType.SelectedIndex >= 0 ? BookTypes.All[cbType.SelectedIndex] : BookType.Registro;
        var n = txtNumber.Text.Length > 0 ? txtNumber.Text : "—";
        var y = txtYear.Text.Length == 4 ? txtYear.Text : "—";
        // In duplex mode the page count is twice the sheets. For example, "300" gives "300 folhas
        // (600 páginas)", and simplex gives 300. An empty field omits the whole part.
        var folhas = txtSheets.Text.Length > 0 ? $"  •  {txtSheets.Text} folhas ({(rbDuplex.Checked ? int.Parse(txtSheets.Text) * 2 : int.Parse(txtSheets.Text))} páginas)" : "";
        lblPreview.Text = $"Livro {BookTypes.Category(t)} nº {n} / {y}{folhas}";
    }

    // ---------------- campos no layout vertical ----------------

    /// <summary>Campo: rótulo pequeno acima, sem largura fixa (o cartão é que define a largura).</summary>
    static Control Field(string label, Control input, string? hint = null)
    {
        // Stacks the bold label, the input and an optional hint caption vertically. The input's
        // margin is reset to 0 so it lines up under the label.
        var f = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Margin = new Padding(0, 0, 0, 12) };
        var l = new Label { Text = label, Font = Theme.BoldFont, ForeColor = Theme.Text, AutoSize = true, Margin = new Padding(0, 0, 0, 4) };
        input.Margin = new Padding(0);
        f.Controls.Add(l);
        f.Controls.Add(input);
        if (hint != null)
        {
            var h = Theme.Caption(hint);
            h.Margin = new Padding(0, 3, 0, 0);
            f.Controls.Add(h);
        }
        return f;
    }

    static void DigitsOnly(TextBox tb)
    {
        // Control characters still pass, so Backspace and clipboard shortcuts keep working. Every
        // other non-digit key is dropped.
        tb.KeyPress += (_, e) => { if (!char.IsControl(e.KeyChar) && !char.IsDigit(e.KeyChar)) e.Handled = true; };
        tb.TextChanged += (_, _) =>
        {
            // This catches text that arrives without a key press, such as a paste. For example,
            // "12a3" becomes "123" and a caret at 4 moves to min(4, 3) = 3. Setting Text re-fires
            // this handler, which then finds nothing to strip.
            var only = new string(tb.Text.Where(char.IsDigit).ToArray());
            if (only != tb.Text) { int p = tb.SelectionStart; tb.Text = only; tb.SelectionStart = Math.Min(p, only.Length); }
        };
    }
}
