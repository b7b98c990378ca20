/*
 * Represents scanned pages in two forms. RawItem is a source image that is either held in memory
 * or read from a file at a given page index, and Load hands the caller a Mat it owns.
 * ProcessedPage keeps a page only as encoded PNG or JPEG bytes, plus its size, channel count and a
 * small JPEG thumbnail, and decodes the bytes again whenever GetImage is called. Capture and
 * Restore save and bring back all of this state together.
 */
using OpenCvSharp;

namespace ElbeBex.Processing;

public sealed class RawItem : IDisposable
{
    public string Path { get; init; } = "";
    public int PageIndex { get; init; }
    public Mat? Mat { get; init; }

    public Mat Load(int pdfDpi)
    {
        // Returns a clone, so the caller can dispose it without freeing the stored Mat.
        if (Mat != null) return Mat.Clone();
        var mats = ElbeBex.Scanning.ImageLoader.Load(Path, pdfDpi);
        // Clamps an index past the end to the last page, for example PageIndex 5 in a three-page
        // file gives k = 2.
        int k = Math.Min(PageIndex, mats.Count - 1);
        for (int i = 0; i < mats.Count; i++) if (i != k) mats[i].Dispose();
        return mats[k];
    }
    public void Dispose() => Mat?.Dispose();
}

public sealed class ProcessedPage : IDisposable
{
    public const int ThumbW = 140, ThumbH = 180;
    private byte[] _data = Array.Empty<byte>();
    private bool _png;
    public int Width { get; private set; }
    public int Height { get; private set; }
    public int Channels { get; private set; }
    public byte[]? Thumb { get; private set; }
    public int SourceIndex { get; init; }
    public string Note { get; init; } = "";
    public string Side { get; set; } = "";
    public string? StoredFile { get; set; }
    public string Uid { get; set; } = Guid.NewGuid().ToString("N");
    /// <summary>
    /// The default is read from the static CurrentScanner when each instance is created.
    /// </summary>
    public string ScannedBy { get; set; } = CurrentScanner;
    public static string CurrentScanner { get; set; } = "";

    public ProcessedPage(Mat image, int sourceIndex, string note)
    { SourceIndex = sourceIndex; Note = note; SetImage(image); }

    /// <summary>Guarda os bytes tal como vieram, sem recompressão; só a miniatura sai da imagem decodificada.</summary>
    public ProcessedPage(byte[] encoded, bool isPng, int sourceIndex, string note)
    {
        SourceIndex = sourceIndex; Note = note; _data = encoded; _png = isPng;
        using var image = GetImage();
        Channels = image.Channels(); Width = image.Width; Height = image.Height;
        BuildThumb(image);
    }

    /// <summary>
    /// Each call decodes a new Mat that the caller must dispose. Unchanged keeps the stored channel
    /// count.
    /// </summary>
    public Mat GetImage() => Cv2.ImDecode(_data, ImreadModes.Unchanged);

    public void SetImage(Mat image)
    {
        Channels = image.Channels();
        _png = Channels == 1; // PNG lossless para P&B; JPG alta qualidade para térmico/colorido
        _data = _png
            ? image.ImEncode(".png", new[] { new ImageEncodingParam(ImwriteFlags.PngCompression, 1) })
            : image.ImEncode(".jpg", new[] { new ImageEncodingParam(ImwriteFlags.JpegQuality, 95) });
        Width = image.Width; Height = image.Height;
        // The bytes have changed, so any link to an earlier saved file is cleared.
        StoredFile = null;
        BuildThumb(image);
    }

    private void BuildThumb(Mat image)
    {
        // Fits the image inside 140x180 and keeps its aspect ratio, for example 1400x900 gives r =
        // 0.1 and a 140x90 thumbnail.
        double r = Math.Min(ThumbW / (double)image.Width, ThumbH / (double)image.Height);
        using var small = new Mat();
        Cv2.Resize(image, small, new OpenCvSharp.Size(Math.Max(1, (int)(image.Width * r)), Math.Max(1, (int)(image.Height * r))), 0, 0, InterpolationFlags.Area);
        Thumb = small.ImEncode(".jpg", new[] { new ImageEncodingParam(ImwriteFlags.JpegQuality, 85) });
    }

    public sealed record PageState(byte[] Data, bool Png, int Width, int Height, int Channels, string Side, string? StoredFile, byte[]? Thumb, string Uid, string ScannedBy);
    /// <summary>
    /// The byte arrays are shared, not copied. This works because SetImage assigns new arrays
    /// instead of writing into the old ones.
    /// </summary>
    public PageState Capture() => new(_data, _png, Width, Height, Channels, Side, StoredFile, Thumb, Uid, ScannedBy);
    public void Restore(PageState st)
    { _data = st.Data; _png = st.Png; Width = st.Width; Height = st.Height; Channels = st.Channels; Side = st.Side; StoredFile = st.StoredFile; Thumb = st.Thumb; Uid = st.Uid; ScannedBy = st.ScannedBy; }
    public byte[] EncodedData => _data;
    public bool IsPng => _png;

    /// <summary>
    /// Only drops the references, since no native Mat is held.
    /// </summary>
    public void Dispose() { _data = Array.Empty<byte>(); Thumb = null; }
}
