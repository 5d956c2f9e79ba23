/*
 * Shows the finish screen, bound to the FinishViewModel passed to its constructor.
 */
#region

using System.Windows.Controls;
using installer_bundle.BootstrapperApplication.ViewModels;

#endregion

namespace installer_bundle.BootstrapperApplication.Views
{
    /// <summary>
    ///     Interaction logic for FinishView.xaml
    /// </summary>
    public partial class FinishView : UserControl
    {
        public FinishView(FinishViewModel finishViewModel)
        {
            // Set before InitializeComponent so bindings find their source when they are created.
            DataContext = finishViewModel;

            InitializeComponent();
        }
    }
}
