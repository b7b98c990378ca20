using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace ElbeBex.Services;

/// <summary>
/// Verifica, baixa e dispara a atualização própria do app, sem abrir o navegador.
/// </summary>
public sealed class UpdateClient
{
    /// <summary>
    /// One shared client for all instances; the long timeout covers a full installer download.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(20) };
    private readonly Settings _s;

    public UpdateClient(Settings s) => _s = s;

    /// <summary>Endereço padrão das atualizações, usado quando Settings.UpdateBaseUrl está vazio.</summary>
    public const string BaseUrlPadrao = "https://updates.example/download/bookscan/";

    /// <summary>Plataforma de quem está rodando.</summary>
    public static string Plataforma =>
        OperatingSystem.IsWindows() ? "windows" :
        OperatingSystem.IsMacOS() ? "mac" :
        "linux";

    /// <summary>
    /// Always ends with exactly one slash, whether or not the configured address already has one.
    /// </summary>
    private string Base => (string.IsNullOrWhiteSpace(_s.UpdateBaseUrl) ? BaseUrlPadrao : _s.UpdateBaseUrl.Trim()).TrimEnd('/') + "/";

    public sealed class Info
    {
        public string Atual = AppInfo.Version;
        public string Publicada = "";
        public bool TemNova;
        public string PacoteUrl = "";
        public string ScriptUrl = ""; // instalar.ps1 / instalar.sh na mesma pasta
        public string PastaUrl = "";
    }

    /// <summary>
    /// Lê versao.txt da pasta da plataforma;
    /// se não achar, procura o nome do pacote no índice da pasta pai.
    /// </summary>
    public async Task<Info?> VerificarAsync(CancellationToken ct)
    {
        var pasta = Base + Plataforma + "/";
        string? publicada = null;
        try
        {
            using var r = await Http.GetAsync(pasta + "versao.txt", ct);
            if (r.IsSuccessStatusCode)
            {
                var v = (await r.Content.ReadAsStringAsync(ct)).Trim();
                // Only versions such as 1.2 or 1.2.3 are accepted; any other file content falls
                // through to the fallback.
                if (Regex.IsMatch(v, @"^\d+\.\d+(\.\d+)?$")) publicada = v;
            }
        }
        catch (Exception) when (!ct.IsCancellationRequested) { }

        if (publicada == null)
        {
            // Fallback: o nome do pacote na pasta pai traz a versão.
            try
            {
                // The parent folder is reached by dropping the "/bookscan/" segment, so a base
                // address without it reads the same folder. The index pattern only accepts
                // three-part versions.
                var indice = await Http.GetStringAsync(Base.Replace("/bookscan/", "/"), ct);
                var padrao = Plataforma switch
                {
                    "windows" => @"ElbeBex-Setup-(\d+\.\d+\.\d+)\.exe",
                    "mac" => @"ElbeBex-mac-x64-(\d+\.\d+\.\d+)\.tar\.gz",
                    _ => @"ElbeBex-linux-x64-(\d+\.\d+\.\d+)\.tar\.gz"
                };
                // A pasta pode listar várias versões: fica a maior.
                foreach (Match m in Regex.Matches(indice, padrao))
                    if (publicada == null || Maior(m.Groups[1].Value, publicada)) publicada = m.Groups[1].Value;
            }
            catch (Exception) when (!ct.IsCancellationRequested) { }
        }

        // The check time is recorded even when no version was found.
        _s.UpdateLastCheck = DateTime.Now;
        _s.Save();
        if (publicada == null) return null;

        return new Info
        {
            Publicada = publicada,
            TemNova = Maior(publicada, AppInfo.Version),
            PastaUrl = pasta,
            ScriptUrl = pasta + (Plataforma == "windows" ? "instalar.ps1" : "instalar.sh"),
            PacoteUrl = pasta + Plataforma switch
            {
                "windows" => "ElbeBex-Setup-" + publicada + ".exe",
                "mac" => "ElbeBex-mac-x64-" + publicada + ".tar.gz",
                _ => "ElbeBex-linux-x64-" + publicada + ".tar.gz"
            }
        };
    }

    public static bool Maior(string a, string b)
    {
        // Text after "+" or "-" is ignored, and a two-part version gets ".0" added, so "1.2"
        // equals "1.2.0" and "1.2.0-beta" is not newer than "1.2.0". Anything unparseable counts
        // as 0.0.0.
        Version V(string s)
        {
            var soNumeros = s.Split('+', '-')[0];
            return Version.TryParse(soNumeros.Count(c => c == '.') == 1 ? soNumeros + ".0" : soNumeros, out var v)
                ? v
                : new Version(0, 0, 0);
        }
        // Compares numerically: "1.10.0" is newer than "1.9.0", unlike a string comparison.
        return V(a) > V(b);
    }

