using System.Text.Json;
using System.Text.Json.Serialization;

namespace ElbeBex;

/// <summary>
/// Per-user settings persisted as JSON; property initialisers are the defaults for fields missing
/// from the file.
/// </summary>
public class Settings
{
    public string TwainSourceName { get; set; } = "";

    /// <summary>Fonte de entrada: digitalizador TWAIN ou pasta observada.</summary>
    public ScanSourceKind Source { get; set; }

    public int Dpi { get; set; } = 300;
    public string WatchFolder { get; set; } = "";

    /// <summary>Apaga o ficheiro de origem depois de o importar — só na pasta observada.</summary>
    public bool DeleteWatchedFileAfterImport { get; set; }

    /// <summary>Processa os ficheiros já presentes na pasta ao ligar, em vez de só os novos.</summary>
    public bool ImportExistingFiles { get; set; }
    public bool KeepRawImages { get; set; } = true;

    /// <summary>Observa também as subpastas da pasta observada.</summary>
    public bool WatchSubfolders { get; set; } = true;

    /// <summary>Segundos sem alterações antes de considerar o ficheiro terminado.</summary>
    public double WatchIdleSeconds { get; set; } = 1.0;

    public int PdfImportDpi { get; set; } = 300;
    public bool ContinuousWatch { get; set; } = true;
    public bool AutoCrop { get; set; } = true;
    public bool PerspectiveCorrection { get; set; } = true;
    public bool Deskew { get; set; } = true;
    public bool TrimBorders { get; set; } = true;
    public bool NormalizeLighting { get; set; } = true;
    public bool RemoveGutterShadow { get; set; } = true;
    public int MarginPx { get; set; } = 8;
    public double TrimMaxPercent { get; set; } = 6;
    public double MinPageAreaPercent { get; set; } = 3;

    public BatchAction OnBatchDone { get; set; }
    public bool BypassProcessing { get; set; }
    public PageMode PageMode { get; set; }
    public ColorMode ColorMode { get; set; }
    public bool BatchProcessOnLoad { get; set; }
    public OutputFormat BatchSaveFormat { get; set; }

    /// <summary>Como o lote divide cada dupla em esquerda|direita no Processamento em Lote.</summary>
    public SplitMode BatchSplit { get; set; } = SplitMode.Vertical;

    /// <summary>O processamento em lote procura também em subpastas.</summary>
    public bool BatchIncludeSubfolders { get; set; } = true;

    public bool BatchAutoSave { get; set; } = true;

    /// <summary>Última pasta usada no lote — fica escolhida para a sessão seguinte.</summary>
    public string BatchLastFolder { get; set; } = "";

    /// <summary>Inverte o lado a que cada ficheiro pertence no Processamento em Lote.</summary>
    public bool SideBReversed { get; set; } = true;

    // ── Projetos (catálogo do servidor) ────────────────────────────────────

    /// <summary>Mini-catálogo de projetos (ver Project).</summary>
    public List<Project> Projects { get; set; } = [];

    /// <summary>Projeto escolhido: Project.Cns.</summary>
    public string ProjectCns { get; set; } = "";

    public string ProjectName { get; set; } = "";

    /// <summary>Cidade mostrada ao lado do nome.</summary>
    public string ProjectCity { get; set; } = "";

    /// <summary>Mescla o que o servidor trouxe, por Cns: entradas novas entram, e as que
    /// já existiam actualizam-se. As locais que o servidor não conhece ficam, e as
    /// entradas sem Cns vindas do servidor ignoram-se. Devolve quantas entradas novas
    /// entraram.</summary>
    public int MergeProjects(IEnumerable<Project> fromServer)
    {
        int added = 0;
        foreach (var p in fromServer)
        {
            // Entries without Cns cannot be matched later, so they are skipped rather than added.
            if (string.IsNullOrEmpty(p.Cns))
                continue;
            // Lookup is linear per server entry, so the merge is quadratic in the list size.
            var local = Projects.FirstOrDefault(x => x.Cns == p.Cns);
            if (local == null)
            {
                // A copy is stored, so later changes to the server objects do not reach the saved
                // list.
                Projects.Add(new Project { Cns = p.Cns, Name = p.Name, City = p.City });
                added++;
            }
            else
            {
                // a cidade pode vir vazia no servidor: manter a que a máquina já sabia
                // em vez de a apagar.
                if (p.Name.Length > 0)
                    local.Name = p.Name;
                if (p.City.Length > 0)
                    local.City = p.City;
            }
        }
        // Updated entries are not counted; zero means nothing new, not nothing changed.
        return added;
    }

