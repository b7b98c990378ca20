/*
 * Builds modal dialogs in code over an Avalonia owner window, and wraps the owner's storage
 * provider for folder, file-open and file-save pickers. Info, Confirm and YesNoCancel all go
 * through Ask, which shows one button per label/answer pair and returns the answer of the clicked
 * button. Each dialog keeps its result in a local variable that a click handler sets just before
 * closing the window. The method awaits ShowDialog until the window closes, so closing it any
 * other way returns the variable's starting value. The pickers turn storage items into local paths
 * and yield null or drop items that have no local path.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Interactivity;

namespace ElbeBex.UI;

/// <summary>
/// Diálogos modais com botões sólidos coloridos.
/// </summary>
public static class Dialogs
{
    /// <summary>Aviso simples com OK.</summary>
    public static async Task Info(Window owner, string title, string message, bool isError = false)
    {
        // Uses a single button mapped to Yes and discards the answer, so closing the window from
        // its title bar completes the call the same way.
        await Ask(owner, title, message, new[] { ("OK", Answer.Yes) }, isError);
    }

    public static async Task<bool> Confirm(Window owner, string title, string message, string yes = "Sim", string no = "Não")
    {
        var r = await Ask(owner, title, message, new[] { (yes, Answer.Yes), (no, Answer.No) });
        // A window closed without a click leaves Cancel, which this method reports as false, just
        // like No.
        return r == Answer.Yes;
    }

    public static async Task<Answer> YesNoCancel(Window owner, string title, string message, string yes = "Sim", string no = "Não")
    {
        // Cancel is also what Ask returns when the window is closed without any button, so callers
        // cannot tell the two apart.
        return await Ask(owner, title, message, new[] { (yes, Answer.Yes), (no, Answer.No), ("Cancelar", Answer.Cancel) });
    }

    public static async Task<Answer> Ask(Window owner, string title, string message, (string, Answer)[] buttons, bool error = false)
    {
        // Starting value that is returned when the dialog closes without a button click.
        var result = Answer.Cancel;
        var dlg = new Window
        {
            Title = title, Width = 460, SizeToContent = SizeToContent.Height,
            CanResize = false, WindowStartupLocation = WindowStartupLocation.CenterOwner, ShowInTaskbar = false
        };
        var panel = new StackPanel { Margin = new Thickness(22), Spacing = 16 };
        panel.Children.Add(new TextBlock
        {
            Text = message, TextWrapping = Avalonia.Media.TextWrapping.Wrap, FontSize = 13.5,
            Foreground = error ? Brushes.DarkRed : Brushes.Black
        });
        var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right, Spacing = 8 };
        var first = true;
        foreach (var (label, value) in buttons)
        {
            var btn = new Button { Content = label, MinWidth = 90 };
            // Only the first button is solid and the rest are outlined; for example, Confirm's
            // "Sim" is solid and "Não" is outlined.
            btn.Classes.Add(first ? "solid" : "outline");
            // The first button's colour depends on its answer: Yes gives "primary" and anything
            // else gives "neutral", so Info's lone OK is solid primary.
            if (first) btn.Classes.Add(value == Answer.Yes ? "primary" : "neutral");
            // Each iteration declares a fresh deconstructed value, so each lambda captures its own
            // answer rather than the last one in the loop.
            btn.Click += (_, _) => { result = value; dlg.Close(); };
            row.Children.Add(btn);
            first = false;
        }
        panel.Children.Add(row);
        dlg.Content = panel;
        // Resumes only after the window closes, by which time a click handler may have set result.
        await dlg.ShowDialog(owner);
        return result;
    }

    /// <summary>ComboBox de opções + Confirmar/Cancelar. Devolve o índice ou -1.</summary>
    public static async Task<int> Choose(Window owner, string title, string prompt, IList<string> options, int selected = 0)
    {
        var result = -1;
        var dlg = new Window { Title = title, Width = 460, SizeToContent = SizeToContent.Height, CanResize = false, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        // Clamps the requested index into the list's range. With 3 options and selected 7 the
        // index becomes 2. For an empty list the upper bound is Max(0, -1) = 0.
        var cb = new ComboBox { ItemsSource = options, SelectedIndex = Math.Clamp(selected, 0, Math.Max(0, options.Count - 1)), HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch };
        var ok = new Button { Content = "Confirmar", MinWidth = 100 };
        ok.Classes.Add("solid"); ok.Classes.Add("success");
        var no = new Button { Content = "Cancelar", MinWidth = 100 };
        no.Classes.Add("outline");
        // Reads the index held when the button is clicked, so a selection the user changed wins
        // over the initial one.
        ok.Click += (_, _) => { result = cb.SelectedIndex; dlg.Close(); };
        no.Click += (_, _) => dlg.Close();
        var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right, Spacing = 8 };
        row.Children.Add(ok);
        row.Children.Add(no);
        var panel = new StackPanel { Margin = new Thickness(22), Spacing = 12 };
        panel.Children.Add(new TextBlock { Text = prompt, FontWeight = FontWeight.DemiBold });
        panel.Children.Add(cb);
        panel.Children.Add(row);
        dlg.Content = panel;
        await dlg.ShowDialog(owner);
        return result;
    }

    /// <summary>NumericUpDown. Devolve o número ou null se cancelado.</summary>
    public static async Task<int?> AskNumber(Window owner, string title, string prompt, int min, int max, int value, string? hint = null)
    {
        int? result = null;
        var dlg = new Window { Title = title, Width = 420, SizeToContent = SizeToContent.Height, CanResize = false, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        // The control works with decimals; FormatString "0" shows whole numbers only.
        var nud = new NumericUpDown { Minimum = min, Maximum = max, Value = value, Increment = 1, FormatString = "0", Width = 140, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left };
        var ok = new Button { Content = "Mover", MinWidth = 100 };
        ok.Classes.Add("solid"); ok.Classes.Add("primary");
        var cancel = new Button { Content = "Cancelar", MinWidth = 100 };
        cancel.Classes.Add("outline");
        // Value is nullable, so an emptied box falls back to the initial value, and the int cast
        // drops any fractional part.
        ok.Click += (_, _) => { result = (int)(nud.Value ?? value); dlg.Close(); };
        cancel.Click += (_, _) => dlg.Close();
        var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right, Spacing = 8 };
        // Cancel is added first, so here the confirming button sits on the right, the reverse of
        // Ask's order.
        row.Children.Add(cancel);
        row.Children.Add(ok);
        var panel = new StackPanel { Margin = new Thickness(22), Spacing = 10 };
        panel.Children.Add(new TextBlock { Text = prompt, TextWrapping = Avalonia.Media.TextWrapping.Wrap, FontWeight = FontWeight.DemiBold });
        panel.Children.Add(nud);
        if (hint != null) panel.Children.Add(new TextBlock { Text = hint, FontSize = 12, Foreground = Brushes.Gray });
        panel.Children.Add(row);
        dlg.Content = panel;
        // Focus moves to the number box once the window has opened, so the user can type at once.
        dlg.Opened += (_, _) => nud.Focus();
        await dlg.ShowDialog(owner);
        return result;
    }

    /// <summary>Escolha da pasta de destino.</summary>
    public static async Task<string?> PickFolder(Window owner, string title, string? start = null)
    {
        var opts = new FolderPickerOpenOptions { Title = title, AllowMultiple = false };
        // The start folder is used only when it is non-empty and exists on disk; otherwise the
        // picker picks its own location.
        if (!string.IsNullOrEmpty(start) && Directory.Exists(start))
            opts.SuggestedStartLocation = await owner.StorageProvider.TryGetFolderFromPathAsync(start);
        var r = await owner.StorageProvider.OpenFolderPickerAsync(opts);
        // Only the first folder counts, and one without a local path yields null, the same as a
        // cancel.
        return r.Count > 0 ? r[0].TryGetLocalPath() : null;
    }

    /// <summary>FilePicker multi-seleção.</summary>
    public static async Task<List<string>> PickFiles(Window owner, string title)
    {
        var prov = owner.StorageProvider;
        var r = await prov.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = title, AllowMultiple = true,
            FileTypeFilter = new[] { new FilePickerFileType("Imagens e PDF")
            { Patterns = new[] { "*.jpg", "*.jpeg", "*.png", "*.bmp", "*.tif", "*.tiff", "*.pdf" } } }
        });
        // Drops items without a local path; Cast only narrows the nullable type after the filter.
        return r.Select(f => f.TryGetLocalPath()).Where(p => p != null).Cast<string>().ToList();
    }

    /// <summary>Escolha do arquivo a salvar.</summary>
    public static async Task<string?> SaveFile(Window owner, string title, string suggested, string ext, string? start = null)
    {
        // ext is given without a dot: "pdf" gives a choice labelled "PDF" with pattern "*.pdf".
        var opts = new FilePickerSaveOptions
        {
            Title = title, SuggestedFileName = suggested, DefaultExtension = ext,
            FileTypeChoices = new[] { new FilePickerFileType(ext.ToUpperInvariant()) { Patterns = new[] { "*." + ext } } }
        };
        if (!string.IsNullOrEmpty(start) && Directory.Exists(start))
            opts.SuggestedStartLocation = await owner.StorageProvider.TryGetFolderFromPathAsync(start);
        var r = await owner.StorageProvider.SaveFilePickerAsync(opts);
        // The picker result is null on cancel, so the method returns null.
        return r?.TryGetLocalPath();
    }
}
