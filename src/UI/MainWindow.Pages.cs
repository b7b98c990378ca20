/*
 * Page-level editing commands of the main window, all working on the shared `_pages` list of
 * `ProcessedPage` objects and on the thumbnail selection. Most commands follow the same pattern.
 * They read `SelectedIndices` and return early when it is empty. They call `PushUndo` before
 * touching the list. Then they call `RefreshThumbs` with the index to focus and write a `Log`
 * line. Commands that insert or remove pages walk the selection from the highest index down, so
 * indices not yet handled stay valid. Heavier work (export, digitize, enhance, dewarp, trim, blank
 * detection) runs inside `RunBusy` with a cancellation token, moves image work onto `Task.Run`,
 * reports through `SetProgress`, and clears progress with `SetProgress(-1, 0)`.
 */
using Avalonia.Controls;
using OpenCvSharp;
using ElbeBex.Library;
using ElbeBex.Output;
using ElbeBex.Processing;

namespace ElbeBex.UI;

/// Operations on the digitized pages — split, rotate, reorder, duplicate, export, delete and clean-up.
public partial class MainWindow
{
    // ---- Split half-and-half ----

    void SplitSelected(bool vertical)
    {
        var idx = SelectedIndices;
        if (idx.Count == 0) return;
        PushUndo();
        var first = -1;
        // Going from the highest index down means inserting two pages at `i` never shifts a
        // selected index still to be handled. For selection [2,5], page 5 becomes 5 and 6, then
        // page 2 becomes 2 and 3, and the halves of old page 5 end up at 6 and 7.
        foreach (var i in idx.OrderByDescending(x => x))
        {
            var page = _pages[i];
            using var img = page.GetImage();
            var (a, b) = ImageOps.SplitHalf(img, vertical);
            // Only the first half keeps the original `Uid`. Both halves keep `Side` and
            // `ScannedBy`, and each note gets a suffix naming which half it is.
            var left = new ProcessedPage(a, page.SourceIndex, page.Note + (vertical ? " | esquerda" : " | superior")) { Side = page.Side, Uid = page.Uid, ScannedBy = page.ScannedBy };
            var right = new ProcessedPage(b, page.SourceIndex, page.Note + (vertical ? " | direita" : " | inferior")) { Side = page.Side, ScannedBy = page.ScannedBy };
            // The halves `a` and `b` are disposed as soon as both new pages have been built from
            // them.
            a.Dispose(); b.Dispose();
            _pages.RemoveAt(i);
            // Inserting the right half first and then the left at the same index leaves left at
            // `i` and right at `i + 1`.
            _pages.Insert(i, right);
            _pages.Insert(i, left);
            page.Dispose();
            first = i;
        }
        // Since the loop runs downward, `first` ends as the lowest split index, which is where the
        // thumbnail focus goes.
        RefreshThumbs(first);
        Log(vertical ? $"{idx.Count} página(s) dividida(s) na vertical (esquerda + direita)." : $"{idx.Count} página(s) dividida(s) na horizontal (superior + inferior).");
    }

    void RotateSelected(bool cw)
    {
        var idx = SelectedIndices;
        if (idx.Count == 0) return;
        PushUndo();
        // Rotation replaces each image in place and the page count does not change, so the order
        // of the loop does not matter here.
        foreach (var i in idx)
        {
            using var img = _pages[i].GetImage();
            using var rotated = ImageOps.Rotate90(img, cw);
            _pages[i].SetImage(rotated);
        }
        RefreshThumbs(idx[0]);
        Log($"{idx.Count} página(s) girada(s) 90°.");
    }

