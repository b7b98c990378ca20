// Stand-in for the Tesseract .NET wrapper: the page an engine was given, read by Debian's libtesseract.
namespace Tesseract;

public sealed class Page : IDisposable
{
    readonly IntPtr _api;

    internal Page(IntPtr api) => _api = api;

    /// <summary>Recognises the page and walks its results.</summary>
    public ResultIterator GetIterator()
    {
        if (Native.Run(() => Native.TessBaseAPIRecognize(_api, IntPtr.Zero)) != 0) throw new InvalidOperationException("Falha no reconhecimento.");
        return new ResultIterator(Native.Run(() => Native.TessBaseAPIGetIterator(_api)));
    }

    /// <summary>Orientation of the text in degrees (0/90/180/270) and its confidence, from the osd data.</summary>
    public void DetectBestOrientation(out int orientation, out float confidence)
    {
        int found;
        (found, orientation, confidence) = Native.Run(() =>
            (Native.TessBaseAPIDetectOrientationScript(_api, out int o, out float c, out _, out _), o, c));
        if (found == 0)
            throw new InvalidOperationException("Orientação não detectada.");
    }

    public void Dispose() => Native.Run(() => Native.TessBaseAPIClear(_api));
}
