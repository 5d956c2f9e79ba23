#region

using System.Windows.Controls;
using installer_bundle.BootstrapperApplication.ViewModels;

#endregion

namespace installer_bundle.BootstrapperApplication.Views
{
    /// <summary>
    /// This user interface shows the progress of the operation happening.
    /// </summary>
    public partial class ProgressView : UserControl
    {
        public ProgressView(ProgressViewModel progressViewModel)
        {
            // The progress bindings need the view model set before InitializeComponent runs.
            DataContext = progressViewModel;

            InitializeComponent();
        }
    }
}
