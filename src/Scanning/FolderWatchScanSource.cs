using System.Collections.Concurrent;
namespace ElbeBex.Scanning;

/// <summary>
/// Monitora a pasta de saída do ScanSnap Home em vez de controlar o scanner.
/// O ScanSnap Home grava o arquivo (JPEG/PDF) e a gente detecta pelo
/// FileSystemWatcher, com varredura periódica de reserva.
/// </summary>
public sealed class FolderWatchScanSource : IScanSource, IDisposable
{
    public string Name => "Pasta do ScanSnap Home";

    // Vale para todas as passadas do monitoramento contínuo (a mesma fonte): o que chega enquanto
    // o lote anterior é tratado ainda entra na passada seguinte.
    private HashSet<string>? _seen;

    public Task<List<OpenCvSharp.Mat>> AcquireAsync(
        Settings settings, IProgress<string> log, CancellationToken ct)
        => Task.Run(() => RunAsync(settings, log, ct), ct);

    private async Task<List<OpenCvSharp.Mat>> RunAsync(
        Settings settings, IProgress<string> log, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(settings.WatchFolder) ||
            !Directory.Exists(settings.WatchFolder))
            throw new InvalidOperationException(
                "Configure uma pasta válida para monitorar (a mesma pasta de " +
                "destino do perfil do ScanSnap Home).");

        var folder = settings.WatchFolder;
        var opt = settings.WatchSubfolders ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;

        bool accessWarned = false;
        // Failures return an empty list instead of throwing, so a transient read error only costs
        // one polling cycle; the first failure of the run is logged and later ones stay silent.
        string[] Snapshot()
        {
            try
            {
                return Directory.EnumerateFiles(folder, "*.*", opt)
                    .Where(ImageLoader.IsSupported).ToArray();
            }
            catch (UnauthorizedAccessException)
            {
                // only complain once per run
                if (!accessWarned) { accessWarned = true; log.Report(PermissionHint(folder)); }
                return Array.Empty<string>();
            }
            catch (IOException ex)
            {
                if (!accessWarned) { accessWarned = true; log.Report("Falha ao ler a pasta monitorada: " + ex.Message); }
                return Array.Empty<string>();
            }
        }

        var sw = System.Diagnostics.Stopwatch.StartNew();
        var existing = Snapshot();
        bool first = _seen == null;
        var seen = _seen ??= new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        seen.IntersectWith(existing); // um arquivo apagado pode voltar com o mesmo nome
        var collected = new List<string>();
        // On the first pass, when importing existing files the run returns at once without starting
        // the watcher; otherwise every file already present is marked seen and never imported.
        if (first && settings.ImportExistingFiles && existing.Length != 0)
        {
            collected.AddRange(existing);
            seen.UnionWith(existing);
            log.Report($"Importando {existing.Length} arquivo(s) que já estavam na pasta.");
            return LoadFiles(collected, settings, log);
        }
        if (first)
            foreach (var f in existing)
                seen.Add(f);

        log.Report($"Monitorando {folder}" + (settings.WatchSubfolders ? " (e subpastas)" : " (só a raiz — subpastas desligadas!)") +
                   " — digitalize no ScanSnap Home...");
        if (first && existing.Length > 0)
            log.Report($"{existing.Length} arquivo(s) já existente(s) serão ignorados " +
                       $"(varredura inicial em {sw.ElapsedMilliseconds} ms).");

        // Eventos chegam na ThreadPool do watcher: nunca tocamos a UI daí.
        var pending = new ConcurrentQueue<string>();
        FileSystemWatcher? watcher = null;
        // If the watcher cannot be created (for example on some network shares), the two-second
        // polling below still finds new files, only later.
        try
        {
            watcher = new FileSystemWatcher(folder)
            {
                IncludeSubdirectories = settings.WatchSubfolders,
                EnableRaisingEvents = true,
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
            };
            watcher.Created += (_, e) => Queue(e.FullPath);
            watcher.Changed += (_, e) => Queue(e.FullPath);
            watcher.Renamed += (_, e) => Queue(e.FullPath);
        }
        catch (Exception ex)
        {
            log.Report($"Aviso do sistema de arquivos indisponível ({ex.Message}); usando só a varredura periódica.");
        }

