namespace ElbeBex.UI;

/// <summary>
/// Barra de ações com dois modos de OCUPAÇÃO:
///  • Expandida (padrão): os botões quebram em linhas sob a imagem, como na aba Scanner.
///  • Recolhida: UMA LINHA — os botões são rolados na HORIZONTAL quando sobram, liberando a tela
///    para a imagem. O botão ▾ expande e o ▴ recolhe.
/// Abaixo de LarguraMinima ou com a janela minimizada, o layout atual é mantido; ao restaurar a janela
/// de maximizada, a barra se reorganiza.
/// </summary>
public sealed partial class CollapsibleBar : Panel
{
    private readonly System.Windows.Forms.FlowLayoutPanel _flow;
    private readonly Panel _view = new();
    private readonly FatScrollBar _hbar = new() { Horizontal = true, Height = 12 };
    private readonly RoundButton _toggle = new()
    {
        Outlined = true, Accent = Theme.Neutral, Radius = 8, Font = Theme.BoldFont,
        Size = new Size(34, 32), AutoSize = false, Padding = Padding.Empty
    };
    private readonly ToolTip _tip = new();
    private bool _collapsed;
    private bool _arranging;
    /// <summary>
    /// Arrange returns early below this width, so the last layout stays in place.
    /// </summary>
    private const int LarguraMinima = 240; // abaixo disso, não reorganiza

    /// <summary>true = uma linha + roda horizontal; false = multi-linha sob a imagem.</summary>
    public bool Collapsed
    {
        get => _collapsed;
        // Assigning the same value does nothing and raises no event.
        set { if (_collapsed == value) return; _collapsed = value; Arrange(); CollapsedChanged?.Invoke(this, EventArgs.Empty); }
    }
    public event EventHandler? CollapsedChanged;

    private Form? _janela;                        // janela dona, para reagir a maximizar/restaurar
    private FormWindowState _estadoAnterior = FormWindowState.Normal;

    /// <param name="flow">painel de fluxo com os botões: aqui ele vira subcontrole deste.</param>
    public CollapsibleBar(System.Windows.Forms.FlowLayoutPanel flow, Color back)
    {
        _flow = flow;
        BackColor = back;
        _view.BackColor = back;
        _hbar.BackColor = back;
        flow.Dock = DockStyle.None;
        flow.AutoSize = true;
        _flow.AutoSizeMode = AutoSizeMode.GrowAndShrink; // cresce na VERTICAL conforme há menos largura para quebrar linhas
        flow.Location = Point.Empty;
        _view.Controls.Add(flow);
        Controls.Add(_view);
        Controls.Add(_hbar);
        Controls.Add(_toggle);

        _toggle.Click += (_, _) => Collapsed = !Collapsed;
        _hbar.ValueChanged += (_, _) => _flow.Left = -_hbar.Value;
        _view.MouseWheel += (_, e) => Rolar(-Math.Sign(e.Delta) * 80);
        LigarRoda(flow);
        Resize += (_, _) => Arrange();
        // SizeChanged fired by Arrange's own MaximumSize/MinimumSize changes is ignored through
        // _arranging, avoiding recursion.
        flow.SizeChanged += (_, _) => { if (!_arranging) Arrange(); };
        HandleCreated += (_, _) => LigarJanela();
        ParentChanged += (_, _) => LigarJanela();
        Arrange();
    }

    /// <summary>
    /// Liga esta barra à janela dona, para reorganizar ao restaurar a janela de maximizada.
    /// </summary>
    private void LigarJanela()
    {
        var janela = FindForm();
        // Runs on both HandleCreated and ParentChanged; the reference check keeps the Resize
        // handler from being attached twice to the same form.
        if (janela == null || ReferenceEquals(janela, _janela)) return;
        // Detach from the old form when the bar moves to another one.
        if (_janela != null) _janela.Resize -= JanelaResize;
        _janela = janela;
        _estadoAnterior = janela.WindowState;
        janela.Resize += JanelaResize;
    }

