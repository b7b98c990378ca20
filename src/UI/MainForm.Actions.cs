/*
 * Runs the main window's page commands over the shared _pages list. The bulk image actions follow
 * one pattern: read the selection, show a dialog previewing the first selected page, store the
 * chosen options in _settings, push one undo step, then work through the target pages inside
 * RunBusy, reporting progress and log lines. Pixel work goes through Task.Run, while the page list
 * and thumbnails are updated in the RunBusy callback. Split, move, rotate, delete and duplicate
 * edit _pages directly and then call RefreshThumbs. Several commands do nothing while _cts is
 * non-null.
 */
using ElbeBex.Processing;
using ElbeBex.Services;

namespace ElbeBex.UI;

public sealed partial class MainForm
{
    /// <summary>
    /// Replaces each target page with a rebuilt image in which recognized words are typed. The text
    /// comes either from the local OCR or from Gemini blocks, depending on the dialog. Word counts
    /// are summed across all pages for the final log line.
    /// </summary>
    private async Task DigitizeAsync()
    {
        var selectedNow = SelectedIndices;
        // Nothing happens when there is no selection or while _cts is set.
        if (selectedNow.Count == 0 || _cts is not null) return;
        UiToSettings();
        bool useGemini;
        string geminiModel;
        // Avisa antes se o pacote OCR está faltando — sem ele não dá para nada,
        // EXCETO se o Gemini estiver ligado: nesse caso o texto vem dele.
        if (!Digitize.Available(_settings.DigitizeLanguageOrDefault())
            && !(_settings.GeminiEnabled && _settings.GeminiApiKey.Trim().Length > 0))
        {
            MessageBox.Show(this,
                "O OCR não está disponível. Confira se a pasta Assets/tessdata (ao lado do "
                + "programa) contém por.traineddata.\n\nNo macOS, instale também o tesseract: "
                + "brew install tesseract.",
                "Nato-digital", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // The dialog results are copied into locals inside the using block, so the preview image
        // and the form are disposed before any page is processed.
        Digitize.Options options;
        bool toAll;
        using (var src = _pages[selectedNow[0]].GetImage())
        using (var form = new DigitizeForm(_settings, src, selectedNow.Count, _pages.Count))
        {
            form.Icon = Icon;
            // If the dialog is cancelled, the method returns before settings are saved or an undo
            // step is pushed.
            if (form.ShowDialog(this) != DialogResult.OK) return;
            options = form.Options;
            toAll = form.ApplyToAll;
            useGemini = form.UseGemini;
            geminiModel = form.GeminiModelId;
        }
        // O que fica salvo nos ajustes é o que de fato foi aplicado.
        _settings.DigitizeMinConfidence = options.MinConfidence;
        _settings.DigitizeFont = options.FontFamily;
        _settings.DigitizeKeepElements = options.KeepElements;
        _settings.DigitizeCleanElements = options.CleanElements;
        _settings.DigitizeKeepSignatures = options.KeepSignatures;
        _settings.DigitizeKeepStamps = options.KeepStamps;
        _settings.DigitizeKeepImages = options.KeepImages;
        _settings.DigitizeKeepLines = options.KeepLines;
        _settings.DigitizeTranscribeHand = options.TranscribeHandwriting;
        _settings.DigitizeItalicHand = options.ItalicHandwriting;
        _settings.DigitizeFontScale = options.FontScale;
        _settings.DigitizeFontSizePx = options.FontSizePx;
        _settings.DigitizeAlignMode = options.TextAlignMode;
        _settings.DigitizeGrayscale = options.Grayscale;
        _settings.DigitizeStraighten = options.StraightenLines;
        _settings.DigitizeSnapMargins = options.SnapMargins;
        _settings.DigitizeLowConfAsImage = options.KeepLowConfidenceAsImage;
        // Saving here means the next dialog opens with exactly the options that are about to be
        // used.
        _settings.Save();

        // ApplyToAll turns the target into every index 0..Count-1. Otherwise only the selection is
        // processed.
        var targets = toAll ? Enumerable.Range(0, _pages.Count).ToList() : selectedNow;
        // One undo step covers the whole batch, and it is taken before the first page changes.
        PushUndo();
        // The position is remembered so RefreshThumbs can return to the page that was current
        // before the run.
        int currentBefore = SelectedIndex;
        int done = 0, typed = 0, kept = 0;
        await RunBusy(async ct =>
        {
            foreach (var idx in targets)
            {
                // Cancellation is checked between pages. Pages already rebuilt stay changed, and
                // the undo step pushed above still covers them.
                ct.ThrowIfCancellationRequested();
                var page = _pages[idx];
                int pageTyped, pageKept;
                // In Gemini mode, the blocks returned by the API are converted with the same
                // options and rendered by BuildFromBlocks. The OCR path does not run at all.
                if (useGemini)
                {
                    List<GeminiClient.Block> gBlocks;
                    List<Digitize.Block> conv;
                    // This image is used only for the API call and conversion. It is disposed
                    // before Task.Run opens a fresh copy to draw on.
                    using (var src = page.GetImage())
                    {
                        gBlocks = await new GeminiClient(_settings)
                            .AnalyzeAsync(src, geminiModel, ct);
                        conv = DigitizeForm.Convert(gBlocks, options);
                    }
                    var r = await Task.Run(() =>
                    {
                        using var src = page.GetImage();
                        var built = Digitize.BuildFromBlocks(src, conv, options);
                        // The built image is disposed only after SetImage has been called with it.
                        using (built.Image)
                        {
                            page.SetImage(built.Image);
                            return (built.Typed, built.Pasted);
                        }
                    }, ct);
                    pageTyped = r.Typed; pageKept = r.Pasted;
                }
                else
                {
                    var r = await Task.Run(() =>
                    {
                        using var src = page.GetImage();
                        var built = Digitize.Build(src, options);
                        using (built.Image)
                        {
                            page.SetImage(built.Image);
                            // For the OCR path, words not typed are counted as kept as images. For
                            // example, 120 words with 100 typed gives 20 kept.
                            return (built.Typed, Pasted: built.Words.Count - built.Typed);
                        }
                    }, ct);
                    pageTyped = r.Typed; pageKept = r.Pasted;
                }
                typed += pageTyped; kept += pageKept;
                done++;
                SetProgress(done, targets.Count);
                Log($"Nato-digital: página {done} de {targets.Count}...");
            }
            // Thumbnails are refreshed once after the loop rather than per page.
            RefreshThumbs(currentBefore);
            // The -1 call comes after the last real count, once the loop has finished.
            SetProgress(-1, 0);
            Log($"Nato-digital gerado em {done} página(s): {typed} palavra(s) digitada(s), {kept} mantida(s) "
                + "como imagem por baixa confiança. Confira o resultado — Ctrl+Z desfaz.");
        });
    }

    /// <summary>
    /// Applies text enhancement to the selected pages, or to all pages, using the options picked in
    /// EnhanceForm. The options are saved as the defaults for the next use, and one undo step
    /// covers the batch.
    /// </summary>
    private async Task EnhanceTextAsync()
    {
        var selectedNow = SelectedIndices;
        if (selectedNow.Count == 0 || _cts is not null) return;
        UiToSettings();
        ImageOps.EnhanceOptions options;
        bool toAll;
        using (var src = _pages[selectedNow[0]].GetImage())
        using (var form = new EnhanceForm(_settings, src, selectedNow.Count, _pages.Count))
        {
            form.Icon = Icon;
            if (form.ShowDialog(this) != DialogResult.OK) return;
            options = form.Options;
            toAll = form.ApplyToAll;
        }
        // Guarda como padrão do próximo uso desta janela.
        _settings.EnhanceIntensity = options.Intensity;
        _settings.EnhanceBrightness = options.Brightness;
        _settings.EnhanceContrast = options.Contrast;
        _settings.EnhanceGamma = options.Gamma;
        _settings.EnhanceSharpenAmount = options.Sharpen;
        _settings.EnhanceFlatten = options.Flatten;
        _settings.EnhanceSaturation = options.Saturation;
        _settings.EnhanceGrayscale = options.Grayscale;
        _settings.Save();

        // The target choice works the same way as in DigitizeAsync: all pages or only the
        // selection.
        var targets = toAll ? Enumerable.Range(0, _pages.Count).ToList() : selectedNow;
        PushUndo();
        int currentBefore = SelectedIndex;
        int done = 0;
        await RunBusy(async ct =>
        {
            foreach (var idx in targets)
            {
                ct.ThrowIfCancellationRequested();
                var page = _pages[idx];
                // Each page is read, enhanced and written back inside Task.Run. The source and
                // enhanced images are disposed when the lambda ends.
                await Task.Run(() =>
                {
                    using var src = page.GetImage();
                    using var enhanced = ImageOps.EnhanceText(src, options);
                    page.SetImage(enhanced);
                }, ct);
                done++;
                SetProgress(done, targets.Count);
            }
            RefreshThumbs(currentBefore);
            SetProgress(-1, 0);
            // Intensity is a fraction shown as a percentage (0.75 prints 75%). The +0;-0;0 format
            // gives signed numbers, so 5 prints +5, -3 prints -3 and 0 prints 0.
            Log($"Texto nítido aplicado em {done} página(s) — intensidade {options.Intensity * 100:0}%, "
                + $"brilho {options.Brightness:+0;-0;0}, contraste {options.Contrast:+0;-0;0}, "
                + $"gama {options.Gamma:0.00}, nitidez {options.Sharpen:0}%. Ctrl+Z desfaz.");
        });
    }

    /// <summary>
    /// Flattens curved pages. The dialog returns the user's choice, a preview result already
    /// computed for the open page, and whether results carrying a warning may be applied.
    /// </summary>
    private async Task DewarpAsync()
    {
        var selectedNow = SelectedIndices;
        if (selectedNow.Count == 0 || _cts is not null) return;
        UiToSettings();
        int current = selectedNow[0];
        // preParked holds the dialog's preview result. Whichever path ends up holding it must
        // dispose its Image.
        Dewarper.Result? preParked = null;
        bool withWarnings;   // a janela já liberou avisos
        DewarpPagesForm.Choice choice;
        using (var src = _pages[current].GetImage())
        {
            using var form = new DewarpPagesForm(src, current + 1, selectedNow.Count, _pages.Count,
                _settings, DewarpPagesForm.Mode.Dewarp);
            form.Icon = Icon;
            // The return value of ShowDialog is ignored. The decision is read from form.Result
            // instead.
            form.ShowDialog(this);
            choice = form.Result;
            preParked = form.Preview;
            withWarnings = form.ApplyWarnings;
        }
        if (choice == DewarpPagesForm.Choice.Cancel) return;
        PushUndo();
        if (choice == DewarpPagesForm.Choice.ThisPage)
        {
            // For "this page" only, the preview is applied only when it is marked Applied.
            // Otherwise its image is disposed and the page is left as it is.
            if (preParked is { Applied: true })
            {
                // The using block disposes the preview image after SetImage has been called with
                // it.
                using (preParked.Image) _pages[current].SetImage(preParked.Image);
                RefreshThumbs(current);
                // The second argument is true when the status is not Ok, which marks the log line
                // as a warning.
                Log($"Página {current + 1} planificada: {preParked.Message}. Ctrl+Z desfaz.",
                    preParked.Status != Dewarper.Outcome.Ok);
            }
            else preParked?.Image?.Dispose();
            return;
        }
        // Choice.All targets every page. Any other choice that reaches this line uses the
        // selection.
        var targets = choice == DewarpPagesForm.Choice.All ? Enumerable.Range(0, _pages.Count).ToList() : selectedNow;
        await RunBusy(async ct =>
        {
            int done = 0, ok = 0;   // ok = páginas aplicadas nesta passada
            var flat = new List<int>();      // já estavam planas
            var warn = new List<int>();      // com aviso da conferência — confira manualmente
            var unsafeP = new List<int>();   // barradas pela segurança
            var none = new List<int>();      // sem texto para medir
            try
            {
            foreach (var idx in targets)
            {
                ct.ThrowIfCancellationRequested();
                Log($"Aplanando papel: {done + 1} de {targets.Count} (página {idx + 1})...");
                var page = _pages[idx];
                Dewarper.Result result;
                // If the open page is among the targets, the preview it showed is reused instead
                // of flattening it again. Clearing preParked stops the finally block from
                // disposing an image that the using block below already owns.
                if (idx == current && preParked != null)
                {
                    // A página aberta: o que a janela mostrou é o que é aplicado.
                    result = preParked;
                    preParked = null;   // o resultado é posto na página (ou descartado) adiante
                }
                else
                {
                    result = await Task.Run(() =>
                    {
                        using var src = page.GetImage();
                        // Pages other than the open one are flattened inside the task, with null
                        // as the second argument and the token passed through.
                        return Dewarper.Flatten(src, null, ct);
                    }, ct);
                }
                // The result image is disposed after every page, whether or not it was applied.
                using (result.Image)
                    switch (result.Status)
                    {
                        // The switch has only a default branch, so the if-chain does the
                        // classification. Ok is applied. Warning is applied only when withWarnings
                        // is set, and is listed in warn either way. Unsafe is listed. The rest go
                        // to flat when AlreadyFlat, otherwise to none. The lists hold 1-based page
                        // numbers.
                        default:
                            if (result.Status == Dewarper.Outcome.Ok
                                || (result.Status == Dewarper.Outcome.Warning && withWarnings))
                            {
                                page.SetImage(result.Image);
                                ok++;
                                if (result.Status == Dewarper.Outcome.Warning) warn.Add(idx + 1);
                            }
                            else if (result.Status == Dewarper.Outcome.Warning) warn.Add(idx + 1);
                            else if (result.Status == Dewarper.Outcome.Unsafe) unsafeP.Add(idx + 1);
                            else if (result.AlreadyFlat) flat.Add(idx + 1);
                            else none.Add(idx + 1);
                            break;
                    }
                done++;
                SetProgress(done, targets.Count);
            }
            }
            finally
            {
                // This covers a preview that was never consumed: the open page was not a target,
                // or the loop was cancelled before reaching it.
                preParked?.Image?.Dispose();   // resultado da janela que não chegou a ser usado
                RefreshThumbs(current);
                SetProgress(-1, 0);
            }
            // ok counts only pages whose image was actually replaced, including applied warnings.
            Log($"Aplanar papel: {ok} de {targets.Count} página(s) planificada(s). Ctrl+Z desfaz.");
            if (flat.Count > 0) Log($"Já estavam planas (sem alteração): {Pages(flat)}.");
            if (none.Count > 0) Log($"Sem texto suficiente para medir (sem alteração): {Pages(none)}.");
            if (warn.Count > 0)
                Log(withWarnings
                        ? $"Aplicadas com aviso da conferência — confira: {Pages(warn)}."
                        : $"Não aplicadas: a conferência indicou aviso (linhas ou margens fora do ideal) — abra e aplique uma a uma se quiser: {Pages(warn)}.",
                    warn: true);
            if (unsafeP.Count > 0) Log($"Não aplicadas: a correção deformaria o texto: {Pages(unsafeP)}.", warn: true);
        });
    }

    /// <summary>
    /// Trims each target page down to the sheet, using FolhaPlana for pages other than the open
    /// one. The dialog, preview reuse and disposal follow the same flow as DewarpAsync, without a
    /// warnings flag.
    /// </summary>
    private async Task TrimToContentAsync()
    {
        var selectedNow = SelectedIndices;
        if (selectedNow.Count == 0 || _cts is not null) return;
        // Crop mode is switched off before the dialog opens.
        if (preview.CropMode) SetCropMode(CropKind.None, null);
        UiToSettings();
        int current = selectedNow[0];
        Dewarper.Result? preParked = null;
        DewarpPagesForm.Choice choice;
        using (var src = _pages[current].GetImage())
        {
            using var form = new DewarpPagesForm(src, current + 1, selectedNow.Count, _pages.Count,
                _settings, DewarpPagesForm.Mode.Trim);
            form.Icon = Icon;
            form.ShowDialog(this);
            choice = form.Result;
            preParked = form.Preview;
        }
        if (choice == DewarpPagesForm.Choice.Cancel) return;
        PushUndo();
        if (choice == DewarpPagesForm.Choice.ThisPage)
        {
            if (preParked is { Applied: true })
            {
                using (preParked.Image) _pages[current].SetImage(preParked.Image);
                RefreshThumbs(current);
                // The message is logged without the warning flag, unlike the dewarp case.
                Log($"Página {current + 1}: {preParked.Message}. Ctrl+Z desfaz.");
            }
            else preParked?.Image?.Dispose();
            return;
        }
        var targets = choice == DewarpPagesForm.Choice.All ? Enumerable.Range(0, _pages.Count).ToList() : selectedNow;
        await RunBusy(async ct =>
        {
            int done = 0, ok = 0, flat = 0;
            var notFound = new List<int>();
            var notFlat = new List<int>();  // folha isolada, mas a planificação falhou na conferência
            try
            {
                foreach (var idx in targets)
                {
                    ct.ThrowIfCancellationRequested();
                    Log($"Aparando bordas: {done + 1} de {targets.Count} (página {idx + 1})...");
                    var page = _pages[idx];
                    Dewarper.Result result;
                    // As in DewarpAsync, the open page reuses the dialog's preview. preParked is
                    // cleared so the finally block does not dispose an image that is now owned
                    // here.
                    if (idx == current && preParked != null)
                    {
                        // A página aberta: o que a janela mostrou é o que é aplicado.
                        result = preParked;
                        preParked = null;   // o resultado é posto na página (ou descartado) adiante
                    }
                    else
                    {
                        result = await Task.Run(() =>
                        {
                            using var src = page.GetImage();
                            // FolhaPlana.Process is called with null as its second argument and
                            // the token.
                            return FolhaPlana.Process(src, null, ct);
                        }, ct);
                    }
                    // An applied result with a non-empty Method counts as flattened. An empty
                    // Method on a page that was not already flat goes to notFlat. A result that
                    // was not applied leaves the page unchanged and goes to notFound.
                    using (result.Image)
                        if (result.Applied)
                        {
                            page.SetImage(result.Image);
                            ok++;
                            if (result.Method != "") flat++;
                            else if (!result.AlreadyFlat) notFlat.Add(idx + 1);
                        }
                        else notFound.Add(idx + 1);
                    done++;
                    SetProgress(done, targets.Count);
                }
            }
            finally
            {
                preParked?.Image?.Dispose();   // resultado da janela que não chegou a ser usado
                RefreshThumbs(current);
                SetProgress(-1, 0);
            }
            // Only flat is a plain counter. The problem pages are listed by 1-based number through
            // Pages.
            Log($"Aparar bordas: {ok} de {targets.Count} página(s) com só a folha e papel branco; "
                + $"texto planificado em {flat}. Ctrl+Z desfaz.");
            if (notFlat.Count > 0)
                Log($"Folha isolada, mas sem planificar (a correção não passou na conferência): {Pages(notFlat)}.", true);
            if (notFound.Count > 0) Log($"Folha não encontrada (sem alteração): {Pages(notFound)}.", true);
        });
    }

    /// <summary>
    /// Scans every page without a dialog. It collects pages whose ink ratio is below the threshold,
    /// selects them, then asks whether to delete them. The threshold is stored as a percentage: 0.5
    /// becomes 0.005 here.
    /// </summary>
    private async Task RemoveBlankPagesAsync()
    {
        if (_pages.Count == 0) return;
        UiToSettings();
        double threshold = _settings.BlankThresholdPercent / 100.0;
        var blanks = new List<int>();
        await RunBusy(async ct =>
        {
            for (int i = 0; i < _pages.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                var page = _pages[i];
                // InkRatio is computed off the UI thread, and each image is disposed right after
                // it is measured.
                double ratio = await Task.Run(() =>
                {
                    using var mat = page.GetImage();
                    return ImageOps.InkRatio(mat);
                }, ct);
                // The comparison is strictly less than, so a page exactly at the threshold is
                // kept.
                if (ratio < threshold) blanks.Add(i);
                SetProgress(i + 1, _pages.Count);
            }
            SetProgress(-1, 0);
        });
        // If _cts is still set after the scan, the method returns without selecting anything or
        // asking.
        if (_cts is not null) return;
        if (blanks.Count == 0)
        {
            Log($"Nenhuma página em branco encontrada (limite {_settings.BlankThresholdPercent:0.##}% de tinta).");
            return;
        }
        // Mostra o que foi pego ANTES de perguntar: as páginas em branco ficam selecionadas
        // (e visíveis) para conferência. Sim = excluir agora (Ctrl+Z desfaz). Não = manter
        // assim e excluir manualmente se quiser.
        thumbs.SelectMany(blanks);
        thumbs.EnsureVisible(blanks[0]);
        // At most UndoLimit page numbers are listed, followed by "..." when there are more. For
        // example, 25 blank pages list the first 20.
        Log($"{blanks.Count} página(s) em branco selecionada(s): " + string.Join(", ", blanks.Take(UndoLimit).Select(i => i + 1))
            + (blanks.Count > UndoLimit ? "..." : ""));
        var answer = MessageBox.Show(this,
            $"{blanks.Count} página(s) em branco detectada(s) e selecionada(s) na lista.\n\n"
            + "Sim = excluir agora (Ctrl+Z desfaz).\n"
            + "Não = manter selecionadas para você conferir e excluir manualmente.\n\n"
            + $"Limite atual: {_settings.BlankThresholdPercent:0.##}% de tinta (ajustável em Processamento automático).",
            "Páginas em branco", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
        // DeleteSelected acts on the current selection, which SelectMany has just set to the blank
        // pages.
        if (answer == DialogResult.Yes) DeleteSelected();
    }

    /// <summary>
    /// Splits each selected page into two halves in place, after one undo step.
    /// </summary>
    private void SplitSelected(bool vertical)
    {
        var selectedNow = SelectedIndices;
        if (selectedNow.Count == 0) return;
        PushUndo();
        int newCurrent = -1;
        // Going from the highest index down means that inserting two pages at idx never shifts an
        // index still waiting in the loop.
        foreach (var idx in selectedNow.OrderByDescending(i => i))
        {
            var page = _pages[idx];
            using var src = page.GetImage();
            (OpenCvSharp.Mat first, OpenCvSharp.Mat second) = ImageOps.SplitHalf(src, vertical);
            // Both halves keep SourceIndex, Side and ScannedBy, and add a side label to Note. Only
            // the first half takes the Uid.
            var p1 = new ProcessedPage(first, page.SourceIndex, page.Note + (vertical ? " | esquerda" : " | superior")) { Side = page.Side, Uid = page.Uid, ScannedBy = page.ScannedBy }; // 1ª metade: o Uid fica com a 1ª página
            var p2 = new ProcessedPage(second, page.SourceIndex, page.Note + (vertical ? " | direita" : " | inferior")) { Side = page.Side, ScannedBy = page.ScannedBy };
            // The halves are disposed once both ProcessedPage objects have been constructed.
            first.Dispose(); second.Dispose();
            _pages.RemoveAt(idx);
            // Inserting p2 and then p1 at the same index leaves p1 first, followed by p2.
            _pages.Insert(idx, p2);
            _pages.Insert(idx, p1);
            page.Dispose();
            // Because the loop runs in descending order, newCurrent ends up as the lowest selected
            // index.
            newCurrent = idx;
        }
        RefreshThumbs(newCurrent);
        Log(vertical
            ? $"{selectedNow.Count} página(s) dividida(s) ao meio na vertical (esquerda + direita)."
            : $"{selectedNow.Count} página(s) dividida(s) ao meio na horizontal (superior + inferior).");
    }

    /// <summary>
    /// Builds a small modal dialog in code that asks for a 1-based destination. The value is
    /// limited to 1..Count and starts at the first selected page's number.
    /// </summary>
    private void MoveSelectedToPrompt()
    {
        var selectedNow = SelectedIndices;
        if (selectedNow.Count == 0 || _cts is not null) return;
        using var dlg = new Form
        {
            Text = "Mover para a página nº",
            Width = 380, Height = 190,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false, MinimizeBox = false,
            StartPosition = FormStartPosition.CenterParent,
            BackColor = Theme.Bg,
            Font = Theme.BaseFont,
            ShowInTaskbar = false
        };
        var label = new Label
        {
            Text = selectedNow.Count == 1
                ? $"A página {selectedNow[0] + 1} passa a ser a página nº:"
                : $"As {selectedNow.Count} páginas selecionadas passam a ocupar a partir da página nº:",
            AutoSize = true,
            Location = new Point(18, 16),
            MaximumSize = new Size(330, 0)
        };
        var nud = new NumericUpDown
        {
            Minimum = 1, Maximum = _pages.Count,
            Value = Math.Min(_pages.Count, selectedNow[0] + 1),
            Location = new Point(18, 62), Width = 110,
            Font = new Font("Segoe UI", 12f)
        };
        var hint = Theme.Caption("As demais páginas são empurradas para baixo.");
        hint.Location = new Point(140, 68);
        var ok = Theme.Solid("Mover", Theme.Primary, 100, 32);
        ok.Location = new Point(150, 108);
        var cancel = Theme.Outline("Cancelar", Theme.Neutral, 100, 32);
        cancel.Location = new Point(256, 108);
        ok.Click += (_, _) => { dlg.DialogResult = DialogResult.OK; dlg.Close(); };
        cancel.Click += (_, _) => { dlg.DialogResult = DialogResult.Cancel; dlg.Close(); };
        dlg.AcceptButton = ok;
        dlg.CancelButton = cancel;
        dlg.Controls.AddRange(new Control[] { label, nud, hint, ok, cancel });
        // Focusing the field and selecting its text lets typed digits replace the default value.
        dlg.Shown += (_, _) => { nud.Focus(); nud.Select(0, 10); };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        // The 1-based value from the dialog is converted to the 0-based index that MoveSelectedTo
        // expects.
        MoveSelectedTo((int)nud.Value - 1);
    }

    /// <summary>
    /// Pulls the selected pages out, keeping the order of SelectedIndices, and reinserts them as
    /// one block at target among the remaining pages. target is clamped to the remaining count. For
    /// example, with 5 pages, selection [1,3] and target 4, rest has 3 pages, dest becomes 3, and
    /// the block goes at the end.
    /// </summary>
    private void MoveSelectedTo(int target)
    {
        var idx = SelectedIndices;
        if (idx.Count == 0) return;
        var moved = idx.Select(i => _pages[i]).ToList();
        var rest = _pages.Where((_, i) => !idx.Contains(i)).ToList();
        int dest = Math.Clamp(target, 0, rest.Count);
        // The undo step is pushed after the new order is computed but before _pages is cleared.
        PushUndo();
        _pages.Clear();
        _pages.AddRange(rest);
        _pages.InsertRange(dest, moved);
        // O preview mostra a primeira página movida: sem isso, o botão marcado e
        // a imagem exibida ficariam em páginas diferentes.
        RefreshThumbs(dest);
        // The moved block stays selected at its new positions dest..dest+count-1.
        thumbs.SelectMany(Enumerable.Range(dest, moved.Count));
        Log(moved.Count == 1
            ? $"Página movida para a posição {dest + 1}."
            : $"{moved.Count} páginas movidas para começar na posição {dest + 1}.");
    }

    /// <summary>
    /// Swaps the single SelectedIndex page with the page delta positions away. If either index is
    /// out of range, it returns before pushing an undo step.
    /// </summary>
    private void MoveSelected(int delta)
    {
        int idx = SelectedIndex;
        int target = idx + delta;
        if (idx < 0 || target < 0 || target >= _pages.Count) return;
        PushUndo();
        (_pages[idx], _pages[target]) = (_pages[target], _pages[idx]);
        RefreshThumbs(target);
    }

    private void RotateSelected(bool clockwise)
    {
        var selectedNow = SelectedIndices;
        if (selectedNow.Count == 0) return;
        PushUndo();
        // Each selected page is rotated in place. Both temporary images are disposed at the end of
        // each iteration.
        foreach (var idx in selectedNow)
        {
            using var src = _pages[idx].GetImage();
            using var rotated = ImageOps.Rotate90(src, clockwise);
            _pages[idx].SetImage(rotated);
        }
        RefreshThumbs(selectedNow[0]);
        Log($"{selectedNow.Count} página(s) girada(s) 90° {(clockwise ? "horario" : "anti-horario")}.");
    }

    /// <summary>
    /// Disposes and removes the selected pages from the highest index down, so the remaining
    /// indices stay valid.
    /// </summary>
    private void DeleteSelected()
    {
        var selectedNow = SelectedIndices;
        if (selectedNow.Count == 0) return;
        PushUndo();
        foreach (var idx in selectedNow.OrderByDescending(i => i))
        {
            _pages[idx].Dispose();
            _pages.RemoveAt(idx);
        }
        // The new current page is the first selected index, clamped to the new last index. For
        // example, deleting page index 9 of 10 leaves 8. If every page is deleted, -1 is passed.
        RefreshThumbs(Math.Min(selectedNow[0], _pages.Count - 1));
        Log($"{selectedNow.Count} página(s) excluída(s).");
    }

    private void DuplicateSelected()
    {
        var selectedNow = SelectedIndices;
        if (selectedNow.Count == 0 || _cts is not null) return;
        if (preview.CropMode) SetCropMode(CropKind.None, null);
        PushUndo();
        // Descending order keeps every pending index valid while copies are inserted right after
        // their originals.
        foreach (var idx in selectedNow.OrderByDescending(i => i))
        {
            var page = _pages[idx];
            // Os bytes codificados são compartilhados: decodificar de novo seria
            // outro tempo de espera para nada.
            var copy = new ProcessedPage(page.EncodedData, page.IsPng, page.SourceIndex,
                page.Note.Length > 0 ? page.Note + " (cópia)" : "cópia")
            { Side = page.Side, ScannedBy = page.ScannedBy };
            _pages.Insert(idx + 1, copy);
        }
        // A posição de cada cópia depende de quantas cópias foram inseridas
        // antes dela — calculado em ordem ascendente já com a lista nova.
        var copyIndices = selectedNow.Select((v, k) => v + k + 1).ToList();
        RefreshThumbs(copyIndices[0]);
        thumbs.SelectMany(copyIndices);
        // Scrolling goes to the last copy, while the preview shows the first.
        thumbs.EnsureVisible(copyIndices[^1]);
        Log(selectedNow.Count == 1
            ? $"Página {selectedNow[0] + 1} duplicada: a cópia é a página {copyIndices[0] + 1} (Ctrl+Z desfaz)."
            : $"{selectedNow.Count} página(s) duplicada(s); cada cópia ficou logo após a original (Ctrl+Z desfaz).");
    }
}
