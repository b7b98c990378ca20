namespace ElbeBex.UI;

/// <summary>Mini-app de opções (barra lateral direita).
/// O conteúdo se reorganiza conforme a largura do painel.</summary>
public sealed class OptionsPanel : Panel
{
    public const int Gap = 12;   // respiro entre elementos
    public const int Side = 10;  // margem lateral dos blocos

    private readonly List<OptionCard> _cards = new();
    private readonly Label _title = new() { Text = "Opções", Font = Theme.TitleFont, ForeColor = Theme.Header, AutoSize = true };
    private readonly Label _hint = Theme.Caption("arraste a borda direita para ajustar a largura");
    private readonly Control _hideButton;
    /// <summary>
    /// Starting at -1 guarantees that the first resize runs Arrange.
    /// </summary>
    private int _lastWidth = -1;
    private bool _arranging;

    public OptionsPanel(Control hideButton)
    {
        _hideButton = hideButton;
        BackColor = Theme.Bg;
        DoubleBuffered = true;
        Controls.Add(_title);
        Controls.Add(_hideButton);
        Controls.Add(_hint);
    }

    public OptionCard AddCard(string title)
    {
        var c = new OptionCard(title);
        _cards.Add(c);
        Controls.Add(c);
        return c;
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        // re-entrante: posicionar um card redimensiona este painel, que redisparariam o
        // layout — e o `y` de cada ciclo ficaria defasado, desalinhando os cards da pilha.
        if (Width != _lastWidth) Arrange();
    }

    protected override void OnVisibleChanged(EventArgs e)
    {
        base.OnVisibleChanged(e);
        // Arrange skips a hidden panel, so it runs once the panel (or its form) is shown.
        if (Visible) Arrange();
    }

    /// <summary>Reorganiza os cards no tamanho atual do painel e ajusta as próprias dimensões.</summary>
    public void Arrange()
    {
        // Setting Height at the end resizes this panel and re-enters OnResize. The flag stops the
        // nested pass, and a zero width (collapsed panel) is skipped, as is a hidden panel, whose
        // cards would all read Visible = false.
        if (_arranging || Width <= 0 || !Visible) return;
        _arranging = true;
        try
        {
        _lastWidth = Width;
        // Leaves Side (10) on each side. Below 180 px the content stays 160 wide and overflows
        // instead of squeezing.
        var w = Math.Max(160, Width - 20);
        var y = 8;

        var hbSize = TextRenderer.MeasureText(_hideButton.Text, _hideButton.Font);
        // Adds 34 px of padding around the measured text, but never lets the button exceed the
        // content width.
        _hideButton.Size = new Size(Math.Min(w, hbSize.Width + 34), 32);
        _title.Location = new Point(Gap, y + 4);
        // Title and button share one row when they fit; otherwise the button drops below the
        // title, left-aligned.
        if (_title.Width + Gap + _hideButton.Width <= w)
        {
            _hideButton.Location = new Point(Side + w - _hideButton.Width, y);
            y += Math.Max(_title.Height + 8, _hideButton.Height) + 2;
        }
        else
        {
            y += _title.Height + Side;
            _hideButton.Location = new Point(Side, y);
            y += _hideButton.Height + 6;
        }
        _hint.MaximumSize = new Size(w, 0);
        _hint.Location = new Point(Gap, y);
        y += _hint.Height + Side;

        foreach (var c in _cards)
        {
            // Hidden cards take no vertical space and leave no gap.
            if (!c.Visible) continue;
            c.Location = new Point(Side, y);
            c.Arrange(w);
            y += c.Height + Gap;
        }
        // The panel's height always follows its content, 4 px below the last gap.
        Height = y + 4;
        }
        finally { _arranging = false; }
    }
}
