/*
 * Acquires scanned pages from a TWAIN source through NTwain, without showing the driver's own
 * interface, and returns them as 3-channel OpenCV matrices. `OpenSession` opens the TWAIN session
 * lazily and keeps it in `_session`, so `ListSources` and every `AcquireAsync` call share it until
 * `Dispose` closes it. `AcquireAsync` runs on a worker thread and picks a source. It attaches
 * session event handlers, negotiates a few capabilities, enables the source, then blocks until the
 * source reports itself disabled or the token is cancelled. Each transferred page is decoded by
 * `DecodeDib`, or loaded from a file, inside the `DataTransferred` handler and collected into a
 * list.
 */
using System.Drawing;
using System.Linq;
using System.Reflection;
using NTwain;
using NTwain.Data;
using OpenCvSharp;
using OpenCvSharp.Extensions;

namespace ElbeBex.Scanning;

/// <summary>
/// Aquisição via TWAIN usando o NTwain sem a UI do driver.
/// O scanner alvo é o SV600 exposto pelo TWAIN DSM + SnapTwain.
/// </summary>
public sealed class TwainScanSource : IScanSource, IDisposable
{
    private readonly IntPtr _windowHandle;
    private TwainSession? _session;

    public string Name => "TWAIN (SnapTwain / SV600)";

    public TwainScanSource(IntPtr windowHandle) => _windowHandle = windowHandle;

    private TwainSession OpenSession()
    {
        // An existing session is reused only while its DSM is open; otherwise a new session is
        // built from this assembly's identity and opened.
        if (_session is { IsDsmOpen: true }) return _session;

        var app = TWIdentity.CreateFromAssembly(DataGroups.Image, Assembly.GetExecutingAssembly());
        _session = new TwainSession(app);
        var rc = _session.Open();
        if (rc != ReturnCode.Success)
            throw new InvalidOperationException(
                $"Não foi possível abrir o DSM TWAIN (código {rc}). Verifique se o TWAIN DSM e o SnapTwain estão instalados.");
        return _session;
    }

    /// <summary>Lista as fontes TWAIN disponíveis (name1 de TW_IDENTITY).</summary>
    public List<string> ListSources() => OpenSession().GetSources().Select(s => s.Name).ToList();

