/*
 * Builds the Avalonia app around App with platform detection, Inter font and trace logging, then
 * runs it.
 */
using Avalonia;
using System;

namespace ElbeBex;

static class Program
{
    [STAThread]
    public static void Main(string[] args) =>
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UsePlatformDetect().WithInterFont().LogToTrace();
}
