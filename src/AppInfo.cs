using System.Reflection;

namespace ElbeBex;

/// <summary>Identificação da aplicação, lida do assembly.</summary>
public static class AppInfo
{
    public const string Name = "EvvoTro BookScan";

    /// <summary>Versão visível ao utilizador. O sufixo de build "+..." não vai para o ecrã;
    /// sem versão informativa usa os 3 primeiros componentes da versão do assembly.</summary>
    public static string Version
    {
        get
        {
            var a = Assembly.GetExecutingAssembly();
            // Informational version is preferred because it may carry a suffix that the assembly
            // version cannot.
            var info = a.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
            if (!string.IsNullOrWhiteSpace(info))
            {
                var plus = info.IndexOf('+');
                // "1.4.2+abc" shows as "1.4.2"; a '+' at index 0 is not cut, so the string is
                // never emptied.
                return plus > 0 ? info[..plus] : info;
            }
            return a.GetName().Version?.ToString(3) ?? "0.0.0";
        }
    }

    public static string Title => $"{Name} v{Version}";
}
