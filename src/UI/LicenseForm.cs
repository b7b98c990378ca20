/*
 * Shows a dialog that lets the user activate, recheck or release this computer's license through
 * an AtivacaoEvvoTro instance, and shows the outcome. The constructor builds a header, a body and
 * a footer, wires the buttons, then shows the local check result, an optional warning and any
 * stored key. Each button action disables the controls with Ocupado(true), awaits the service,
 * redraws the state through Mostrar and restores the controls in a finally block. Mostrar keeps
 * Licenciado current, and the close button turns it into the dialog's DialogResult.
 */
using ElbeBex.Services;

namespace ElbeBex.UI;

/// <summary>
/// Ativação do BookScan na EvvoTro.
/// </summary>
public sealed class LicenseForm : Form
{
    /// <summary>
    /// Dialog width. Body controls use W - 80 so they fit inside the body's 40-pixel left and right
    /// padding (600 - 80 = 520).
    /// </summary>
    private const int W = 600;

    /// <summary>
    /// A single service instance shared by every handler, so the stored key read by Mostrar and
    /// Ocupado reflects the latest activate, revalidate or release call.
    /// </summary>
    private readonly AtivacaoEvvoTro _ativ = new(AppInfo.Version);

    private readonly TextBox txtChave;
    private readonly Label lblStatus;
    private readonly Label lblInfo;
    private readonly Button btnAtivar;
    private readonly Button btnRevalidar;
    private readonly Button btnLiberar;
    private readonly Button btnFechar;

    /// <summary>True quando a licença está válida neste PC.</summary>
    public bool Licenciado { get; private set; } = false;

    /// <summary>
    /// When obrigatorio is true, the dialog is centered on screen, shows in the taskbar and labels
    /// its close button as quitting the program. A non-empty aviso is painted after the initial
    /// status, so it replaces that status text.
    /// </summary>
    public LicenseForm(bool obrigatorio, string? aviso = null)
    {
        Text = obrigatorio ? "Ativação do EvvoTro BookScan" : "Licença do EvvoTro BookScan";
        StartPosition = obrigatorio ? FormStartPosition.CenterScreen : FormStartPosition.CenterParent;
        BackColor = Theme.Bg;
        Font = Theme.BaseFont;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = obrigatorio;

        // --- cabeçalho escuro com marca ---
        var cabec = new Panel { BackColor = Theme.Header, Width = W, Height = 76 };
        cabec.Controls.Add(new Label
        {
            Text = "Ativação do BookScan",
            Font = new Font("Segoe UI Semibold", 15f),
            ForeColor = System.Drawing.Color.White,
            AutoSize = true,
            Location = new System.Drawing.Point(24, 14),
        });
        cabec.Controls.Add(new Label
        {
            Text = "Informe a chave de ativação fornecida pela EvvoTro (começa com BSC-).",
            Font = Theme.SmallFont,
            ForeColor = Theme.HeaderText,
            AutoSize = true,
            Location = new System.Drawing.Point(25, 46),
        });

        // --- corpo ---
        txtChave = new TextBox
        {
            CharacterCasing = CharacterCasing.Upper,
            MaxLength = 30,
            Font = new Font("Consolas", 15f),
            TextAlign = HorizontalAlignment.Center,
            BorderStyle = BorderStyle.FixedSingle,
            Width = W - 80,
        };
        btnAtivar = Theme.Solid("Ativar", Theme.Success, 130, 40);
        btnRevalidar = Theme.Outline("Revalidar", Theme.Info, 120, 40);
        btnLiberar = Theme.Outline("Liberar este computador", Theme.Danger, 200, 40);
        btnFechar = Theme.Outline(obrigatorio ? "Sair do programa" : "Fechar", Theme.Neutral, 150, 40);

        lblStatus = new Label
        {
            AutoSize = true,
            MaximumSize = new System.Drawing.Size(W - 80, 0),
            Font = Theme.BoldFont,
            Margin = new Padding(0, 4, 0, 6),
        };

        lblInfo = new Label
        {
            AutoSize = true,
            MaximumSize = new System.Drawing.Size(W - 80, 0),
            Font = Theme.BaseFont,
            ForeColor = Theme.Text,
        };

        var corpo = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Width = W,
            BackColor = Theme.Card,
            Padding = new Padding(40, 20, 40, 18),
        };
        // Equal minimum and maximum widths pin the body to W, so AutoSize can only change its
        // height.
        corpo.MinimumSize = new System.Drawing.Size(W, 0);
        corpo.MaximumSize = new System.Drawing.Size(W, 0);

