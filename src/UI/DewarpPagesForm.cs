/*
 * A modal dialog that copies one page image and, once shown, runs either the sheet-trimming
 * pipeline or the dewarp pipeline on it in a background task. It then shows the original and the
 * result side by side. Progress from the worker reaches the UI thread through BeginInvoke, guarded
 * by a closed flag. The apply buttons stay disabled until processing ends. The caller then reads
 * Result, Preview and ApplyWarnings. On close the token is cancelled and the preview bitmaps are
 * disposed, and the source copy is disposed only after the worker task has finished.
 */
using System.Diagnostics;
using OpenCvSharp;
using OpenCvSharp.Extensions;
using ElbeBex.Processing;
using Size = System.Drawing.Size;

namespace ElbeBex.UI;

/// <summary>
/// Planifica (e, nas folhas, apara-e-planifica) páginas: mostra Antes × Depois da página atual
/// e oferece aplicar o mesmo comando nesta página, nas selecionadas ou em todas.
/// </summary>
public sealed class DewarpPagesForm : Form
{
    /// <summary>
    /// Cancel is the default Result; closing through the Cancel button or the window frame leaves
    /// it unchanged, because only Finish assigns another value.
    /// </summary>
    public enum Choice { Cancel, ThisPage, Selected, All }

    /// <summary>Que pipeline usar: planificar as páginas inteiras ou, nas
    /// folhas avulsas, apenas a folha.</summary>
    public enum Mode { Dewarp, Trim }

    private readonly Mode _mode;
    /// <summary>
    /// A private clone of the caller's Mat, so the caller may dispose its own. The worker reads it,
    /// so it is disposed only in a continuation of _running.
    /// </summary>
    private readonly Mat _src;
    private readonly Settings _s;
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Set in FormClosed and read both by the worker-thread progress callback and by the UI code
    /// after the await, so neither touches controls or results after the dialog has closed.
    /// </summary>
    private bool _closed;
    /// <summary>
    /// Starts as a completed task, so if the form closes before Shown has started processing, the
    /// ContinueWith in FormClosed disposes _src at once.
    /// </summary>
    private Task _running = Task.CompletedTask;

    readonly PictureBox picBefore = new() { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Theme.Preview, Margin = new Padding(0) };
    readonly PictureBox picAfter  = new() { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Theme.Preview, Margin = new Padding(0) };
    readonly Label capBefore = new() { Text = "Antes", Font = Theme.BoldFont, ForeColor = Theme.Text, AutoSize = false, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft };
    readonly Label capAfter  = new() { Text = "Depois", Font = Theme.BoldFont, ForeColor = Theme.Text, AutoSize = false, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft };
    readonly Label lblStatus = new() { Text = "Planificando a página...", Font = Theme.BaseFont, ForeColor = Theme.Muted, AutoSize = false, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true };
    readonly ProgressBar bar = new() { Dock = DockStyle.Fill, Minimum = 0, Maximum = 100, Style = ProgressBarStyle.Continuous, Margin = new Padding(0, 4, 0, 4) };
    readonly CheckBox chkWarn = new()
    {
        Text = "Nas demais páginas, aplicar também quando a conferência indicar aviso",
        AutoSize = true, Margin = new Padding(0, 8, 0, 0),
    };
    readonly Button btnThis   = Theme.Solid("Aplicar nesta página", Theme.Primary, 190);
    readonly Button btnSel    = Theme.Solid("Aplicar às selecionadas", Theme.Info, 210);
    readonly Button btnAll    = Theme.Solid("Aplicar a todas", Theme.Info, 190);
    readonly Button btnCancel = Theme.Outline("Cancelar", Theme.Neutral, 110);

    /// <summary>O clique do usuário: aplicar nesta, nas selecionadas, em todas ou cancelar.</summary>
    public Choice Result { get; private set; } = Choice.Cancel;

    /// <summary>Planificação obtida para o "Depois" mostrado.</summary>
    public Dewarper.Result? Preview { get; private set; }

    /// <summary>Marcado pelo usuário: nas demais páginas, aplicar também os avisos.</summary>
    public bool ApplyWarnings => chkWarn.Checked;

