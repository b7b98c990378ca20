namespace ElbeBex.UI;

/// <summary>
/// Envolve QUALQUER conteúdo em uma área com rolagem vertical SEMPRE VISÍVEL,
/// para padronizar: as janelas têm rolagem por padrão, sem depender do tamanho
/// da janela — mesmo quando o conteúdo quase cabe. O Panel.AutoScroll só aparece
/// quando já ultrapassa, então a janela ficava no "quase cabe" (que acontece com
/// frequência) sem barra, EXIGINDO maximizar/redimensionar. Aqui a barra do nosso
/// FatScrollBar aparece (ou some) exatamente conforme o conteúdo passa do limite.
/// O conteúdo mantém a largura da área e a altura natural, com rolagem por roda
/// do mouse, pelo botão ⋮ do atalho e pelo trackpad — igual às demais janelas.
/// </summary>
public sealed class ScrollHost : Panel
{
    /// <summary>
    /// Scrollbar sits docked right; _view fills the rest, so content width always excludes the
    /// bar's 18 pixels while it is visible.
    /// </summary>
    private readonly FatScrollBar _bar;
    private readonly Panel _view;

    public Control Content { get; }

    public ScrollHost(Control content, Color back)
    {
        _bar = new FatScrollBar { Dock = DockStyle.Right, Width = 18 };
        _view = new Panel { Dock = DockStyle.Fill };
        Content = content;
        BackColor = back;
        _view.BackColor = back;
        _bar.BackColor = back;
        Controls.Add(_view);
        Controls.Add(_bar);

        content.Location = new Point(0, 0);
        _view.Controls.Add(content);

        // The bar's value is the scroll offset; content moves up by that many pixels, e.g. Value
        // 120 puts its top at -120.
        _bar.ValueChanged += (_, _) => content.Top = -_bar.Value;
        _view.Resize += (_, _) => Recalcular();
        content.SizeChanged += (_, _) => Recalcular();
        _view.MouseWheel += (_, e) => Rolar(-Math.Sign(e.Delta) * 60);
        Ligar(content);
        Recalcular();
    }

    private void Ligar(Control c)
    {
        // Valor sob entrada (seletor/numérico/barra): deixa a roda trocar o valor, como já é padrão.
        // A roda tratada não sobe aos controles pais, que rolariam de novo.
        if (c is not (ComboBox or NumericUpDown or TrackBar))
            c.MouseWheel += (_, e) => { Rolar(-Math.Sign(e.Delta) * 60); if (e is HandledMouseEventArgs h) h.Handled = true; };
        foreach (Control child in c.Controls)
            Ligar(child);
        // Controls added later also get the wheel handler, so scrolling works over content built
        // after construction.
        c.ControlAdded += (_, e) => { if (e.Control != null) Ligar(e.Control); };
    }

    public void Rolar(int delta)
    {
        // Largest useful value is Maximum - LargeChange + 1; e.g. content 900 tall (Maximum 906)
        // in a 400 view gives 507. Never negative.
        int excesso = Math.Max(0, _bar.Maximum - _bar.LargeChange + 1);
        _bar.Value = Math.Clamp(_bar.Value + delta, 0, excesso);
    }

    private void Recalcular()
    {
        // Content follows the view width but keeps its own height; changing Width can fire
        // SizeChanged and call this again.
        Content.Width = _view.ClientSize.Width;
        // Máximo cobre o conteúdo inteiro + respiro (fim sem colar) + última borda.
        _bar.Maximum = Math.Max(0, Content.Height + 6);
        _bar.LargeChange = Math.Max(1, _view.ClientSize.Height);
        // Bar appears only when content is taller than the view; when hidden, offset resets so
        // content is not left scrolled off.
        _bar.Enabled = Content.Height > _view.ClientSize.Height;
        _bar.Visible = _bar.Enabled;
        if (!_bar.Enabled) { _bar.Value = 0; Content.Top = 0; }
    }
}