    /// <summary>"Move to position…" — renumbering by hand for double-sided scans where the
    /// back page ended up in the wrong place.</summary>
    async Task MoveSelectedToPromptAsync()
    {
        var idx = SelectedIndices;
        // Besides an empty selection, the command also does nothing while `_cts` is non-null.
        if (idx.Count == 0 || _cts != null) return;
        // The dialog accepts positions 1 to `_pages.Count` and defaults to the current position of
        // the first selected page. A null answer means cancel, and it returns before `PushUndo`,
        // so no undo step is recorded.
        var pos = await Dialogs.AskNumber(this, "Mover para a página nº",
            idx.Count == 1 ? $"A página {idx[0] + 1} passa a ser a página nº:" : $"As {idx.Count} páginas selecionadas passam a ocupar a partir da página nº:",
            1, _pages.Count, Math.Min(_pages.Count, idx[0] + 1), "As demais páginas são empurradas para baixo.");
        if (pos is null) return;
        // The same page objects are reused, and the unselected pages keep their relative order.
        // The insert point is clamped to the size of the remaining list. For example, with 10
        // pages, 3 selected and position 10, `at` = 9 is clamped to 7, so the moved pages become
        // pages 8 to 10.
        var moved = idx.Select(i => _pages[i]).ToList();
        var rest = _pages.Where((_, i) => !idx.Contains(i)).ToList();
        var at = Math.Clamp(pos.Value - 1, 0, rest.Count);
        PushUndo();
        _pages.Clear();
        _pages.AddRange(rest);
        _pages.InsertRange(at, moved);
        RefreshThumbs(at);
        // the same pages stay selected, now starting at their new place
        thumbs.Selection.Clear();
        for (var k = 0; k < moved.Count; k++) thumbs.Selection.Select(at + k);
        Log(moved.Count == 1 ? $"Página movida para a posição {at + 1}." : $"{moved.Count} páginas movidas para começar na posição {at + 1}.");
    }

    /// <summary>Swaps the selected page with its neighbour (accessibility: step-by-step reorder).</summary>
    void MoveSelected(int delta)
    {
        var i = SelectedIndex;
        var j = i + delta;
        // `SelectedIndex` below 0 means nothing is selected. A target outside the list, for
        // example moving the first page up, is ignored without adding an undo step.
        if (i < 0 || j < 0 || j >= _pages.Count) return;
        PushUndo();
        (_pages[i], _pages[j]) = (_pages[j], _pages[i]);
        // The thumbnail focus follows the moved page to its new index.
        RefreshThumbs(j);
    }

    /// <summary>
    /// Duplicates the selected pages, putting each copy right AFTER its original.
    /// </summary>
    void DuplicateSelected()
    {
        var idx = SelectedIndices;
        if (idx.Count == 0 || _cts != null) return;
        // Crop mode is turned off before the list changes.
        if (preview.CropMode) SetCropMode(CropKind.None);
        PushUndo();
        // Copies are inserted highest index first, so each insert at `i + 1` never displaces a
        // lower selected page still waiting to be copied.
        foreach (var i in idx.OrderByDescending(x => x))
        {
            var src = _pages[i];
            // Each copy is built from the source's encoded data and `IsPng` flag. `Side` and
            // `ScannedBy` carry over but `Uid` does not. The note gets " (cópia)" added, or
            // becomes just "cópia" when it was empty.
            _pages.Insert(i + 1, new ProcessedPage(src.EncodedData, src.IsPng, src.SourceIndex, src.Note.Length > 0 ? src.Note + " (cópia)" : "cópia") { Side = src.Side, ScannedBy = src.ScannedBy });
        }
        // Each copy's final index is its original's index plus the number of copies inserted
        // before it, plus one. Given ascending selection [1,4], the copies land at 2 and 6,
        // because page 4 was pushed to 5 by the first copy.
        var newSel = idx.Select((v, k) => v + k + 1).ToList();
        RefreshThumbs(newSel[0]);
        thumbs.Selection.Clear();
        foreach (var i in newSel)
            thumbs.Selection.Select(i);
        thumbs.ScrollIntoView(newSel[^1]);
        Log(idx.Count == 1
            ? $"Página {idx[0] + 1} duplicada: a cópia é a página {newSel[0] + 1} (desfazer: ⌘/Ctrl+Z)."
            : $"{idx.Count} página(s) duplicada(s); cada cópia ficou logo após a original.");
    }

