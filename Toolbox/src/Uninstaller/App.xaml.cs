/*
 * After base startup, registers resource managers for the uninstaller's strings and the shared
 * strings. It then creates the main window, passing the silent and show-UI flags, and shows it
 * only when UI is enabled.
 */
using System.Windows;
using Toolbox.Installer.Common;

namespace Toolbox.Uninstaller;

/// <summary>
/// Interaction logic for App.xaml
/// </summary>
public partial class App : ApplicationBase
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        InjectCustomResourceManager<Resources>("Toolbox.Uninstaller");
        InjectCustomResourceManager<CommonResources>("Toolbox.Installer.Common.CommonResources");

        MainWindow = new MainWindow(IsSilent, ShowUi);
        if (ShowUi)
        {
            MainWindow.Show();
        }
    }
}
