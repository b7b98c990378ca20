namespace ElbeBex.UI;

/// <summary>
/// Barra de progresso TOTALMENTE arredondada (capsula), no lugar da ProgressBar padrao do Windows
/// (que e retangular). Desenha o trilho e o preenchimento com pontas circulares, suaviza (anti-aliasing)
/// e pode mostrar o percentual centralizado. Design consistente com os botoes redondos do app.
/// API compativel com o uso atual: Value (0..1), FillColor, TrackColor.
/// </summary>
public sealed class RoundProgressBar : Control
{
    private double _value; // 0..1
    public double Value
    {
        get => _value;
        set
        {
            // NaN becomes 0 and values outside 0..1 are clamped, so the fill width stays inside
            // the track.
            double v = Math.Clamp(double.IsNaN(value) ? 0 : value, 0, 1);
            // Changes under 0.0005 (0.05%) skip the repaint.
            if (Math.Abs(v - _value) < 0.0005) return; // evita redesenho no mesmo % entre avisos de progresso
            _value = v;
            Invalidate();
        }
    }

    /// <summary>Cor do trilho (parte vazia).</summary>
    public Color TrackColor { get; set; } = Theme.Border;
    /// <summary>Cor do preenchimento (progresso).</summary>
    public Color FillColor { get; set; } = Theme.Primary;
    /// <summary>Mostrar o percentual centralizado dentro da barra.</summary>
    public bool ShowPercent { get; set; } = true;

    public RoundProgressBar()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer |
                 ControlStyles.ResizeRedraw | ControlStyles.UserPaint |
                 ControlStyles.SupportsTransparentBackColor, true);
        // Transparent back color needs SupportsTransparentBackColor, set above, so the corners
        // outside the capsule show the parent.
        BackColor = Color.Transparent;
        Font = Theme.SmallFont;
        Height = 18;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias; // bordas suaves
        var rect = new Rectangle(0, 0, Width - 1, Height - 1);
        // Below 4 pixels the rounded path would degenerate, so nothing is drawn.
        if (rect.Width < 4 || rect.Height < 4) return;
        int r = rect.Height / 2; // total arredondado (tetos/capsula)

        // Trilho
        using (var track = Rounded.Path(rect, r))
        using (var brush = new SolidBrush(TrackColor))
            g.FillPath(brush, track);

        // Preenchimento (progresso) — largura proporcional; clipado no trilho arredondado.
        int fillW = (int)Math.Round(rect.Width * _value);
        // Any progress above zero is drawn at least as wide as the height, a full circle; e.g. 1%
        // of 300 would be 3 pixels, widened to 17.
        var fillRect = new Rectangle(rect.X, rect.Y, Math.Max(fillW, _value > 0 ? rect.Height : 0), rect.Height);
        if (fillRect.Width > 0)
        {
            using var fill = Rounded.Path(fillRect, r);
            using var brush = new SolidBrush(FillColor);
            g.FillPath(brush, fill);
        }

        if (!ShowPercent) return;

        // Percentual centralizado: escuro sobre o trilho; branco sobre a area preenchida.
        string txt = $"{Math.Floor(_value * 100):0}%";
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
        using var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
        var layout = new RectangleF(rect.X, rect.Y + 0.5f, rect.Width, rect.Height);
        using (var dark = new SolidBrush(Theme.Text)) g.DrawString(txt, Font, dark, layout, sf);
        if (fillRect.Width > 0)
        {
            var state = g.Save();
            // White text is clipped to the fill, so a label half over the fill shows in two
            // colors.
            g.SetClip(fillRect);
            using var light = new SolidBrush(Color.White);
            g.DrawString(txt, Font, light, layout, sf);
            g.Restore(state);
        }
    }
}
