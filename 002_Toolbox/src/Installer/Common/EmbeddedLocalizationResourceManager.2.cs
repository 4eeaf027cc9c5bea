using System.Globalization;
using System.IO;
using System.Resources;
using Serilog;

namespace Toolbox.Installer.Common
{
    /// <summary>
    /// A ResourceManager that first looks for
    /// "&lt;BaseName&gt;.Resources.&lt;culture&gt;.resources" embedded in the main assembly, and
    /// falls back to the standard lookup when none is found.
    /// </summary>
    internal class EmbeddedLocalizationResourceManager : ResourceManager
    {
        public EmbeddedLocalizationResourceManager(string baseName, System.Reflection.Assembly assembly) : base( baseName, assembly)
        {            
        }

        protected override ResourceSet InternalGetResourceSet(CultureInfo culture, bool createIfNotExists, bool tryParents)
        {
            // The parent-culture walk is done only when the caller allows fallback; otherwise only
            // the exact culture is tried.
            ResourceSet? localizedResources = tryParents ? LookupWithFallback(culture) : Lookup(culture);
            if (localizedResources == null)
            {
                localizedResources = base.InternalGetResourceSet(culture, createIfNotExists, tryParents);
            }

            return localizedResources;
        }

        private ResourceSet? LookupWithFallback(CultureInfo culture)
        {
            Log.Information("Looking for localization resources for culture " + culture.Name);
            // Walks up the culture chain, for example de-AT, then de, stopping before the
            // invariant culture. The invariant case is left to the base implementation.
            while (!Equals(culture, CultureInfo.InvariantCulture))
            {
                var result = Lookup(culture);
                if (result != null)
                {
                    return result;
                }

                culture = culture.Parent;
                if (!string.IsNullOrEmpty(culture.Name))
                {
                    Log.Information("Falling back to parent culture " + culture.Name);
                }
            }

            return null;
        }

        private ResourceSet? Lookup(CultureInfo culture)
        {
            var path = $"{BaseName}.Resources.{culture.Name}.resources";
            Log.Information("Looking for resource file " + path);
            using Stream? resourceStream = MainAssembly.GetManifestResourceStream(path);
            // ResourceSet reads its entries in the constructor, so disposing the stream afterwards
            // is fine.
            if (resourceStream != null)
            {
                Log.Information("Reading embedded resources from " + path);
                return new ResourceSet(resourceStream);
            }

            Log.Information("Failed to find embedded resource file " + path);
            return null;
        }
    }
}
