using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace Toolbox.Installer;

/// <summary>
/// Interaction logic for StartInstallPage.xaml
/// </summary>
public partial class StartInstallPage : UserControl
{
  private readonly bool _isSilent;
  private readonly string? _installCommand;
  /// <summary>
  /// This is completed once, by the button or by silent mode. SetResult throws if it is called a
  /// second time.
  /// </summary>
  private readonly TaskCompletionSource<ToolboxStartParams> _install = new();

  public StartInstallPageViewModel ViewModel { get; } = new(false);

  public StartInstallPage(bool isSilent, string? installCommand)
  {
    _isSilent = isSilent;
    _installCommand = installCommand;
    InitializeComponent();

    // Silent mode completes the page from the constructor with no click. The TaskCompletionSource
    // can be completed only once.
    // In silent mode the page completes inside the constructor, so FinishedAsync returns an
    // already completed task.
    if (isSilent)
      InstallButton_OnClick(this, new RoutedEventArgs());
  }

  public Task<ToolboxStartParams> FinishedAsync() => _install.Task;

  private void InstallButton_OnClick(object sender, RoutedEventArgs e)
  {
    // Auto-start is on only for interactive installs.
    // Autostart defaults to true only when a user clicked Install.
    var startParams = new ToolboxStartParams(!_isSilent, _installCommand);
    _install.SetResult(startParams);
  }

  /// <summary>
  /// Underscores split MainContentText into alternating plain and link runs, starting with plain
  /// text. "Read the _terms_ now" gives plain "Read the ", link "terms", then plain " now". An
  /// opening marker without a closing one throws.
  /// </summary>
  private void UserAgreementTextBlock_OnLoaded(object sender, RoutedEventArgs e)
  {
    var textBlock = (TextBlock)sender;
    textBlock.Inlines.Clear();
    var mainContentText = ViewModel.MainContentText;

    // Toggled before the first part, so the text starts with a plain part.
    var isLink = true;
    for (int offset = 0; offset < mainContentText.Length; offset++)
    {
      isLink = !isLink;
      var linkEnd = mainContentText.IndexOf('_', offset);
      if (linkEnd == -1)
      {
        // The text ended inside a link part, so the closing marker is missing.
        if (isLink)
          throw new InvalidOperationException("No ending link marker in text " + mainContentText);

        linkEnd = mainContentText.Length;
      }

      var substring = mainContentText.Substring(offset, linkEnd - offset);

      if (isLink)
      {
        var link = new Hyperlink(new Run(substring));
        link.Click += (_, _) => ViewModel.ShowingUserAgreement = true;
        link.Foreground = new SolidColorBrush(Color.FromArgb(237, 255, 255, 255));
        textBlock.Inlines.Add(link);
      }
      else
        textBlock.Inlines.Add(new Run(substring));

      // The loop increment then steps past the underscore.
      offset = linkEnd;
    }
  }
}
