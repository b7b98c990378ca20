/*
 * Builds a modal dialog that edits the API sync settings in the Settings object passed to the
 * constructor, and logs the user in so the projects the server releases are merged into those
 * settings. Every control and handler is created inside the constructor, and the local functions
 * RefreshLogged, RefreshProjects, ReadFields and Validate are shared by the click handlers, all
 * reading or writing that one Settings instance. Login, logout and test call the server through
 * SyncClient and save right away, while Save and sync-all validate first, copy the form fields,
 * save and close. Sync-all also sets SyncAllRequested, which the caller can read after the dialog
 * closes.
 */
using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using ElbeBex.Services;

namespace ElbeBex.UI;

/// <summary>Configuração da sincronização com o servidor da API: endereço, chave,
/// login do usuário (traz os projetos liberados) e a lista de projetos.</summary>
public sealed class SyncWindow : Window
{
    /// <summary>
    /// Set only by the sync-all button just before it closes the window, so it stays false after
    /// Save, Cancel or closing the window.
    /// </summary>
    public bool SyncAllRequested { get; private set; }

    /// <summary>
    /// The settings object is changed in place, and Cancel only closes the window, so anything
    /// login, logout or test already wrote and saved stays.
    /// </summary>
    public SyncWindow(Settings s)
    {
        Title = "Sincronização";
        Width = 940;
        // The height follows the content up to MaxHeight; beyond that the ScrollViewer built at
        // the end provides scrolling.
        SizeToContent = SizeToContent.Height;
        CanResize = true;
        MaxHeight = 900;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var lblProjects = F.Caption("");
        var btnProjects = F.Btn("Gerenciar projetos (cartórios)...", "outline navy", 260);

        var chkEnabled = new CheckBox { Content = "Enviar a biblioteca para o servidor automaticamente ao gravar um livro", IsChecked = s.SyncEnabled };
        var txtUrl = new TextBox { Text = s.SyncUrl };
        var txtKey = new TextBox { Text = s.SyncApiKey, PasswordChar = '•' };
        var chkShow = new CheckBox { Content = "Mostrar chave" };
        // A PasswordChar of '\0' shows the key as plain text, and unticking the box puts the
        // bullet back.
        chkShow.IsCheckedChanged += (_, _) => txtKey.PasswordChar = chkShow.IsChecked == true ? '\0' : '•';
        var btnTest = F.Btn("Testar conexão", "outline", 130);
        var btnSyncAll = F.Btn("Sincronizar todos os livros agora", "outline", 240);

        var txtUser = new TextBox { Text = s.SyncUser, Width = 200 };
        // The password is never filled from settings, and a successful login clears it again.
        var txtPass = new TextBox { Width = 200, PasswordChar = '•' };
        var txtCode = new TextBox { Width = 120, MaxLength = 6, Watermark = "código 2FA" };
        var btnLogin = F.Btn("Entrar", "solid primary", 100);
        var btnLogout = F.Btn("Sair", "outline", 80);
        var lblLogged = new TextBlock { TextWrapping = Avalonia.Media.TextWrapping.Wrap, FontWeight = Avalonia.Media.FontWeight.SemiBold };

        // Shows the display name when it is non-empty and falls back to the login user otherwise,
        // appending the admin note when the flag is set; logout is enabled only while logged in.
        void RefreshLogged()
        {
            bool logged = s.IsLoggedIn;
            lblLogged.Text = logged
                ? "✓ Conectado como " + (s.SyncUserName.Length > 0 ? s.SyncUserName : s.SyncUser) +
                  (s.SyncUserAdmin ? " (administrador — todos os projetos)" : "")
                : "Não conectado — a sincronização exige login.";
            lblLogged.Foreground = logged ? Avalonia.Media.Brushes.DarkGreen : Avalonia.Media.Brushes.DarkOrange;
            btnLogout.IsEnabled = logged;
        }
        RefreshLogged();

        var lblResult = new TextBlock { TextWrapping = Avalonia.Media.TextWrapping.Wrap, FontSize = 12 };
        var btnSave = F.Btn("Salvar", "solid success", 110);
        var btnCancel = F.Btn("Cancelar", "outline", 100);

        // Lists one line per project, sorted by name, or a hint when the list is empty; it runs
        // after the projects dialog, a login and a logged-in test.
        void RefreshProjects()
            => lblProjects.Text = s.Projects.Count == 0
                ? "Nenhum projeto cadastrado. Cada projeto é um cartório (CNS)."
                : string.Join("\n", s.Projects.OrderBy(p => p.Name).Select(p => "• CNS " + p.Cns + " — " + p.Name));
        RefreshProjects();

        // Copies only the enable flag, URL and key into settings, trimmed, with null text becoming
        // an empty string; the user name is written only from a login response.
        void ReadFields()
        {
            s.SyncEnabled = chkEnabled.IsChecked == true;
            s.SyncUrl = txtUrl.Text?.Trim() ?? "";
            s.SyncApiKey = txtKey.Text?.Trim() ?? "";
        }

        bool Validate()
        {
            if (chkEnabled.IsChecked == true && s.Projects.Count == 0)
            {
                lblResult.Foreground = Avalonia.Media.Brushes.DarkRed;
                lblResult.Text = "Cadastre pelo menos um projeto para ativar a sincronização.";
                return false;
            }
            if (chkEnabled.IsChecked == true && !(txtUrl.Text ?? "").StartsWith("http", StringComparison.OrdinalIgnoreCase))
            {
                lblResult.Foreground = Avalonia.Media.Brushes.DarkRed;
                lblResult.Text = "Informe o endereço da API (http...).";
                return false;
            }
            return true;
        }

        btnProjects.Click += async (_, _) => { await new ProjectsWindow(s).ShowDialog(this); RefreshProjects(); };

        btnLogin.Click += async (_, _) =>
        {
            // Copying the typed URL and key first makes the SyncClient below use them instead of
            // the last saved values.
            ReadFields();
            // Only the user name is trimmed for this check, so a password made of spaces still
            // counts as filled in.
            if ((txtUser.Text ?? "").Trim().Length == 0 || (txtPass.Text ?? "").Length == 0)
            {
                lblResult.Foreground = Avalonia.Media.Brushes.DarkRed;
                lblResult.Text = "Informe usuário e senha.";
                return;
            }
            // Disabling the button stops a second login from starting while this one is pending;
            // the finally block re-enables it on every path.
            btnLogin.IsEnabled = false;
            lblResult.Foreground = Avalonia.Media.Brushes.Gray;
            lblResult.Text = "Entrando...";
            try
            {
                var login = await new SyncClient(s).LoginAsync(txtUser.Text, txtPass.Text, txtCode.Text ?? "", default);
                s.SyncToken = login.Token;
                s.SyncUser = login.User;
                s.SyncUserName = login.Name;
                s.SyncUserAdmin = login.Admin;     // só para exibir — a fonte da verdade são os projetos
                // MergeProjects returns how many projects were new on this machine, which the
                // message below reports beside the total released.
                int added = s.MergeProjects(login.Projects);
                // This save also persists the URL, key and enable flag copied by ReadFields, even
                // if the user later presses Cancel.
                s.Save();
                txtPass.Text = "";
                txtCode.Text = "";
                lblResult.Foreground = Avalonia.Media.Brushes.DarkGreen;
                lblResult.Text = $"Conectado. {login.Projects.Count} projeto(s) liberado(s) ({added} novo(s) nesta estação).";
                RefreshLogged();
                RefreshProjects();
            }
            catch (SyncClient.NeedsCodeException ex)
            {
                // This handler must precede the general catch; it shows the server's message and
                // focuses the code box so the user can type the 2FA code and press Entrar again.
                lblResult.Foreground = Avalonia.Media.Brushes.DarkOrange;
                lblResult.Text = ex.Message;
                txtCode.Focus();
            }
            catch (Exception ex)
            {
                lblResult.Foreground = Avalonia.Media.Brushes.DarkRed;
                lblResult.Text = "Falha: " + ex.Message;
            }
            finally { btnLogin.IsEnabled = true; }
        };

        btnLogout.Click += async (_, _) =>
        {
            // The server is called only when a session exists, and any failure is swallowed so the
            // local token is cleared regardless.
            if (s.IsLoggedIn)
                try { await new SyncClient(s).LogoutAsync(default); } catch { }
            // SyncUser is left as is, so the user name box still holds it for the next login.
            s.SyncToken = "";
            s.SyncUserName = "";
            s.SyncUserAdmin = false;
            s.Save();
            RefreshLogged();
            // The text colour is not reset here, so it keeps whatever colour the last message
            // used.
            lblResult.Text = "Sessão encerrada.";
        };

        btnTest.Click += async (_, _) =>
        {
            // Tests the URL and key as typed; they reach disk only if the logged-in branch below
            // saves.
            ReadFields();
            btnTest.IsEnabled = false;
            lblResult.Foreground = Avalonia.Media.Brushes.Gray;
            lblResult.Text = "Testando...";
            try
            {
                var client = new SyncClient(s);
                // The returned version string is shown after "v" in both outcomes.
                string v = await client.StatusAsync(default);
                // When logged in, the same client re-reads the user's projects, merges any new
                // ones and saves.
                if (s.IsLoggedIn)
                {
                    var login = await client.MeAsync(default);
                    int added = s.MergeProjects(login.Projects);
                    s.Save();
                    RefreshProjects();
                    lblResult.Foreground = Avalonia.Media.Brushes.DarkGreen;
                    lblResult.Text = $"OK — API v{v}; usuário {login.User} com {login.Projects.Count} projeto(s) liberado(s) ({added} novo(s) aqui).";
                }
                else
                {
                    lblResult.Foreground = Avalonia.Media.Brushes.DarkOrange;
                    lblResult.Text = $"API v{v} respondeu. Entre com seu usuário para carregar os projetos.";
                }
            }
            catch (Exception ex)
            {
                lblResult.Foreground = Avalonia.Media.Brushes.DarkRed;
                lblResult.Text = "Falha: " + ex.Message;
            }
            finally { btnTest.IsEnabled = true; }
        };

        btnSyncAll.Click += (_, _) =>
        {
            // Validate reads the controls themselves, so it can run before ReadFields copies them
            // into settings.
            if (!Validate()) return;
            ReadFields();
            s.Save();
            SyncAllRequested = true;
            Close();
        };
        btnSave.Click += (_, _) =>
        {
            if (!Validate()) return;
            ReadFields();
            s.Save();
            Close();
        };
        btnCancel.Click += (_, _) => Close();

        // ---- coluna 1: servidor + projetos ----
        txtUser.Width = 400;
        // Widened from the 200 set at creation to match the 400-wide columns.
        txtPass.Width = 400;

        var col1 = new StackPanel { Width = 400, Spacing = 4 };
        col1.Children.Add(F.Title("Servidor"));
        col1.Children.Add(chkEnabled);
        col1.Children.Add(F.Label("Endereço da API"));
        col1.Children.Add(txtUrl);
        col1.Children.Add(F.Caption("ex.: http://203.0.113.10/api-bookscan"));
        col1.Children.Add(F.Label("Chave da API (X-Api-Key)"));
        col1.Children.Add(txtKey);
        col1.Children.Add(chkShow);
        col1.Children.Add(btnTest);
        col1.Children.Add(F.Title("Projetos"));
        col1.Children.Add(F.Row(btnProjects, btnSyncAll));
        col1.Children.Add(lblProjects);

        // ---- coluna 2: login ----
        var col2 = new StackPanel { Width = 400, Spacing = 4, Margin = new Avalonia.Thickness(28, 0, 0, 0) };
        col2.Children.Add(F.Title("Usuário (login do painel)"));
        col2.Children.Add(F.Caption("Entre com o mesmo usuário do painel da API. Os projetos liberados para ele são carregados automaticamente."));
        col2.Children.Add(F.Label("Usuário"));
        col2.Children.Add(txtUser);
        col2.Children.Add(F.Label("Senha"));
        col2.Children.Add(txtPass);
        col2.Children.Add(F.Label("Código 2FA (só se o autenticador estiver ativo)"));
        col2.Children.Add(txtCode);
        col2.Children.Add(F.Row(btnLogin, btnLogout));
        col2.Children.Add(lblLogged);

        var root = new StackPanel { Margin = new Avalonia.Thickness(22, 14), Spacing = 8 };
        var columns = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal };
        columns.Children.Add(col1);
        columns.Children.Add(col2);
        root.Children.Add(columns);
        root.Children.Add(lblResult);

        var buttons = new StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 8,
            Margin = new Avalonia.Thickness(22, 8, 22, 18)
        };
        buttons.Children.Add(btnCancel);
        buttons.Children.Add(btnSave);

        // Header, form and buttons share one ScrollViewer, so with MaxHeight reached the whole
        // dialog scrolls.
        var sv = new ScrollViewer();
        sv.Content = new StackPanel
        {
            Children = {
                F.Header("Sincronização", "Servidor da API, login do usuário e projetos liberados"),
                root,
                buttons
            }
        };
        Content = sv;
    }
}
