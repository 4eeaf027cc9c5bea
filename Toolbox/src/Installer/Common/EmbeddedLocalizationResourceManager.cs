using System.Globalization;
using System.Reflection;
using System.Resources;

namespace Toolbox.Installer.Common;

/// <summary>
/// Looks for translations embedded as "{BaseName}.Resources.{culture}.resources" in the main
/// assembly, and falls back to the stock lookup when none is found.
/// A ResourceManager that first looks for
/// "&lt;BaseName&gt;.Resources.&lt;culture&gt;.resources" embedded in the main assembly, and
/// falls back to the standard lookup when none is found.
/// </summary>
internal class EmbeddedLocalizationResourceManager : ResourceManager
{
  public EmbeddedLocalizationResourceManager(string baseName, Assembly assembly) : base(baseName, assembly)
  {
  }

  protected override ResourceSet? InternalGetResourceSet(CultureInfo culture, bool createIfNotExists, bool tryParents)
  {
    // The base lookup only runs when no embedded set was found.
    // The parent-culture walk is done only when the caller allows fallback; otherwise only
    // the exact culture is tried.
    var set = tryParents ? LookupWithFallback(culture) : Lookup(culture);
    if (set != null)
      return set;

    return base.InternalGetResourceSet(culture, createIfNotExists, tryParents);
  }

  private ResourceSet? LookupWithFallback(CultureInfo culture)
  {
    Log.Information($"Looking for localization resources for culture {culture.Name}");
    var currentCulture = culture;
    // Walks the parents, e.g. de-DE, then de, and stops before the invariant culture, which is
    // left to the base manager.
    // Walks up the culture chain, for example de-AT, then de, stopping before the
    // invariant culture. The invariant case is left to the base implementation.
    while (!Equals(currentCulture, CultureInfo.InvariantCulture))
    {
      var resourceSet = Lookup(currentCulture);
      if (resourceSet != null)
        return resourceSet;

      currentCulture = currentCulture.Parent;
      if (!string.IsNullOrEmpty(currentCulture.Name))
      {
        Log.Information($"Falling back to parent culture {currentCulture.Name}");
      }
    }

    return null;
  }

  private ResourceSet? Lookup(CultureInfo culture)
  {
    // BaseName "X" and culture "de-DE" give "X.Resources.de-DE.resources".
    var resourceFileName = $"{BaseName}.Resources.{culture.Name}.resources";
    Log.Information($"Looking for resource file {resourceFileName}");
    using var mainAssemblyResourceStream = MainAssembly.GetManifestResourceStream(resourceFileName);
    // ResourceSet reads its entries in the constructor, so disposing the stream afterwards
    // is fine.
    if (mainAssemblyResourceStream != null)
    {
      Log.Information($"Reading embedded resources from {resourceFileName}");
      return new ResourceSet(mainAssemblyResourceStream);
    }

    Log.Information($"Failed to find embedded resource file {resourceFileName}");
    return null;
  }
}
