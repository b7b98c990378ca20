using System.Runtime.InteropServices;
using OpenCvSharp;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace ElbeBex.Scanning;

/// <summary>
/// Extrai o raster ORIGINAL da imagem embutida em cada página do PDF do
/// ScanSnap, em vez de rasterizar o PDF de novo.
///
/// Rasterizar (p.ex. PDF→300 DPI→OpenCV de novo) reamostra os pixels duas
/// vezes e introduz interpolação. Aqui os bytes da imagem JPEG vão
/// direto do scanner ao OpenCV: zero interpolação, fiel ao scan.
/// </summary>
public static class PdfImages
{
    public sealed class PdfPageImage : IDisposable
    {
        /// <summary>Bytes JPEG originais do scanner (sem re-encode), ou null.</summary>
        public byte[]? Jpeg { get; init; }
        /// <summary>Imagem decodificada (BGR) quando não há JPEG limpo.</summary>
        public Mat? Image { get; init; }
        public int PageIndex { get; init; }
        public void Dispose() => Image?.Dispose();
    }

    public static List<PdfPageImage> Extract(string path, int fallbackDpi = 300,
        IProgress<string>? log = null)
    {
        var pages = new List<PdfPageImage>();
        byte[]? wholePdf = null;
        using var doc = PdfReader.Open(path, PdfDocumentOpenMode.ReadOnly);
        // Each page yields exactly one entry, in page order: the largest image that could be
        // decoded, or a full render of the page.
        for (int p = 0; p < doc.PageCount; p++)
        {
            var page = doc.Pages[p];
            PdfPageImage? best = null;
            long bestArea = 0;
            try
            {
                var xobjects = page.Elements.GetDictionary("/Resources")?.Elements.GetDictionary("/XObject");
                if (xobjects != null)
                {
                    foreach (var item in xobjects.Elements.Values)
                    {
                        if (item is not PdfSharp.Pdf.Advanced.PdfReference r ||
                            r.Value is not PdfDictionary xo)
                            continue;
                        if (xo.Elements.GetString("/Subtype") != "/Image") continue;

                        int w = xo.Elements.GetInteger("/Width");
                        int h = xo.Elements.GetInteger("/Height");
                        long area = (long)w * h;
                        // Images whose area is not larger than the current best are skipped before
                        // decoding, so on a tie the first one listed wins.
                        if (area <= bestArea) continue;

                        var got = FromXObject(xo, p);
                        // The replaced candidate is disposed so that only the chosen Mat stays
                        // alive.
                        if (got != null) { best?.Dispose(); best = got; bestArea = area; }
                    }
                }
            }
            catch (Exception ex)
            {
                log?.Report($"PDF página {p + 1}: {ex.Message} — rasterizando.");
            }

            if (best == null)
            {
                // The whole file is read once, and only when some page has to be rendered.
                wholePdf ??= File.ReadAllBytes(path);
                using var bmp = PDFtoImage.Conversion.ToImage(wholePdf, new Index(p), null,
                    new PDFtoImage.RenderOptions(Dpi: fallbackDpi));
                // The page is encoded as JPEG at quality 100 and decoded again, so the fallback
                // has one lossy step; pages extracted directly do not.
                using var data = bmp.Encode(SkiaSharp.SKEncodedImageFormat.Jpeg, 100);
                best = new PdfPageImage { Image = Cv2.ImDecode(data.ToArray(), ImreadModes.Color), PageIndex = p };
            }
            pages.Add(best);
        }
        return pages;
    }

    private static PdfPageImage? FromXObject(PdfDictionary xo, int pageIndex)
    {
        string filter = xo.Elements["/Filter"] switch
        {
            PdfName n => n.Value,
            PdfArray a when a.Elements.Count > 0 => (a.Elements[a.Elements.Count - 1] as PdfName)?.Value ?? "",
            _ => ""
        };

        // JPEG puro: bytes vão direto ao OpenCV, sem re-encode.
        if (filter == "/DCTDecode")
            return new PdfPageImage { Jpeg = xo.Stream.Value, PageIndex = pageIndex };

        if (filter == "/JPXDecode")
        {
            var m = Cv2.ImDecode(xo.Stream.Value, ImreadModes.Color);
            return m.Empty() ? null : new PdfPageImage { Image = m, PageIndex = pageIndex };
        }

        // FlateDecode cru: monta o Mat diretamente dos bytes do stream.
        if (filter == "/FlateDecode" || filter == "")
        {
            int w = xo.Elements.GetInteger("/Width");
            int h = xo.Elements.GetInteger("/Height");
            int bpc = xo.Elements.GetInteger("/BitsPerComponent");
            string cs = (xo.Elements["/ColorSpace"] as PdfName)?.Value ?? "";
            int comp = cs switch { "/DeviceRGB" => 3, "/DeviceGray" => 1, "/DeviceCMYK" => 4, _ => 0 };
            // Only 8 bits per component in a plain device colour space is handled; anything else
            // returns null and falls back to rendering.
            if (w <= 0 || h <= 0 || bpc != 8 || comp == 0) return null;

            byte[] raw = filter == "" ? xo.Stream.Value : xo.Stream.UnfilteredValue;
            // The size check keeps Marshal.Copy from reading past the buffer. Example: 2480×3508
            // RGB needs 26,099,520 bytes.
            if (raw.Length < (long)w * h * comp) return null;

            var mat = new Mat(h, w, comp == 3 ? MatType.CV_8UC3 : (comp == 1 ? MatType.CV_8UC1 : MatType.CV_8UC4));
            // Copying w*h*comp bytes in one block assumes rows without padding, which holds for a
            // newly allocated continuous Mat.
            Marshal.Copy(raw, 0, mat.Data, w * h * comp);
            if (comp == 3) Cv2.CvtColor(mat, mat, ColorConversionCodes.RGB2BGR);
            else { var t = new Mat(); Cv2.CvtColor(mat, t, comp == 1 ? ColorConversionCodes.GRAY2BGR : ColorConversionCodes.BGRA2BGR); mat.Dispose(); mat = t; }
            return new PdfPageImage { Image = mat, PageIndex = pageIndex };
        }
        return null;
    }
}
