/*
 * Hosts the connection info screen, binding it to the view model that its constructor receives.
 */
#region

using System.Windows.Controls;
using installer_bundle.BootstrapperApplication.ViewModels;

#endregion

namespace installer_bundle.BootstrapperApplication.Views
{
    /// <summary>
    ///     Interaction logic for ConnectionInfoView.xaml
    /// </summary>
    public partial class ConnectionInfoView : UserControl
    {
        public ConnectionInfoView(ConnectionInfoViewModel connectionInfoViewModel)
        {
            // Assigned before InitializeComponent so XAML bindings resolve against this view
            // model.
            DataContext = connectionInfoViewModel;

            InitializeComponent();
        }
    }
}
