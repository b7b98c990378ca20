using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(ElbeBex.Tests.TestApp))]

namespace ElbeBex.Tests;

/// <summary>The program's own App (its App.axaml styles), on the headless platform.</summary>
public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseSkia().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false })
            .With<Avalonia.Controls.Platform.IStorageProviderFactory>(new Pickers());

    /// <summary>Settings (ApplicationData), books and the licence (LocalApplicationData) come from XDG_CONFIG_HOME and
    /// XDG_DATA_HOME on Linux: one temporary folder for the whole run, so no test touches the user's data.</summary>
    [ModuleInitializer]
    internal static void TempUserFolders()
    {
        var d = Directory.CreateTempSubdirectory("elbebex-").FullName;
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(d, "config")).FullName);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(d, "data")).FullName);
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Directory.Delete(d, true);
    }
}
