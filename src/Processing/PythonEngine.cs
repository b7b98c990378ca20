using System.Diagnostics;
using System.Text.Json;
using OpenCvSharp;

namespace ElbeBex.Processing;

/// <summary>
/// Endireitamento feito pelo motor Python de folha plana, embutido em Assets/folhaplana.
/// O motor é texto (um arquivo), roda em qualquer computador: usa o python3 DO próprio
/// computador e as bibliotecas dele (OpenCV, NumPy, SciPy) na primeira vez que precisa,
/// que ficam guardadas fora da pasta do aplicativo.
/// Preferência no Windows por python.org (py -3): a loja da Microsoft tem componentes
/// faltando e o SciPy falha nela. No macOS usa o python3 de fábrica.
/// </summary>
public static class PythonEngine
{
    public static bool Enabled { get; set; } = true;
    private static readonly object Gate = new();
    /// <summary>
    /// prefix already holds any interpreter arguments and the quoted script path, each ending in a
    /// space, so callers append options straight after it.
    /// </summary>
    private static (string file, string prefix)? _cmd;   // arquivo + prefixo de argumentos
    private static string _status = "motor Python ainda não verificado";
    /// <summary>
    /// Reads go through Gate because Locate writes _status while holding the same lock.
    /// </summary>
    public static string Status { get { lock (Gate) return _status; } }

    static string Dir => Path.Combine(AppContext.BaseDirectory, "Assets", "folhaplana");
    static string Script => Path.Combine(Dir, "evvotro_motor.py");

