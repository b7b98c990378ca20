/*
 * Licenses this app against an activation server and keeps the signed license in a local JSON
 * file. AtivarAsync normalizes and checks a typed key, posts it with a hash of the machine's
 * identifier, saves the returned token and then verifies it locally; RevalidarAsync and
 * DesativarAsync reuse the stored key. VerificarLocal is the common gate: it decodes the token,
 * checks the signature, software, machine, clock, expiry and renewal deadline, and moves the
 * stored last-use time forward. Server unavailability falls back to the local check, while
 * specific server refusals delete the file.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Win32;
using JsonSerializer = System.Text.Json.JsonSerializer;

namespace ElbeBex.Services;

// Licenciamento EvvoTro: ativação, revalidação e desativação da chave do BookScan.
// - persistência em LocalApplicationData/EvvoTro/bookscan/licenca.json
// - chave no formato PPP-XXXXX-XXXXX-XXXXX-XXXXX, prefixo de software BSC-
// - licença assinada com ECDSA (SHA-256) e verificada com a chave pública embutida
// - id da máquina: SHA-256 hex do identificador do computador + sufixo do software
//   (Windows: MachineGuid do registro; macOS: ioreg IOPlatformUUID;
//   Linux: /etc/machine-id), com o nome da máquina como último recurso.
public sealed class AtivacaoEvvoTro
{
	public const string Software = "bookscan";
	public const string Prefixo = "BSC";
	public const string UrlBase = "https://ativacao.example/evvotro-ativacao/public";

	/// <summary>
	/// Static, so every instance shares one client and its 25-second timeout covers each whole
	/// request.
	/// </summary>
	static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(25) };

	/// <summary>
	/// Thirty-two symbols, so any value from 0 to 31 indexes it; the check character relies on
	/// that.
	/// </summary>
	const string Alfabeto = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

	/// <summary>
	/// In-memory form of licenca.json; Ler fills missing fields with "" or DateTime.MinValue
	/// instead of returning null.
	/// </summary>
	sealed record Guardado(string Chave, string Licenca, DateTime UltimoUso);

	readonly string _versaoApp;
	readonly string _arquivo;

	public AtivacaoEvvoTro(string versaoApp)
	{
		_versaoApp = versaoApp;
		var pasta = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EvvoTro", Software);
		// Creating the folder up front lets Gravar write the file without checking that the
		// directory exists.
		Directory.CreateDirectory(pasta);
		_arquivo = Path.Combine(pasta, "licenca.json");
	}

	// Prefixo de 3 letras + 4 grupos de 5 caracteres do alfabeto Crockford base32;
	// as ambiguidades O→0, I→1, L→1 são normalizadas. O último caractere é o
	// verificador, calculado sobre o prefixo e os 19 caracteres anteriores.
	public static string? NormalizarChave(string? texto)
	{
		if (string.IsNullOrWhiteSpace(texto)) return null;
		// All whitespace is removed before uppercasing, so a key pasted with spaces or line breaks
		// still parses.
		var limpo = new string(texto.Where(c => !char.IsWhiteSpace(c)).ToArray()).ToUpperInvariant();
		if ((limpo.Length < 3)) return null;

		// The prefix is taken before dashes are removed, so "BSC-..." and "BSC..." both work; the
		// O/I/L mapping is applied only to the rest, and a prefix holding a digit or dash is
		// rejected below.
		var pref = limpo[..3];
		var resto = limpo[3..].Replace("-", "")
			.Replace('O', '0').Replace('I', '1').Replace('L', '1');
		if (resto.Length != 20 || resto.Any(c => !Alfabeto.Contains(c))) return null;
		if (!pref.All(char.IsLetter)) return null;

		var corpo = resto[..19];
		// The first hash byte shifted right by 3 gives 0..31; for example, a first byte of 0xA7
		// (167) gives 20, so the last character must be Alfabeto[20], 'M'. The hashed text keeps
		// one dash between the prefix and the 19 body characters.
		var ver = SHA256.HashData(Encoding.ASCII.GetBytes($"{pref}-{corpo}"))[0] >> 3;
		if (Alfabeto[ver] != resto[19]) return null;

		// Output is always canonical, with four groups of five characters separated by dashes, so
		// later prefix checks and the server see one spelling.
		return $"{pref}-{resto[..5]}-{resto[5..10]}-{resto[10..15]}-{resto[15..20]}";
	}

	// SHA-256 hex (64 caracteres, lowercase) do identificador estável do
	// computador + sufixo do software. Regra imutável — nunca mudar, senão
	// todo mundo precisa ativar de novo.
	public static string IdMaquina()
	{
		// Trimming and lowercasing make "ABC-123 " and "abc-123" hash alike; the hashed input is
		// then "abc-123:bookscan".
		var bruto = IdBruto().Trim().ToLowerInvariant();
		return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(bruto + ":" + Software)))
			.ToLowerInvariant();
	}

	static string IdBruto()
	{
		try
		{
			if (OperatingSystem.IsWindows())
			{
				// The 64-bit view is opened explicitly so a 32-bit process reads the same
				// MachineGuid value as a 64-bit one.
				using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
				using var crypto = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
				var guid = crypto?.GetValue("MachineGuid") as string;
				if (!string.IsNullOrEmpty(guid)) return guid!;
			}
			else if (OperatingSystem.IsMacOS())
			{
				var psi = new System.Diagnostics.ProcessStartInfo("ioreg", "-rd1 -c IOPlatformExpertDevice")
				{
					RedirectStandardOutput = true, UseShellExecute = false, CreateNoWindow = true
				};
				using var p = System.Diagnostics.Process.Start(psi)!;
				var saida = p.StandardOutput.ReadToEnd();
				// Output is already fully read, so this only waits up to five seconds for the
				// process to end; the UUID is extracted from the text read.
				p.WaitForExit(5_000);
				var m = System.Text.RegularExpressions.Regex.Match(saida, @"""IOPlatformUUID""\s*=\s*""([^""]+)""");
				if (m.Success) return m.Groups[1].Value;
			}
			else
			{
				// The two files are tried in order, and an empty file counts as missing.
				foreach (var arq in new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" })
				{
					if (File.Exists(arq))
					{
						var v = File.ReadAllText(arq).Trim();
						if (v.Length > 0) return v;
					}
				}
			}
		}
		catch
		{
		}
		// Reached when any lookup throws, or when the platform source yields nothing, so the id is
		// always a non-empty hash input when a machine name exists.
		return Environment.MachineName;
	}

	public static string SistemaTexto() =>
		(OperatingSystem.IsWindows() ? "Microsoft Windows "
			: OperatingSystem.IsMacOS() ? "macOS "
			: "Linux ") + Environment.OSVersion.Version;

	// --- persistência ---

	Guardado? Ler()
	{
		try
		{
			// A missing file and an unreadable or invalid file both give null, which callers treat
			// as "not activated".
			if (!File.Exists(_arquivo)) return null;
			using var doc = JsonDocument.Parse(File.ReadAllText(_arquivo));
			var raiz = doc.RootElement;
			return new Guardado(
				Chave: raiz.TryGetProperty("chave", out var ch) ? ch.GetString() ?? "" : "",
				Licenca: raiz.TryGetProperty("licenca", out var lic) ? lic.GetString() ?? "" : "",
				UltimoUso: raiz.TryGetProperty("ultimo_uso", out var uu) && uu.TryGetDateTime(out var dt)
					? dt.ToUniversalTime() : DateTime.MinValue);
		}
		catch
		{
			return null;
		}
	}

	void Gravar(string chave, string licenca, DateTime ultimoUso)
	{
		var obj = new JsonObject
		{
			["chave"] = chave,
			["licenca"] = licenca,
			["ultimo_uso"] = ultimoUso.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ")
		};
		File.WriteAllText(_arquivo, obj.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
	}

	void Apagar()
	{
		try
		{
			File.Delete(_arquivo);
		}
		catch
		{
		}
	}

	/// <summary>
	/// Re-reads the file on every access, with no caching.
	/// </summary>
	public string? ChaveGuardada => Ler()?.Chave;

	// --- decodificação da licença (base64url sem padding: payload "." assinatura) ---

	const string ChavePublica =
		"-----BEGIN PUBLIC KEY-----\r\n" +
		"MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEukxMWBDvjv2XMe4246M7My2Q6yfY\r\n" +
		"68u5yst3SzaBQgdwEk3ohyf8ioqGm7+jVQtxCjoHKmiutk3DCtKa569PWA==\r\n" +
		"-----END PUBLIC KEY-----";

	/// <summary>
	/// assinaturaOk is reported separately, and the payload is still decoded when the signature
	/// fails, so VerificarLocal can return the license with an AssinaturaInvalida status.
	/// </summary>
	public static LicencaEvvoTro? Decodificar(string token, out bool assinaturaOk)
	{
		assinaturaOk = false;
		var partes = token.Split('.');
		if (partes.Length != 2)
		{
			return null;
		}
		try
		{
			using var ecc = ECDsa.Create();
			ecc.ImportFromPem(ChavePublica);
			// The signature covers the ASCII text of the base64url payload segment, not its
			// decoded bytes, and is expected in DER encoding.
			assinaturaOk = ecc.VerifyData(
				Encoding.ASCII.GetBytes(partes[0]), B64Url(partes[1]),
				HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
		}
		catch
		{
			assinaturaOk = false;
		}

		try
		{
			using var doc = JsonDocument.Parse(B64Url(partes[0]));
			var raiz = doc.RootElement;
			// Missing or non-numeric fields become 0; a non-integer number makes GetInt32 throw,
			// and the outer catch then returns null.
			int Int(string n) => raiz.TryGetProperty(n, out var e) && e.ValueKind == JsonValueKind.Number
				? e.GetInt32() : 0;

			// Dates without an offset are taken as UTC; a missing or unparseable date becomes
			// MinValue, which makes a missing renovar_ate fail the renewal check.
			DateTime Data(string n) =>
				DateTime.TryParse(Txt(raiz, n), null,
					System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal,
					out var dt) ? dt : DateTime.MinValue;

			// When "cliente" is absent, cli stays an Undefined element, and Txt's object-kind
			// check makes each client field null instead of throwing.
			raiz.TryGetProperty("cliente", out var cli);
			return new LicencaEvvoTro
			{
				V = Int("v"),
				Id = Int("id"),
				Software = Txt(raiz, "software") ?? "",
				ChaveFinal = Txt(raiz, "chave_final") ?? "",
				ClienteNome = Txt(cli, "nome") ?? "",
				ClienteDocumento = Txt(cli, "documento"),
				ClienteCns = Txt(cli, "cns"),
				Plano = Txt(raiz, "plano") ?? "",
				Validade = Txt(raiz, "validade"),
				Estacoes = Int("estacoes"),
				Modulos = raiz.TryGetProperty("modulos", out var m) && m.ValueKind == JsonValueKind.Array
					? m.EnumerateArray().Select(e2 => e2.GetString() ?? "").Where(s => s.Length > 0).ToList()
					: new List<string>(),
				Maquina = Txt(raiz, "maquina") ?? "",
				EmitidaEm = Data("emitida_em"),
				RenovarAte = Data("renovar_ate"),
				Emissor = Txt(raiz, "emissor") ?? ""
			};
		}
		catch
		{
			return null;
		}
	}

	static byte[] B64Url(string s)
	{
		var x = s.Replace('-', '+').Replace('_', '/');
		while (x.Length % 4 != 0) x += '=';
		return Convert.FromBase64String(x);
	}

	internal static string? Txt(JsonElement e, string n) =>
		e.ValueKind == JsonValueKind.Object && e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String
			? v.GetString() : null;

	// --- verificação local ---

	public ResultadoVerificacao VerificarLocal(bool offline = true)
	{
		var guardado = Ler();
		if (guardado is null || guardado.Licenca.Length == 0)
		{
			return R(Situacao.SemLicenca, null, "Este computador ainda não foi ativado.", offline);
		}

		var lic = Decodificar(guardado.Licenca, out var assinaturaOk);
		if (lic is null)
		{
			return R(Situacao.FormatoDesconhecido, null, "A licença guardada está corrompida. Ative novamente.", offline);
		}

		if (!assinaturaOk)
		{
			return R(Situacao.AssinaturaInvalida, lic, "A licença guardada não é válida (assinatura não confere). Ative novamente.", offline);
		}

		if (lic.V != 1)
		{
			return R(Situacao.FormatoDesconhecido, lic, "Formato de licença desconhecido. Atualize o BookScan.", offline);
		}

		if (!string.Equals(lic.Software, Software, StringComparison.OrdinalIgnoreCase))
		{
			return R(Situacao.OutroSoftware, lic, "Esta licença é de outro software da EvvoTro.", offline);
		}

		if (!string.Equals(lic.Maquina, IdMaquina(), StringComparison.OrdinalIgnoreCase))
		{
			return R(Situacao.OutroComputador, lic, "Esta licença foi ativada em outro computador. Ative a chave neste computador.", offline);
		}

		var agora = DateTime.UtcNow;
		// Tolerates up to one day of backward clock drift: with last use at 10:00 on one day, a
		// clock still at 10:00 on the previous day passes, and anything earlier fails.
		if (guardado.UltimoUso != DateTime.MinValue && agora < guardado.UltimoUso.AddDays(-1))
		{
			return R(Situacao.RelogioAtrasado, lic, "O relógio do computador está atrasado em relação ao último uso. Acerte a data e a hora.", offline);
		}

		// Validade is parsed with the current culture and compared by local calendar day, so the
		// license still works on its expiry day itself; a value that fails to parse skips this
		// check.
		if (lic.Validade is not null && DateTime.TryParse(lic.Validade, out var validade) && DateTime.Today > validade.Date)
		{
			return R(Situacao.Vencida, lic, $"A licença venceu em {validade:dd/MM/yyyy}. Fale com a EvvoTro para renovar.", offline);
		}

		if (agora > lic.RenovarAte)
		{
			return R(Situacao.RenovacaoAtrasada, lic, "O BookScan precisa se conectar à internet para renovar a licença (período sem conexão esgotado).", offline);
		}

		// Only moves forward, so the stored last use never decreases through this path and the
		// clock check above stays meaningful.
		if (agora > guardado.UltimoUso)
		{
			Gravar(guardado.Chave, guardado.Licenca, agora);
		}

		return R(Situacao.Valida, lic, offline ? $"Sem conexão com o servidor de ativação — funcionando pela licença guardada até {lic.RenovarAte.ToLocalTime():dd/MM/yyyy}." : "", offline);
	}

	static ResultadoVerificacao R(Situacao s, LicencaEvvoTro? l, string m, bool offline) =>
		new() { Situacao = s, Licenca = l, Mensagem = m, Offline = offline };

	// --- API ---

	async Task<(bool ok, JsonNode? json, bool semConexao)> PostAsync(string rota, JsonObject corpo, CancellationToken ct)
	{
		try
		{
			using var req = new HttpRequestMessage(HttpMethod.Post, UrlBase + "/api/v1/" + rota);
			req.Headers.UserAgent.ParseAdd("EvvoTro-" + Software + "/" + _versaoApp);
			req.Content = new StringContent(corpo.ToJsonString(), Encoding.UTF8, "application/json");
			using var resp = await Http.SendAsync(req, ct);
			var texto = await resp.Content.ReadAsStringAsync(ct);
			JsonNode? json = null;
			try
			{
				json = JsonNode.Parse(texto);
			}
			catch
			{
			}

			// Server errors, rate limiting and non-JSON bodies are all reported as "no
			// connection", so callers fall back to the local license instead of treating them as a
			// refusal.
			if ((int)resp.StatusCode >= 500 || resp.StatusCode == HttpStatusCode.TooManyRequests || json is null)
			{
				return (false, json, true);
			}

			// A missing "ok" counts as a refusal.
			return (json["ok"]?.GetValue<bool>() ?? false, json, false);
		}
		catch (Exception) when (!ct.IsCancellationRequested)
		{
			return (false, null, true);
		}
	}

	JsonObject Corpo(string chave) => new()
	{
		["chave"] = chave,
		["software"] = Software,
		["maquina"] = IdMaquina(),
		["maquina_nome"] = Environment.MachineName.Length > 120 ? Environment.MachineName[..120] : Environment.MachineName,
		["sistema"] = SistemaTexto(),
		["versao_app"] = _versaoApp
	};

	static string Codigo(JsonNode? j) => j?["erro"]?["codigo"]?.GetValue<string>() ?? "";
	static string Mensagem(JsonNode? j, string padrao) => j?["erro"]?["mensagem"]?.GetValue<string>() ?? padrao;

	// Ativa uma chave digitada. Grava licença+chave localmente e devolve a licença.
	// Lança ErroAtivacao com mensagem já pronta para exibir.
	public async Task<LicencaEvvoTro> AtivarAsync(string chaveDigitada, CancellationToken ct = default)
	{
		var chave = NormalizarChave(chaveDigitada) ??
			throw new ErroAtivacao("chave_invalida", "Chave com erro de digitação. Confira os caracteres.");

		if (!chave.StartsWith(Prefixo + "-", StringComparison.Ordinal))
		{
			throw new ErroAtivacao("software_divergente", "Esta chave não é do EvvoTro BookScan (as chaves do BookScan começam com BSC-).");
		}

		var (ok, json, semConexao) = await PostAsync("ativar", Corpo(chave), ct);
		if (semConexao)
		{
			throw new ErroAtivacao("sem_conexao", "Não foi possível falar com o servidor de ativação. Verifique a internet e tente de novo.");
		}

		if (!ok)
		{
			throw new ErroAtivacao(Codigo(json), Mensagem(json, "A ativação foi recusada pelo servidor."));
		}

		// A missing token is saved as "", which VerificarLocal reports as SemLicenca, so the file
		// is deleted and an error is thrown below.
		var token = json!["licenca"]?.GetValue<string>() ?? "";
		Gravar(chave, token, DateTime.UtcNow);

		// The check runs with offline false, so a valid result carries an empty message rather
		// than the offline notice.
		var v = VerificarLocal(offline: false);
		if (!v.Valida)
		{
			// servidor e cliente deveriam concordar; se divergem, guardar lixo piora
			Apagar();
			throw new ErroAtivacao("licenca_invalida", v.Mensagem);
		}

		return v.Licenca!;
	}

	// Revalida com o servidor.
	public async Task<ResultadoVerificacao> RevalidarAsync(CancellationToken ct = default)
	{
		var guardado = Ler();
		if (guardado is null || guardado.Chave.Length == 0)
		{
			return R(Situacao.SemLicenca, null, "Este computador ainda não foi ativado.", false);
		}

		var corpo = new JsonObject
		{
			["chave"] = guardado.Chave,
			["software"] = Software,
			["maquina"] = IdMaquina(),
			["versao_app"] = _versaoApp
		};
		var (ok, json, semConexao) = await PostAsync("validar", corpo, ct);
		if (semConexao)
		{
			return VerificarLocal(offline: true);
		}

		if (ok)
		{
			var token = json!["licenca"]?.GetValue<string>();
			if (!string.IsNullOrEmpty(token))
			{
				// Without a new token the old one is kept; VerificarLocal still advances the
				// last-use time.
				Gravar(guardado.Chave, token!, DateTime.UtcNow);
			}

			return VerificarLocal(offline: false);
		}

		var codigo = Codigo(json);
		var msg = Mensagem(json, "A licença foi recusada pelo servidor.");
		// Only these five codes are treated as definitive; any other code, including an empty one,
		// keeps the local license.
		var situacao = codigo switch
		{
			"licenca_revogada" => (Situacao?)Situacao.Revogada,
			"licenca_expirada" => Situacao.Vencida,
			"nao_ativada" => Situacao.NaoAtivadaNoServidor,
			"chave_inexistente" => Situacao.SemLicenca,
			"software_divergente" => Situacao.OutroSoftware,
			_ => null
		};

		// erro "nosso" (configuração/formato) nunca derruba uma licença válida local
		if (situacao is null)
		{
			return VerificarLocal(offline: true);
		}

		// A definitive refusal removes the stored key and license, so later calls report
		// SemLicenca until the key is activated again.
		Apagar();
		return R(situacao.Value, null, msg, false);
	}

	// Desativa (libera a vaga).
	public async Task<string> DesativarAsync(CancellationToken ct = default)
	{
		var guardado = Ler();
		// An empty stored key still goes to the server; only a missing or unreadable file returns
		// early.
		if (guardado is null)
		{
			return "Este computador não estava ativado.";
		}

		var corpo = new JsonObject
		{
			["chave"] = guardado.Chave,
			["software"] = Software,
			["maquina"] = IdMaquina()
		};
		var (ok, json, semConexao) = await PostAsync("desativar", corpo, ct);
		if (semConexao)
		{
			// The file is kept, so the machine stays activated locally and deactivation can be
			// retried.
			throw new ErroAtivacao("sem_conexao", "Sem conexão com o servidor de ativação: a vaga não pôde ser liberada agora.");
		}

		// ok=false porque já não estava ativado também serve: desativando, bola pra frente
		var codigo = Codigo(json);
		if (!ok && codigo != "nao_ativada" && codigo != "chave_inexistente")
		{
			throw new ErroAtivacao(codigo, Mensagem(json, "O servidor recusou a desativação."));
		}

		// The local file is removed only after the server confirms the deactivation or reports
		// that the key was never active for this machine.
		Apagar();
		return json?["mensagem"]?.GetValue<string>() ?? "Computador desativado. A chave pode ser usada em outro.";
	}
}
