/*
 * Finds how far to turn a page so its text stands upright. It tries Tesseract orientation
 * detection through the bundled library, then the tesseract command-line tool, then the ink-based
 * Orientation heuristic. Whether each engine is present is checked once and cached in nullable
 * flags. A failure during library detection also clears the library flag, so later calls skip the
 * library. An OCR answer is used only when its raw confidence reaches MinConf. Every result, from
 * OCR or from the heuristic, then has ExtraRotation added.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using OpenCvSharp;
using Tesseract;

namespace ElbeBex.Processing;

/// <summary>
/// OCR OSD do Tesseract: acerta a rotação de página (Tesseract embutido primeiro,
/// OCR do sistema como alternativa, heurística por último).
/// </summary>
public static class OcrOrientation
{
    public sealed class Result
    {
        public int Rotation;       // rotação de página a aplicar (horário, 0/90/180/270)
        /// <summary>
        /// For OCR results this is the raw confidence divided by 5 and clamped to 0..1; heuristic
        /// results keep their own score.
        /// </summary>
        public double Confidence;
        public string Source = "";
        public string Detail = "";
    }

    private static string TessData => Path.Combine(AppContext.BaseDirectory, "Assets", "tessdata");
    /// <summary>
    /// A null value means the engine has not been probed yet; after the first probe the answer is
    /// reused.
    /// </summary>
    private static bool? _libOk, _cliOk;
    /// <summary>
    /// Compared with the raw OSD confidence, before it is divided by 5.
    /// </summary>
    private const double MinConf = 0.8;

    public static string Availability()
    {
        if (LibAvailable()) return "OCR embutido (Tesseract)";
        if (CliAvailable()) return "OCR do sistema (tesseract)";
        return "sem OCR — usando heurística";
    }

    /// <summary>
    /// Added to every result by WithExtra; set it to 0 to use the detected rotation as it is.
    /// </summary>
    public static int ExtraRotation { get; set; } = 180;

    public static Result Detect(Mat src)
    {
        // The command-line tool is probed only when the library is missing, so no process is
        // started while the library works.
        bool lib = LibAvailable(), cli = !lib && CliAvailable();
        if (lib || cli)
        {
            using var img = Prepare(src);
            // OSD detecta "rotação de correção" (ito): girar por ela põe o texto em pé.
            var (it, conf) = lib ? OsdLib(img) : OsdCli(img);
            // Below MinConf the OSD answer is not trusted and the heuristic decides.
            if (it >= 0 && conf >= MinConf)
            {
                // The library's angle is turned into 360 - it, while the command-line "Rotate"
                // value is used as it is. For an angle of 90, the library path gives 270 and the
                // command-line path gives 90.
                int rot = lib ? Norm(360 - it) : Norm(it);
                // A raw confidence of 2.5 becomes 0.5, and 5 or more becomes 1.
                return WithExtra(new Result { Rotation = rot, Confidence = Math.Clamp(conf / 5.0, 0, 1),
                    Source = "OCR", Detail = $"OSD: {it}° → girar {rot}° (confiança {conf:0.0})" });
            }
        }
        // Reached when no OCR engine is available, when OSD fails and returns -1, or when its
        // confidence is below MinConf.
        var h = Orientation.Detect(src);
        return WithExtra(new Result { Rotation = h.Rotation, Confidence = h.Confidence, Source = "heurística", Detail = h.Detail });
    }

    private static Result WithExtra(Result r)
    {
        if (ExtraRotation != 0)
        {
            // A rotation of 270 plus 180 gives 450, which becomes 90.
            int total = Norm(r.Rotation + ExtraRotation);
            r.Detail += $" + {ExtraRotation}° de ajuste = {total}°";
            r.Rotation = total;
        }
        return r;
    }

    /// <summary>
    /// Also handles negative angles: -90 becomes 270.
    /// </summary>
    private static int Norm(int deg) => ((deg % 360) + 360) % 360;

    private static Mat Prepare(Mat src)
    {
        using var gray = new Mat();
        if (src.Channels() == 1) src.CopyTo(gray); else Cv2.CvtColor(src, gray, ColorConversionCodes.BGR2GRAY);
        // Only shrinks the image: a 3600-pixel long side gives s = 0.5, and anything at or below
        // 1800 keeps s = 1.
        double s = Math.Min(1.0, 1800.0 / Math.Max(gray.Width, gray.Height));   // OSD funciona bem em baixa resolução
        var small = new Mat();
        Cv2.Resize(gray, small, new Size(), s, s, InterpolationFlags.Area);
        // binarização local para papel amarelado/claro (mesma base da orientação)
        Cv2.AdaptiveThreshold(small, small, 255, AdaptiveThresholdTypes.GaussianC, ThresholdTypes.Binary, 51, 20);
        return small;
    }

    private static Mat Rotate(Mat src, int rot)
    {
        var d = new Mat();
        switch (rot)
        {
            case 90: Cv2.Rotate(src, d, RotateFlags.Rotate90Clockwise); break;
            case 180: Cv2.Rotate(src, d, RotateFlags.Rotate180); break;
            case 270: Cv2.Rotate(src, d, RotateFlags.Rotate90Counterclockwise); break;
            default: src.CopyTo(d); break;
        }
        return d;
    }

    // ---------- Tesseract embutido ----------
    private static bool LibAvailable()
    {
        if (_libOk.HasValue) return _libOk.Value;
        try
        {
            // A missing data file caches false without trying to build an engine.
            if (!File.Exists(Path.Combine(TessData, "osd.traineddata"))) return (bool)(_libOk = false);
            // Building the engine proves the data loads; it is disposed of right away.
            using var e = new TesseractEngine(TessData, "osd", EngineMode.TesseractOnly);
            _libOk = true;
        }
        catch { _libOk = false; }
        return _libOk.Value;
    }

    private static (int ito, double conf) OsdLib(Mat img)
    {
        try
        {
            var png = img.ImEncode(".png");
            using var engine = new TesseractEngine(TessData, "osd", EngineMode.TesseractOnly) { DefaultPageSegMode = PageSegMode.OsdOnly };
            using var pix = Pix.LoadFromMemory(png);
            using var page = engine.Process(pix, PageSegMode.OsdOnly);
            page.DetectBestOrientation(out int rot, out float conf);
            // Brings the angle into 0..359.
            return ((rot % 360 + 360) % 360, conf);
        }
        catch { _libOk = false; return (-1, 0); }
    }

    // ---------- CLI do sistema ----------
    private static bool CliAvailable()
    {
        if (_cliOk.HasValue) return _cliOk.Value;
        try
        {
            var psi = new System.Diagnostics.ProcessStartInfo("tesseract", "--version")
                { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true };
            using var p = System.Diagnostics.Process.Start(psi);
            if (p == null) return (bool)(_cliOk = false);
            // If the tool does not exit within 4 seconds, reading ExitCode throws, and the catch
            // records the tool as unavailable.
            p.WaitForExit(4000);
            _cliOk = p.ExitCode == 0;
        }
        catch { _cliOk = false; }
        return _cliOk.Value;
    }

    private static (int ito, double conf) OsdCli(Mat img)
    {
        // Each call gets its own temporary file name, and the finally block deletes the file.
        string png = Path.Combine(Path.GetTempPath(), "bookscan_osd_" + Guid.NewGuid().ToString("N") + ".png");
        try
        {
            File.WriteAllBytes(png, img.ImEncode(".png"));
            var psi = new System.Diagnostics.ProcessStartInfo("tesseract", $"\"{png}\" stdout --psm 0")
                { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true };
            // Points the tool at the bundled language data when that folder exists.
            if (Directory.Exists(TessData)) psi.Environment["TESSDATA_PREFIX"] = TessData;
            using var p = System.Diagnostics.Process.Start(psi);
            if (p == null) return (-1, 0);
            string outp = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
            p.WaitForExit(20000);
            var mrot = Regex.Match(outp, @"Rotate:\s*(\d+)");
            var mconf = Regex.Match(outp, @"Orientation confidence:\s*([\d.]+)");
            if (!mrot.Success) return (-1, 0);
            int rot = int.Parse(mrot.Groups[1].Value);
            // A missing confidence line is read as 1.0, which passes MinConf; the invariant
            // culture parses the decimal point whatever the system locale.
            double conf = mconf.Success ? double.Parse(mconf.Groups[1].Value, CultureInfo.InvariantCulture) : 1.0;
            return ((rot % 360 + 360) % 360, conf);
        }
        catch { return (-1, 0); }
        finally { try { File.Delete(png); } catch { } }
    }
}
