using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Resources;

namespace Toolbox.Installer;

[GeneratedCode("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
[DebuggerNonUserCode]
internal class Resources
{
  private static ResourceManager resourceMan;
  private static CultureInfo resourceCulture;

  internal Resources()
  {
  }

  [EditorBrowsable(EditorBrowsableState.Advanced)]
  internal static ResourceManager ResourceManager
  {
    get
    {
      if (resourceMan == null)
      {
        resourceMan = new ResourceManager("Toolbox.Installer.Resources", typeof(Resources).Assembly);
      }

      return resourceMan;
    }
  }

  [EditorBrowsable(EditorBrowsableState.Advanced)]
  internal static CultureInfo Culture
  {
    get => resourceCulture;
    set => resourceCulture = value;
  }

  internal static string ExtractProgressTracker_OnProgress_Extracting__0____1_0_0__ =>
    ResourceManager.GetString("ExtractProgressTracker_OnProgress_Extracting__0____1_0_0__", resourceCulture);

  internal static string ExtractProgressViewModel_ExtractUninstaller_Failed_to_find_embedded_resource_with_path_data__0_ =>
    ResourceManager.GetString("ExtractProgressViewModel_ExtractUninstaller_Failed_to_find_embedded_resource_with_path_data__0_", resourceCulture);

  internal static string ExtractProgressViewModel_Killing__0__processes =>
    ResourceManager.GetString("ExtractProgressViewModel_Killing__0__processes", resourceCulture);

  internal static string MainWindow_JetBrains_Toolbox_Setup =>
    ResourceManager.GetString("MainWindow_JetBrains_Toolbox_Setup", resourceCulture);

  internal static string StartInstallPageViewModel_Install =>
    ResourceManager.GetString("StartInstallPageViewModel_Install", resourceCulture);

  internal static string StartInstallPageViewModel_Welcome_to__0__Setup =>
    ResourceManager.GetString("StartInstallPageViewModel_Welcome_to__0__Setup", resourceCulture);

  internal static string WindowHeader_Toolbox_App_Installer =>
    ResourceManager.GetString("WindowHeader_Toolbox_App_Installer", resourceCulture);
}
