/*
 * Exports processed pages to a folder as numbered PNG files, numbered JPEG files or a single PDF,
 * and returns the paths it wrote. Any format other than PNG or PDF falls through to the JPEG
 * branch. The JPEG branch and WritePdf both go through JpegBytes, which decides whether an
 * existing JPEG is reused or re-encoded. Unique keeps every output from overwriting an existing
 * file.
 */
using OpenCvSharp;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using ElbeBex.Processing;

namespace ElbeBex.Output;

public static class OutputWriter
{
    /// <summary>
    /// Salva as páginas no formato escolhido (PNG, PDF ou JPEG) e devolve os caminhos gravados.
    /// </summary>
    public static List<string> Save(IReadOnlyList<ProcessedPage> pages, Settings s, string folder, string baseName,
        OutputFormat format, IProgress<(int done, int total)>? progress = null, CancellationToken ct = default)
    {
        Directory.CreateDirectory(folder);
        var result = new List<string>();

        if (format == OutputFormat.Png)
        {
            var i = 1;
            foreach (var p in pages)
            {
                ct.ThrowIfCancellationRequested();
                // Pages are numbered from 1 with at least three digits. The third page of base
                // Livro_A_1_1970 becomes Livro_A_1_1970_003.png.
                var path = Unique(Path.Combine(folder, $"{baseName}_{i:000}.png"));
                // PNG data is written byte for byte. Other pages are decoded and re-encoded as PNG
                // at compression level 6.
                if (p.IsPng)
                    File.WriteAllBytes(path, p.EncodedData);
                else
                    using (var img = p.GetImage())
                        File.WriteAllBytes(path, img.ImEncode(".png", [(int)ImwriteFlags.PngCompression, 6]));
                result.Add(path);
                progress?.Report((i, pages.Count));
                i++;
            }
            return result;
        }
        if (format == OutputFormat.Pdf)
        {
            var path = Unique(Path.Combine(folder, baseName + ".pdf"));
            WritePdf(pages, s, path, progress, ct);
            result.Add(path);
            return result;
        }

        var j = 1;
        foreach (var p in pages)
        {
            ct.ThrowIfCancellationRequested();
            var path = Unique(Path.Combine(folder, $"{baseName}_{j:000}.jpg"));
            File.WriteAllBytes(path, JpegBytes(p, s.JpegQuality));
            result.Add(path);
            progress?.Report((j, pages.Count));
            j++;
        }

        return result;
    }

    /// <summary>Salva uma única página como JPEG.</summary>
    public static void SaveSingleJpeg(ProcessedPage p, Settings s, string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, JpegBytes(p, s.JpegQuality));
    }

    /// <summary>
    /// Quality is clamped to 30..100 before encoding, so a setting of 10 encodes at 30 and 120
    /// encodes at 100.
    /// </summary>
    private static byte[] EncodeJpeg(Mat img, int quality) =>
        img.ImEncode(".jpg", [(int)ImwriteFlags.JpegQuality, Math.Clamp(quality, 30, 100)]);

    /// <summary>
    /// Bytes JPEG de uma página: a que já é JPEG sai igual, sem recodificar, quando a qualidade
    /// configurada é 95 ou mais; as demais são codificadas com a qualidade configurada.
    /// </summary>
    private static byte[] JpegBytes(ProcessedPage p, int quality)
    {
        // At quality 95 or above, a stored JPEG is returned unchanged, which avoids a second lossy
        // pass. At 90, it is decoded and re-encoded at 90.
        if (!p.IsPng && quality >= 95) return p.EncodedData;
        using var m = p.GetImage();
        return EncodeJpeg(m, quality);
    }

    /// <summary>
    /// PDF: cada página entra como imagem no tamanho real (pontos = px × 72 / dpi).
    /// </summary>
    private static void WritePdf(IReadOnlyList<ProcessedPage> pages, Settings s, string path,
        IProgress<(int done, int total)>? progress, CancellationToken ct)
    {
        using var doc = new PdfDocument();
        doc.Info.Title = Path.GetFileNameWithoutExtension(path);
        doc.Info.Creator = AppInfo.Title;

        var done = 0;
        foreach (var p in pages)
        {
            ct.ThrowIfCancellationRequested();
            // PNG entra como veio; as demais passam como JPEG na qualidade configurada.
            var bytes = p.IsPng ? p.EncodedData : JpegBytes(p, s.JpegQuality);
            using var ms = new MemoryStream(bytes, 0, bytes.Length, writable: false, publiclyVisible: true);
            using var xi = XImage.FromStream(ms);

            // Converting pixels to points keeps the physical size. A 2480 px wide scan at 300 dpi
            // gives 2480 × 72 / 300 = 595.2 points, about 210 mm.
            var w = p.Width * 72.0 / s.Dpi;
            var h = p.Height * 72.0 / s.Dpi;
            var page = doc.AddPage();
            page.Width = XUnit.FromPoint(w);
            page.Height = XUnit.FromPoint(h);

            using var gfx = XGraphics.FromPdfPage(page);
            gfx.DrawImage(xi, 0, 0, w, h);
            progress?.Report((++done, pages.Count));
        }

        // The file is written only after every page has been added, so a cancellation inside the
        // loop leaves no PDF behind.
        doc.Save(path);
    }

    private static string Unique(string path)
    {
        if (!File.Exists(path)) return path;
        var dir = Path.GetDirectoryName(path)!;
        var name = Path.GetFileNameWithoutExtension(path);
        var ext = Path.GetExtension(path);
        // Duplicate names get a counter starting at 2. If page.pdf exists, the first free name
        // among page(2).pdf, page(3).pdf and so on is returned.
        var k = 2;
        while (File.Exists(Path.Combine(dir, $"{name}({k}){ext}"))) k++;
        return Path.Combine(dir, $"{name}({k}){ext}");
    }
}
