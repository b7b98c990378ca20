/*
 * Small factory helpers that build Avalonia controls with the app's usual fonts, margins and style
 * classes, plus a digits-only filter for text boxes. Each helper returns the control it built, so
 * calls can nest directly inside layout code.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace ElbeBex.UI;

/// <summary>Utilidades de construção de UI.</summary>
internal static class F
{
    /// <summary>
    /// Caption and Title only add a style class, so their look comes from whatever style matches
    /// "caption" or "title".
    /// </summary>
    public static TextBlock Caption(string t) { var tb = new TextBlock { Text = t }; tb.Classes.Add("caption"); return tb; }
    public static TextBlock Title(string t) { var tb = new TextBlock { Text = t }; tb.Classes.Add("title"); return tb; }
    public static TextBlock Label(string t) => new() { Text = t, FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 8, 0, 3) };
    /// <summary>
    /// The class string is split on spaces, so "solid success" adds two style classes.
    /// </summary>
    public static Button Btn(string text, string cls, double minW = 100) { var b = new Button { Content = text, MinWidth = minW }; foreach (var c in cls.Split(' ')) b.Classes.Add(c); return b; }
    public static StackPanel Row(params Control[] items) { var s = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 }; foreach (var c in items) s.Children.Add(c); return s; }

    /// <summary>Cabeçalho de página/janela com título + subtítulo (azul escuro).</summary>
    public static Border Header(string title, string sub) => new()
    {
        Background = new SolidColorBrush(Color.Parse("#0F2850")), Padding = new Thickness(22, 14),
        Child = new StackPanel { Children = {
            new TextBlock { Text = title, FontSize = 18, FontWeight = FontWeight.SemiBold, Foreground = Brushes.White },
            new TextBlock { Text = sub, FontSize = 11.5, Foreground = new SolidColorBrush(Color.Parse("#E2E8F0")) },
        } }
    };

    /// <summary>Filtra só dígitos do TextBox.</summary>
    public static TextBox DigitsOnly(TextBox tb)
    {
        tb.TextChanged += (_, _) =>
        {
            // Keeps only digits, so typing into "12a3" leaves "123". Writing Text back raises
            // TextChanged again, but the second pass finds nothing to strip and stops. The caret
            // then moves to the end.
            var clean = new string((tb.Text ?? "").Where(char.IsDigit).ToArray());
            if (clean != tb.Text) { tb.Text = clean; tb.CaretIndex = clean.Length; }
        };
        return tb;
    }
}
