namespace ElbeBex.UI;

using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

/// <summary>
/// Paleta e tipografia da interface. Toda a UI referencia estes valores,
/// para que mudar o visual seja editar um arquivo só.
/// </summary>
public static class Theme
{
    // Paleta — acento laranja sobre azul-marinho.
    public static readonly Color Bg = Color.FromArgb(241, 245, 249);       // fundo da janela
    public static readonly Color Card = Color.White;                         // painéis
    public static readonly Color Border = Color.FromArgb(226, 232, 240);
    public static readonly Color Header = Color.FromArgb(15, 40, 80);        // faixa superior
    public static readonly Color HeaderText = Color.FromArgb(226, 232, 240);
    public static readonly Color Preview = Color.FromArgb(30, 34, 42);       // área de pré-visualização
    public static readonly Color Primary = Color.FromArgb(37, 99, 235);
    public static readonly Color Success = Color.FromArgb(22, 163, 74);
    public static readonly Color Info = Color.FromArgb(8, 145, 178);
    public static readonly Color Warning = Color.FromArgb(234, 88, 12);
    public static readonly Color Danger = Color.FromArgb(220, 38, 38);
    public static readonly Color Neutral = Color.FromArgb(71, 85, 105);
    public static readonly Color Accent = Color.FromArgb(249, 115, 22); // laranja — hover / foco
    public static readonly Color Text = Color.FromArgb(30, 41, 59);
    public static readonly Color Muted = Color.FromArgb(100, 116, 139);

    public static readonly Font BaseFont = new("Segoe UI", 9.5f);
    public static readonly Font BoldFont = new("Segoe UI Semibold", 9.5f);
    public static readonly Font TitleFont = new("Segoe UI Semibold", 11f);
    public static readonly Font SmallFont = new("Segoe UI", 8.5f);

    // ------------------------------------------------------------------
    // Botões — todos são RoundButton.
    // ------------------------------------------------------------------

    /// <summary>Botão central: cor de fundo sólida e texto branco.</summary>
    public static Button Solid(string text, Color bg, int width = 130, int height = 38)
    {
        // AutoSize with GrowAndShrink plus MinimumSize makes width and height a floor only: a
        // longer text widens the button, a short one never shrinks it below the given size. Tag
        // carries the same colour as Accent.
        return new RoundButton
        {
            Text = text,
            Accent = bg,
            Outlined = false,
            Width = width,
            Height = height,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            MinimumSize = new Size(width, height),
            Padding = new Padding(14, 0, 14, 0),
            Font = BoldFont,
            Margin = new Padding(4),
            Tag = bg,
        };
    }

    /// <summary>Botão central: borda colorida e fundo branco.</summary>
    public static Button Outline(string text, Color color, int width = 130, int height = 38)
    {
        return new RoundButton
        {
            Text = text,
            Accent = color,
            Outlined = true,
            Width = width,
            Height = height,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            MinimumSize = new Size(width, height),
            Padding = new Padding(14, 0, 14, 0),
            Font = BoldFont,
            Margin = new Padding(4),
            Tag = color,
        };
    }

    /// <summary>Botão pequeno de ferramenta (barra da pré-visualização etc.).</summary>
    public static Button Tool(string text, Color bg, int width = 110)
    {
        // The cast always holds because Solid builds a RoundButton, and Radius exists only on
        // RoundButton.
        var b = (RoundButton)Solid(text, bg, width, 32);
        b.Radius = 8;
        b.Padding = new Padding(10, 0, 10, 0);
        return b;
    }

    /// <summary>Rótulo de seção dentro de um painel.</summary>
    public static Label SectionTitle(string text)
    {
        return new Label
        {
            Text = text,
            Font = TitleFont,
            ForeColor = Header,
            AutoSize = true,
            Margin = new Padding(0, 12, 0, 6),
        };
    }

    /// <summary>Rótulo de campo (texto menor, cor discreta).</summary>
    public static Label Caption(string text)
    {
        return new Label
        {
            Text = text,
            Font = SmallFont,
            ForeColor = Muted,
            AutoSize = true,
        };
    }

    /// <summary>Painel "card" branco com borda, no lugar de GroupBox.</summary>
    public static Panel CardPanel()
    {
        return new RoundPanel { Padding = new Padding(14) };
    }