    private void JanelaResize(object? sender, EventArgs e)
    {
        if (_janela == null) return;
        var atual = _janela.WindowState;
        // Only a change out of Maximized counts; every other Resize just updates the remembered
        // state.
        bool restaurou = _estadoAnterior == FormWindowState.Maximized && atual != FormWindowState.Maximized;
        _estadoAnterior = atual;
        if (!restaurou || !IsHandleCreated) return;
        // Deferred so the form finishes its own restore layout before the bar and its ancestors
        // are laid out again.
        BeginInvoke(() =>
        {
            Arrange();
            for (var parent = Parent; parent != null; parent = parent.Parent)
                parent.PerformLayout();
            _janela?.Invalidate(true);
        });
    }

    /// <summary>A barra SEMPRE usa a largura disponível — não segue o preferido do conteúdo (senão o recolhido "encolhia").</summary>
    public override Size GetPreferredSize(Size proposedSize) => new(Math.Max(Width, proposedSize.Width), Height);

    private void LigarRoda(Control c)
    {
        // In expanded mode the wheel event is left to the parent; only the collapsed row scrolls
        // sideways.
        c.MouseWheel += (_, e) => { if (_collapsed) Rolar(-Math.Sign(e.Delta) * 80); };
        foreach (Control child in c.Controls) LigarRoda(child);
        c.ControlAdded += (_, e) => { if (e.Control != null) LigarRoda(e.Control); };
    }

    private void Rolar(int delta)
    {
        if (!_collapsed || !_hbar.Visible) return;
        _hbar.Value = Math.Clamp(_hbar.Value + delta, 0, _hbar.MaxValue);
    }

    /// <summary>Reorganiza o fluxo e a altura da barra conforme o modo e a largura atual.</summary>
    public void Arrange()
    {
        if (_arranging) return;
        // A minimized form can report a tiny width, so rearranging then would wrap the buttons
        // into a column.
        if (Width < LarguraMinima || JanelaMinimizada) return; // estreita demais ou minimizada: mantém o layout atual
        _arranging = true;
        try
        {
            // E.g. toggle 34 wide gives reserve 42; at Width 600 the flow gets 558, and never less
            // than 100.
            int reserva = _toggle.Width + 8;          // espaco do botao expandir sempre reservado a direita
            int util = Math.Max(100, Width - reserva); // nunca chegar ao lado do botao
            _toggle.Text = _collapsed ? "▾" : "▴";
            _tip.SetToolTip(_toggle, _collapsed ? "Expandir: mostrar todos os botões" : "Recolher em uma linha (mais espaço para a imagem)");
            if (!_collapsed)
            {
                _flow.WrapContents = true;
                // Equal minimum and maximum width fix the flow at util, so AutoSize grows it only
                // in height as buttons wrap.
                _flow.MaximumSize = new Size(util, 0);
                _flow.MinimumSize = new Size(util, 0);
                var ps = _flow.GetPreferredSize(new Size(util, 0));
                _flow.Location = Point.Empty;
                _view.Bounds = new Rectangle(0, 0, util, ps.Height);
                _hbar.Visible = false;
                Height = ps.Height;
            }
            else
            {
                _flow.WrapContents = false;
                // Empty limits let the flow take its single-row natural width, which can exceed
                // util.
                _flow.MaximumSize = Size.Empty;
                _flow.MinimumSize = Size.Empty;
                var ps = _flow.GetPreferredSize(Size.Empty);
                bool estoura = ps.Width > util;
                _view.Bounds = new Rectangle(0, 0, util, ps.Height);
                _hbar.Visible = estoura;
                _hbar.Bounds = new Rectangle(4, ps.Height, util - 8, _hbar.Height);
                // Maximum is the full row width and LargeChange the visible width, so MaxValue
                // covers only the hidden part.
                _hbar.Maximum = ps.Width;
                _hbar.LargeChange = util;
                // When everything fits, the row returns to the left edge.
                if (!estoura) _hbar.Value = 0;
                _flow.Left = -_hbar.Value;
                // The bar adds its height plus 2 only when the row overflows.
                Height = ps.Height + (estoura ? _hbar.Height + 2 : 0);
            }
            _toggle.Location = new Point(Width - _toggle.Width - 6, 6);
            // Pede novo leiaute ao pai para acompanhar a nova altura da barra.
            // The parent is told to lay out again so it follows the new bar height.
            Parent?.PerformLayout();
        }
        finally { _arranging = false; }
    }
}