    /// <summary>Exports the selected pages on their own: a single JPEG (or a multi-image PDF —
    /// ask which), choosing the file where it should go.
    /// The original numbering is kept in the file name (e.g. _pag005.jpg, _pag014-019.pdf).</summary>
    async Task ExportSelectedAsync()
    {
        var idx = SelectedIndices;
        if (idx.Count == 0 || _cts != null) return;
        // `UiToSettings` runs before reading `_settings`, so the file prefix and output folder
        // reflect the current form values.
        UiToSettings();
        var ans = await Dialogs.Ask(this, "Exportar",
            idx.Count == 1 ? $"Exportar a página {idx[0] + 1} como:" : $"Exportar as {idx.Count} páginas selecionadas como:",
            new[] { ("Imagem JPG", Answer.Yes), ("Documento PDF", Answer.No), ("Cancelar", Answer.Cancel) });
        if (ans == Answer.Cancel) return;
        var pdf = ans == Answer.No;
        // The base name comes from the open book when there is one, otherwise from the configured
        // file prefix. A range of pages is named by its first and last selected positions, padded
        // to three digits. For example, indices 13 to 18 give "_pag014-019".
        var baseName = _book != null ? _book.FileBaseName : _settings.FilePrefix;
        var baseFile = baseName + (idx.Count == 1 ? $"_pag{idx[0] + 1:000}"
            : $"_pag{idx[0] + 1:000}-{idx[^1] + 1:000}");
        var path = await Dialogs.SaveFile(this, pdf ? "Exportar PDF" : "Exportar JPG",
            baseFile + (pdf ? ".pdf" : ".jpg"), pdf ? "pdf" : "jpg", _settings.OutputFolder);
        if (path == null) return; // cancelled, no work done
        // The user's chosen path is split into a folder and a base name, which the writers below
        // take separately.
        var folder = Path.GetDirectoryName(path)!;
        var name = Path.GetFileNameWithoutExtension(path);
        // The pages to export are captured before the busy work starts.
        var pages = idx.Select(i => _pages[i]).ToList();
        await RunBusy(async ct =>
        {
            var saved = await Task.Run(() =>
            {
                if (pdf)
                {
                    // replace an earlier file of the same name
                    var target = Path.Combine(folder, name + ".pdf");
                    // An existing PDF with the chosen name is deleted first, so the new output
                    // takes its place.
                    if (File.Exists(target)) File.Delete(target);
                    return OutputWriter.Save(pages, _settings, folder, name, OutputFormat.Pdf, null, ct);
                }
                // A single page is written as exactly the file the user picked. Several pages as
                // JPEG go through `OutputWriter.Save` with the chosen name as the base, so more
                // than one file can result.
                if (pages.Count == 1)
                {
                    var one = Path.Combine(folder, name + ".jpg");
                    OutputWriter.SaveSingleJpeg(pages[0], _settings, one);
                    return new List<string> { one };
                }
                return OutputWriter.Save(pages, _settings, folder, name, OutputFormat.Jpeg, null, ct);
            }, ct);
            // The log line reports either the single file path or the count of files written and
            // their folder.
            Log(saved.Count == 1 ? "Exportado: " + saved[0] : $"{saved.Count} arquivos exportados em {folder}");
        });
    }

    void DeleteSelected()
    {
        var idx = SelectedIndices;
        if (idx.Count == 0) return;
        PushUndo();
        // Pages are disposed and removed from the highest index down, so the lower indices in
        // `idx` still point at the right pages.
        foreach (var i in idx.OrderByDescending(x => x))
        {
            _pages[i].Dispose();
            _pages.RemoveAt(i);
        }
        // Focus moves to the first deleted position, clamped to the new last page. If every page
        // was deleted this gives -1, the same value `ClearPages` passes.
        RefreshThumbs(Math.Min(idx[0], _pages.Count - 1));
        Log($"{idx.Count} página(s) excluída(s).");
    }

