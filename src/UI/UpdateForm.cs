/*
 * Offers the update described by an `UpdateClient.Info` in a fixed-width dialog made of a header,
 * a body and a button row. "Atualizar" downloads the installer with a progress bar, launches it,
 * then sets `Instalando` and closes with `DialogResult.OK`. "Ignorar" stores the published version
 * as skipped in the settings and saves them, and "Depois" just closes. Both "Depois" and closing
 * the form cancel a download in progress through `_cts`. The caller reads `Instalando` to know
 * whether the installer was started.
 */
using System.ComponentModel;

namespace ElbeBex.UI;

/// <summary>Pergunta sobre uma versão nova publicada. Baixa o instalador e aplica;
/// "Ignorar" descarta só esta versão, "Depois" só fecha.</summary>
public sealed class UpdateForm : Form
{
    /// <summary>
    /// A single width shared by every panel. The bar's W - 64 matches the body's 32-pixel left and
    /// right padding.
    /// </summary>
    private const int W = 520;

    private readonly Settings _s;
    private readonly Services.UpdateClient.Info _info;
    /// <summary>
    /// The bar stays hidden until a download starts, and is hidden again when an attempt ends
    /// without installing.
    /// </summary>
    private readonly ProgressBar _barra = new()
    {
        Width = W - 64,
        Height = 10,
        Visible = false,
        Style = ProgressBarStyle.Continuous
    };
    /// <summary>
    /// A maximum height of 0 caps only the width, so long status messages wrap onto more lines
    /// instead of widening the dialog.
    /// </summary>
    private readonly Label _status = new()
    {
        AutoSize = true,
        MaximumSize = new Size(W - 80, 0),
        Font = Theme.SmallFont,
        ForeColor = Theme.Muted
    };
    private readonly Button _btnAtualizar;
    private readonly Button _btnDepois;
    private readonly Button _btnIgnorar;
    /// <summary>
    /// A new source is created for each update attempt; it stays null until the first attempt,
    /// which is why the cancel calls are null-conditional.
    /// </summary>
    private CancellationTokenSource? _cts;

    /// <summary>
    /// Becomes true only after the installer has been launched. It also keeps the buttons disabled
    /// in the `finally` block.
    /// </summary>
    public bool Instalando { get; private set; }

    public UpdateForm(Settings s, Services.UpdateClient.Info info)
    {
        _s = s;
        _info = info;
        Text = "Atualização do EvvoTro BookScan";
        StartPosition = FormStartPosition.CenterParent;
        BackColor = Theme.Bg;
        Font = Theme.BaseFont;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;

        var cab = new Panel { BackColor = Theme.Header, Width = W, Height = 76 };
        cab.Controls.Add(new Label
        {
            Text = "Nova versão disponível", Font = new Font("Segoe UI Semibold", 15), ForeColor = Color.White,
            AutoSize = true, Location = new Point(24, 14)
        });
        cab.Controls.Add(new Label
        {
            Text = $"EvvoTro BookScan {info.Publicada}  •  você está na {info.Atual}", Font = Theme.SmallFont,
            ForeColor = Theme.HeaderText, AutoSize = true, Location = new Point(25, 46)
        });

        var corpo = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink, Width = W, BackColor = Theme.Card,
            Padding = new Padding(32, 18, 32, 18), MinimumSize = new Size(W, 0), MaximumSize = new Size(W, 0)
        };
        corpo.Controls.Add(new Label
        {
            Text = "O BookScan vai baixar o instalador da nova versão, fechar e reabrir já atualizado. " +
                   "Livros, configurações e a licença são mantidos.",
            AutoSize = true, MaximumSize = new Size(W - 64, 0), Margin = new Padding(0, 0, 0, 12)
        });
        _barra.Margin = new Padding(0, 4, 0, 6);
        corpo.Controls.Add(_barra);
        corpo.Controls.Add(_status);

