/*
 * Holds the state shared by the action methods: settings, the ordered page list, the cancellation
 * source, the undo limit, and the preview and thumbnail controls whose selection supplies
 * SelectedIndices.
 */
using ElbeBex.Processing;
using Timer = System.Windows.Forms.Timer;

namespace ElbeBex.UI;

public sealed partial class MainForm : Form
{
    private readonly Settings _settings;
    private readonly List<ProcessedPage> _pages = [];   // índice = ordem atual
    private CancellationTokenSource? _cts;
    private const int UndoLimit = 20;

    private readonly CropPreview preview;
    private readonly ThumbStrip thumbs;

    private int SelectedIndex { get; }
    private List<int> SelectedIndices => thumbs.Selected;
}