    public Task<List<Mat>> AcquireAsync(Settings settings, IProgress<string> log, CancellationToken ct) =>
        Task.Run(() =>
        {
            var images = new List<Mat>();
            var session = OpenSession();

            var sources = session.GetSources().ToList();
            if (sources.Count == 0)
                throw new InvalidOperationException(
                    "Nenhuma fonte TWAIN encontrada. Instale o SnapTwain (www.jse.de) para usar o SV600 via TWAIN.");

            // Source choice falls through three steps: an exact, case-insensitive match on the
            // configured name, then any name containing the fixed substring, then the first source
            // listed.
            var source = sources.FirstOrDefault(s =>
                             string.Equals(s.Name, settings.TwainSourceName, StringComparison.OrdinalIgnoreCase))
                         ?? sources.FirstOrDefault(s => s.Name.Contains("Snap", StringComparison.OrdinalIgnoreCase))
                         ?? sources[0];

            log.Report($"Fonte TWAIN: {source.Name}");

            using var done = new ManualResetEventSlim(false);
            Exception? failure = null;

            EventHandler<TransferReadyEventArgs> onTransferReady = (s, e) =>
            {
                // Setting `CancelAll` when a transfer is ready stops the remaining pending
                // transfers, so the source ends its session and raises `SourceDisabled`.
                if (ct.IsCancellationRequested) e.CancelAll = true;
            };

            EventHandler<DataTransferredEventArgs> onDataTransferred = (s, e) =>
            {
                try
                {
                    Mat? mat = null;

                    // A native transfer carries the image in memory and is decoded as a DIB; when
                    // there is no native data, a file transfer path is tried and the first image
                    // loaded from it is used.
                    if (e.NativeData != IntPtr.Zero)
                    {
                        using var stream = e.GetNativeImageStream();
                        if (stream != null)
                        {
                            using var ms = new MemoryStream();
                            stream.CopyTo(ms);
                            mat = DecodeDib(ms.ToArray(), log);
                        }
                    }
                    else if (!string.IsNullOrEmpty(e.FileDataPath) && File.Exists(e.FileDataPath))
                    {
                        mat = ImageLoader.Load(e.FileDataPath, 300).FirstOrDefault();
                    }

                    // Null or empty results are dropped silently and do not advance the page
                    // count.
                    if (mat != null && !mat.Empty())
                    {
                        images.Add(mat);
                        log.Report($"Imagem {images.Count} recebida ({mat.Width}x{mat.Height}).");
                        if (settings.KeepRawImages) RawStore.Save(mat, log);
                    }
                }
                catch (Exception ex)
                {
                    // Errors are stored rather than thrown inside the driver callback, and are
                    // rethrown on the worker thread after the wait ends.
                    failure = ex;
                }
            };

            // The source disabling itself marks the end of the acquisition and releases the wait
            // below.
            EventHandler onSourceDisabled = (s, e) => done.Set();

            // The handlers are attached before the source is enabled so no early transfer is
            // missed. They are removed in `finally` because the session outlives this call and is
            // reused by later acquisitions.
            session.TransferReady += onTransferReady;
            session.DataTransferred += onDataTransferred;
            session.SourceDisabled += onSourceDisabled;

            try
            {
                var rc = source.Open();
                if (rc != ReturnCode.Success)
                    throw new InvalidOperationException(
                        $"Falha ao abrir a fonte TWAIN '{source.Name}' (código {rc}).");

                // Negociação mínima: cada cap é tentada à parte e as que a fonte recusa são ignoradas.
                TrySet(() => source.Capabilities.ICapXferMech.SetValue(XferMech.Native));
                // Units are set before resolution because TWAIN reads resolution values in the
                // current unit, so `settings.Dpi` is taken per inch.
                TrySet(() => source.Capabilities.ICapUnits.SetValue(Unit.Inches));
                TrySet(() => source.Capabilities.ICapXResolution.SetValue(settings.Dpi));
                TrySet(() => source.Capabilities.ICapYResolution.SetValue(settings.Dpi));
                TrySet(() =>
                {
                    // Any colour mode other than grayscale or black-and-white is negotiated as
                    // RGB.
                    var pt = settings.ColorMode switch
                    {
                        ColorMode.Grayscale => PixelType.Gray,
                        ColorMode.BlackWhite => PixelType.BlackWhite,
                        _ => PixelType.RGB
                    };
                    source.Capabilities.ICapPixelType.SetValue(pt);
                });

                log.Report("Aguardando o scanner... (pressione o botão Scan do SV600 se necessário)");

                // The source is enabled without its UI and non-modally, with the owner window
                // handle passed to the driver.
                rc = source.Enable(SourceEnableMode.NoUI, false, _windowHandle);
                if (rc != ReturnCode.Success)
                    throw new InvalidOperationException($"Falha ao habilitar a fonte TWAIN (código {rc}).");

                // On cancellation the wait returns at once, and the pages already received are
                // still returned unless a failure was stored.
                WaitHandle.WaitAny([done.WaitHandle, ct.WaitHandle]);
                if (ct.IsCancellationRequested) log.Report("Aquisição cancelada.");
            }
            finally
            {
                session.TransferReady -= onTransferReady;
                session.DataTransferred -= onDataTransferred;
                session.SourceDisabled -= onSourceDisabled;
                // A cancel can come before the driver reports the source disabled; it is stepped down
                // to open-but-disabled first, since an enabled source does not close.
                try { if (!done.IsSet) session.ForceStepDown(4); if (source.IsOpen) source.Close(); } catch { }
            }

            // Pages already received are released and discarded when any page failed, and the first
            // stored error is not kept, only the last one.
            if (failure != null) { foreach (var m in images) m.Dispose(); throw failure; }
            // The caller takes ownership of the returned matrices and must dispose them.
            return images;
        }, ct);

    /// <summary>
    /// Decodifica o DIB transferido em memória; se o GDI+ não conseguir, tenta o OpenCV.
    /// </summary>
    private static Mat? DecodeDib(byte[] bytes, IProgress<string> log)
    {
        // GDI+ decodes the DIB first, and its result is normalised to 3 channels. If it throws,
        // OpenCV's decoder is tried with the colour flag, which already yields 3-channel BGR. Null
        // is returned when both fail, and the caller then skips the page.
        try
        {
            using var ms = new MemoryStream(bytes);
            using var bmp = new Bitmap(ms);
            var m = bmp.ToMat();
            log.Report($"DIB: {bmp.Width}x{bmp.Height}, {bmp.PixelFormat}, {bmp.HorizontalResolution:0} dpi");
            return ToBgr(m);
        }
        catch (Exception ex)
        {
            log.Report($"GDI+ não decodificou o DIB ({ex.Message}); tentando OpenCV.");
            var m = Cv2.ImDecode(bytes, ImreadModes.Color);
            return m.Empty() ? null : m;
        }
    }

    /// <summary>
    /// A 3-channel matrix is returned as the same instance. A 4-channel one is converted BGRA→BGR,
    /// and anything else is treated as gray and expanded. When a conversion happens the input is
    /// disposed, so the caller owns only the returned matrix.
    /// </summary>
    private static Mat ToBgr(Mat m)
    {
        if (m.Channels() == 3) return m;
        var bgr = new Mat();
        Cv2.CvtColor(m, bgr, m.Channels() == 4 ? ColorConversionCodes.BGRA2BGR : ColorConversionCodes.GRAY2BGR);
        m.Dispose();
        return bgr;
    }

    /// <summary>
    /// Any exception is swallowed, so a capability the source rejects leaves that setting at the
    /// driver default.
    /// </summary>
    private static void TrySet(Action a)
    {
        try { a(); } catch { }
    }

    /// <summary>
    /// Closing errors are ignored, and the field is cleared so the next `OpenSession` builds a
    /// fresh session.
    /// </summary>
    public void Dispose()
    {
        try { if (_session is { IsDsmOpen: true }) _session.Close(); } catch { }
        _session = null;
    }
}
