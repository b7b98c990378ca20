namespace ElbeBex.UI;

/// <summary>Pilha vertical que organiza os filhos de cima para baixo (com a margem de cada um) e ajusta a própria altura. Rótulos marcados com Tag "wrap" são reajustados à largura disponível.</summary>
public sealed class VStack : Panel
{
    public int Spacing { get; set; } = 8;

    public VStack()
    {
        BackColor = Theme.Card;
    }

    /// <summary>
    /// Children are stacked in Controls order. Hidden children take no space, and each child keeps
    /// its own height but gets the full inner width.
    /// </summary>
    protected override void OnLayout(LayoutEventArgs levent)
    {
        base.OnLayout(levent);
        int y = Padding.Top;
        foreach (Control c in Controls)
        {
            if (!c.Visible) continue;
            int w = Math.Max(10, ClientSize.Width - Padding.Horizontal - c.Margin.Horizontal);
            c.SetBounds(Padding.Left + c.Margin.Left, y + c.Margin.Top, w, c.Height);
            // Only non-AutoSize labels tagged "wrap" are resized, measured with word wrapping at
            // the assigned width.
            if (c is Label lab && !lab.AutoSize && lab.Tag as string == "wrap")
            {
                var sz = TextRenderer.MeasureText(lab.Text, lab.Font, new Size(w, int.MaxValue), TextFormatFlags.WordBreak);
                lab.Height = sz.Height + 2;
            }
            y = c.Bottom + c.Margin.Bottom + Spacing;
        }
        // Removes the trailing Spacing, added only after a visible child. With none, the height
        // is Padding.Top + Padding.Bottom.
        int h = (y > Padding.Top ? y - Spacing : y) + Padding.Bottom;
        if (Height != h) Height = h;
    }
}