    /// <summary>
    /// Turns pages into a "nato-digital" document: words read with enough OCR confidence are
    /// re-typed, the rest keeps its cropped original; signatures, stamps and handwritten notes
    /// can be pasted back from the original.
    /// </summary>
    async Task DigitizeAsync()
    {
        var idx = SelectedIndices;
        if (idx.Count == 0 || _cts != null) return;
        UiToSettings();
        // Gemini when enabled with a key and a model, otherwise Tesseract OCR
        var useGemini = _settings.GeminiEnabled && _settings.GeminiApiKey.Trim().Length > 0 && _settings.DefaultGeminiModel != null;
        if (!useGemini && !Digitize.Available("por"))
        {
            await Dialogs.Info(this, "Nato-digital",
                "OCR indisponível. Instale o tesseract (brew install tesseract) e confira Assets/tessdata/por.traineddata.", true);
            return;
        }
        // The all-or-selection question is asked only when the selection is smaller than the whole
        // session. The `&&` short-circuits, so a full selection never shows the dialog and `all`
        // stays false, though the targets are then every page anyway.
        var all = _pages.Count > idx.Count && await Dialogs.Confirm(this, "Nato-digital",
            $"Aplicar a TODAS as {_pages.Count} páginas?\n\nNão = apenas as {idx.Count} selecionadas.", "Todas", "Selecionadas");
        // The accepted range is 50 to 99, with the saved minimum confidence as the default.
        // Cancelling here aborts before anything is saved or any undo step is taken.
        var conf = await Dialogs.AskNumber(this, "Nato-digital",
            "Confiança mínima do OCR para digitar a palavra (%):",
            50, 99, (int)_settings.DigitizeMinConfidence, "Abaixo disso, o recorte original da palavra é colado — o documento nunca exibe texto inventado.");
        if (conf == null) return;
        var keep = await Dialogs.Confirm(this, "Nato-digital",
            "Colar assinaturas, carimbos e anotações à mão recortados do original?",
            "Sim", "Não");
        // The confidence and keep-elements answers are stored and saved before the run, so they
        // become the defaults next time.
        _settings.DigitizeMinConfidence = conf.Value;
        _settings.DigitizeKeepElements = keep;
        _settings.Save();
        var opts = new Digitize.Options
        {
            MinConfidence = conf.Value,
            FontFamily = _settings.DigitizeFont,
            KeepElements = keep,
            KeepSignatures = _settings.DigitizeKeepSignatures,
            KeepStamps = _settings.DigitizeKeepStamps,
            KeepImages = _settings.DigitizeKeepImages,
            KeepLines = _settings.DigitizeKeepLines,
            TranscribeHandwriting = _settings.DigitizeTranscribeHand,
            ItalicHandwriting = _settings.DigitizeItalicHand,
            FontScale = _settings.DigitizeFontScale,
            FontSizePx = _settings.DigitizeFontSizePx,
            TextAlignMode = _settings.DigitizeAlignMode,
            CleanElements = _settings.DigitizeCleanElements,
            Grayscale = _settings.DigitizeGrayscale,
            StraightenLines = _settings.DigitizeStraighten,
            SnapMargins = _settings.DigitizeSnapMargins,
            KeepLowConfidenceAsImage = _settings.DigitizeLowConfAsImage,
        };
        // The page index captured as `cur` is passed, together with the targets, the chosen engine
        // and the options, to the `DigitizeAsync` overload that does the per-page work under
        // `RunBusy`.
        var targets = all ? Enumerable.Range(0, _pages.Count).ToList() : idx;
        PushUndo();
        var cur = SelectedIndex;
        await RunBusy(ct => DigitizeAsync(targets, useGemini, opts, cur, ct));
    }

