/*
 * Reads the bundle's display name and a map from package id to version out of the XML file that
 * sits beside the executing assembly. One static Load call does all the reading and returns a new
 * instance. Nothing is cached, so each call reads the file again.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace installer_bundle.BootstrapperApplication
{
    /// <summary>
    /// The bundle's data from the BootstrapperApplicationData.xml that Burn writes beside this
    /// assembly: the bundle's attributes and each package's version.
    /// </summary>
    public class BundleInfo
    {
        /// <summary>
        /// Element names are looked up in this namespace, so elements outside it are not found.
        /// </summary>
        private static readonly XNamespace _ns = "http://schemas.microsoft.com/wix/2010/BootstrapperApplicationData";

        public BundleAttributes BundleAttributes { get; private set; }

        public Dictionary<string, string> PackageVersions { get; private set; }

        public static BundleInfo Load()
        {
            // The path comes from the assembly's location, not from the working directory.
            var path = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "BootstrapperApplicationData.xml");
            var root = XDocument.Load(path).Root;
            // If WixBundleProperties is absent, bundle is null, and the ?. turns DisplayName into
            // an empty string instead of throwing.
            var bundle = root.Element(_ns + "WixBundleProperties");
            // ToDictionary throws if two packages share a Package attribute or one lacks it; a
            // missing Version becomes an empty string.
            return new BundleInfo
            {
                BundleAttributes = new BundleAttributes { DisplayName = (string)bundle?.Attribute("DisplayName") ?? string.Empty },
                PackageVersions = root.Elements(_ns + "WixPackageProperties")
                    .ToDictionary(p => (string)p.Attribute("Package"), p => (string)p.Attribute("Version") ?? string.Empty),
            };
        }
    }

    public class BundleAttributes
    {
        public string DisplayName { get; set; }
    }
}