    /// <summary>
    /// Returns null for an empty Cns or an unknown one.
    /// </summary>
    public Project ProjectByCns(string cns) =>
        string.IsNullOrEmpty(cns) ? null : Projects.FirstOrDefault(p => p.Cns == cns);

    // ── Desempeno ──────────────────────────────────────────────────────────
    public bool DewarpApplyWarnings { get; set; } = false;

    // ── Correcção de imagem ─────────────────────────────────────────────────
    public double EnhanceBrightness { get; set; }
    public double EnhanceContrast { get; set; }
    public bool EnhanceGrayscale { get; set; }
    public double EnhanceSharpenAmount { get; set; } = 60;

    public double EnhanceFlatten { get; set; } = 100;
    public double EnhanceSaturation { get; set; } = 100;

    public bool DigitizeItalicHand { get; set; } = false;
    public double DigitizeFontSizePx { get; set; }
    public bool DigitizeGrayscale { get; set; } = false;

    // ── Atualização ─────────────────────────────────────────────────────────
    public DateTime UpdateLastCheck { get; set; } = DateTime.MinValue;
    /// <summary>Versão de que o utilizador disse não querer ser lembrado.</summary>
    public string UpdateSkipVersion { get; set; } = "";

    /// <summary>Ao abrir, pergunta ao servidor se há versão nova.</summary>
    public bool UpdateAutoCheck { get; set; } = true;

    public string UpdateBaseUrl { get; set; } = Services.UpdateClient.BaseUrlPadrao;

    // ── Licença ─────────────────────────────────────────────────────────────
    /// <summary>Chave da licença. Vazia = não licenciado.</summary>
    public string LicenseKey { get; set; } = "";
    /// <summary>Máquina que a chave validou — referência.</summary>
    public string LicenseMachine { get; set; } = "";
    /// <summary>Validade lida do servidor.</summary>
    public string LicenseExpires { get; set; } = "";
    /// <summary>"Licenciado para: …" lido do servidor.</summary>
    public string LicenseDescription { get; set; } = "";
    /// <summary>Última revalidação com sucesso.</summary>
    public DateTime LicenseLastCheck { get; set; } = DateTime.MinValue;

    // ── Gemini — chat assistente ────────────────────────────────────────────
    public bool GeminiEnabled { get; set; } = false;
    public string GeminiApiKey { get; set; } = "";
    public List<GeminiModel> GeminiModels { get; set; } = [];
    /// <summary>
    /// Falls back to the first model when none is flagged, and to null when the list is empty.
    /// </summary>
    public GeminiModel DefaultGeminiModel =>
        GeminiModels.FirstOrDefault(m => m.IsDefault) ?? GeminiModels.FirstOrDefault();

    /// <summary>Garante que existe pelo menos um modelo e que um deles é o predefinido.</summary>
    public void EnsureGeminiModels()
    {
        // Called after loading so that DefaultGeminiModel finds a model in a list read from an
        // older file.
        if (GeminiModels.Count == 0)
            GeminiModels.Add(new GeminiModel { Id = "gemini-3.1-flash-lite", Name = "Gemini 3.1 Flash Lite", IsDefault = true });
        // With several models flagged, all stay flagged and DefaultGeminiModel takes the first.
        if (!GeminiModels.Any(m => m.IsDefault))
            GeminiModels[0].IsDefault = true;
    }

    /// <summary>Idioma de OCR (3 letras, ex. "por").</summary>
    public string DigitizeLanguageOrDefault() => "por";

    /// <summary>Barra de ferramentas compacta ligada.</summary>
    public bool ToolbarCollapsed { get; set; } = false;

    /// <summary>Barra Editar compacta ligada.</summary>
    public bool EditBarCollapsed { get; set; }

    public double TrimMarginCm { get; set; } = 1.0;
    public bool TrimKeepFullHeight { get; set; } = true;
    public double TrimEdgeCm { get; set; } = 0.5;

    public double EnhanceIntensity { get; set; } = 0.8;
    public double EnhanceGamma { get; set; } = 0.75;
    public double DigitizeMinConfidence { get; set; } = 80;
    public string DigitizeFont { get; set; } = "Times New Roman";