    /// <summary>Full-page "improve text" control: lift faint ink, deepen the letters, edge
    /// sharpening. Applies to the selection or the whole session (with an undo step).</summary>
    async Task EnhanceTextAsync()
    {
        var idx = SelectedIndices;
        if (idx.Count == 0 || _cts != null) return;
        UiToSettings();
        ImageOps.EnhanceOptions opts;
        bool all;
        // The first selected page serves as the dialog's sample image. It is disposed when the
        // dialog closes, and the command returns without changes if the dialog was not confirmed.
        using (var sample = _pages[idx[0]].GetImage())
        {
            var w = new EnhanceWindow(_settings, sample, idx.Count, _pages.Count);
            await w.ShowDialog(this);
            if (!w.Confirmed) return;
            opts = w.Options;
            all = w.ApplyToAll;
        }
        // remember the look for next time
        _settings.EnhanceIntensity = opts.Intensity;
        _settings.EnhanceBrightness = opts.Brightness;
        _settings.EnhanceContrast = opts.Contrast;
        _settings.EnhanceGamma = opts.Gamma;
        _settings.EnhanceSharpenAmount = opts.Sharpen;
        _settings.EnhanceFlatten = opts.Flatten;
        _settings.EnhanceSaturation = opts.Saturation;
        _settings.EnhanceGrayscale = opts.Grayscale;
        _settings.Save();
        var targets = all ? Enumerable.Range(0, _pages.Count).ToList() : idx;
        PushUndo();
        var cur = SelectedIndex;
        var done = 0;
        await RunBusy(async ct =>
        {
            // Pages are processed one at a time. Cancellation is checked before each page, and
            // each page's image is replaced as soon as its enhancement finishes.
            foreach (var i in targets)
            {
                ct.ThrowIfCancellationRequested();
                var pg = _pages[i];
                await Task.Run(() =>
                {
                    using var img = pg.GetImage();
                    using var fixed_ = ImageOps.EnhanceText(img, opts);
                    pg.SetImage(fixed_);
                }, ct);
                SetProgress(++done, targets.Count);
            }
            RefreshThumbs(cur);
            SetProgress(-1, 0);
            // The "+0;-0;0" format always shows a sign, so brightness 5 prints "+5", -3 prints
            // "-3" and 0 prints "0". An intensity of 0.35 prints as "35%".
            Log($"Texto nítido aplicado em {done} página(s) — intensidade {opts.Intensity * 100:0}%, brilho {opts.Brightness:+0;-0;0}, contraste {opts.Contrast:+0;-0;0}, gama {opts.Gamma:0.00}.");
        });
    }

