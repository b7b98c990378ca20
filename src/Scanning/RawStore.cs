/*
 * Saves a raw scanner image as a PNG under local application data and prunes older copies to the
 * newest 30, reporting any failure to the log instead of throwing.
 */
namespace ElbeBex.Scanning;

/// <summary>
/// Guarda a imagem bruta do scanner em disco (PNG), mantendo só as 30 mais recentes.
/// </summary>
public static class RawStore
{
    public static string Folder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "ElbeBex", "raw");

    public static void Save(OpenCvSharp.Mat img, IProgress<string>? log)
    {
        try
        {
            Directory.CreateDirectory(Folder);
            var path = Path.Combine(Folder, $"raw_{DateTime.Now:yyyyMMdd_HHmmss_fff}.png");
            File.WriteAllBytes(path, img.ImEncode(".png"));
            log?.Report("Imagem bruta guardada em " + path);

            // The zero-padded timestamp in each name makes descending name order newest-first, so
            // skipping 30 keeps the file just written plus 29 older ones.
            foreach (var old in Directory.GetFiles(Folder, "raw_*.png").OrderByDescending(f => f).Skip(30))
                File.Delete(old);
        }
        catch (Exception ex)
        {
            log?.Report("Não foi possível guardar a imagem bruta: " + ex.Message);
        }
    }
}
