/*
 * Shows a before/after preview of a text-enhancement filter on one page and lets the user tune its
 * options with sliders and checkboxes. The constructor copies the saved settings into Options,
 * shrinks the page into a sample Mat and builds the layout. Each control writes straight into
 * Options and calls Queue, so Render runs once after the last change. Render feeds the sample and
 * Options to ImageOps.EnhanceText and swaps the result into the right-hand image. The caller reads
 * Confirmed, ApplyToAll and Options after the window closes; Options is changed live even when the
 * user cancels.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using OpenCvSharp;
using ElbeBex.Processing;
using static ElbeBex.UI.F;

namespace ElbeBex.UI;

/// <summary>Tela «Ajustar texto nítido»: controles à direita, prévia ANTES/DEPOIS em tempo real.</summary>
public sealed class EnhanceWindow : Avalonia.Controls.Window
{
    /// <summary>
    /// Downscaled copy of the page that every preview render works on; this window owns it and
    /// disposes it in Closed.
    /// </summary>
    private readonly Mat _sample;        // página de referência (encolhida pra performance)
    private readonly Image imgAfter = new() { Stretch = Stretch.Uniform };
    /// <summary>
    /// Debounce timer: it is stopped and restarted on each change, so Render fires only once, 180
    /// ms after the latest one.
    /// </summary>
    private readonly DispatcherTimer _debounce = new() { Interval = TimeSpan.FromMilliseconds(180) };
    /// <summary>
    /// Each slider with the getter it was built from, so the reset button can re-read Options into
    /// every slider after resetting it.
    /// </summary>
    private readonly List<(Slider s, Func<double> get)> _sliders = new();
    public ImageOps.EnhanceOptions Options { get; }
    public bool ApplyToAll { get; private set; }
    public bool Confirmed { get; private set; }

    public EnhanceWindow(Settings s, Mat page, int selectedCount, int totalCount)
    {
        Options = new ImageOps.EnhanceOptions
        {
            Intensity = s.EnhanceIntensity, Brightness = s.EnhanceBrightness,
            Contrast = s.EnhanceContrast, Gamma = s.EnhanceGamma,
            Sharpen = s.EnhanceSharpenAmount, Flatten = s.EnhanceFlatten,
            Saturation = s.EnhanceSaturation, Grayscale = s.EnhanceGrayscale,
        };
        // Fits the longer side into 1000 px without enlarging: a 3000×2000 page gives scale 0.333
        // and a 1000×667 sample, while an 800×600 page keeps scale 1. Area interpolation suits
        // this because it only shrinks.
        var scale = Math.Min(1.0, 1000.0 / Math.Max(page.Width, page.Height));
        _sample = new Mat(); Cv2.Resize(page, _sample, new OpenCvSharp.Size(), scale, scale, InterpolationFlags.Area);

        Title = "Texto nítido — ajuste fino";
        Width = 1150; Height = 740; MinWidth = 900; MinHeight = 600;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        // ── Prévia ANTES/DEPOIS ──
        var before = new Image { Source = ToBitmap(_sample), Stretch = Stretch.Uniform };
        var prevGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*"), RowDefinitions = new RowDefinitions("Auto,*") };
        prevGrid.Children.Add(Cap("Antes", 0)); prevGrid.Children.Add(Cap("Depois", 1));
        var borderBefore = new Border { Background = Brushes.White, BorderBrush = Brushes.LightGray, BorderThickness = new Thickness(1), Margin = new Thickness(4), Child = before };
        var borderAfter = new Border { Background = Brushes.White, BorderBrush = Brushes.LightGray, BorderThickness = new Thickness(1), Margin = new Thickness(4), Child = imgAfter };
        Grid.SetRow(borderBefore, 1); Grid.SetColumn(borderBefore, 0);
        Grid.SetRow(borderAfter, 1); Grid.SetColumn(borderAfter, 1);
        prevGrid.Children.Add(borderBefore); prevGrid.Children.Add(borderAfter);

        // ── Painel direito de ajustes ──
        var panel = new StackPanel { Width = 320, Spacing = 2, Margin = new Thickness(14, 0, 0, 0) };
        panel.Children.Add(F.Title("Ajustes"));
        // Sliders work in whole display units, and fractional options are shown ×100: Intensity
        // 0.2–1.0 maps to 20–100, and a slider at 75 stores 0.75.
        panel.Children.Add(Slider("Intensidade do efeito", 20, 100, () => Options.Intensity * 100, v => Options.Intensity = v / 100, "%"));
        panel.Children.Add(Slider("Brilho do papel", -100, 100, () => Options.Brightness, v => Options.Brightness = v, ""));
        panel.Children.Add(Slider("Contraste", -100, 100, () => Options.Contrast, v => Options.Contrast = v, ""));
        // Gamma is also stored as a fraction, so the 40–200 range stores 0.4–2.0.
        panel.Children.Add(Slider("Gama (tinta mais grossa ↔ fina)", 40, 200, () => Options.Gamma * 100, v => Options.Gamma = v / 100, "%"));
        panel.Children.Add(Slider("Nitidez", 0, 200, () => Options.Sharpen, v => Options.Sharpen = v, "%"));
        panel.Children.Add(Slider("Uniformizar o papel", 0, 100, () => Options.Flatten, v => Options.Flatten = v, "%"));
        panel.Children.Add(Slider("Saturação da cor", 0, 200, () => Options.Saturation, v => Options.Saturation = v, "%"));

        var chkGray = new CheckBox { Content = "Converter para tons de cinza", IsChecked = Options.Grayscale, Margin = new Thickness(0, 8, 0, 0) };
        chkGray.IsCheckedChanged += (_, _) => { Options.Grayscale = chkGray.IsChecked == true; Queue(); };
        panel.Children.Add(chkGray);
        var chkAll = new CheckBox { Content = $"Aplicar a TODAS as {totalCount} páginas (em vez das {selectedCount} selecionadas)", Margin = new Thickness(0, 6, 0, 0) };
        panel.Children.Add(chkAll);
        panel.Children.Add(Caption("Páginas muito apagadas: mais contraste e gama menor.\nPapel amarelado: mantenha 'Uniformizar o papel' em 100%."));

        var reset = Btn("Restaurar padrão", "outline", 160);
        reset.Margin = new Thickness(0, 12, 0, 0);
        reset.Click += (_, _) =>
        {
            // Values are copied field by field into the existing Options object because Options
            // has no setter and every slider getter reads from that instance.
            var d = ImageOps.EnhanceOptions.Padrao();
            Options.Intensity = d.Intensity; Options.Brightness = d.Brightness; Options.Contrast = d.Contrast;
            Options.Gamma = d.Gamma; Options.Sharpen = d.Sharpen; Options.Flatten = d.Flatten;
            Options.Saturation = d.Saturation; Options.Grayscale = d.Grayscale;
            chkGray.IsChecked = d.Grayscale;
            // Setting each slider's Value fires its change handler, which writes the same value
            // back and queues a render; the debounce folds all of these into one Render.
            foreach (var (sl, get) in _sliders) sl.Value = get();
            Queue();
        };
        panel.Children.Add(reset);

        var ok = Btn("Aplicar", "solid success", 130);
        var cancel = Btn("Cancelar", "outline", 120);
        // Confirmed and ApplyToAll are set before Close so the caller sees them after the window
        // has closed; any other way of closing leaves Confirmed false.
        ok.Click += (_, _) => { Confirmed = true; ApplyToAll = chkAll.IsChecked == true; Close(); };
        cancel.Click += (_, _) => Close();
        var actions = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right, Spacing = 8, Margin = new Thickness(0, 12, 0, 0) };
        actions.Children.Add(cancel); actions.Children.Add(ok);

        // The fixed 600 px height lets the settings panel scroll on its own while the action
        // buttons stay visible below it.
        var rightDock = new StackPanel { Children = { new ScrollViewer { Content = panel, Height = 600 }, actions } };

        var root = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(14) };
        Grid.SetColumn(prevGrid, 0);
        Grid.SetColumn(rightDock, 1);
        root.Children.Add(prevGrid);
        root.Children.Add(rightDock);
        Content = root;

        // The first preview is drawn when the window opens. Later ones come from the timer, which
        // stops itself so each burst of changes yields a single Render.
        _debounce.Tick += (_, _) => { _debounce.Stop(); Render(); };
        Opened += (_, _) => Render();
        // The sample and both preview bitmaps are released on close; Render must not run
        // afterwards, which stopping the timer ensures.
        Closed += (_, _) => { _debounce.Stop(); _sample.Dispose(); (before.Source as Bitmap)?.Dispose(); (imgAfter.Source as Bitmap)?.Dispose(); };
    }

    /// <summary>Slider com label à esquerda, valor à direita, e re-render debounced.</summary>
    private Control Slider(string label, double min, double max, Func<double> get, Action<double> set, string unit)
    {
        var val = new TextBlock { FontWeight = FontWeight.SemiBold, Foreground = new SolidColorBrush(Color.Parse("#2563EB")) };
        // The start value is clamped for display only. The change handler is attached after this,
        // so an out-of-range setting stays in Options until the user moves the slider. Snapping to
        // ticks of 1 keeps values whole.
        var sl = new Slider { Minimum = min, Maximum = max, Value = Math.Clamp(get(), min, max), Width = 300, TickFrequency = 1, IsSnapToTickEnabled = true };
        void Update() { val.Text = $"{sl.Value:0}{unit}"; }
        Update();
        sl.PropertyChanged += (_, e) =>
        {
            // Only Value changes are acted on, because PropertyChanged also reports every other
            // slider property.
            if (e.Property == RangeBase.ValueProperty) { set(sl.Value); Update(); Queue(); }
        };
        _sliders.Add((sl, get));
        var row = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 6 };
        row.Children.Add(new TextBlock { Text = label, FontWeight = FontWeight.SemiBold, TextWrapping = Avalonia.Media.TextWrapping.Wrap, MaxWidth = 230 });
        row.Children.Add(val);
        var col = new StackPanel { Margin = new Thickness(0, 0, 0, 6) };
        col.Children.Add(row);
        col.Children.Add(sl);
        return col;
    }

    private static Control Cap(string t, int col)
    {
        var tb = new TextBlock { Text = t, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center, FontWeight = FontWeight.SemiBold, Foreground = Brushes.Gray, Margin = new Thickness(0, 0, 0, 4) };
        Grid.SetRow(tb, 0); Grid.SetColumn(tb, col);
        return tb;
    }

    private void Queue() { _debounce.Stop(); _debounce.Start(); }

    /// <summary>Re-renderiza a prévia.</summary>
    private void Render()
    {
        try
        {
            using var enh = ImageOps.EnhanceText(_sample, Options);
            // The old bitmap is disposed only after the new one is in place, so the Image never
            // holds a disposed source. If EnhanceText or encoding throws, the previous preview
            // stays.
            var bmp = imgAfter.Source as Bitmap;
            imgAfter.Source = ToBitmap(enh);
            bmp?.Dispose();
        }
        catch { /* prévia falhou → mantém a última */ }
    }

    /// <summary>Mat → Bitmap Avalonia via PNG.</summary>
    private static Bitmap ToBitmap(Mat m)
    {
        // Round-trips through an in-memory PNG; each call returns a new Bitmap that the caller
        // must dispose.
        var buf = m.ImEncode(".png");
        using var ms = new System.IO.MemoryStream(buf);
        return new Bitmap(ms);
    }
}
