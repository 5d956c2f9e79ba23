/*
 * Maintenance welcome screen. Its only logic sets the supplied view model as the data context
 * before loading the XAML.
 */
#region

using System.Windows;
using System.Windows.Controls;
using installer_bundle.BootstrapperApplication.ViewModels;

#endregion

namespace installer_bundle.BootstrapperApplication.Views
{
    /// <summary>
    ///     Interaction logic for MaintenanceWelcomeView.xaml
    /// </summary>
    public partial class MaintenanceWelcomeView : UserControl
    {
        public MaintenanceWelcomeView(MaintenanceWelcomeViewModel maintenanceWelcomeViewModel)
        {
            // Order matters, because bindings created by InitializeComponent need this source.
            DataContext = maintenanceWelcomeViewModel;

            InitializeComponent();
        }
    }
}
