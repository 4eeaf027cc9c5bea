/*
 * Serves localized resource sets from .resources streams embedded in the main assembly, under the
 * name "{BaseName}.Resources.{culture}.resources". When parents may be tried, it walks from the
 * requested culture towards the invariant culture, and it falls back to the base ResourceManager
 * behaviour only when nothing is found. Each step is logged.
 */
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Resources;
using Serilog;

namespace Toolbox.Installer.Common
{
  class EmbeddedLocalizationResourceManager : ResourceManager
  {
    public EmbeddedLocalizationResourceManager(string baseName, Assembly assembly) : base(baseName, assembly)
    {
    }

    protected override ResourceSet InternalGetResourceSet(CultureInfo culture, bool createIfNotExists, bool tryParents)
    {
      // With tryParents, a request for "de-AT" tries "de-AT" and then "de". The invariant culture
      // itself is never looked up here, so that case goes to the base implementation.
      var resourceSet = tryParents ? LookupWithFallback(culture) : Lookup(culture);
      if (resourceSet == null)
      {
        resourceSet = base.InternalGetResourceSet(culture, createIfNotExists, tryParents);
      }
      return resourceSet;
    }

    private ResourceSet? LookupWithFallback(CultureInfo culture)
    {
      Log.Information("Looking for localization resources for culture " + culture.Name);
      var c = culture;
      while (!Equals(c, CultureInfo.InvariantCulture))
      {
        var set = Lookup(c);
        if (set != null) return set;

        c = c.Parent;
        if(!string.IsNullOrEmpty(c.Name))
          Log.Information("Falling back to parent culture " + c.Name);
      }
      return null;
    }

    private ResourceSet? Lookup(CultureInfo culture)
    {
      string path = BaseName + ".Resources." + culture.Name + ".resources";
      Log.Information("Looking for resource file " + path);
      // If no embedded resource has this name, the stream is null and the method returns null.
      using (Stream? res = MainAssembly.GetManifestResourceStream(path))
      {
        if (res != null)
        {
          Log.Information("Reading embedded resources from " + path);
          return new ResourceSet(res);
        }
      }

      Log.Information("Failed to find embedded resource file " + path);
      return null;
    }
    
  }
}