    /// <summary>
    /// Flattens each curved page. Asks for the scope first (this page / this selection /
    /// every page) and shows a before/after conference for the current page.
    /// Never writes distorted text — a page that can't be flattened safely is left alone.
    /// </summary>
    async Task DewarpAsync()
    {
        var idx = SelectedIndices;
        if (idx.Count == 0 || _cts != null) return;
        UiToSettings();
        // The first selected page is the one shown before and after in the review window. Its
        // preview result may be reused below.
        var cur = idx[0];
        DewarpPagesWindow.Choice choice;
        Dewarper.Result? pre = null;
        bool withWarnings;
        using (var src = _pages[cur].GetImage())
        {
            var w = new DewarpPagesWindow(src, cur + 1, idx.Count, _pages.Count, _settings, DewarpPagesWindow.Mode.Dewarp);
            await w.ShowDialog(this);
            // `ApplyWarnings` records whether pages whose check ended in a warning should still be
            // written.
            choice = w.Result; pre = w.Preview; withWarnings = w.ApplyWarnings;
        }
        if (choice == DewarpPagesWindow.Choice.Cancel) return;
        PushUndo();
        if (choice == DewarpPagesWindow.Choice.ThisPage)
        {
            // For "this page" only, the preview result is written if it was applied, and nothing
            // is re-rendered. Otherwise its image is just disposed.
            if (pre is { Applied: true })
            {
                // applied from the preview: keep that result, no re-render
                using (pre.Image) _pages[cur].SetImage(pre.Image);
                RefreshThumbs(cur);
                // The second argument to `Log` is true when the preview's status was anything
                // other than Ok.
                Log($"Página {cur + 1} planificada: {pre.Message}. Desfazer: ⌘/Ctrl+Z.",
                    pre.Status != Dewarper.Outcome.Ok);
            }
            else pre?.Image?.Dispose(); // not applied — nothing written
            return;
        }
        var targets = choice == DewarpPagesWindow.Choice.All
            ? Enumerable.Range(0, _pages.Count).ToList() : idx;
        await RunBusy(async ct =>
        {
            var done = 0; var ok = 0; var flat = new List<int>();
            var warn = new List<int>(); var unsafeP = new List<int>(); var none = new List<int>();
            try
            {
                foreach (var i in targets)
                {
                    ct.ThrowIfCancellationRequested();
                    Log($"Aplanando papel: {done + 1} de {targets.Count} (página {i + 1})...");
                    var pg = _pages[i];
                    Dewarper.Result r;
                    // For the previewed page the existing preview result is reused and `pre` is
                    // set to null. The `using` below then disposes it exactly once, and the
                    // `finally` block does not dispose it again.
                    if (i == cur && pre != null) { r = pre; pre = null; }
                    else r = await Task.Run(() => { using var img = pg.GetImage(); return Dewarper.Flatten(img, null, ct); }, ct);
                    using (r.Image)
                    {
                        var st = r.Status;
                        // "warning": the check flagged lines or margins out of line; such pages
                        // are applied only when the user accepted warnings
                        if (st == Dewarper.Outcome.Ok || (st == Dewarper.Outcome.Warning && withWarnings)) { pg.SetImage(r.Image); ok++; if (st == Dewarper.Outcome.Warning) warn.Add(i + 1); }
                        else if (st == Dewarper.Outcome.Warning) warn.Add(i + 1);
                        else if (st == Dewarper.Outcome.Unsafe) unsafeP.Add(i + 1);
                        else if (r.AlreadyFlat) flat.Add(i + 1);
                        else none.Add(i + 1);
                    }
                    SetProgress(++done, targets.Count);
                }
            }
            finally
            {
                // If the previewed page was never reached (it was not among the targets, or the
                // run was cancelled), its preview image is released here. Thumbnails and progress
                // are reset even on cancellation.
                pre?.Image?.Dispose();
                RefreshThumbs(cur);
                SetProgress(-1, 0);
            }
            Log($"Aplanar papel: {ok} de {targets.Count} página(s) planificada(s). Desfazer: ⌘/Ctrl+Z.");
            // All the lists hold 1-based page numbers, as shown to the user, and are printed with
            // `Listed`.
            if (flat.Count > 0) Log($"Já estavam planas (sem alteração): {Listed(flat)}.");
            if (none.Count > 0) Log($"Sem texto suficiente para medir (sem alteração): {Listed(none)}.");
            if (warn.Count > 0)
                Log(withWarnings
                    ? $"Aplicadas com aviso da conferência — confira: {Listed(warn)}."
                    : $"Não aplicadas: a conferência indicou aviso (linhas ou margens fora do ideal) — abra e aplique uma a uma se quiser: {Listed(warn)}.", true);
            if (unsafeP.Count > 0) Log($"Não aplicadas: a correção deformaria o texto: {Listed(unsafeP)}.", true);
        });
    }

