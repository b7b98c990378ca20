/*
 * Copies the state of the window's controls into the shared _settings object and saves it, and
 * enables or disables the processing controls to match the bypass checkbox.
 */
using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;

namespace ElbeBex.UI;

public partial class MainWindow : Window
{
    /// <summary>
    /// Fills every settings field from the controls and calls Save only at the end. Source is
    /// always set to FolderWatch, whatever the controls show.
    /// </summary>
    void UiToSettings()
    {
        // Watch
        _settings.Source = ScanSourceKind.FolderWatch;
        _settings.WatchFolder = txtWatch.Text?.Trim() ?? "";
        _settings.WatchSubfolders = chkWatchSub.IsChecked == true;
        _settings.ImportExistingFiles = chkImportExisting.IsChecked == true;
        _settings.ContinuousWatch = chkContinuous.IsChecked == true;
        // SelectedIndex is -1 when nothing is selected, and Math.Max maps that to enum value 0.
        // Each combo box's item order must match its enum's declaration order.
        _settings.OnBatchDone = (BatchAction)Math.Max(0, cbBatch.SelectedIndex);

        // Import (settings-panel)
        _settings.DeleteWatchedFileAfterImport = chkDeleteWatched.IsChecked == true;
        _settings.SideBReversed = chkSideBRev.IsChecked == true;
        _settings.BatchSplit = (SplitMode)Math.Max(0, cbBatchSplit.SelectedIndex);
        _settings.BatchIncludeSubfolders = chkBatchSub.IsChecked == true;
        _settings.BatchProcessOnLoad = chkBatchProcess.IsChecked == true;
        _settings.BatchAutoSave = chkBatchAutoSave.IsChecked == true;
        _settings.BatchSaveFormat = (OutputFormat)Math.Max(0, cbBatchFormat.SelectedIndex);

        // Processing
        _settings.BypassProcessing = chkBypass.IsChecked == true;
        _settings.PageMode = (PageMode)Math.Max(0, cbPageMode.SelectedIndex);
        _settings.AutoCrop = chkAutoCrop.IsChecked == true;
        _settings.PerspectiveCorrection = chkPerspective.IsChecked == true;
        _settings.Deskew = chkDeskew.IsChecked == true;
        _settings.TrimBorders = chkTrim.IsChecked == true;
        _settings.NormalizeLighting = chkLight.IsChecked == true;
        _settings.RemoveGutterShadow = chkGutter.IsChecked == true;
        // Value is a nullable decimal, so an empty box falls back to the literal default. The int
        // casts truncate toward zero, so 8.7 becomes 8.
        _settings.TrimMaxPercent = (double)(nudTrimMax.Value ?? 6);
        _settings.MarginPx = (int)(nudMargin.Value ?? 8);
        _settings.MinPageAreaPercent = (double)(nudMinArea.Value ?? 3);
        _settings.ColorMode = (ColorMode)Math.Max(0, cbColor.SelectedIndex);
        _settings.BlankThresholdPercent = (double)(nudBlank.Value ?? 0.3m);
        _settings.JpegQuality = (int)(nudQuality.Value ?? 88);

        // Output
        _settings.OutputFolder = txtOut.Text?.Trim() ?? "";
        // A blank or whitespace-only prefix becomes "scan"; any other text is trimmed.
        _settings.FilePrefix = string.IsNullOrWhiteSpace(txtPrefix.Text) ? "scan" : txtPrefix.Text.Trim();
        _settings.AskWhereToSave = chkAskWhere.IsChecked == true;

        _settings.Save();
    }

    void UpdateProcessingControls()
    {
        // The controls are disabled only when bypass is checked, and enabled when it is unchecked
        // or indeterminate. The blank-threshold and JPEG-quality boxes are not in this list, so
        // this method never changes their state.
        bool en = chkBypass.IsChecked != true;
        foreach (Control c in new Control[] { cbPageMode, chkAutoCrop, chkPerspective, chkDeskew, chkTrim, chkLight,
                                             chkGutter, nudTrimMax, nudMargin, nudMinArea, cbColor })
            c.IsEnabled = en;
    }
}
