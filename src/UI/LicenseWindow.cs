/*
 * Builds the license activation window entirely in code. A single AtivacaoEvvoTro, created from
 * the app version, backs every button. The local aplicar helper turns each verification result
 * into the Licenciado flag, the Liberar and Revalidar button states, and the status and info
 * labels. Ativar and Liberar call the service asynchronously and then refresh the view by
 * re-reading local state with VerificarLocal, while Revalidar applies its own result. The
 * obrigatorio flag only changes the title, start position and close-button caption.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using ElbeBex.Services;

namespace ElbeBex.UI;

/// <summary>
/// Janela de ativação do EvvoTro BookScan.
///
/// Toda a lógica fica em <see cref="AtivacaoEvvoTro"/>; aqui só há janela e botões.
/// </summary>
public sealed class LicenseWindow : Window
{
    /// <summary>
    /// Shared by every handler; its stored key both prefills the text box and decides whether
    /// Liberar and Revalidar are enabled.
    /// </summary>
    private readonly AtivacaoEvvoTro _ativ;

    /// <summary>Verdadeiro se houver licença válida neste computador (vale em gestão e obrigatório).</summary>
    public bool Licenciado { get; private set; }

    /// <summary>
    /// When aviso is non-empty it replaces, in dark red, the status produced by the initial local
    /// check.
    /// </summary>
    public LicenseWindow(bool obrigatorio, string? aviso = null)
    {
        _ativ = new AtivacaoEvvoTro(AppInfo.Version);

        Title = obrigatorio ? "Ativação do EvvoTro BookScan" : "Licença do EvvoTro BookScan";
        Width = 600;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = obrigatorio ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner;

        // MaxLength 30 fits the hyphenated format, which is 27 characters (BSC, then four groups
        // of five, with four hyphens). The box is empty when no key is stored.
        var txtChave = new TextBox
        {
            Width = 520,
            FontFamily = new FontFamily("Menlo, Consolas, monospace"),
            FontSize = 17,
            MaxLength = 30,
            TextAlignment = TextAlignment.Center,
            Watermark = "BSC-XXXXX-XXXXX-XXXXX-XXXXX",
            Text = _ativ.ChaveGuardada ?? ""
        };

        var lblStatus = new TextBlock { FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap };
        var lblInfo = new TextBlock { TextWrapping = TextWrapping.Wrap };

        var btnAtivar = F.Btn("Ativar", "solid success", 130);
        var btnRevalidar = F.Btn("Revalidar", "outline", 120);
        var btnLiberar = F.Btn("Liberar este computador", "outline", 200);

        void status(string t, IBrush c)
        {
            lblStatus.Foreground = c;
            lblStatus.Text = t;
        }

        void aplicar(ResultadoVerificacao r)
        {
            // Licenciado follows r.Valida alone, even if Licenca is null and the failure branch
            // below runs.
            Licenciado = r.Valida;

            // "Liberar" e "Revalidar" só fazem sentido com licença ativada neste PC.
            var ativado = _ativ.ChaveGuardada != null;
            btnLiberar.IsEnabled = ativado;
            btnRevalidar.IsEnabled = ativado;

            if (r.Valida && r.Licenca is { } l)
            {
                status("✓ BookScan ativado neste computador", Brushes.DarkGreen);
                // The CNS part is appended only when non-empty, and RenovarAte is converted to
                // local time before formatting as dd/MM/yyyy.
                lblInfo.Text = $"Cliente: {l.ClienteNome}{(string.IsNullOrEmpty(l.ClienteCns) ? "" : $"  (CNS {l.ClienteCns})")}\n"
                             + $"Plano: {l.PlanoTexto}  •  validade: {l.ValidadeTexto}  •  até {l.Estacoes} computador(es)\n"
                             + $"Chave: …{l.ChaveFinal}  •  renovação sem internet até {l.RenovarAte.ToLocalTime():dd/MM/yyyy}";
                return;
            }
            // SemLicenca gets a fixed text in orange; any other failure shows the service's own
            // message in red.
            status(r.Situacao == Situacao.SemLicenca ? "Nenhuma licença ativada neste computador" : r.Mensagem,
                   r.Situacao == Situacao.SemLicenca ? Brushes.DarkOrange : Brushes.DarkRed);
            lblInfo.Text = "Digite a chave de ativação e clique em Ativar. É preciso estar conectado à internet.";
        }

        btnAtivar.Click += async (_, _) =>
        {
            // A null result means the key failed normalization; otherwise the normalized form is
            // written back into the box before activating.
            var chave = AtivacaoEvvoTro.NormalizarChave(txtChave.Text);
            if (chave == null) { status("Chave com erro de digitação. Confira os caracteres.", Brushes.DarkRed); return; }
            txtChave.Text = chave;

            // Disabling Ativar during the await prevents a second submission; the finally block
            // re-enables it after success or an ErroAtivacao.
            btnAtivar.IsEnabled = false;
            status("Ativando...", Brushes.Gray);
            try
            {
                await _ativ.AtivarAsync(chave);
                aplicar(_ativ.VerificarLocal()); // status definitivo após o que recebemos do portal
            }
            catch (ErroAtivacao ex)
            {
                status(ex.Message, Brushes.DarkRed);
            }
            finally
            {
                btnAtivar.IsEnabled = true;
            }
        };

        btnRevalidar.Click += async (_, _) =>
        {
            status("Conferindo a licença...", Brushes.Gray);
            // The "Conferindo" text is replaced by aplicar. For a valid but offline result, the
            // service message then overrides that status in orange.
            var r = await _ativ.RevalidarAsync();
            aplicar(r);
            if (r.Valida && r.Offline) status(r.Mensagem, Brushes.DarkOrange);
        };

        btnLiberar.Click += async (_, _) =>
        {
            // Answering "Não" returns before any service call, leaving the license and the window
            // untouched.
            if (!await Dialogs.Confirm(this, "Liberar este computador",
                    "Liberar a licença deste computador?\n\nA vaga fica livre para outro computador e o BookScan deixa de funcionar aqui até ser ativado novamente.",
                    "Sim", "Não"))
                return;
            try
            {
                // After release, the local state is re-read so both buttons disable. The key box
                // is cleared and the service's message replaces aplicar's status in green.
                var msg = await _ativ.DesativarAsync();
                aplicar(_ativ.VerificarLocal());
                txtChave.Text = "";
                status(msg, Brushes.DarkGreen);
            }
            catch (ErroAtivacao ex) { status(ex.Message, Brushes.DarkRed); }
        };

        // In mandatory mode the caption says the program will exit, but the handler only closes
        // the window.
        var btnFechar = F.Btn(obrigatorio ? "Sair do programa" : "Fechar", "outline", 150);
        btnFechar.Click += (_, _) => Close();

        var corpo = new StackPanel
        {
            Margin = new Thickness(40, 20),
            Spacing = 6,
            Children =
            {
                F.Label("Chave de ativação"),
                txtChave,
                F.Caption("Formato BSC-XXXXX-XXXXX-XXXXX-XXXXX. Letras e números; o hífen é opcional."),
                new WrapPanel
                {
                    Margin = new Thickness(0, 8, 0, 4),
                    Children = { btnAtivar, btnRevalidar, btnLiberar }
                },
                lblStatus,
                lblInfo,
                F.Caption($"Computador: {Environment.MachineName}  •  {AtivacaoEvvoTro.SistemaTexto()}")
            }
        };

        foreach (var b in new[] { btnAtivar, btnRevalidar, btnLiberar })
            b.Margin = new Thickness(0, 0, 8, 6);

        var rodape = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(28, 0, 28, 18),
            Children = { btnFechar }
        };

        Content = new ScrollViewer
        {
            Content = new StackPanel
            {
                Children =
                {
                    F.Header("Ativação do BookScan", "Informe a chave de ativação fornecida pela EvvoTro (começa com BSC-)."),
                    corpo,
                    rodape
                }
            }
        };

        // Runs the local check once so the window opens showing the current license. The aviso
        // line comes after it so the warning is not overwritten.
        aplicar(_ativ.VerificarLocal());
        if (!string.IsNullOrEmpty(aviso)) status(aviso, Brushes.DarkRed);
    }
}
