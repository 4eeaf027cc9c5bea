/*
 * Sets the confirmation page's texts: an empty header, the Uninstall and Cancel labels, and the
 * description. The secondary content area is collapsed.
 */
using System.Windows;
using Toolbox.Installer.Common;

namespace Toolbox.Uninstaller;

public class StartUninstallPageViewModel : MainLayoutViewModel
{
    public StartUninstallPageViewModel()
    {
        HeaderText = string.Empty;
        NextButtonText = Resources.StartUninstallPageViewModel_Uninstall;
        CancelButtonText = Resources.StartUninstallPageViewModel_Cancel;
        DescriptionText = Resources.StartUninstallPageViewModel__0__will_be_uninstalled;
        WindowHeaderText = Resources.WindowHeader_Toolbox_App_Uninstaller;
        SecondaryContentVisibility = Visibility.Collapsed;
    }
}
