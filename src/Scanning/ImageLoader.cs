using System.IO;
using OpenCvSharp;

namespace ElbeBex.Scanning;

/// <summary>Carrega imagens do disco e de PDF.</summary>
public static class ImageLoader
{
    private static readonly string[] Supported = { ".jpg", ".jpeg", ".png", ".bmp", ".tif", ".tiff", ".pdf" };

    /// <summary>
    /// Extension match is case-insensitive; a path without an extension is not supported.
    /// </summary>
    public static bool IsSupported(string path) =>
        Supported.Contains(Path.GetExtension(path).ToLowerInvariant());

    /// <summary>Lê o ficheiro como foi gravado pelo scanner, sem recompressão.
    /// JPG/PNG devolvem os bytes tal como estão, com a indicação de serem PNG;
    /// para os restantes formatos devolve null.</summary>
    public static (byte[] data, bool isPng)? LoadEncoded(string path)
    {
        string ext = Path.GetExtension(path).ToLowerInvariant();
        if (ext is ".jpg" or ".jpeg")
            return (File.ReadAllBytes(path), false);
        if (ext == ".png")
            return (File.ReadAllBytes(path), true);
        return null;
    }

    /// <summary>Dimensões da imagem lidas do cabeçalho do ficheiro, sem a decodificar por
    /// inteiro: PNG lê-se no IHDR, JPEG percorre os marcadores até ao primeiro SOF.
    /// Falso para o que não for JPEG/PNG.</summary>
    public static bool TryGetSize(byte[] d, out int w, out int h)
    {
        w = h = 0;
        // PNG: assinatura de 8 bytes, largura e altura no IHDR (bytes 16–23).
        if (d.Length > 24 && d[0] == 0x89 && d[1] == 0x50 && d[2] == 0x4E && d[3] == 0x47)
        {
            // IHDR stores the width and height as big-endian 32-bit values.
            w = d[16] << 24 | d[17] << 16 | d[18] << 8 | d[19];
            h = d[20] << 24 | d[21] << 16 | d[22] << 8 | d[23];
            return w > 0 && h > 0;
        }
        // JPEG: o marcador SOFn traz altura e largura (16 bits cada). DHT, JPG e DAC não são SOF.
        if (d.Length > 4 && d[0] == 0xFF && d[1] == 0xD8)
        {
            int i = 2;
            // i + 9 keeps every read of the SOF fields inside the array.
            while (i + 9 < d.Length)
            {
                if (d[i] != 0xFF) { i++; continue; }
                byte mk = d[i + 1];
                if (mk == 0xFF) { i++; continue; }                 // preenchimento
                if (mk == 0xD8 || (mk >= 0xD0 && mk <= 0xD7) || mk == 0x01)
                { i += 2; continue; }                               // marcação sem comprimento
                int len = d[i + 2] << 8 | d[i + 3];
                // C4, C8 and CC share the C0–CF range but do not carry dimensions.
                if (mk is >= 0xC0 and <= 0xCF && mk != 0xC4 && mk != 0xC8 && mk != 0xCC)
                {
                    // SOF layout after the marker: length(2), precision(1), height(2), width(2).
                    h = d[i + 5] << 8 | d[i + 6];
                    w = d[i + 7] << 8 | d[i + 8];
                    return w > 0 && h > 0;
                }
                // Skips the marker bytes plus the segment, whose length counts itself but not the
                // marker.
                i += 2 + len;
            }
        }
        return false;
    }

    /// <summary>Devolve uma lista porque o PDF pode ter várias páginas.</summary>
    public static List<Mat> Load(string path, int pdfDpi = 300)
    {
        var result = new List<Mat>();
        string ext = Path.GetExtension(path).ToLowerInvariant();

        if (ext == ".pdf")
        {
            // páginas com JPEG embebido decodificam-se; as outras chegam já como imagem
            foreach (var p in PdfImages.Extract(path, pdfDpi))
            {
                // Embedded JPEG bytes are decoded here; other pages come ready as Mats.
                if (p.Jpeg != null)
                {
                    var m = Cv2.ImDecode(p.Jpeg, ImreadModes.Color);
                    // Pages that fail to decode are dropped, so the list can hold fewer entries
                    // than the PDF has pages.
                    if (!m.Empty()) result.Add(m);
                }
                else if (p.Image != null) result.Add(p.Image);
            }
        }
        else if (ext is ".tif" or ".tiff")
        {
            // TIFF pode ter várias páginas
            if (Cv2.ImReadMulti(path, out var mats, ImreadModes.Color))
                result.AddRange(mats);
        }
        else
        {
            // ImDecode trabalha sobre bytes e não depende do encoding do path.
            var bytes = File.ReadAllBytes(path);
            var m = Cv2.ImDecode(bytes, ImreadModes.Color);
            if (!m.Empty())
                result.Add(m);
        }

        // An unreadable file yields an empty list; callers must check the count.
        return result;
    }
}