    public DewarpPagesForm(Mat source, int pageNumber, int selectedCount, int totalPages,
                           Settings settings, Mode mode = Mode.Dewarp)
    {
        _mode = mode;
        _src = source.Clone();
        _s = settings;

        Text = $"{(mode == Mode.Trim ? "Aparar bordas" : "Aplanar papel")} — página {pageNumber}";
        StartPosition = FormStartPosition.CenterParent;
        BackColor = Theme.Bg;
        Font = Theme.BaseFont;
        MinimizeBox = false;
        ShowInTaskbar = false;
        AutoScaleMode = AutoScaleMode.Dpi;
        // Sizes are capped to the working area of the screen under the cursor, minus a margin. For
        // example, a 1366 x 728 area gives Min(1180, 1286) = 1180 by Min(900, 668) = 668.
        var wa = Screen.FromPoint(Cursor.Position).WorkingArea;   // tela da maximização
        Size = new Size(Math.Min(1180, wa.Width - 80), Math.Min(900, wa.Height - 60));
        MinimumSize = new Size(Math.Min(780, wa.Width - 40), Math.Min(580, wa.Height - 40));
        WindowState = FormWindowState.Maximized;

        chkWarn.Checked = _s.DewarpApplyWarnings;
        // Hidden in Trim mode, but it is still checked from settings, so ApplyWarnings returns the
        // saved value there too.
        chkWarn.Visible = mode == Mode.Dewarp;

        // The rows are, in order: intro, captions, previews (the only percent row, taking the
        // leftover height), progress bar, status, warning checkbox and buttons.
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 7, Padding = new Padding(18, 14, 18, 14) };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        var intro = new Label
        {
            Text = mode == Mode.Trim
                ? "Deixa somente a folha, em pé (endireita a foto em qualquer ângulo): remove o fundo escuro, os dedos, a capa e as bordas das outras folhas, planifica o papel (linhas de texto retas, sem inclinação, margens alinhadas) e deixa o papel branco uniforme. Nada é redesenhado — texto, assinaturas, selos e brasão são os pixels originais reposicionados. Confira a prévia antes de aplicar."
                : "Planifica a folha ondulada ou curvada: deixa todas as linhas de texto retas e horizontais, alinha as margens esquerda e direita e apaga a faixa escura da borda da cópia. Nada é redesenhado — letras, assinaturas, brasão e carimbos são os pixels originais reposicionados. A página é conferida automaticamente; confira a prévia antes de aplicar.",
            Font = Theme.BaseFont, ForeColor = Theme.Muted, AutoSize = true,
            MaximumSize = new Size(1120, 0), Margin = new Padding(0, 0, 0, 8),
        };
        // An AutoSize label wraps only when it has a maximum width, so this sets that width to the
        // client width minus 50, never below 300. It is rerun on Resize and Shown.
        void FitIntro() => intro.MaximumSize = new Size(Math.Max(300, ClientSize.Width - 50), 0);
        layout.Controls.Add(intro, 0, 0); layout.SetColumnSpan(intro, 2);
        Resize += (_, _) => FitIntro();
        Shown += (_, _) => FitIntro();

        layout.Controls.Add(capBefore, 0, 1);
        layout.Controls.Add(capAfter, 1, 1);

        var panLeft = new Panel { Dock = DockStyle.Fill, Margin = new Padding(0, 0, 8, 0), BackColor = Theme.Preview };
        var panRight = new Panel { Dock = DockStyle.Fill, Margin = new Padding(8, 0, 0, 0), BackColor = Theme.Preview };
        panLeft.Controls.Add(picBefore);
        panRight.Controls.Add(picAfter);
        Theme.Round(panLeft, 10); Theme.Round(panRight, 10);
        layout.Controls.Add(panLeft, 0, 2);
        layout.Controls.Add(panRight, 1, 2);

        layout.Controls.Add(bar, 0, 3); layout.SetColumnSpan(bar, 2);
        layout.Controls.Add(lblStatus, 0, 4); layout.SetColumnSpan(lblStatus, 2);
        layout.Controls.Add(chkWarn, 0, 5); layout.SetColumnSpan(chkWarn, 2);

