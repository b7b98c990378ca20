namespace ElbeBex.Services;

/// <summary>Licença emitida pela EVVOTRO, já validada localmente.</summary>
public sealed class LicencaEvvoTro
{
    public string Software { get; init; } = "";
    public int V { get; init; }
    public int Id { get; init; }
    public string ChaveFinal { get; init; } = "";
    public string ClienteNome { get; init; } = "";
    public string? ClienteDocumento { get; init; }
    public string? ClienteCns { get; init; }
    public string Plano { get; init; } = "";
    public List<string> Modulos { get; init; } = new();
    /// <summary>yyyy-MM-dd da data de corte da atualização; null = sem vencimento.</summary>
    public string? Validade { get; init; }
    public int Estacoes { get; init; }
    public string Maquina { get; init; } = "";
    public DateTime EmitidaEm { get; init; }
    public DateTime RenovarAte { get; init; }
    public string Emissor { get; init; } = "";

    /// <summary>
    /// An empty module list enables every module; the names are compared without regard to case.
    /// </summary>
    public bool TemModulo(string m) =>
        Modulos.Count == 0 || Modulos.Contains(m, StringComparer.OrdinalIgnoreCase);

    public string PlanoTexto => Plano switch
    {
        "perpetua" => "Perpétua",
        "assinatura" => "Assinatura",
        _ => Plano
    };

    /// <summary>
    /// A value that does not parse is shown unchanged. Parsing uses the current culture, so a
    /// yyyy-MM-dd value prints as dd/MM/yyyy.
    /// </summary>
    public string ValidadeTexto => Validade == null
        ? "sem vencimento"
        : (DateTime.TryParse(Validade, out var d) ? d.ToString("dd/MM/yyyy") : Validade);
}

/// <summary>Resultado da verificação. NUNCA lança — sempre devolve uma situação.</summary>
public sealed class ResultadoVerificacao
{
    public Situacao Situacao { get; init; }
    public LicencaEvvoTro? Licenca { get; init; }
    public string Mensagem { get; init; } = "";
    /// <summary>Verdadeiro quando o servidor não foi alcançado e valeu o cache.</summary>
    public bool Offline { get; init; }
    public bool Valida => Situacao == Situacao.Valida;
}

/// <summary>Falha conhecida do fluxo de ativação, com código estável pro suporte.</summary>
public sealed class ErroAtivacao : Exception
{
    public string Codigo { get; }
    /// <summary>
    /// Codigo is kept separate from the message so the message text can change while support still
    /// matches on the code.
    /// </summary>
    public ErroAtivacao(string codigo, string mensagem) : base(mensagem) => Codigo = codigo;
}
