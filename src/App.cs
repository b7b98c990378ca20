/*
 * Chooses the first window at desktop startup: existing file arguments are collected and a
 * revalidation runs synchronously. A valid result opens the main window directly. Otherwise a
 * mandatory license window opens, and closing it either opens the main window with the same files
 * or shuts down.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using System.Linq;

namespace ElbeBex;

public class App : Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // Args can be null and paths that don't exist are dropped, so the list passed on is
            // never null.
            var files = desktop.Args?.Where(System.IO.File.Exists).ToList() ?? [];

            var verif = new Services.AtivacaoEvvoTro(AppInfo.Version).RevalidarAsync().GetAwaiter().GetResult();
            if (!verif.Valida)
            {
                // The warning is left out for SemLicenca, so only the other invalid situations
                // show Mensagem.
                var lic = new UI.LicenseWindow(obrigatorio: true,
                    aviso: verif.Situacao != Services.Situacao.SemLicenca ? verif.Mensagem : null);
                lic.Closed += (_, _) =>
                {
                    if (lic.Licenciado)
                    {
                        var main = new UI.MainWindow(files);
                        desktop.MainWindow = main;
                        main.Show();
                    }
                    else
                        desktop.Shutdown();
                };
                desktop.MainWindow = lic;
            }
            else
                desktop.MainWindow = new UI.MainWindow(files);
        }
        base.OnFrameworkInitializationCompleted();
    }
}