    /// <summary>Ambiente com as bibliotecas, guardado fora da pasta do aplicativo.</summary>
    static string VenvDir => Path.Combine(
        OperatingSystem.IsWindows() ? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)
        : OperatingSystem.IsMacOS()   ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library", "Application Support")
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share"),
        "EvvoTro", "folhaplana-python");
    static string VenvPython => Path.Combine(VenvDir, OperatingSystem.IsWindows()
        ? Path.Combine("Scripts", "python.exe") : Path.Combine("bin", "python3"));
    /// <summary>Registro de preparação que falhou, para não tentar de novo a cada processamento.</summary>
    static string SetupFailMark => VenvDir + "-falhou.txt";

    /// <summary>Localiza um Python com os módulos. Se ainda não houver, prepara o ambiente.</summary>
    public static bool Available(Action<int, string>? progress = null)
    {
        // Disabling skips probing without touching _probed, so turning it back on still probes
        // once.
        if (!Enabled) return false;
        lock (Gate)
        {
            // Probing runs once per process: after a failure it stays unavailable until the app
            // restarts, even if Python is installed meanwhile.
            if (_probed) return _cmd != null;
            _probed = true;
            try { _cmd = Locate(progress); }
            catch (Exception ex) { _cmd = null; _status = "motor Python indisponível: " + ex.Message; }
            return _cmd != null;
        }
    }

    static (string file, string prefix)? Locate(Action<int, string>? progress)
    {
        // 0) motor já compilado e incluído no app (só precisa dele, sem Python). Roda como
        //    qualquer outro app: não é o python3 de ninguém. O nome leva o .exe no Windows.
        var packaged = Path.Combine(Dir, "motor",
            OperatingSystem.IsWindows() ? "evvotro-folha-plana.exe" : "evvotro-folha-plana");
        // The packaged executable gets an empty prefix because it takes no script path.
        if (File.Exists(packaged) && Test(packaged, ""))
        { _status = "motor Python (empacotado)"; return (packaged, ""); }

        if (!File.Exists(Script)) { _status = "motor Python não incluído nesta instalação"; return null; }
        string script = Quote(Script) + " ";

        // Os dois itens abaixo NÃO dependem do Python do sistema nem de rede, por isso vêm
        // antes dele.
        // 1) o motor que o app traz junto (versão offline, embutida em Assets/folhaplana/python)
        string bundled = OperatingSystem.IsWindows() ? Path.Combine(Dir, "python", "python.exe")
                                                     : Path.Combine(Dir, "python", "bin", "python3");
        // The order runs from what needs neither a system Python nor the network to what needs
        // both; the first candidate that passes the self-test wins.
        if (File.Exists(bundled) && Test(bundled, script)) { _status = "motor Python (incluído no app)"; return (bundled, script); }
        // 2) o ambiente já preparado numa execução anterior
        if (File.Exists(VenvPython) && Test(VenvPython, script)) { _status = "motor Python (ambiente do app)"; return (VenvPython, script); }

        // 3) o Python deste computador, com os módulos já instalados
        var candidates = Candidates();
        foreach (var (file, prefix) in candidates)
            if (Test(file, prefix + script)) { _status = "motor Python (" + file + " do sistema)"; return (file, prefix + script); }

        // 4) nada servia; prepara um ambiente com o Python disponível, guardado fora do app
        if (File.Exists(SetupFailMark) &&
            (DateTime.Now - File.GetLastWriteTime(SetupFailMark)).TotalDays < 1)
        { _status = "motor Python indisponível (a preparação falhou há pouco; nova tentativa amanhã)"; return null; }
        foreach (var (file, prefix) in candidates)
        {
            // Only an interpreter that is at least 3.8 is used for setup; ones that fail this
            // check are skipped.
            if (!RunQuiet(file, prefix + "-c \"import sys; assert sys.version_info >= (3, 8)\"", 20_000, out _)) continue;
            progress?.Invoke(1, "Preparando o motor Python (só na primeira vez; pode levar alguns minutos)");
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(VenvDir)!);
                string pipOut = "", venvOut = "";
                bool ok = RunQuiet(file, prefix + "-m venv " + Quote(VenvDir), 180_000, out venvOut);
                if (ok)
                {
                    // The pip upgrade result is ignored; only the library install decides success.
                    RunQuiet(VenvPython, "-m pip install --disable-pip-version-check -q --upgrade pip", 600_000, out _);
                    ok = RunQuiet(VenvPython, "-m pip install --disable-pip-version-check -q opencv-python-headless numpy scipy",
                                  1_200_000, out pipOut);
                }
                if (ok && Test(VenvPython, script))
                {
                    _status = "motor Python (ambiente do app, preparado agora)";
                    TryDelete(SetupFailMark);
                    return (VenvPython, script);
                }
                File.WriteAllText(SetupFailMark, DateTime.Now.ToString("s") + "\n" + venvOut + "\n" + pipOut);
            }
            catch (Exception ex) { try { File.WriteAllText(SetupFailMark, ex.ToString()); } catch { } }
            // After the first usable interpreter tries setup, the loop stops whether it worked or
            // not, so only one setup is attempted per probe.
            break;
        }
        _status = "motor Python não encontrado nesta instalação";
        return null;
    }

    /// <summary>Candidatos, já com os argumentos prontos para rodar o motor (py -3 ...)</summary>
    static (string file, string prefix)[] Candidates()
    {
        if (OperatingSystem.IsWindows())
            return new[] { ("py", "-3 "), ("python", ""), ("python3", "") };
        // macOS/Linux: caminhos de instalação bons; depois o que o sistema achar
        var list = new List<(string, string)>();
        if (OperatingSystem.IsMacOS())
        {
            foreach (var p in new[] { "/opt/homebrew/bin/python3", "/usr/local/bin/python3",
                                      "/Library/Frameworks/Python.framework/Versions/Current/bin/python3" })
                if (File.Exists(p)) list.Add((p, ""));
            if (File.Exists("/usr/bin/python3"))
            {   // o python3 de fábrica só serve com as Ferramentas de Comando ou o Xcode instalados
                bool stub = Directory.Exists("/Library/Developer/CommandLineTools/usr/bin")
                            || Directory.Exists("/Applications/Xcode.app");
                if (stub) list.Add(("/usr/bin/python3", ""));
            }
            return list.ToArray();
        }
        foreach (var p in new[] { "/usr/bin/python3", "/usr/local/bin/python3" })
            if (File.Exists(p)) list.Add((p, ""));
        list.Add(("python3", ""));
        return list.ToArray();
    }

    static bool Test(string file, string prefix) =>
        RunQuiet(file, prefix + "--teste", 90_000, out var so) && so.Contains("OK");
    static bool RunQuiet(string file, string args, int timeoutMs, out string output)
    {
        output = "";
        try
        {
            var psi = new ProcessStartInfo(file, args)
            { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true };
            psi.Environment["PYTHONIOENCODING"] = "utf-8";
            using var p = Process.Start(psi);
            if (p == null) return false;
            // Both streams are read in the background so a full pipe cannot block the child while
            // we wait for it to exit.
            var so = p.StandardOutput.ReadToEndAsync();
            var se = p.StandardError.ReadToEndAsync();
            // On timeout the whole process tree is killed and the call counts as a failure.
            if (!p.WaitForExit(timeoutMs)) { try { p.Kill(true); } catch { } return false; }
            output = so.Result + se.Result;
            return p.ExitCode == 0;
        }
        catch { return false; }
    }
    static string Quote(string s) => "\"" + s + "\"";
    static void TryDelete(string f) { try { if (File.Exists(f)) File.Delete(f); } catch { } }

    /// <summary>Endireita a foto com o motor Python. Devolve null e o motivo em <paramref name="error"/>
    /// quando não dá certo.</summary>
    public static Output? Run(Mat bgr, string mode, Action<int, string>? progress, CancellationToken ct, out string? error)
    {
        error = null;
        if (!Available(progress)) { error = Status; return null; }
        var (file, prefix) = _cmd!.Value;
        // A new GUID per call keeps concurrent runs from sharing temp files.
        string basePath = Path.Combine(Path.GetTempPath(), "evvotro_fp_" + Guid.NewGuid().ToString("N"));
        string inPath = basePath + "_in.png";
        string outPath = basePath + "_out.png";
        Process? p = null;
        try
        {
            // PNG compression level 1 favours speed over size, since the file is only temporary.
            Cv2.ImWrite(inPath, bgr, new[] { new ImageEncodingParam(ImwriteFlags.PngCompression, 1) });
            var psi = new ProcessStartInfo(file,
                $"{prefix}--modo {Quote(mode)} --entrada {Quote(inPath)} --saida {Quote(outPath)}")
            { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true };
            psi.Environment["PYTHONIOENCODING"] = "utf-8";
            // Capping OpenMP threads at 2 keeps the engine from taking every core.
            psi.Environment["OMP_NUM_THREADS"] = "2";
            p = Process.Start(psi);
            if (p == null) { error = "não foi possível iniciar o motor Python"; return null; }
            var stderr = p.StandardError.ReadToEndAsync();
            var proc = p;
            // Cancelling kills the engine, which closes stdout and ends the read loop below, so
            // the cancellation check runs after WaitForExit.
            using var reg = ct.Register(() => { try { proc.Kill(true); } catch { } });

            string? result = null;
            string? line;
            while ((line = p.StandardOutput.ReadLine()) != null)
            {
                if (line.StartsWith("PROGRESSO "))
                {
                    // Progress lines read "PROGRESSO <pct> <message>"; the split limit of 3 keeps
                    // spaces inside the message.
                    var parts = line.Split(' ', 3);
                    if (parts.Length >= 3 && int.TryParse(parts[1], out var pct))
                        progress?.Invoke(Math.Clamp(pct, 0, 100), parts[2]);
                }
                else if (line.StartsWith("RESULTADO ")) result = line.Substring(10);
                else if (line.StartsWith("ERRO ")) error = line.Substring(5);
            }
            p.WaitForExit();
            ct.ThrowIfCancellationRequested();
            if (result == null || !File.Exists(outPath))
            {
                // An ERRO line from the engine wins; otherwise only the last stderr line is shown.
                error ??= "o motor Python não devolveu resultado" +
                          (stderr.Result.Length > 0 ? ": " + stderr.Result.Trim().Split('\n').Last() : "");
                return null;
            }

            var img = Cv2.ImRead(outPath, ImreadModes.Color);
            if (img.Empty()) { img.Dispose(); error = "resultado do motor Python ilegível"; return null; }
            var output = new Output { Image = img };
            using var doc = JsonDocument.Parse(result);
            var root = doc.RootElement;
            double D(string key, double def) =>
                root.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : def;
            output.Method = root.TryGetProperty("metodo", out var method) ? method.GetString() ?? "" : "";
            output.Rotation = D("rotacao", 0);
            // Angles above 180 become negative, so 350 is reported as -10.
            if (output.Rotation > 180) output.Rotation -= 360;
            output.TextKept = D("texto_preservado", 1);
            output.Deviation = D("desvio", 0);
            // -1 means the engine did not measure flatness, and LinesOk then falls back to
            // Deviation.
            output.Flatness = D("planicidade", -1);
            output.ScaleMin = D("escala_min", 1);
            output.ScaleMax = D("escala_max", 1);
            output.Shear = D("inclinacao", 0);
            output.Seconds = D("segundos", 0);
            return output;
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            // A failure caused by killing the process on cancellation is reported as a
            // cancellation, not as an engine error.
            ct.ThrowIfCancellationRequested();
            error = "motor Python: " + ex.Message;
            return null;
        }
        finally
        {
            // This kill runs only if the engine is still alive, which happens when an exception
            // left the reading early.
            try { if (p != null && !p.HasExited) p.Kill(true); } catch { }
            p?.Dispose();
            TryDelete(inPath);
            TryDelete(outPath);
        }
    }

    private static bool _probed;

    public sealed class Output
    {
        public Mat Image = null!;
        public string Method = "";
        public double Rotation;
        public double TextKept = 1;
        public double Deviation;
        public double ScaleMin = 1, ScaleMax = 1;
        public double Flatness = -1;       // desvio (px) das linhas do texto depois do feito
        public double Shear;
        public double Seconds;
        /// <summary>Critério da aprovação automática: a planicidade medida pelo motor; quando o
        /// motor não a mediu, o desvio final.</summary>
        public bool LinesOk => Flatness >= 0 ? Flatness <= 5 : Deviation <= 8;

        /// <summary>Método escolhido, em português (o motor informa só o número).</summary>
        public string MethodName
        {
            get
            {
                // Unknown method codes are shown as they come; a "+refino" suffix is named
                // separately.
                var baseName = Method.Replace("+refino", "") switch
                {
                    "1" => "campo de inclinação",
                    "2" => "linha a linha",
                    "3" => "superfície",
                    "4" => "encadeamento das letras",
                    var other => other,
                };
                return Method.Contains("+refino") ? baseName + " + refino" : baseName;
            }
        }
    }
}