    /// <summary>
    /// "Trim to the folio": finds the white sheet of paper inside a wider framed scan
    /// and keeps just the folio. A page whose sheet can't be located is left alone; one
    /// whose text flattening fails the check is only trimmed. Works with the dewarp
    /// conference screen in front of the change.
    /// </summary>
    async Task TrimToContentAsync()
    {
        var idx = SelectedIndices;
        if (idx.Count == 0 || _cts != null) return;
        // Crop mode is turned off before the review window opens, as in `DuplicateSelected`.
        if (preview.CropMode) SetCropMode(CropKind.None);
        UiToSettings();
        var cur = idx[0];
        DewarpPagesWindow.Choice choice;
        Dewarper.Result? pre = null;
        using (var src = _pages[cur].GetImage())
        {
            var w = new DewarpPagesWindow(src, cur + 1, idx.Count, _pages.Count, _settings, DewarpPagesWindow.Mode.Trim);
            await w.ShowDialog(this);
            // In trim mode the review window's warnings choice is not read. A page's only test is
            // whether its result was applied.
            choice = w.Result; pre = w.Preview;
        }
        if (choice == DewarpPagesWindow.Choice.Cancel) return;
        PushUndo();
        if (choice == DewarpPagesWindow.Choice.ThisPage)
        {
            if (pre is { Applied: true })
            {
                // An applied preview is written once without re-rendering, then its image is
                // disposed.
                using (pre.Image) _pages[cur].SetImage(pre.Image);
                RefreshThumbs(cur);
                Log($"Página {cur + 1}: {pre.Message}. Desfazer: ⌘/Ctrl+Z.");
            }
            else pre?.Image?.Dispose();
            return;
        }
        var targets = choice == DewarpPagesWindow.Choice.All
            ? Enumerable.Range(0, _pages.Count).ToList() : idx;
        await RunBusy(async ct =>
        {
            // `flat` counts pages whose text was also flattened. `notFound` and `notFlat` collect
            // 1-based page numbers for the report.
            var done = 0; var ok = 0; var flat = 0; var notFound = new List<int>(); var notFlat = new List<int>();
            try
            {
                foreach (var i in targets)
                {
                    ct.ThrowIfCancellationRequested();
                    Log($"Aparando bordas: {done + 1} de {targets.Count} (página {i + 1})...");
                    var pg = _pages[i];
                    Dewarper.Result r;
                    if (i == cur && pre != null) { r = pre; pre = null; }
                    else r = await Task.Run(() => { using var img = pg.GetImage(); return FolhaPlana.Process(img, null, ct); }, ct);
                    using (r.Image)
                    {
                        if (r.Applied)
                        {
                            pg.SetImage(r.Image);
                            ok++;
                            // A non-empty `Method` on an applied result counts the page as
                            // flattened too. An applied result with an empty `Method` that was not
                            // already flat is listed as trimmed only.
                            if (r.Method != "") flat++;
                            // a page already flat needs nothing more; one that wasn't and
                            // could not be flattened is reported
                            else if (!r.AlreadyFlat) notFlat.Add(i + 1);
                        }
                        else notFound.Add(i + 1);
                    }
                    SetProgress(++done, targets.Count);
                }
            }
            finally
            {
                pre?.Image?.Dispose();
                RefreshThumbs(cur);
                SetProgress(-1, 0);
            }
            // The summary reports trimmed pages out of the targets and how many were also
            // flattened. The two lists that follow are logged as warnings.
            Log($"Aparar bordas: {ok} de {targets.Count} página(s) com só a folha e papel branco; texto planificado em {flat}. Desfazer: ⌘/Ctrl+Z.");
            if (notFlat.Count > 0) Log($"Folha isolada, mas sem planificar (a correção não passou na conferência): {Listed(notFlat)}.", true);
            if (notFound.Count > 0) Log($"Folha não encontrada (sem alteração): {Listed(notFound)}.", true);
        });
    }

