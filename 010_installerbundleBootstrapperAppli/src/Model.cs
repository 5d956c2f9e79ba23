/*
 * Wraps the Burn engine's string and numeric variables in typed getters and setters, and records
 * what detection reports about each package through handlers attached in the constructor. A read
 * of a variable the engine does not hold falls back to an empty string, zero or false, because
 * each read checks Contains before indexing. The package queries answer only from detection events
 * already received. Until Engine.Detect has run, they therefore report every package as not
 * present and not upgradable. Package versions come from the bundle data, which is loaded once at
 * construction.
 */
using System;
using System.Collections.Generic;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace installer_bundle.BootstrapperApplication
{
    /// <summary>
    /// The installer's state over the Burn engine: its variables, the bundle's data and what
    /// detection found. The names of the bundle's variables and packages are nested here, so the
    /// view models import them with <c>using static</c>.
    /// </summary>
    public class Model
    {
        private const string InstallDirVariable = "InstallFolder";
        private const string InstallLevelVariable = "InstallLevel";
        /// <summary>
        /// Last detected state per package id; a second report for the same id overwrites the
        /// first.
        /// </summary>
        private readonly Dictionary<string, PackageState> _installed = new Dictionary<string, PackageState>();
        /// <summary>
        /// Ids of packages for which detection found a related older install to upgrade; a set, so
        /// repeated reports add nothing.
        /// </summary>
        private readonly HashSet<string> _olderInstalled = new HashSet<string>();

        public Model(CustomBootstrapperApplication bootstrapper)
        {
            Bootstrapper = bootstrapper;
            BundleInfo = BundleInfo.Load();
            // These handlers are attached while the model is built, which in Run happens before
            // Engine.Detect is called, so no detection report is missed.
            bootstrapper.DetectPackageComplete += (sender, e) => _installed[e.PackageId] = e.State;
            bootstrapper.DetectRelatedMsiPackage += (sender, e) =>
            {
                // Related operations other than a major upgrade or minor update, such as a
                // downgrade, are ignored, so GetOldPackageStatus stays false for those packages.
                if (e.Operation == RelatedOperation.MajorUpgrade || e.Operation == RelatedOperation.MinorUpdate)
                    _olderInstalled.Add(e.PackageId);
            };
        }

        public CustomBootstrapperApplication Bootstrapper { get; private set; }

        /// <summary>
        /// Read through to the bootstrapper on each access rather than stored.
        /// </summary>
        public Engine Engine { get { return Bootstrapper.Engine; } }

        public BundleInfo BundleInfo { get; private set; }

        /// <summary>The exit code the engine quits with: the status of the last apply, else the user exit.</summary>
        public int FinalResult { get; set; }

        public string InstallDir
        {
            get { return GetStringVariable(InstallDirVariable); }
            set { SetStringVariable(InstallDirVariable, value); }
        }

        public int InstallLevel
        {
            // A missing variable reads as 0; otherwise the engine's numeric value is cast to int.
            get { return Engine.NumericVariables.Contains(InstallLevelVariable) ? (int)Engine.NumericVariables[InstallLevelVariable] : 0; }
            set { Engine.NumericVariables[InstallLevelVariable] = value; }
        }

        public bool Is64BitSystem { get { return Environment.Is64BitOperatingSystem; } }

        public string GetStringVariable(string name)
        {
            // An unset variable reads as an empty string, so callers never need a Contains check
            // of their own.
            return Engine.StringVariables.Contains(name) ? Engine.StringVariables[name] : string.Empty;
        }

        public void SetStringVariable(string name, string value)
        {
            // A null value is stored as an empty string, which keeps string reads from ever
            // returning null.
            Engine.StringVariables[name] = value ?? string.Empty;
        }

        /// <summary>A numeric variable read as a choice: 1 is chosen.</summary>
        public bool GetNumericVariableStatus(string name)
        {
            // Only exactly 1 counts as chosen: 0, 2 or a missing variable all read as false.
            return Engine.NumericVariables.Contains(name) && Engine.NumericVariables[name] == 1;
        }

        public void SetNumericVariableStatus(string name, bool value)
        {
            // Writes 1 or 0, the only values the read above tells apart.
            Engine.NumericVariables[name] = value ? 1 : 0;
        }

        /// <summary>Whether detection found the package present on the machine.</summary>
        public bool GetInstalledPackageStatus(string packageId)
        {
            PackageState state;
            // Any id that detection never reported, or that it reported in a state other than
            // Present, reads as false.
            return _installed.TryGetValue(packageId, out state) && state == PackageState.Present;
        }

        /// <summary>Whether detection found an older version of the package, which this bundle upgrades.</summary>
        public bool GetOldPackageStatus(string packageId)
        {
            return _olderInstalled.Contains(packageId);
        }

        public string GetPackageVersion(string packageId)
        {
            string version;
            // A package with no recorded version yields an empty string rather than null.
            return BundleInfo.PackageVersions.TryGetValue(packageId, out version) ? version : string.Empty;
        }

        /// <summary>Burn string variables of the connection screen.</summary>
        public static class BundleStringVariables
        {
            /// <summary>
            /// Each constant is the exact name looked up in the engine's string variable table.
            /// </summary>
            public const string RT_CONNECTION = "RT_CONNECTION";
            public const string RT_HOST = "RT_HOST";
            public const string RT_USER = "RT_USER";
            public const string RT_PASSWD = "RT_PASSWD";
        }

        /// <summary>Burn numeric variables that choose each toolkit (1 chosen, 0 not).</summary>
        public static class BundleNumericVariables
        {
            /// <summary>
            /// Each constant is the exact name passed to GetNumericVariableStatus and
            /// SetNumericVariableStatus.
            /// </summary>
            public const string INSTALL_CPPCOMX86 = "INSTALL_CPPCOMX86";
            public const string INSTALL_CPPCOMX64 = "INSTALL_CPPCOMX64";
            public const string INSTALL_JAVA = "INSTALL_JAVA";
            public const string INSTALL_JAVAMAVEN = "INSTALL_JAVAMAVEN";
            public const string INSTALL_JAVAUBER = "INSTALL_JAVAUBER";
            public const string INSTALL_DOTNETX86 = "INSTALL_DOTNETX86";
            public const string INSTALL_DOTNETX64 = "INSTALL_DOTNETX64";
            public const string INSTALL_DOTNETSTANDARDX86 = "INSTALL_DOTNETSTANDARDX86";
            public const string INSTALL_DOTNETSTANDARDX64 = "INSTALL_DOTNETSTANDARDX64";
            public const string INSTALL_CX86 = "INSTALL_CX86";
            public const string INSTALL_CX64 = "INSTALL_CX64";
        }

        /// <summary>The bundle's toolkit package ids.</summary>
        public static class PackageIDs
        {
            /// <summary>
            /// Each constant must equal the package id that detection reports, since the status
            /// lookups key on it.
            /// </summary>
            public const string CppToolkitX86 = "CppToolkitX86";
            public const string CppToolkitX64 = "CppToolkitX64";
            public const string JavaToolkit = "JavaToolkit";
            public const string JavaMavenToolkit = "JavaMavenToolkit";
            public const string JavaUberToolkit = "JavaUberToolkit";
            public const string DotNetToolkitX86 = "DotNetToolkitX86";
            public const string DotNetToolkitX64 = "DotNetToolkitX64";
            public const string DotNetStandardToolkitX86 = "DotNetStandardToolkitX86";
            public const string DotNetStandardToolkitX64 = "DotNetStandardToolkitX64";
            public const string CToolkitX86 = "CToolkitX86";
            public const string CToolkitX64 = "CToolkitX64";
        }
    }
}