    /// <summary>Arredonda um controle inteiro (região).</summary>
    public static void Round(Control c, int radius = 10)
    {
        // A zero-sized control gets no new region and keeps the previous one. The old Region is
        // disposed before it is replaced, since each resize would otherwise leave one GDI region
        // behind.
        void ApplyRegion()
        {
            if (c.Width <= 0 || c.Height <= 0)
                return;
            using GraphicsPath path = Rounded.Path(new Rectangle(0, 0, c.Width, c.Height), radius);
            c.Region?.Dispose();
            c.Region = new Region(path);
        }

        // The handler is never removed, so calling Round twice on one control attaches two
        // handlers.
        c.Resize += (_, _) => ApplyRegion();
        ApplyRegion();
    }

    /// <summary>
    /// Envolve um campo de texto em um estojo arredondado, como os
    /// cartões do celular: a borda é do painel e o TextBox fica sem borda
    /// para não aparecer um "quadradinho" dentro.
    /// </summary>
    public static Control Field(TextBox tb, int height = 32)
    {
        // The case is 18 px wider than the TextBox it wraps.
        return new RoundField(tb, height)
        {
            Width = tb.Width + 18,
        };
    }

    /// <summary>
    /// Dimensiona um diálogo para o conteúdo real, usando ClientSize.
    /// O conteúdo tem rolagem, e a área útil é limitada pela tela — assim
    /// nada corta em janela pequena (ex.: notebook a 125%).
    /// </summary>
    public static void FitDialog(Form dlg, Control head, Control body, Control foot, int width)
    {
        dlg.AutoSize = false;
        dlg.AutoScaleMode = AutoScaleMode.Dpi;

        var docked = new Panel
        {
            Dock = DockStyle.Fill,
            AutoScroll = true,
            BackColor = Theme.Card,
        };
        // The body stays undocked at the origin, so its own height drives the panel's AutoScroll.
        body.Location = new Point(0, 0);
        docked.Controls.Add(body);

        head.Dock = DockStyle.Top;
        foot.Dock = DockStyle.Bottom;
        // WinForms docks controls in reverse order of the Controls collection. Head and foot are
        // added last, so they are placed first, and the Fill panel takes what remains between
        // them.
        dlg.Controls.Add(docked);
        dlg.Controls.Add(foot);
        dlg.Controls.Add(head);

        dlg.Load += (_, _) =>
        {
            // Forces layout so body.Height reflects its content before it is measured.
            body.PerformLayout();
            int h = head.Height + body.Height + foot.Height;
            // ClientSize excludes the title bar and frame, so 60 px of the working area is kept
            // back for them.
            int area = Screen.FromControl(dlg).WorkingArea.Height - 60;
            int client = Math.Min(h, area);
            // When content is taller than the area, the width grows by one scroll-bar width so the
            // bar does not cover content. For example, with h 900 and area 700, the client is 700
            // high and width + 17 wide on a 17 px bar.
            dlg.ClientSize = new Size(width + (h > area ? SystemInformation.VerticalScrollBarWidth : 0), client);
            // The width is fixed at the fitted width as a minimum, and the height may shrink to
            // 320 px (or less if the dialog is already smaller).
            dlg.MinimumSize = new Size(dlg.Width, Math.Min(dlg.Height, 320));
        };
    }

    /// <summary>Clareia ou escurece uma cor (0–1), para hover/seleção.</summary>
    public static Color Lighten(Color c, float f)
    {
        // f runs 0–1: 0 leaves the colour unchanged and 1 gives white. For example, R 37 with f
        // 0.5 gives 37 + 218·0.5 = 146. Outside that range a channel leaves 0–255 and
        // Color.FromArgb throws. Alpha is kept.
        return Color.FromArgb(
            c.A,
            (int)(c.R + ((255 - c.R) * f)),
            (int)(c.G + ((255 - c.G) * f)),
            (int)(c.B + ((255 - c.B) * f)));
    }

    /// <summary>
    /// Darkens by scaling each channel. f 0 leaves the colour unchanged and 1 gives black; for
    /// example, R 220 with f 0.25 gives 165. Alpha is kept and f must stay within 0–1.
    /// </summary>
    public static Color Darken(Color c, float f)
    {
        return Color.FromArgb(
            c.A,
            (int)(c.R * (1 - f)),
            (int)(c.G * (1 - f)),
            (int)(c.B * (1 - f)));
    }
}
