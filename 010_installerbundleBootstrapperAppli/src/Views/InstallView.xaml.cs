/*
 * Install screen bound to its view model. After building its controls, it fills the license box
 * from LicenseTerms.rtf, which sits beside the running assembly rather than in the working
 * directory.
 */
#region

using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using installer_bundle.BootstrapperApplication.ViewModels;

#endregion

namespace installer_bundle.BootstrapperApplication.Views
{
    /// <summary>
    ///     The user interface shown during the install of the
    ///     application.
    /// </summary>
    public partial class InstallView : UserControl
    {
        public InstallView(InstallViewModel installViewModel)
        {
            DataContext = installViewModel;

            InitializeComponent();

            string filePath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "LicenseTerms.rtf");
       
            // FileMode.Open throws if the file is absent, so construction fails without it.
            using (FileStream fileStream = new  FileStream(filePath, FileMode.Open))
            {
                // Runs after InitializeComponent, which creates rtbLicenseTerms. The range spans
                // the whole document, so Load replaces any existing content.
                TextRange textRange = new TextRange(rtbLicenseTerms.Document.ContentStart, rtbLicenseTerms.Document.ContentEnd);
                textRange.Load(fileStream, DataFormats.Rtf);
            }
        }
    }
}
