/*
 * Dialog that edits the sync settings held in the Settings object passed in. It lets the user test
 * the API server, log in or out, manage this station's projects, and save or request a full sync.
 * The constructor builds a header, a two-column body and a footer, fills the fields from Settings,
 * and wires the handlers. Text typed in the form reaches Settings only through Apply, which the
 * test, login, save and sync-all paths call before acting. Login, logout, test and project editing
 * save Settings immediately, so Cancel does not undo those changes.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using ElbeBex.Services;

namespace ElbeBex.UI;

/// <summary>
/// Configuração da sincronização com o servidor da API: endereço, chave, usuário do servidor,
/// estação e gestão dos projetos desta estação.
/// </summary>
public sealed class SyncSettingsForm : Form
{
    /// <summary>
    /// Layout sizes in pixels: two columns of ColW separated by Gap, inside a dialog W wide. 400 +
    /// 28 + 400 = 828, which equals W minus the body's 32 + 32 horizontal padding, so the columns
    /// exactly fill the body.
    /// </summary>
    private const int ColW = 400, Gap = 28, W = 892;

    /// <summary>
    /// Read at construction and written back by Apply, login, logout and test; every path that
    /// changes it calls Save itself.
    /// </summary>
    private readonly Settings _s;
    private readonly Font _fieldFont = new("Segoe UI", 10.5F);
    private readonly CheckBox chkEnabled = new() { Text = "Enviar a biblioteca para o servidor automaticamente ao gravar um livro", AutoSize = false, Width = ColW, Height = 40 };
    private readonly TextBox txtUrl = new(), txtKey = new() { UseSystemPasswordChar = true };
    private readonly CheckBox chkShow = new() { Text = "Mostrar chave", AutoSize = true };
    private readonly Button btnTest = Theme.Outline("Testar conexão", Theme.Info, 150, 34);
    /// <summary>
    /// MaxLength 6 together with the KeyPress filter below limits typing in the 2FA box to at most
    /// six digits.
    /// </summary>
    private readonly TextBox txtUser = new(), txtPass = new() { UseSystemPasswordChar = true }, txtCode = new() { MaxLength = 6 };
    private readonly Button btnLogin = Theme.Solid("Entrar", Theme.Primary, 120, 34), btnLogout = Theme.Outline("Sair", Theme.Neutral, 90, 34);
    private readonly Label lblLogged = new() { AutoSize = true, Font = Theme.BoldFont, MaximumSize = new Size(ColW, 0) };
    private readonly Button btnProjects = Theme.Outline("Gerenciar projetos (cartórios)...", Theme.Header, 260, 34);
    private readonly Button btnSyncAll = Theme.Outline("Sincronizar todos os livros agora", Theme.Primary, 260, 34);
    private readonly Label lblProjects = new() { AutoSize = true, Font = Theme.SmallFont, ForeColor = Theme.Muted, MaximumSize = new Size(ColW, 0), Margin = new Padding(0, 6, 0, 0) };
    private readonly Label lblResult = new() { AutoSize = true, Font = Theme.SmallFont, ForeColor = Theme.Muted, MaximumSize = new Size(W - 64, 0), Margin = new Padding(0, 10, 0, 0) };
    private readonly Button btnOk = Theme.Solid("Salvar", Theme.Success, 120, 38), btnCancel = Theme.Outline("Cancelar", Theme.Neutral, 110, 38);

    /// <summary>
    /// Set only by the sync-all button, always together with DialogResult.OK, so callers should
    /// check it after an OK result.
    /// </summary>
    public bool SyncAllRequested { get; private set; }

    public SyncSettingsForm(Settings s)
    {
        _s = s;
        Text = "Sincronização";
        FormBorderStyle = FormBorderStyle.Sizable;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        BackColor = Theme.Bg;
        Font = Theme.BaseFont;

        // Common width, font and border for all five text boxes; txtCode is narrowed to 140 later,
        // so that assignment must stay after this loop.
        foreach (var tb in new TextBox[] { txtUrl, txtKey, txtUser, txtPass, txtCode })
        {
            tb.Width = ColW;
            tb.Font = _fieldFont;
            tb.BorderStyle = BorderStyle.FixedSingle;
        }

        // Faixa do título
        var header = new Panel { BackColor = Theme.Header, Width = W, Height = 68 };
        header.Controls.Add(new Label { Text = "Sincronização", Font = new Font("Segoe UI Semibold", 14F), ForeColor = System.Drawing.Color.White, AutoSize = true, Location = new Point(24, 12) });
        header.Controls.Add(new Label { Text = "Servidor da API, login do usuário e projetos liberados", Font = Theme.SmallFont, ForeColor = Theme.HeaderText, AutoSize = true, Location = new Point(25, 42) });

        // Coluna 1 — Servidor e projetos
        var left = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Width = ColW, Margin = new Padding(0) };
        left.Controls.Add(Title("Servidor"));
        chkEnabled.Margin = new Padding(0, 0, 0, 6);
        left.Controls.Add(chkEnabled);
        left.Controls.Add(Field("Endereço da API", txtUrl, "ex.: http://203.0.113.10/api-bookscan"));
        left.Controls.Add(Field("Chave da API (X-Api-Key)", txtKey, "A mesma API_KEY do config.php do servidor"));
        chkShow.Margin = new Padding(0, 0, 0, 8);
        left.Controls.Add(chkShow);
        btnTest.Margin = new Padding(0);
        left.Controls.Add(btnTest);
        left.Controls.Add(Title("Projetos", top: 18));
        var projRow = new FlowLayoutPanel { AutoSize = true, WrapContents = true, Margin = new Padding(0), Width = ColW };
        btnProjects.Margin = new Padding(0, 0, 8, 6);
        btnSyncAll.Margin = new Padding(0, 0, 0, 6);
        projRow.Controls.Add(btnProjects);
        projRow.Controls.Add(btnSyncAll);
        left.Controls.Add(projRow);
        left.Controls.Add(lblProjects);

        // Coluna 2 — Usuário
        var right = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Width = ColW, Margin = new Padding(Gap, 0, 0, 0) };
        right.Controls.Add(Title("Usuário (login do painel)"));
        var nUser = Theme.Caption("Entre com o mesmo usuário do painel da API. Os projetos liberados para ele são carregados automaticamente nesta estação.");
        nUser.MaximumSize = new Size(ColW, 0);
        nUser.Margin = new Padding(0, 0, 0, 6);
        right.Controls.Add(nUser);
        right.Controls.Add(Field("Usuário", txtUser));
        right.Controls.Add(Field("Senha", txtPass));
        txtCode.Width = 140;
        right.Controls.Add(Field("Código 2FA (só se o autenticador estiver ativo)", txtCode));
        var userRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 6, 0, 8) };
        btnLogin.Margin = new Padding(0, 0, 8, 0);
        btnLogout.Margin = new Padding(0);
        userRow.Controls.Add(btnLogin);
        userRow.Controls.Add(btnLogout);
        right.Controls.Add(userRow);
        right.Controls.Add(lblLogged);

        // One row with two auto-sized cells keeps both columns top-aligned whatever height each
        // grows to.
        var cols = new TableLayoutPanel { ColumnCount = 2, RowCount = 1, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Margin = new Padding(0) };
        cols.Controls.Add(left, 0, 0);
        cols.Controls.Add(right, 1, 0);

        var body = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Width = W, BackColor = Theme.Card, Padding = new Padding(32, 18, 32, 16) };
        // Setting both minimum and maximum width to W fixes the body width, so auto-size can only
        // grow it vertically and the wrapping labels keep their line breaks.
        body.MinimumSize = new Size(W, 0);
        body.MaximumSize = new Size(W, 0);
        body.Controls.Add(cols);
        body.Controls.Add(lblResult);

        var footer = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, Width = W, Height = 70, Padding = new Padding(24, 14, 24, 16), BackColor = Theme.Bg, WrapContents = false };
        btnOk.Margin = new Padding(8, 0, 0, 0);
        btnCancel.Margin = new Padding(0);
        footer.Controls.AddRange(new Control[] { btnOk, btnCancel });

        // AcceptButton makes Enter run the save path, including validation; Escape runs the cancel
        // handler.
        Theme.FitDialog(this, header, body, footer, W);
        AcceptButton = btnOk;
        CancelButton = btnCancel;

        // The password and 2FA code are never loaded from Settings; they live only in the text
        // boxes until a login uses them.
        chkEnabled.Checked = s.SyncEnabled;
        txtUrl.Text = s.SyncUrl;
        txtKey.Text = s.SyncApiKey;
        txtUser.Text = s.SyncUser;
        UpdateProjectsLabel();
        UpdateLoginLabel();

        chkShow.CheckedChanged += (_, _) => txtKey.UseSystemPasswordChar = !chkShow.Checked;
        // Control characters such as Backspace pass through, so editing still works while letters
        // and symbols are rejected.
        txtCode.KeyPress += (_, e) => { if (!char.IsControl(e.KeyChar) && !char.IsDigit(e.KeyChar)) e.Handled = true; };

        // The projects dialog edits _s directly; the label is refreshed after it closes, whatever
        // result it returned.
        btnProjects.Click += (_, _) => { using var f = new ProjectsForm(_s) { Icon = Icon }; f.ShowDialog(this); UpdateProjectsLabel(); };
        btnTest.Click += async (_, _) => await TestAsync();
        btnLogin.Click += async (_, _) => await LoginAsync();
        btnLogout.Click += async (_, _) =>
        {
            // The server logout is attempted only while a session exists; the local token, name
            // and admin flag are cleared either way.
            if (_s.IsLoggedIn)
            {
                await new SyncClient(_s).LogoutAsync();
            }
            _s.SyncToken = "";
            _s.SyncUserName = "";
            _s.SyncUserAdmin = false;
            _s.Save();
            UpdateLoginLabel();
            Result("Sessão encerrada.", Theme.Muted);
        };
        // Same steps as Save, plus the flag that tells the caller to sync all books after the
        // dialog closes.
        btnSyncAll.Click += (_, _) =>
        {
            if (!Validate()) return;
            Apply();
            _s.Save();
            SyncAllRequested = true;
            DialogResult = DialogResult.OK;
            Close();
        };
        btnOk.Click += (_, _) => { if (!Validate()) return; Apply(); _s.Save(); DialogResult = DialogResult.OK; Close(); };
        btnCancel.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
    }

    /// <summary>
    /// Single status line shared by every action; each new message replaces the previous one and
    /// its colour.
    /// </summary>
    private void Result(string msg, Color color)
    {
        lblResult.ForeColor = color;
        lblResult.Text = msg;
    }

    private void UpdateLoginLabel()
    {
        // The display name prefers SyncUserName and falls back to the login SyncUser when it is
        // empty, e.g. name "" and login "op1" gives "✓ Conectado como op1". Logout is enabled only
        // while logged in.
        bool logged = _s.IsLoggedIn;
        lblLogged.Text = logged
            ? "✓ Conectado como " + (_s.SyncUserName.Length > 0 ? _s.SyncUserName : _s.SyncUser) + (_s.SyncUserAdmin ? " (administrador — todos os projetos)" : "")
            : "Não conectado — a sincronização exige login.";
        lblLogged.ForeColor = logged ? Theme.Success : Theme.Warning;
        btnLogout.Enabled = logged;
    }

    /// <summary>
    /// Built from the saved project list, not from form state, sorted by name with one bullet per
    /// line.
    /// </summary>
    private void UpdateProjectsLabel() => lblProjects.Text = _s.Projects.Count == 0
        ? "Nenhum projeto nesta estação. Entre com seu usuário para carregar os projetos liberados, ou cadastre manualmente."
        : string.Join("\n", _s.Projects.OrderBy(p => p.Name).Select(p => "• CNS " + p.Cns + " — " + p.Name));

    /// <summary>Confere se há projetos e um endereço do servidor informado antes de salvar.</summary>
    private bool Validate()
    {
        // Both checks apply only when automatic sync is being enabled, so a disabled configuration
        // can be saved empty. The project count comes from Settings, so projects must already be
        // loaded or registered.
        if (chkEnabled.Checked && _s.Projects.Count == 0) { Result("Cadastre ou carregue pelo menos um projeto para ativar a sincronização.", Theme.Danger); return false; }
        if (chkEnabled.Checked && !txtUrl.Text.Trim().StartsWith("http", StringComparison.OrdinalIgnoreCase))
        {
            Result("Informe o endereço da API (http...).", Theme.Danger);
            txtUrl.Focus();
            return false;
        }
        return true;
    }

    /// <summary>
    /// Copies only the enabled flag, URL and key; the user name reaches Settings only from a
    /// successful login response.
    /// </summary>
    private void Apply()
    {
        _s.SyncEnabled = chkEnabled.Checked;
        _s.SyncUrl = txtUrl.Text.Trim();
        _s.SyncApiKey = txtKey.Text.Trim();
    }

    private async Task TestAsync()
    {
        // Apply first, so SyncClient uses the URL and key currently typed rather than the saved
        // ones.
        Apply();
        // The button stays disabled during the request so repeated clicks can't start overlapping
        // tests; finally re-enables it even on failure.
        btnTest.Enabled = false;
        Result("Testando...", Theme.Muted);
        try
        {
            var c = new SyncClient(_s);
            var v = await c.StatusAsync();
            // With a session, the test also fetches the user's projects and merges them. The merge
            // result is shown as the count of new projects on this station.
            if (_s.IsLoggedIn)
            {
                var me = await c.MeAsync();
                int novos = _s.MergeProjects(me.Projects);
                _s.Save();
                UpdateProjectsLabel();
                Result($"OK — API v{v}; usuário {me.User} com {me.Projects.Count} projeto(s) liberado(s) ({novos} novo(s) aqui).", Theme.Success);
            }
            else Result($"API v{v} respondeu. Entre com seu usuário para carregar os projetos.", Theme.Warning);
        }
        catch (Exception ex) { Result("Falha: " + ex.Message, Theme.Danger); }
        finally { btnTest.Enabled = true; }
    }

    private async Task LoginAsync()
    {
        Apply();
        // The user name is checked after trimming but sent as typed; the password is never
        // trimmed. An empty 2FA code is still sent.
        if (txtUser.Text.Trim().Length == 0 || txtPass.Text.Length == 0) { Result("Informe usuário e senha.", Theme.Danger); return; }
        btnLogin.Enabled = false;
        Result("Entrando...", Theme.Muted);
        try
        {
            // On success the token, login, display name and admin flag from the response replace
            // the stored ones. The projects are merged, Settings is saved, and the secret fields
            // are cleared.
            var r = await new SyncClient(_s).LoginAsync(txtUser.Text, txtPass.Text, txtCode.Text);
            _s.SyncToken = r.Token;
            _s.SyncUser = r.User;
            _s.SyncUserName = r.Name;
            _s.SyncUserAdmin = r.Admin;
            int novos = _s.MergeProjects(r.Projects);
            _s.Save();
            txtPass.Clear();
            txtCode.Clear();
            Result($"Conectado. {r.Projects.Count} projeto(s) liberado(s) ({novos} novo(s) nesta estação).", Theme.Success);
            UpdateLoginLabel();
            UpdateProjectsLabel();
        }
        catch (SyncClient.NeedsCodeException ex)
        {
            Result(ex.Message, Theme.Warning);
            txtCode.Focus();
        }
        catch (Exception ex) { Result("Falha: " + ex.Message, Theme.Danger); }
        finally { btnLogin.Enabled = true; }
    }

    /// <summary>
    /// top adds space above titles after the first section, e.g. 18 pixels before "Projetos".
    /// </summary>
    private static Control Title(string t, int top = 0)
    {
        Control c = Theme.SectionTitle(t);
        c.Margin = new Padding(0, top, 0, 8);
        return c;
    }

    /// <summary>
    /// Stacks a bold label, the input and an optional hint vertically. The input's margin is reset
    /// so that spacing comes only from the row's 10-pixel bottom margin.
    /// </summary>
    private static Control Field(string label, Control input, string? hint = null)
    {
        var row = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Margin = new Padding(0, 0, 0, 10) };
        row.Controls.Add(new Label { Text = label, Font = Theme.BoldFont, ForeColor = Theme.Text, AutoSize = true, Margin = new Padding(0, 0, 0, 4) });
        input.Margin = new Padding(0);
        row.Controls.Add(input);
        if (hint != null)
        {
            var help = Theme.Caption(hint);
            help.Margin = new Padding(0, 3, 0, 0);
            row.Controls.Add(help);
        }
        return row;
    }
}
