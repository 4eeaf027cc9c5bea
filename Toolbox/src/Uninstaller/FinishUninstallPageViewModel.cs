/*
 * Sets the finish page's texts: an empty header, the completion message and the Finish label. The
 * secondary content area is collapsed.
 */
using System.Windows;
using Toolbox.Installer.Common;

namespace Toolbox.Uninstaller;

public class FinishUninstallPageViewModel : MainLayoutViewModel
{
    public FinishUninstallPageViewModel()
    {
        HeaderText = "";
        DescriptionText = Resources.FinishUninstallPageViewModel_Uninstallation_completed;
        NextButtonText = Resources.FinishUninstallPageViewModel_Finish;
        WindowHeaderText = Resources.WindowHeader_Toolbox_App_Uninstaller;
        SecondaryContentVisibility = Visibility.Collapsed;
    }
}
