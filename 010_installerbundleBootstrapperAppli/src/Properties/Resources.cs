/*
 * Returns the licence-terms string from the assembly's embedded resources, using one shared
 * ResourceManager and the culture set in Culture.
 */
using System.Globalization;
using System.Resources;

namespace installer_bundle.BootstrapperApplication.Properties
{
    /// <summary>The strings of Resources.resx.</summary>
    internal static class Resources
    {
        private static readonly ResourceManager _manager =
            new ResourceManager("installer_bundle.BootstrapperApplication.Properties.Resources", typeof(Resources).Assembly);

        internal static CultureInfo Culture { get; set; }

        /// <summary>
        /// When Culture is null, ResourceManager uses the current UI culture.
        /// </summary>
        internal static string strInstallLicenseTerms
        {
            get { return _manager.GetString("strInstallLicenseTerms", Culture); }
        }
    }
}
