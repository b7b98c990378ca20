using System.Net.Http;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace ElbeBex.Services;

/// <summary>
/// Cliente das licenças de uso. A estação se identifica por um ID derivado da máquina, ativa uma chave,
/// revalida e desativa; sem conexão, segue funcionando por até 15 dias desde a última validação.
/// </summary>
public sealed class LicenseClient
{
    private readonly Settings _s;
    /// <summary>
    /// One shared HttpClient is reused by every instance; the 40 second timeout bounds each licence
    /// call.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(40) };
    /// <summary>Dias que a estação pode ficar sem falar com o servidor antes de exigir revalidação online.</summary>
    public const int ToleranciaOfflineDias = 15;

    public LicenseClient(Settings s) => _s = s;

    /// <summary>ID estável da instalação: hash do MAC da 1ª interface de rede útil + máquina/OS/domínio.</summary>
    public static string MachineId()
    {
        string mac = "";
        try
        {
            // Interfaces are sorted by Id so the same adapter is picked on every run when several
            // have a 6-byte address; if none qualify, the MAC part stays empty.
            mac = NetworkInterface.GetAllNetworkInterfaces()
                        .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback
                                    && n.GetPhysicalAddress().GetAddressBytes().Length == 6)
                        .OrderBy(n => n.Id)
                        .Select(n => n.GetPhysicalAddress().ToString())
                        .FirstOrDefault() ?? "";
        }
        catch { /* sem rede, segue só com dados da máquina */ }

