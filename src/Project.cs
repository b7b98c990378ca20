namespace ElbeBex;

/// <summary>Entrada da Lista de Projetos das Definições: cache local do catálogo do
/// servidor, guardada junto das definições e mesclada por Settings.MergeProjects.</summary>
public class Project
{
    /// <summary>
    /// Cns is the key that MergeProjects and ProjectByCns match on; an empty Cns is never matched.
    /// </summary>
    public string Cns { get; set; } = "";
    public string Name { get; set; } = "";
    public string City { get; set; } = "";

    public override string ToString() => $"CNS {Cns} — {Name}";
}