    /// <summary>
    /// Baixa o instalador para uma pasta temporária, com progresso.
    /// Devolve o caminho do arquivo já pronto para rodar.
    /// </summary>
    public async Task<string> BaixarInstaladorAsync(Info info, IProgress<(long lidos, long total)>? progresso, CancellationToken ct)
    {
        var temp = Path.Combine(Path.GetTempPath(), "ElbeBex-atualizacao");
        Directory.CreateDirectory(temp);
        // Limpa downloads antigos da mesma pasta.
        foreach (var velho in Directory.GetFiles(temp, "*.exe"))
            try { File.Delete(velho); } catch { }

        // Nome = instalador + hora+minuto+segundo da tentativa: a cada tentativa o nome muda.
        var nome = Path.GetFileNameWithoutExtension(new Uri(info.PacoteUrl).LocalPath);
        // The time suffix keeps a leftover file that could not be deleted from blocking the new
        // download.
        var destino = Path.Combine(temp, $"{nome}-{DateTime.Now:HHmmss}.exe");

        using var r = await Http.GetAsync(info.PacoteUrl, HttpCompletionOption.ResponseHeadersRead, ct);
        r.EnsureSuccessStatusCode();
        // Without Content-Length, total is reported as -1.
        var total = r.Content.Headers.ContentLength ?? -1;
        long lido = 0;
        await using var src = await r.Content.ReadAsStreamAsync(ct);
        await using var dst = File.Create(destino);
        var buf = new byte[64 * 1024];
        int n;
        while ((n = await src.ReadAsync(buf, ct)) > 0)
        {
            await dst.WriteAsync(buf.AsMemory(0, n), ct);
            lido += n;
            progresso?.Report((lido, total));
        }
        // Menos de 1 MB é download truncado: não deixa seguir para instalar arquivo parcial.
        if (new FileInfo(destino).Length < 1_000_000)
            throw new InvalidOperationException("O instalador baixado está incompleto. Tente de novo.");
        return destino;
    }

    /// <summary>Há um instalador do app rodando agora?</summary>
    public static bool InstaladorEmAndamento() =>
        Process.GetProcesses()
            .Any(p =>
            {
                try { return p.ProcessName.StartsWith("ElbeBex-Setup", StringComparison.OrdinalIgnoreCase); }
                catch { return false; }
            });

    /// <summary>
    /// Roda o instalador do Windows com elevação, sem perguntas, com log e reabertura do app.
    /// </summary>
    public static void RodarInstaladorWindows(string setup)
    {
        var log = Path.Combine(Path.GetDirectoryName(setup)!, "instalacao.log");
        Process.Start(new ProcessStartInfo(setup)
        {
            Arguments = "/SILENT /NORESTART /CLOSEAPPLICATIONS /FORCECLOSEAPPLICATIONS /REABRIR=1 /LOG=\"" + log + "\"",
            UseShellExecute = true,
            Verb = "runas"
        });
    }

    /// <summary>
    /// Mac e Linux: roda o script de instalação num terminal, com a versão explícita.
    /// </summary>
    public static void RodarScriptUnix(Info info)
    {
        // bash e não o caminho direto do .sh: dispensa o bit de execução do script.
        var comando = "curl -fsSL '" + info.ScriptUrl.Replace("'", "'\\''") + "' | bash -s -- --versao " + info.Publicada;
        if (OperatingSystem.IsLinux() && AppContext.BaseDirectory.StartsWith("/opt/", StringComparison.Ordinal))
            comando += " --sistema";
        // The final read keeps the terminal open until the user presses Enter.
        comando += "; echo; echo 'Pode fechar esta janela.'; read -r _";

        if (OperatingSystem.IsMacOS())
        {
            // Backslashes are doubled before quotes are escaped; the reverse order would double
            // the backslashes added for the quotes.
            var osa = comando.Replace("\\", "\\\\").Replace("\"", "\\\"");
            Process.Start(new ProcessStartInfo("osascript")
            {
                ArgumentList = { "-e", "tell application \"Terminal\" to do script \"" + osa + "\"", "-e", "tell application \"Terminal\" to activate" },
                UseShellExecute = false
            });
            return;
        }

        // Tried in order; the first emulator that starts wins.
        string[][] emuladores =
        [
            ["x-terminal-emulator", "-e", "bash", "-c", comando],
            ["gnome-terminal", "--", "bash", "-c", comando],
            ["konsole", "-e", "bash", "-c", comando],
            ["xfce4-terminal", "-x", "bash", "-c", comando],
            ["mate-terminal", "-x", "bash", "-c", comando],
            ["xterm", "-e", "bash", "-c", comando]
        ];
        foreach (var e in emuladores)
        {
            try
            {
                var args = new ProcessStartInfo(e[0]) { UseShellExecute = false };
                foreach (var a in e[1..]) args.ArgumentList.Add(a);
                if (Process.Start(args) != null) return;
            }
            catch { }
        }
        // Only the part before the first ";" is shown: the download-and-run command without the
        // closing prompt.
        throw new InvalidOperationException("Não encontrei um terminal para rodar a atualização. Rode na mão:\n" + comando.Split(';')[0]);
    }
}