        var os = OperatingSystem.IsMacOS() ? "macos" : OperatingSystem.IsWindows() ? "windows" : "linux";
        var raw = $"{Environment.MachineName}|{mac}|{os}|{Environment.UserDomainName}";
        // The ID changes if the machine name, the chosen MAC, the platform or the user domain
        // changes, which makes the server see a different machine.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(raw))).ToLowerInvariant();
    }

    public static string SystemName() =>
        OperatingSystem.IsMacOS() ? "macOS" : OperatingSystem.IsWindows() ? "Windows" : "Linux";

    public sealed class Resultado
    {
        /// <summary>Operação bem-sucedida.</summary>
        public bool Ok;
        /// <summary>Mensagem exibida ao operador (erro da API ou conectividade).</summary>
        public string Mensagem = "";
        /// <summary>Descrição da licença devolvida pelo servidor.</summary>
        public string Descricao = "";
        /// <summary>Validade da licença devolvida pelo servidor; nula sem expiração definida.</summary>
        public string? ExpiraEm;
        /// <summary>false = não conseguiu falar com o servidor (offline); true = o servidor respondeu.</summary>
        public bool Respondeu;
    }

    private async Task<Resultado> PostAsync(string rota, JsonObject body, CancellationToken ct)
    {
        var url = _s.SyncUrl.Trim().TrimEnd('/') + "/api/" + rota;
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, url);
            req.Headers.Add("X-Api-Key", _s.SyncApiKey.Trim());
            req.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
            using var resp = await Http.SendAsync(req, ct);
            var raw = await resp.Content.ReadAsStringAsync(ct);
            JsonNode? jo = null;
            try { jo = JsonNode.Parse(raw); } catch { /* resposta não-JSON */ }

            // Success needs both a 2xx status and a JSON body with "ok" set to true; a 200 without
            // that flag counts as a failure.
            bool ok = resp.IsSuccessStatusCode && jo?["ok"]?.GetValue<bool>() == true;
            return new Resultado
            {
                Ok = ok,
                Respondeu = jo is not null,
                Mensagem = ok ? "" : (jo?["erro"]?.GetValue<string>()
                                      ?? $"Resposta inesperada do servidor ({(int)resp.StatusCode})."),
                Descricao = jo?["descricao"]?.GetValue<string>() ?? "",
                ExpiraEm = jo?["expira_em"]?.GetValue<string>(),
            };
        }
        catch (Exception ex)
        {
            // Timeouts, DNS failures and cancellation all land here and are reported as offline,
            // so ValidarAsync will apply the offline tolerance to them.
            return new Resultado { Ok = false, Respondeu = false, Mensagem = "Não foi possível falar com o servidor: " + ex.Message };
        }
    }

    private JsonObject Corpo(string chave) => new()
    {
        ["chave"] = chave.Trim().ToUpperInvariant(),
        ["maquina_id"] = MachineId(),
        ["maquina_nome"] = Environment.MachineName,
        ["sistema"] = SystemName(),
        ["versao"] = AppInfo.Version,
    };

    public async Task<Resultado> AtivarAsync(string chave, CancellationToken ct)
    {
        var r = await PostAsync("licenca/ativar", Corpo(chave), ct);
        if (r.Ok)
        {
            // The key is stored with the same trim and upper-casing that Corpo sends, so later
            // validation sends the exact key that was activated.
            _s.LicenseKey = chave.Trim().ToUpperInvariant();
            _s.LicenseMachine = MachineId();
            _s.LicenseExpires = r.ExpiraEm ?? "";
            _s.LicenseDescription = r.Descricao;
            _s.LicenseLastCheck = DateTime.Now;
            _s.Save();
        }
        return r;
    }

    public async Task<Resultado> ValidarAsync(CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(_s.LicenseKey))
            return new Resultado { Ok = false, Respondeu = true, Mensagem = "Nenhuma licença ativada nesta estação." };

        var r = await PostAsync("licenca/validar", Corpo(_s.LicenseKey), ct);
        if (r.Ok)
        {
            _s.LicenseExpires = r.ExpiraEm ?? "";
            _s.LicenseDescription = r.Descricao;
            _s.LicenseLastCheck = DateTime.Now;
            _s.Save();
            return r;
        }

        // Respondeu is false only when the request threw or the body was not JSON; a JSON refusal
        // from the server skips the offline tolerance and clears the machine binding below.
        if (!r.Respondeu)
        {
            // Offline: vale a tolerância contada a partir da última validação bem-sucedida.
            var dias = (DateTime.Now - _s.LicenseLastCheck).TotalDays;
            // LicenseLastCheck equal to default means no successful check was ever recorded, so
            // offline use is refused even though the subtraction would give a huge day count
            // anyway.
            if (_s.LicenseLastCheck != default && dias <= ToleranciaOfflineDias)
                return new Resultado
                {
                    Ok = true,
                    Respondeu = false,
                    Mensagem = $"Sem conexão com o servidor — funcionando por mais {Math.Max(0, ToleranciaOfflineDias - (int)dias)} dia(s) até revalidar.",
                    ExpiraEm = _s.LicenseExpires,
                };
            return new Resultado
            {
                Ok = false,
                Respondeu = false,
                Mensagem = $"Sem conexão com o servidor há mais de {ToleranciaOfflineDias} dias. Conecte-se à rede para revalidar a licença.",
            };
        }

        // O servidor recusou a licença nesta máquina.
        _s.LicenseMachine = "";
        // Only the machine binding is cleared; the key stays so a later validation or deactivation
        // can still send it.
        _s.Save();
        return r;
    }

    public async Task<Resultado> DesativarAsync(CancellationToken ct)
    {
        // With no key stored there is nothing to release on the server, so this counts as success
        // without a request.
        if (string.IsNullOrWhiteSpace(_s.LicenseKey))
            return new Resultado { Ok = true };

        var r = await PostAsync("licenca/desativar", Corpo(_s.LicenseKey), ct);
        if (r.Ok)
        {
            _s.LicenseKey = "";
            _s.LicenseMachine = "";
            _s.LicenseExpires = "";
            _s.LicenseDescription = "";
            // Resetting to default makes any later offline check fail the tolerance test until a
            // new activation succeeds.
            _s.LicenseLastCheck = default;
            _s.Save();
        }
        return r;
    }
}