        corpo.Controls.Add(new Label
        {
            Text = "Chave de ativação",
            Font = Theme.BoldFont,
            AutoSize = true,
            Margin = new Padding(0, 0, 0, 4),
        });
        // Field takes the text box and a height of 40.
        corpo.Controls.Add(Theme.Field(txtChave, 40));
        var formato = Theme.Caption("Formato BSC-XXXXX-XXXXX-XXXXX-XXXXX. Letras e números; o hífen é opcional.");
        formato.Margin = new Padding(0, 4, 0, 12);
        corpo.Controls.Add(formato);

        // linha de botões
        var botoes = new FlowLayoutPanel { AutoSize = true, WrapContents = true, Width = W - 80, Margin = new Padding(0, 0, 0, 8) };
        // The buttons flow left to right with an 8-pixel gap and wrap when their total width
        // exceeds W - 80.
        foreach (var b in new[] { btnAtivar, btnRevalidar, btnLiberar })
        {
            b.Margin = new Padding(0, 0, 8, 6);
            botoes.Controls.Add(b);
        }
        corpo.Controls.Add(botoes);

        corpo.Controls.Add(lblStatus);
        corpo.Controls.Add(lblInfo);
        var computador = Theme.Caption("Computador: " + Environment.MachineName + "  •  " + AtivacaoEvvoTro.SistemaTexto());
        computador.Margin = new Padding(0, 12, 0, 0);
        computador.MaximumSize = new System.Drawing.Size(W - 80, 0);
        corpo.Controls.Add(computador);

