/*
 * Avalonia application class: loads its XAML, then on a classic desktop lifetime creates the main
 * window and passes it to Program.Apres for command-line handling.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;

namespace HexaFacile;

/// <summary>Application Avalonia telle qu'elle est générée par les modèles du projet.</summary>
public partial class App : Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.MainWindow = new FenetrePrincipale();
            // Apres runs after MainWindow is assigned so its Opened handler is attached before the
            // window is shown.
            Program.Apres((FenetrePrincipale)desktop.MainWindow);
        }
        base.OnFrameworkInitializationCompleted();
    }
}
