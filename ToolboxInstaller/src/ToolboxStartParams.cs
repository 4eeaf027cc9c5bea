namespace Toolbox.Installer;

/// <summary>
/// Settings for the launch step: whether to start the app after install, and the install command,
/// which may be null.
/// Carries from the start page to extraction whether to autostart and the install command, which
/// may be null.
/// </summary>
public class ToolboxStartParams
{
  public readonly bool IsStartedAutomatically;
  public readonly string? InstallCommand;

  public ToolboxStartParams(bool isStartedAutomatically, string? installCommand)
  {
    IsStartedAutomatically = isStartedAutomatically;
    InstallCommand = installCommand;
  }
}