        // --- rodapé ---
        var rodape = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, Width = W, Height = 72, Padding = new Padding(24, 14, 24, 16), BackColor = Theme.Bg, WrapContents = false };
        rodape.Controls.Add(btnFechar);

        Theme.FitDialog(this, cabec, corpo, rodape, W);

        // --- eventos ---
        AcceptButton = btnAtivar;
        // The handlers are async lambdas, so the UI thread stays free while the service call is
        // awaited.
        btnAtivar.Click += async (_, _) => await Ativar();
        btnRevalidar.Click += async (_, _) => await Revalidar();
        btnLiberar.Click += async (_, _) => await Liberar();
        // The result is OK only if the last Mostrar call saw a valid license. Otherwise it is
        // Cancel, which the caller can read after ShowDialog.
        btnFechar.Click += (_, _) => { DialogResult = Licenciado ? DialogResult.OK : DialogResult.Cancel; Close(); };

        // Order matters: Mostrar writes the status first, then the warning overwrites it. The key
        // box is filled last, with the stored key or an empty string.
        Mostrar(_ativ.VerificarLocal(false));
        if (!string.IsNullOrEmpty(aviso)) Msg(aviso, Theme.Danger);
        txtChave.Text = _ativ.ChaveGuardada ?? "";
    }

    /// <summary>
    /// Sets Licenciado from r.Valida and enables Revalidar and Liberar only when a key is stored. A
    /// valid result with license data lists the client, plan, station count, key ending and the
    /// offline renewal date in local time. SemLicenca gets a fixed warning-coloured message, and
    /// every other situation shows r.Mensagem in the danger colour.
    /// </summary>
    private void Mostrar(ResultadoVerificacao r)
    {
        Licenciado = r.Valida;
        btnLiberar.Enabled = btnRevalidar.Enabled = _ativ.ChaveGuardada != null;

        // The pattern also requires Licenca to be non-null. A valid result without license data
        // falls into the else branch, though Licenciado is still true.
        if (r.Valida && r.Licenca is { } l)
        {
            Msg("✓ BookScan ativado neste computador", Theme.Success);
            lblInfo.Text =
                $"Cliente: {l.ClienteNome}" + (string.IsNullOrEmpty(l.ClienteCns) ? "" : "  (CNS " + l.ClienteCns + ")") + "\n" +
                $"Plano: {l.PlanoTexto}  •  validade: {l.ValidadeTexto}  •  até {l.Estacoes} computador(es)\n" +
                $"Chave: …{l.ChaveFinal}  •  renovação sem internet até {l.RenovarAte.ToLocalTime():dd/MM/yyyy}";
        }
        else
        {
            Msg(r.Situacao == Situacao.SemLicenca ? "Nenhuma licença ativada neste computador" : r.Mensagem,
                r.Situacao == Situacao.SemLicenca ? Theme.Warning : Theme.Danger);
            lblInfo.Text = "Digite a chave de ativação e clique em Ativar. É preciso estar conectado à internet.";
        }
    }

    /// <summary>
    /// Passing false re-enables Ativar and the text box unconditionally. The later assignment then
    /// overrides Revalidar and Liberar, so they stay disabled when no key is stored.
    /// </summary>
    private void Ocupado(bool b)
    {
        btnAtivar.Enabled = !b;
        btnRevalidar.Enabled = !b;
        btnLiberar.Enabled = !b;
        txtChave.Enabled = !b;
        Cursor = b ? Cursors.WaitCursor : Cursors.Default;
        if (!b)
        {
            // os botões de licença dependem de haver chave guardada
            btnLiberar.Enabled = btnRevalidar.Enabled = _ativ.ChaveGuardada != null;
        }
    }

    private async Task Ativar()
    {
        var chave = AtivacaoEvvoTro.NormalizarChave(txtChave.Text);
        // A null result means the key did not normalize. The method returns before any service
        // call, with the controls still enabled.
        if (chave == null) { Msg("Chave com erro de digitação. Confira os caracteres.", Theme.Danger); return; }
        // The normalized form is written back so the user sees the exact key that is sent.
        txtChave.Text = chave;
        Ocupado(true);
        Msg("Ativando...", Theme.Muted);
        try
        {
            await _ativ.AtivarAsync(chave);
            // After a successful activation, the state is re-read locally rather than taken from
            // AtivarAsync's return value.
            Mostrar(_ativ.VerificarLocal(false));
        }
        catch (ErroAtivacao e) { Msg(e.Message, Theme.Danger); }
        finally { Ocupado(false); }
    }

    private async Task Revalidar()
    {
        Ocupado(true);
        Msg("Conferindo a licença...", Theme.Muted);
        try
        {
            var r = await _ativ.RevalidarAsync();
            Mostrar(r);
            // When the license is valid but was confirmed offline, this replaces Mostrar's success
            // text with the service message in the warning colour.
            if (r.Valida && r.Offline) Msg(r.Mensagem, Theme.Warning);
        }
        finally { Ocupado(false); }
    }

    private async Task Liberar()
    {
        var ok = MessageBox.Show(this,
            "Liberar a licença deste computador?\n\nA vaga fica livre para outro computador e o BookScan deixa de funcionar aqui até ser ativado novamente.",
            "Liberar este computador", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
        // Any answer other than Yes aborts before the controls are disabled.
        if (ok != DialogResult.Yes) return;
        Ocupado(true);
        try
        {
            var msg = await _ativ.DesativarAsync();
            Mostrar(_ativ.VerificarLocal(false));
            txtChave.Text = "";
            // This runs after Mostrar, so the service's release message replaces Mostrar's
            // no-license status.
            Msg(msg, Theme.Success);
        }
        catch (ErroAtivacao e) { Msg(e.Message, Theme.Danger); }
        finally { Ocupado(false); }
    }

    /// <summary>
    /// Every status update goes through here, setting the colour before the text.
    /// </summary>
    private void Msg(string t, Color c)
    {
        lblStatus.ForeColor = c;
        lblStatus.Text = t;
    }
}