    /// <summary>Scans for pages whose ink covers less than the threshold and selects them
    /// (optionally deleting them right away). Always reversible with Ctrl+Z.</summary>
    async Task RemoveBlankPagesAsync()
    {
        if (_pages.Count == 0) return;
        UiToSettings();
        // The setting is a percentage, so 0.5 becomes a fraction of 0.005, which is compared with
        // each page's ink ratio.
        var thr = _settings.BlankThresholdPercent / 100.0;
        var blanks = new List<int>();
        await RunBusy(async ct =>
        {
            for (var i = 0; i < _pages.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                var pg = _pages[i];
                var ratio = await Task.Run(() => { using var img = pg.GetImage(); return ImageOps.InkRatio(img); }, ct);
                // The comparison is strict, so a page whose ratio equals the threshold is not
                // treated as blank.
                if (ratio < thr) blanks.Add(i);
                SetProgress(i + 1, _pages.Count);
            }
        });
        // The scan itself changes nothing. Blank pages are only selected here, and the deletion
        // below goes through `DeleteSelected`, which works from that selection and takes its own
        // undo step.
        if (blanks.Count == 0)
        {
            Log($"Nenhuma página em branco encontrada (limite {_settings.BlankThresholdPercent:0.##}%).");
            return;
        }
        thumbs.Selection.Clear();
        foreach (var i in blanks) thumbs.Selection.Select(i);
        thumbs.ScrollIntoView(blanks[0]);
        Log($"{blanks.Count} página(s) em branco selecionada(s).");
        var ans = await Dialogs.YesNoCancel(this, "Páginas em branco",
            $"{blanks.Count} página(s) em branco detectada(s) e selecionada(s).\n\nSim = excluir agora (Ctrl+Z desfaz). Não = manter selecionadas para conferir.", "Sim", "Não");
        // Only "Sim" deletes. Any other answer leaves the blank pages selected.
        if (ans == Answer.Yes) DeleteSelected();
    }

    void ClearPages()
    {
        // Pages and the `_raw` list are both disposed and emptied, and the thumbnails are cleared
        // with focus -1.
        DisposeImages();
        RefreshThumbs(-1);
    }

    void ClearPagesKeepUndo()
    {
        // Only the pages are disposed and cleared. `_raw` and the undo history are not touched.
        foreach (var p in _pages) p.Dispose();
        _pages.Clear();
        RefreshThumbs(-1);
    }

    /// <summary>
    /// Every entry in both lists is disposed before its list is cleared, so no disposed object
    /// stays reachable from either list.
    /// </summary>
    void DisposeImages()
    {
        foreach (var p in _pages) p.Dispose();
        _pages.Clear();
        foreach (var r in _raw) r.Dispose();
        _raw.Clear();
    }

    /// <summary>
    /// "A" and "B" set the side that the next pages are tagged with. Any other value, such as an
    /// empty string, turns book mode off.
    /// </summary>
    void SetSide(string side)
    {
        _activeSide = side;
        UpdateSideLabel();
        Log(side switch
        {
            "A" => "Lado A ativo: próximas páginas marcadas como anverso (A1, A2...).",
            "B" => "Lado B ativo: próximas páginas marcadas como verso (B1, B2...).",
            _ => "Modo livro grande desligado."
        });
    }

    void UpdateSideLabel()
    {
        // The counts cover the pages already in the session. The label shows the active side, or
        // "Nenhum lado ativo" when `_activeSide` is empty.
        var a = _pages.Count(p => p.Side == "A");
        var b = _pages.Count(p => p.Side == "B");
        lblSides.Text = $"{(_activeSide == "" ? "Nenhum lado ativo" : "Digitalizando o lado " + _activeSide)}   •   A: {a}  |  B: {b}";
    }

    /// <summary>Two-sided books: reorders A1, B1, A2, B2… after transferring both sets.</summary>
    Task InterleaveSidesAsync() => InterleaveSidesAsync(false);
}
