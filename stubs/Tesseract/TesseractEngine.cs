// Stand-in for the Tesseract .NET wrapper: one libtesseract engine (TessBaseAPI) of Debian's libtesseract.
namespace Tesseract;

public sealed class TesseractEngine : IDisposable
{
    IntPtr _api;

    public PageSegMode DefaultPageSegMode { get; set; } = PageSegMode.Auto;

    /// <summary>Loads <paramref name="language"/>.traineddata from <paramref name="datapath"/>; throws when it can't.</summary>
    public TesseractEngine(string datapath, string language, EngineMode engineMode)
    {
        _api = Native.Run(Native.TessBaseAPICreate);
        if (Native.Run(() => Native.TessBaseAPIInit2(_api, datapath, language, (int)engineMode)) != 0)
        {
            Dispose();
            throw new InvalidOperationException($"Não foi possível carregar '{language}' de {datapath}.");
        }
    }

    public bool SetVariable(string name, string value) => Native.Run(() => Native.TessBaseAPISetVariable(_api, name, value) != 0);

    /// <summary>Hands the picture to the engine; the page is read when its results are asked for.</summary>
    public Page Process(Pix image, PageSegMode? pageSegMode = null)
    {
        Native.Run(() =>
        {
            Native.TessBaseAPISetPageSegMode(_api, (int)(pageSegMode ?? DefaultPageSegMode));
            Native.TessBaseAPISetImage2(_api, image.Handle);
        });
        return new Page(_api);
    }

    public void Dispose()
    {
        if (_api == IntPtr.Zero) return;
        Native.Run(() => Native.TessBaseAPIDelete(_api));
        _api = IntPtr.Zero;
    }
}
