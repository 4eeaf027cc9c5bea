using System.Windows;
using Toolbox.Installer.Common;

namespace Toolbox.Installer;

/// <summary>
/// Text and flags bound by the start page.
/// Start page of the installer. The main and secondary texts are always empty here, and the
/// secondary area is collapsed, so the page shows only the header, the logo and the install
/// button.
/// </summary>
public class StartInstallPageViewModel : MainLayoutViewModel
{
  private bool _showingUserAgreement;
  private bool _allowedToSendStatistics;

  public string MainContentText { get; }

  public string SecondaryContentText { get; }
  
  public bool ShowingUserAgreement
  {
    get => _showingUserAgreement;
    set => SetField(ref _showingUserAgreement, value);
  }

  public bool AllowedToSendStatistics
  {
    get => _allowedToSendStatistics;
    set => SetField(ref _allowedToSendStatistics, value);
  }

  /// <summary>
  /// StartInstallPage parses MainContentText for '_' link markers, so any text set here must pair
  /// its underscores.
  /// The flag is written straight to the field so that no change notification is raised before
  /// any view is bound.
  /// </summary>
  public StartInstallPageViewModel(bool showingUserAgreement = false)
  {
    WindowHeaderText = Resources.WindowHeader_Toolbox_App_Installer;
    _showingUserAgreement = showingUserAgreement;
    HeaderText = Resources.StartInstallPageViewModel_Welcome_to__0__Setup;
    DescriptionText = string.Empty;
    NextButtonText = Resources.StartInstallPageViewModel_Install;
    MainContentText = "";
    SecondaryContentText = "";
    SecondaryContentVisibility = Visibility.Collapsed;
    LogoVisibility = Visibility.Visible;
  }
}