        _btnAtualizar = Theme.Solid("Atualizar agora", Theme.Success, 150, 38);
        _btnDepois = Theme.Outline("Depois", Theme.Neutral, 100, 38);
        _btnIgnorar = Theme.Outline("Ignorar esta versão", Theme.Neutral, 160, 38);
        var botoes = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.RightToLeft, Width = W, Height = 72,
            Padding = new Padding(24, 14, 24, 16), BackColor = Theme.Bg, WrapContents = false
        };
        // With right-to-left flow the first control added sits rightmost, so "Atualizar agora"
        // ends up at the right edge.
        botoes.Controls.AddRange([_btnAtualizar, _btnDepois, _btnIgnorar]);

        Theme.FitDialog(this, cab, corpo, botoes, W);
        // Pressing Enter starts the update.
        AcceptButton = _btnAtualizar;

        // Cancelling before closing stops any running download. `FormClosing` cancels again, which
        // has no further effect on an already cancelled token.
        _btnDepois.Click += (_, _) => { _cts?.Cancel(); Close(); };
        // The skipped version is persisted before closing, so it outlasts this dialog.
        _btnIgnorar.Click += (_, _) => { _s.UpdateSkipVersion = _info.Publicada; _s.Save(); Close(); };
        // The handler awaits `Atualizar`, which catches its own exceptions and reports them in the
        // status label.
        _btnAtualizar.Click += async (_, _) => await Atualizar();
        FormClosing += (_, _) => _cts?.Cancel();
    }

    private async Task Atualizar()
    {
        // Se um instalador anterior ainda está rodando, não baixa nem inicia outro por cima.
        if (Services.UpdateClient.InstaladorEmAndamento())
        {
            _status.ForeColor = Theme.Warning;
            _status.Text = "Já há uma instalação em andamento. Aguarde terminar — o BookScan reabre " +
                "sozinho. Se ela travou, feche o instalador no Gerenciador de Tarefas e tente de novo.";
            return;
        }
        // Only "Atualizar" and "Ignorar" are disabled, leaving "Depois" available to cancel the
        // download.
        _btnAtualizar.Enabled = _btnIgnorar.Enabled = false;
        _status.ForeColor = Theme.Muted;
        _cts = new CancellationTokenSource();
        try
        {
            _barra.Visible = true;
            _status.Text = "Baixando o instalador...";
            // Progress callbacks run on the UI thread that created this object, so they update the
            // controls directly. For example, 5,242,880 of 20,971,520 bytes gives 5,242,880 * 100
            // / 20,971,520 = 25 and the text "5.0 de 20.0 MB". The clamp keeps the bar within
            // 0..100, and a total of 0 or less is treated as an unknown size.
            var progresso = new Progress<(long baixado, long total)>(p =>
            {
                if (p.total > 0)
                {
                    _barra.Value = (int)Math.Clamp(p.baixado * 100 / p.total, 0, 100);
                    _status.Text = $"Baixando... {p.baixado / 1048576.0:0.0} de {p.total / 1048576.0:0.0} MB";
                }
                else
                {
                    _status.Text = $"Baixando... {p.baixado / 1048576.0:0.0} MB";
                }
            });
            var arquivo = await new Services.UpdateClient(_s).BaixarInstaladorAsync(_info, progresso, _cts.Token);

            _status.Text = "Iniciando o instalador — confirme a permissão do Windows. " +
                           "O BookScan fecha e reabre sozinho ao terminar.";
            // Success is recorded only after this call returns, so a denied permission prompt
            // leaves the dialog open for another try.
            Services.UpdateClient.RodarInstaladorWindows(arquivo);
            Instalando = true;
            DialogResult = DialogResult.OK;
            Close();
        }
        catch (OperationCanceledException)
        {
            // The status colour stays muted, since a cancellation is not shown as an error.
            _status.Text = "Download cancelado.";
        }
        catch (Win32Exception)
        {
            // Usuário cancelou o prompt de permissão do Windows (UAC).
            _status.Text = "A permissão do Windows foi negada. A atualização não foi instalada.";
        }
        catch (IOException)
        {
            // O arquivo do instalador está preso por outra instalação ainda aberta.
            _status.ForeColor = Theme.Danger;
            _status.Text = "O arquivo do instalador está em uso por outra instalação. Aguarde ela terminar " +
                "ou reinicie o computador e tente de novo.";
        }
        catch (Exception ex)
        {
            // Any other failure shows the exception message in the danger colour.
            _status.ForeColor = Theme.Danger;
            _status.Text = "Falha: " + ex.Message;
        }
        finally
        {
            // Se o Setup abriu, o BookScan vai fechar — não reabilita os botões à toa.
            if (!Instalando)
            {
                // The buttons are re-enabled for a retry, and the bar is hidden until the next
                // download.
                _btnAtualizar.Enabled = _btnIgnorar.Enabled = true;
                _barra.Visible = false;
            }
        }
    }
}
