using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Toolbox.Installer.Common;

namespace Toolbox.Installer;

/// <summary>
/// Interaction logic for StartInstallPage.xaml
/// </summary>
public partial class StartInstallPage
{
  private readonly bool _isSilent;
  private readonly string? _installCommand;
  /// <summary>
  /// This is completed once, by the button or by silent mode. SetResult throws if it is called a
  /// second time.
  /// </summary>
  private readonly TaskCompletionSource<ToolboxStartParams> _install = new();

  public StartInstallPageViewModel ViewModel { get; } = new StartInstallPageViewModel(false);

  public StartInstallPage(bool isSilent, string? installCommand)
  {
    _isSilent = isSilent;
    _installCommand = installCommand;
    InitializeComponent();
    if (isSilent)
    {
      // In silent mode the page completes inside the constructor, so FinishedAsync returns an
      // already completed task.
      InstallButton_OnClick(this, new RoutedEventArgs());
    }
  }

  public Task<ToolboxStartParams> FinishedAsync()
  {
    return _install.Task;
  }

  private void InstallButton_OnClick(object sender, RoutedEventArgs e)
  {
    // Autostart defaults to true only when a user clicked Install.
    var startParams = new ToolboxStartParams(!_isSilent, _installCommand);
    _install.SetResult(startParams);
  }

  private void UserAgreementTextBlock_OnLoaded(object sender, RoutedEventArgs e)
  {
    var txtBlock = (TextBlock)sender;
    txtBlock.Inlines.Clear();

    // '_' markers alternate between plain parts and link parts. For example, "Read _the terms_
    // now" gives "Read ", a link "the terms", and then " now".
    var txt = ViewModel.MainContentText;
    bool isLinkPart = true; // toggled before the first part, so the text starts with a plain part
    for (int i = 0, next; i < txt.Length; i = next + 1)
    {
      isLinkPart = !isLinkPart;
      next = txt.IndexOf('_', i);
      if (next == -1)
      {
        if (isLinkPart)
        {
          // The text ended inside a link part, so the closing marker is missing.
          throw new InvalidOperationException($"No ending link marker in text {txt}");
        }

        next = txt.Length;
      }

      var part = txt.Substring(i, next - i);
      if (isLinkPart)
      {
        var hyperlink = new Hyperlink(new Run(part));
        hyperlink.Click += (_, _) => ViewModel.ShowingUserAgreement = true;
        hyperlink.Foreground = new SolidColorBrush(Color.FromArgb(237, 255, 255, 255));

        txtBlock.Inlines.Add(hyperlink);
      }
      else
      {
        txtBlock.Inlines.Add(new Run(part));
      }
    }
  }
}

/// <summary>
/// Carries from the start page to extraction whether to autostart and the install command, which
/// may be null.
/// </summary>
public class ToolboxStartParams(bool isStartedAutomatically, string? installCommand)
{
  public readonly bool IsStartedAutomatically = isStartedAutomatically;

  public readonly string? InstallCommand = installCommand;
}