    public bool DigitizeKeepElements { get; set; } = true;
    public bool DigitizeKeepSignatures { get; set; } = true;
    public bool DigitizeKeepStamps { get; set; } = true;
    public bool DigitizeKeepImages { get; set; } = true;
    public bool DigitizeKeepLines { get; set; } = true;
    public bool DigitizeTranscribeHand { get; set; } = true;

    /// <summary>Escala global da fonte (% do corpo real).</summary>
    public double DigitizeFontScale { get; set; } = 100;

    /// <summary>Alinhamento de linhas/palavras no texto digitalizado.</summary>
    public int DigitizeAlignMode { get; set; } = 1;

    // ── Refinamento ─────────────────────────────────────────────────────────
    public bool DigitizeCleanElements { get; set; } = true;
    public bool DigitizeStraighten { get; set; } = true;
    public bool DigitizeSnapMargins { get; set; } = true;
    public bool DigitizeLowConfAsImage { get; set; } = true;

    // ── Sincronização ───────────────────────────────────────────────────────
    public bool SyncEnabled { get; set; }
    public bool SyncUserAdmin { get; set; }
    /// <summary>Identificador desta máquina. Vazio = ainda não registada.</summary>
    public string SyncUser { get; set; } = "";
    /// <summary>Nome legível do utilizador.</summary>
    public string SyncUserName { get; set; } = "";
    /// <summary>Token devolvido pelo servidor.</summary>
    public string SyncToken { get; set; } = "";
    /// <summary>Servidor de sincronização do projeto.</summary>
    public string SyncUrl { get; set; } = "http://203.0.113.10/api-bookscan";
    public string SyncApiKey { get; set; } = "";
    /// <summary>Sessão iniciada (há token).</summary>
    public bool IsLoggedIn => !string.IsNullOrEmpty(SyncToken);

    public int SettingsVersion { get; set; }

    // ── Interface e saída ───────────────────────────────────────────────────
    public double BlankThresholdPercent { get; set; } = 0.3;
    public int SidebarWidth { get; set; } = 380;
    public int ThumbsWidth { get; set; } = 200;
    public bool SidebarVisible { get; set; } = true;
    public OutputFormat Format { get; set; } = OutputFormat.Pdf;
    public int JpegQuality { get; set; } = 88;
    public string OutputFolder { get; set; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "BookScan");
    public string FilePrefix { get; set; } = "scan";
    public bool AskWhereToSave { get; set; } = true;

    // ── Persistência ────────────────────────────────────────────────────────
    [JsonIgnore]
    public static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ElbeBex", "settings.json");

    /// <summary>
    /// Any read or parse error yields plain defaults, so a corrupt file never blocks startup.
    /// </summary>
    public static Settings Load()
    {
        try
        {
            // The older location is copied only when the current file is absent, so it never
            // overwrites newer settings.
            if (!File.Exists(FilePath))
            {
                // definições de uma instalação anterior: copiam-se para o novo lugar
                string legacy = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BookScanSV600", "settings.json");
                if (File.Exists(legacy))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                    File.Copy(legacy, FilePath);
                }
            }
            if (File.Exists(FilePath))
            {
                // A JSON literal null deserialises to null, hence the fallback to defaults.
                var st = JsonSerializer.Deserialize<Settings>(File.ReadAllText(FilePath), JsonOpts) ?? new Settings();
                st.EnsureGeminiModels();
                // Files below version 2 get WatchSubfolders turned on once; raising
                // SettingsVersion stops this repeating on later loads.
                if (st.SettingsVersion < 2)
                {
                    st.WatchSubfolders = true;
                    st.SettingsVersion = 2;
                }
                // A selected project missing from the list is added to it, then the selection is
                // cleared.
                if (!string.IsNullOrWhiteSpace(st.ProjectCns) && !st.Projects.Any(p => p.Cns == st.ProjectCns))
                {
                    st.Projects.Add(new Project { Cns = st.ProjectCns, Name = st.ProjectName, City = st.ProjectCity });
                    st.ProjectCns = st.ProjectName = st.ProjectCity = "";
                }
                return st;
            }
        }
        catch
        {
        }
        return new Settings();
    }

    /// <summary>
    /// Exceptions from writing are not caught here and reach the caller.
    /// </summary>
    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this, JsonOpts));
    }

    /// <summary>
    /// Enums are written as names, so reordering enum members does not change the meaning of saved
    /// files.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };
}
