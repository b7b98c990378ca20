/*
 * Shows a before/after preview of one page's correction in a maximized dialog and lets the user
 * choose how widely to apply it. The constructor clones the source page, builds the layout and
 * shows the original right away. Once the window opens, ProcessAsync runs either
 * FolhaPlana.Process or Dewarper.Flatten on a background task and relays progress to the bar
 * through the UI dispatcher. When that finishes, it fills in the "after" image, the caption, the
 * status colour and the button states from the returned result. After the window closes, the
 * caller reads Result, Preview and ApplyWarnings; closing also cancels the work, frees the
 * displayed bitmaps and disposes the clone once the background task has stopped.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using OpenCvSharp;
using ElbeBex.Processing;

namespace ElbeBex.UI;

/// <summary>Prévia da planificação da folha (dewarping) em um documento já varrido: mostra a página antes e
/// depois da correção e deixa o critério ser ajustado sem re-digitalizar.</summary>
public sealed class DewarpPagesWindow : Avalonia.Controls.Window
{
    /// <summary>
    /// Only the three apply buttons change this; the Cancel button and any other way of closing
    /// leave it at Cancel.
    /// </summary>
    public enum Choice { Cancel, ThisPage, Selected, All }

    /// <summary>
    /// Trim runs FolhaPlana.Process, hides the warnings checkbox and shows the result's pixel size
    /// in the caption; Dewarp runs Dewarper.Flatten.
    /// </summary>
    public enum Mode { Dewarp, Trim }

    private readonly Mode _mode;

    public Choice Result { get; private set; } = Choice.Cancel;
    /// <summary>Resultado da página atual (cópia descartável da tela); nulo se cancelado.</summary>
    public Processing.Dewarper.Result? Preview { get; private set; }
    /// <summary>
    /// Reads the live checkbox, which starts from the saved setting even in Trim mode, where it is
    /// hidden.
    /// </summary>
    public bool ApplyWarnings => chkWarn.IsChecked == true;

    /// <summary>
    /// The window's own clone; it is disposed only after _running ends, because the background task
    /// reads it.
    /// </summary>
    private readonly Mat _src;
    private readonly Settings _s;
    private readonly Image imgBefore = new() { Stretch = Stretch.Uniform };
    private readonly Image imgAfter = new() { Stretch = Stretch.Uniform };
    private readonly TextBlock capBefore, capAfter;
    private readonly ProgressBar bar;
    private readonly TextBlock status;
    private readonly CheckBox chkWarn;
    private readonly Button btnThis, btnSel, btnAll;
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Starts as a completed task so the Closed handler can chain disposal even if processing never
    /// started.
    /// </summary>
    private Task _running = Task.CompletedTask;
    /// <summary>
    /// Set on the UI thread when closing; progress posts and the code after the await check it so
    /// they never touch a closed window or keep an unused result.
    /// </summary>
    private bool _closed;

    public DewarpPagesWindow(Mat source, int pageNumber, int selectedCount, int totalPages, Settings settings,
        Mode mode = Mode.Dewarp)
    {
        _mode = mode;
        // Cloning lets the caller keep, change or dispose its own Mat while this window works on
        // the copy.
        _src = source.Clone();
        _s = settings;
        Title = (mode == Mode.Trim ? "Aparar bordas" : "Aplanar papel") + $" — página {pageNumber}";
        Width = 1180; Height = 880; MinWidth = 780; MinHeight = 580;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        WindowState = WindowState.Maximized;

        chkWarn = new CheckBox
        {
            Content = "Nas demais páginas, aplicar também quando a conferência indicar aviso",
            Margin = new Thickness(0, 8, 0, 0)
        };
        chkWarn.IsChecked = _s.DewarpApplyWarnings;
        chkWarn.IsVisible = mode == Mode.Dewarp;
        var how = new TextBlock
        {
            Text = mode == Mode.Trim
                ? "Deixa somente a folha, em pé (endireita a foto em qualquer ângulo): remove o fundo escuro, " +
                  "os dedos, a capa e as bordas das outras folhas, planifica o papel (linhas de texto retas, sem " +
                  "inclinação, margens alinhadas) e deixa o papel branco uniforme. Nada é redesenhado — texto, " +
                  "assinaturas, selos e brasão são os pixels originais reposicionados. Confira a prévia antes de aplicar."
                : "Planifica a folha ondulada ou curvada: deixa todas as linhas de texto retas e horizontais, alinha " +
                  "as margens esquerda e direita e apaga a faixa escura da borda da cópia. Nada é redesenhado — " +
                  "letras, assinaturas, brasão e carimbos são os pixels originais reposicionados. A página é conferida " +
                  "automaticamente; confira a prévia antes de aplicar.",
            TextWrapping = TextWrapping.Wrap,
            Foreground = Brushes.Gray, Margin = new Thickness(0, 0, 0, 8)
        };

        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*"),
            RowDefinitions = new RowDefinitions("Auto,*") };
        grid.Children.Add(capBefore = Cap("Antes", 0));
        grid.Children.Add(capAfter = Cap("Depois", 1));
        grid.Children.Add(Frame(imgBefore, 0));
        grid.Children.Add(Frame(imgAfter, 1));

        bar = new ProgressBar { Minimum = 0, Maximum = 100, Height = 22, ShowProgressText = true,
            Margin = new Thickness(0, 10, 0, 0) };
        status = new TextBlock { Text = "Planificando a página...", Foreground = Brushes.Gray,
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };

        btnThis = F.Btn("Aplicar nesta página", "solid primary", 180);
        btnSel = F.Btn($"Aplicar às {selectedCount} selecionadas", "solid info", 200);
        btnAll = F.Btn($"Aplicar a todas as {totalPages}", "solid info", 180);
        btnSel.IsVisible = selectedCount > 1;
        // With selectedCount 1 and totalPages 5, only "all" is shown; with 5 of 5 it is hidden,
        // since 5 > 5 is false.
        btnAll.IsVisible = totalPages > Math.Max(1, selectedCount);
        // These stay disabled until ProcessAsync has a result or an error to show.
        btnThis.IsEnabled = btnSel.IsEnabled = btnAll.IsEnabled = false;
        var btnCancel = F.Btn("Cancelar", "outline neutral", 110);
        var actions = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 10, 0, 0) };
        actions.Children.Add(btnThis);
        actions.Children.Add(btnSel);
        actions.Children.Add(btnAll);
        actions.Children.Add(btnCancel);

        // The DockPanel docks children in insertion order, so the bottom stack reads bar, status,
        // checkbox, actions from top to bottom, and the grid, added last, fills the remaining
        // space.
        var panel = new DockPanel { Margin = new Thickness(18, 14) };
        DockPanel.SetDock(how, Dock.Top);
        DockPanel.SetDock(actions, Dock.Bottom);
        DockPanel.SetDock(chkWarn, Dock.Bottom);
        DockPanel.SetDock(status, Dock.Bottom);
        DockPanel.SetDock(bar, Dock.Bottom);
        panel.Children.Add(how);
        panel.Children.Add(actions);
        panel.Children.Add(chkWarn);
        panel.Children.Add(status);
        panel.Children.Add(bar);
        panel.Children.Add(grid);
        Content = panel;
        ToolTip.SetTip(chkWarn, "Desmarcado: nas outras páginas só é aplicado quando a conferência aprova " +
            "(linhas retas e margens alinhadas); as demais ficam como estão e são listadas no registro.");
        ToolTip.SetTip(btnSel, "A página atual usa esta prévia; as demais selecionadas são processadas em " +
            "seguida, com barra de progresso.");
        // Close raises Closed, which saves the checkbox setting because Result is no longer
        // Cancel.
        btnThis.Click += (_, _) => { Result = Choice.ThisPage; Close(); };
        btnSel.Click += (_, _) => { Result = Choice.Selected; Close(); };
        btnAll.Click += (_, _) => { Result = Choice.All; Close(); };
        btnCancel.Click += (_, _) => Close();

        imgBefore.Source = ToBitmap(_src);
        capBefore.Text = $"Antes  •  {_src.Width} x {_src.Height} px";

        // O processamento roda depois de a janela abrir (a barra mostra o andamento); trabalha em uma cópia
        // da página e só troca as imagens da tela quando terminar.
        Opened += async (_, _) => await ProcessAsync();
        Closed += (_, _) =>
        {
            _closed = true;
            // Signals the processing routine; a resulting OperationCanceledException is swallowed
            // in ProcessAsync.
            _cts.Cancel();
            (imgBefore.Source as Bitmap)?.Dispose();
            (imgAfter.Source as Bitmap)?.Dispose();
            // The checkbox choice is persisted only when the user actually applied something.
            if (Result != Choice.Cancel)
            {
                _s.DewarpApplyWarnings = chkWarn.IsChecked == true;
                _s.Save();
            }
            // A fonte só é descartada depois que o processamento parar de usar Mats nativos.
            _running.ContinueWith(_ => _src.Dispose(), TaskScheduler.Default);
            // On cancel, the preview image is disposed here; otherwise the caller takes ownership
            // of Preview.Image.
            if (Result == Choice.Cancel) { Preview?.Image?.Dispose(); Preview = null; }
        };
    }

    private static TextBlock Cap(string t, int col) => new()
    {
        Text = t, FontWeight = FontWeight.SemiBold,
        Margin = new Thickness(col == 0 ? 0 : 6, 0, 0, 6),
        [Grid.RowProperty] = 0, [Grid.ColumnProperty] = col
    };

    private static Border Frame(Image img, int col) => new()
    {
        Background = new SolidColorBrush(Color.Parse("#1E222A")), CornerRadius = new CornerRadius(8),
        ClipToBounds = true, Margin = new Thickness(col == 0 ? 0 : 6, 0, col == 0 ? 6 : 0, 0),
        Child = img, [Grid.RowProperty] = 1, [Grid.ColumnProperty] = col
    };

    private async Task ProcessAsync()
    {
        var ct = _cts.Token;
        var sw = Stopwatch.StartNew();
        // The cast gives the conditional a delegate type, since two method groups have none; both
        // routines take the page, a progress callback and the token, and return a Dewarper.Result.
        var run = Task.Run(() =>
            (_mode == Mode.Trim ? (Func<Mat, Action<int, string>, CancellationToken, Dewarper.Result>)FolhaPlana.Process
                                : Dewarper.Flatten)(
                _src, (p, s) => Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                {
                    if (_closed) return;
                    // Progress is clamped, so 130 shows 100 and −5 shows 0.
                    bar.Value = Math.Clamp(p, 0, 100); status.Text = s + "...";
                }, Avalonia.Threading.DispatcherPriority.Normal), ct), ct);
        // Stored before the await so that a close during processing waits for this task before
        // disposing _src.
        _running = run;
        try
        {
            var res = await run;
            // No one will use the result after the window closes, so its image is freed and
            // Preview stays null.
            if (_closed) { res.Image.Dispose(); return; }   // janela fechou enquanto processava
            Preview = res;
            bar.Value = 100;
            // The previous bitmap is disposed only after the new one is on screen.
            var old = imgAfter.Source as Bitmap;
            imgAfter.Source = ToBitmap(res.Image);
            old?.Dispose();
            // Outcomes other than the three named ones fall to the last arm, where AlreadyFlat
            // decides the text.
            capAfter.Text = res.Status switch
            {
                Processing.Dewarper.Outcome.Ok =>
                    (_mode == Mode.Trim ? $"Depois  •  {res.Image.Width} x {res.Image.Height} px"
                                        : "Depois  •  conferência aprovada"),
                Processing.Dewarper.Outcome.Warning => "Depois  •  conferência com aviso",
                Processing.Dewarper.Outcome.Unsafe => "Depois  •  correção não recomendada",
                _ => res.AlreadyFlat ? "Depois  •  já estava plana"
                    : (_mode == Mode.Trim ? "Depois  •  folha não encontrada" : "Depois  •  sem alteração"),
            };
            status.Foreground = res.Status switch
            {
                Processing.Dewarper.Outcome.Ok => Brushes.ForestGreen,
                Processing.Dewarper.Outcome.Warning => Brushes.DarkOrange,
                Processing.Dewarper.Outcome.Unsafe => Brushes.DarkRed,
                _ => Brushes.Black
            };
            // The first letter is upper-cased and the elapsed time appended, e.g. "ok" after 3.42
            // s becomes "Ok.  (3.4 s)".
            status.Text = char.ToUpper(res.Message[0]) + res.Message[1..] +
                $".  ({sw.Elapsed.TotalSeconds:0.0} s)";
            bool hasWarn = res.Status is Processing.Dewarper.Outcome.Warning or Processing.Dewarper.Outcome.Unsafe;
            btnThis.Content = hasWarn ? "Aplicar mesmo assim" : "Aplicar nesta página";
            // This page can be applied only if the routine reports Applied; the batch buttons open
            // regardless, since the other pages are processed on their own later.
            btnThis.IsEnabled = res.Applied;
            btnSel.IsEnabled = btnAll.IsEnabled = true;
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            // On failure, the batch buttons are still enabled, but "this page" stays disabled.
            if (_closed) return;
            status.Foreground = Brushes.DarkRed;
            status.Text = "Não foi possível planificar esta página: " + ex.Message;
            btnSel.IsEnabled = btnAll.IsEnabled = true;
        }
    }

    /// <summary>Converte um Mat em Bitmap do Avalonia em memória (máx. 2000 px no maior lado).</summary>
    private static Bitmap ToBitmap(Mat m)
    {
        // Shrinks only: 4000 x 3000 gives scale 0.5 and becomes 2000 x 1500, while 1500 x 1000
        // keeps scale 1.0.
        var scale = Math.Min(1.0, 2000.0 / Math.Max(m.Width, m.Height));
        using var small = new Mat();
        Cv2.Resize(m, small, new OpenCvSharp.Size(), scale, scale, InterpolationFlags.Area);
        // Encoding to JPEG at quality 90 in memory gives Avalonia a stream it can decode; both the
        // shrunken Mat and the stream are disposed on return.
        using var ms = new MemoryStream(small.ImEncode(".jpg", new ImageEncodingParam(ImwriteFlags.JpegQuality, 90)));
        return new Bitmap(ms);
    }
}