        void Queue(string p)
        {
            if (ImageLoader.IsSupported(p)) pending.Enqueue(p);
        }

        try
        {
            DateTime? lastNew = null;
            var started = DateTime.UtcNow;
            var nextHeartbeat = started.AddSeconds(15);
            var nextScan = DateTime.UtcNow.AddSeconds(2);
            var waiting = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var sizes = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            var waitingSince = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
            var warned = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // A file is accepted only after two consecutive passes see the same nonzero size and
            // the file can be opened; at 150 ms per pass that is at least about 150 ms of stable
            // size.
            while (!ct.IsCancellationRequested)
            {
                while (pending.TryDequeue(out var p))
                    if (!seen.Contains(p)) waiting.Add(p);

                // polling heartbeat: pega eventos perdidos (rede, estouro de buffer)
                if (DateTime.UtcNow >= nextScan)
                {
                    foreach (var f in Snapshot())
                        if (!seen.Contains(f)) waiting.Add(f);
                    nextScan = DateTime.UtcNow.AddSeconds(2);
                }

                foreach (var f in waiting.ToList())
                {
                    // Files deleted or renamed away before they settle are dropped so they do not
                    // wait forever.
                    if (!File.Exists(f)) { waiting.Remove(f); sizes.Remove(f); continue; }

                    long size;
                    try { size = new FileInfo(f).Length; }
                    catch { continue; }
                    // A zero-length file is left in waiting without recording a size, so it is
                    // rechecked until the writer adds data; meanwhile it does not hold the run open.
                    if (size <= 0) continue;
                    if (!sizes.TryGetValue(f, out var last) || last != size)
                    {
                        sizes[f] = size;
                        continue;
                    }

                    // ScanSnap grava incompleto às vezes e segura o handle.
                    if (!IsFileReady(f))
                    {
                        // The first failed open only records the start time; the warning needs a
                        // later failed open more than 8 seconds after it, and it is logged once
                        // per file.
                        if (!warned.Contains(f) && waitingSince.TryGetValue(f, out var since) &&
                            (DateTime.UtcNow - since).TotalSeconds > 8)
                        {
                            warned.Add(f);
                            log.Report($"Aguardando o ScanSnap Home liberar {Path.GetFileName(f)} (arquivo ainda em uso)...");
                        }
                        if (!waitingSince.ContainsKey(f)) waitingSince[f] = DateTime.UtcNow;
                        continue;
                    }

                    waiting.Remove(f);
                    sizes.Remove(f);
                    seen.Add(f);
                    collected.Add(f);
                    lastNew = DateTime.UtcNow;
                    log.Report($"Novo arquivo: {Path.GetFileName(f)}");
                }

                // The run ends only after at least one file arrived, no file with data is still settling and
                // the idle time has passed; the 0.3 s floor keeps a zero or negative setting from
                // ending the run in the same pass.
                if (lastNew != null && !waiting.Any(sizes.ContainsKey) &&
                    (DateTime.UtcNow - lastNew.Value).TotalSeconds >= Math.Max(0.3, settings.WatchIdleSeconds))
                    break;

                // The first heartbeat comes 15 s after the start and then every 30 s, and only
                // while nothing has arrived yet.
                if (lastNew == null && DateTime.UtcNow >= nextHeartbeat)
                {
                    log.Report($"Ainda aguardando arquivos em {folder}... ({(int)(DateTime.UtcNow - started).TotalSeconds} s)");
                    nextHeartbeat = DateTime.UtcNow.AddSeconds(30);
                }

                // Cancellation makes this delay throw, so a cancelled run skips loading and the
                // collected files are lost; the finally block still disposes the watcher.
                await Task.Delay(150, ct);
            }

            sw.Restart();
            var mats = LoadFiles(collected, settings, log);
            log.Report($"{collected.Count} arquivo(s) lidos ({mats.Count} página(s)) em {sw.Elapsed.TotalSeconds:0.0} s.");
            return mats;
        }
        finally
        {
            watcher?.Dispose();
        }
    }

    /// <summary>Imports the collected files in a deterministic order: creation time first, name as tie-breaker.</summary>
    public static List<OpenCvSharp.Mat> LoadFiles(IEnumerable<string> files, Settings settings, IProgress<string> log)
    {
        var mats = new List<OpenCvSharp.Mat>();
        // Creation time can tie for pages written in the same tick, so the case-insensitive name
        // keeps the order stable.
        foreach (var f in files.OrderBy(File.GetCreationTimeUtc).ThenBy(x => x, StringComparer.OrdinalIgnoreCase))
        {
            try
            {
                var pages = ImageLoader.Load(f, settings.PdfImportDpi);
                mats.AddRange(pages);
                log.Report($"Importado {Path.GetFileName(f)} ({pages.Count} página(s)).");
                // The file is deleted only after it loaded without an exception; a file that fails
                // stays in the folder.
                if (settings.DeleteWatchedFileAfterImport)
                    File.Delete(f);
            }
            catch (Exception ex)
            {
                // best effort across the batch: bad file must not abort the rest
                log.Report($"Falha ao ler {Path.GetFileName(f)}: {ex.Message}");
            }
        }
        return mats;
    }

    private static bool IsFileReady(string path)
    {
        try
        {
            // Opening with FileShare.ReadWrite fails while another process holds the file with an
            // incompatible share mode, which is taken as still in use.
            using var fs = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            return fs.Length > 0;
        }
        catch
        {
            return false;
        }
    }

    // =====================================================================
    //  Diagnóstico: por que a pasta monitorada estaria sem arquivos?
    //  Não tenta consertar nada — só apura e diz o que viu.
    // =====================================================================

    public static string PermissionHint(string folder)
        => OperatingSystem.IsMacOS()
            ? $"O macOS está bloqueando o acesso a {folder}. Abra Ajustes do Sistema → " +
              "Privacidade e Segurança → Acesso Total ao Disco (ou Arquivos e Pastas) e " +
              "autorize o EvvoTro BookScan; depois reabra o app."
            : $"Sem permissão para ler {folder}.";

    /// <summary>Snapshot honesto do que o app está vendo na pasta monitorada.</summary>
    public static string Diagnose(Settings settings)
    {
        var folder = settings.WatchFolder;
        if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
            return "Pasta monitorada inexistente.";

        var opt = settings.WatchSubfolders ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
        List<string> all;
        try
        {
            all = Directory.EnumerateFiles(folder, "*.*", opt).ToList();
        }
        catch (UnauthorizedAccessException)
        {
            // The app cannot even list the folder. Say so instead of
            // reporting "0 arquivos" as if the folder were empty.
            return PermissionHint(folder);
        }
        catch (IOException ex)
        {
            return "Falha ao ler a pasta: " + ex.Message;
        }
        // Only the five most recently written supported files are listed, newest first.
        var imgs = all.Where(ImageLoader.IsSupported)
                      .Select(f => new FileInfo(f))
                      .OrderByDescending(fi => fi.LastWriteTimeUtc)
                      .Take(5).ToList();
        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"Pasta: {folder}  ({(settings.WatchSubfolders ? "com" : "SEM")} subpastas)");
        sb.AppendLine($"{all.Count} arquivo(s) no total, " +
                      $"{all.Count(ImageLoader.IsSupported)} imagem(ns)/PDF.");
        if (imgs.Count == 0)
            sb.AppendLine("Nenhuma imagem encontrada. Confira no perfil do ScanSnap Home a pasta de destino e o formato (JPEG/PDF).");
        foreach (var fi in imgs)
            sb.AppendLine($"{fi.LastWriteTime:dd/MM HH:mm:ss}  {Path.GetRelativePath(folder, fi.FullName)}  {fi.Length / 1024} KB  {(IsFileReady(fi.FullName) ? "legível" : "EM USO")}");
        return sb.ToString().TrimEnd();
    }

    public void Dispose() { }
}
