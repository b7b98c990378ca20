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
}