        var bottom = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft,
            AutoSize = true, WrapContents = false, Margin = new Padding(0, 8, 0, 0),
        };
        btnSel.Text = $"Aplicar às {selectedCount} selecionadas";
        // The selection button appears only for more than one selected page, and "all" only when
        // the total exceeds the selection. With 5 of 5 selected, "all" is hidden; with 1 of 1,
        // both are hidden.
        btnSel.Visible = selectedCount > 1;
        btnAll.Text = $"Aplicar a todas as {totalPages}";
        btnAll.Visible = totalPages > Math.Max(1, selectedCount);
        // With right-to-left flow the first control added sits rightmost, so Cancel ends up on the
        // right and "apply to this page" on the left.
        bottom.Controls.AddRange(new Control[] { btnCancel, btnAll, btnSel, btnThis });
        layout.Controls.Add(bottom, 0, 6); layout.SetColumnSpan(bottom, 2);

        Controls.Add(layout);

        var tip = new ToolTip();
        tip.SetToolTip(chkWarn, "Desmarcado: nas outras páginas só é aplicado quando a conferência aprova (linhas retas e margens alinhadas); as demais ficam como estão e são listadas no registro.");
        tip.SetToolTip(btnSel, "A página atual usa esta prévia; as demais selecionadas são processadas em seguida, com barra de progresso.");

        // All apply buttons stay off until ProcessAsync has a result; that method decides which
        // ones to enable.
        btnThis.Enabled = false;
        btnSel.Enabled = btnAll.Enabled = false;
        btnThis.Click += (_, _) => Finish(Choice.ThisPage);
        btnSel.Click += (_, _) => Finish(Choice.Selected);
        btnAll.Click += (_, _) => Finish(Choice.All);
        btnCancel.Click += (_, _) => Close();
        CancelButton = btnCancel;

        // The "before" picture is a separate, possibly downscaled bitmap, so it does not depend on
        // _src staying alive.
        picBefore.Image = PreviewBitmap(_src);
        capBefore.Text = $"Antes  •  {_src.Width} x {_src.Height} px";

        // Processing starts on Shown, so the window is already visible with the "before" image
        // while the pipeline runs.
        Shown += async (_, _) => await ProcessAsync();
        FormClosed += (_, _) =>
        {
            _closed = true;
            // Cancelling the token lets the pipeline stop early; ProcessAsync swallows the
            // resulting OperationCanceledException.
            _cts.Cancel();
            picBefore.Image?.Dispose();
            picAfter.Image?.Dispose();
            // salva a escolha do aviso sempre que aplicar
            if (Result != Choice.Cancel) { _s.DewarpApplyWarnings = chkWarn.Checked; _s.Save(); }
            // descarta a fonte após a thread de trabalho terminar, sem bloquear a UI
            _running.ContinueWith(_ => _src.Dispose(), TaskScheduler.Default);
            // The preview image is released only on cancel. On any apply choice it stays in
            // Preview for the caller to use and dispose.
            if (Result == Choice.Cancel) { Preview?.Image?.Dispose(); Preview = null; }
        };
    }

    /// <summary>
    /// Result is set before Close so that FormClosed sees a non-Cancel value, saves the checkbox
    /// preference and keeps Preview.
    /// </summary>
    private void Finish(Choice c)
    {
        Result = c;
        DialogResult = DialogResult.OK;
        Close();
    }

    private static Bitmap PreviewBitmap(Mat m)
    {
        // The longest side is capped at 2000 px. A 4000 x 3000 page gives scale 0.5 and a 2000 x
        // 1500 area-interpolated bitmap; anything at or below 2000 is converted unscaled.
        double scale = Math.Min(1.0, 2000.0 / Math.Max(m.Width, m.Height));
        if (scale >= 1.0) return m.ToBitmap();
        using var small = new Mat();
        Cv2.Resize(m, small, new OpenCvSharp.Size(), scale, scale, InterpolationFlags.Area);
        return small.ToBitmap();
    }

    private async Task ProcessAsync()
    {
        UseWaitCursor = true;
        var ct = _cts.Token;
        var sw = Stopwatch.StartNew();
        var task = Task.Run(() =>
        {
            // Picks the pipeline by mode. Both take the source, a progress callback (percent, step
            // text) and the token, and return a Dewarper.Result.
            return (_mode == Mode.Trim ? (Func<Mat, Action<int, string>, CancellationToken, Dewarper.Result>)FolhaPlana.Process : Dewarper.Flatten)(_src, (p, s) =>
            {
                // This runs on the worker thread. It skips posting once closed, and the catch
                // ignores BeginInvoke failing when the window handle is already gone.
                if (_closed) return;
                try
                {
                    BeginInvoke(() =>
                    {
                        // Checked again because the form may close between posting and running on
                        // the UI thread.
                        if (_closed) return;
                        // Clamped because the bar throws on values outside 0..100.
                        bar.Value = Math.Clamp(p, 0, 100);
                        lblStatus.Text = s + "...";
                    });
                }
                catch { /* form fechado */ }
            }, ct);
        }, ct);
        // Kept so FormClosed can delay disposing _src until this task ends.
        _running = task;
        try
        {
            Dewarper.Result r = await task;
            // If the dialog closed while the work ran, nobody will take the result, so its image
            // is disposed here.
            if (_closed) { r.Image.Dispose(); return; }
            Preview = r;
            bar.Value = 100;
            // The old bitmap is disposed only after the new one is assigned, so the PictureBox
            // never holds a disposed image.
            var oldAfter = picAfter.Image;
            picAfter.Image = PreviewBitmap(r.Image);
            oldAfter?.Dispose();

            // Any status other than Ok, Warning or Unsafe falls to the last arm, which tells
            // "already flat" apart from "sheet not found" (Trim) or "no change" (Dewarp).
            capAfter.Text = r.Status switch
            {
                Dewarper.Outcome.Ok => _mode == Mode.Trim ? $"Depois  •  {r.Image.Width} x {r.Image.Height} px" : "Depois  •  conferência aprovada",
                Dewarper.Outcome.Warning => "Depois  •  conferência com aviso",
                Dewarper.Outcome.Unsafe => "Depois  •  correção não recomendada",
                _ => r.AlreadyFlat ? "Depois  •  já estava plana" : (_mode == Mode.Trim ? "Depois  •  folha não encontrada" : "Depois  •  sem alteração"),
            };
            lblStatus.ForeColor = r.Status switch
            {
                Dewarper.Outcome.Ok => Theme.Success,
                Dewarper.Outcome.Warning => Theme.Warning,
                Dewarper.Outcome.Unsafe => Theme.Danger,
                _ => Theme.Text,
            };
            // The first letter is uppercased and the elapsed time appended with one decimal. For
            // example, "página aprovada" after 3.46 s becomes "Página aprovada.  (3.5 s)".
            lblStatus.Text = $"{char.ToUpper(r.Message[0])}{r.Message.Substring(1)}.  ({sw.Elapsed.TotalSeconds:0.0} s)";

            bool fail = r.Status is Dewarper.Outcome.Warning or Dewarper.Outcome.Unsafe;
            btnThis.Text = fail ? "Aplicar mesmo assim" : "Aplicar nesta página";
            // Warning or Unsafe only relabels the button. Whether it can be clicked depends solely
            // on r.Applied, so a risky result can still be applied on request.
            btnThis.Enabled = r.Applied;   // aviso/arriscada: aplicável se o usuário quiser
            // The batch buttons are enabled whatever this page's outcome, since the other pages
            // are processed separately.
            btnSel.Enabled = btnAll.Enabled = true;
        }
        catch (OperationCanceledException) { /* formulário fechado no meio */ }
        catch (Exception ex)
        {
            if (_closed) return;
            lblStatus.ForeColor = Theme.Danger;
            lblStatus.Text = $"Não foi possível planificar esta página: {ex.Message}";
            // After an error, "apply to this page" stays disabled; only the batch choices become
            // available.
            btnSel.Enabled = btnAll.Enabled = true;   // as outras podem servir
        }
        finally
        {
            // Skipped once closed, so the cursor is not reset on a form that is already closing.
            if (!_closed) UseWaitCursor = false;
        }
    }
}
