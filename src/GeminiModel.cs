namespace ElbeBex;

/// <summary>Entrada da tabela de modelos Gemini.</summary>
public class GeminiModel
{
    /// <summary>Id da API (ex.: "gemini-3.1-flash-lite").</summary>
    public string Id { get; set; } = "";

    /// <summary>Nome legível na UI ("Gemini 3.1 Flash Lite"). Se vazio, mostra-se o Id.</summary>
    public string Name { get; set; } = "";

    /// <summary>Modelo pré-selecionado e usado por omissão.</summary>
    public bool IsDefault { get; set; }

    /// <summary>
    /// With a name the list shows "Gemini 3.1 Flash Lite  (gemini-3.1-flash-lite)"; with an empty
    /// name only the Id.
    /// </summary>
    public override string ToString() => Name.Length > 0 ? $"{Name}  ({Id})" : Id;

    /// <summary>
    /// Parameterless constructor for the JSON deserialiser.
    /// </summary>
    public GeminiModel() { }
}
