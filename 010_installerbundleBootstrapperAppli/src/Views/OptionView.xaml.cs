/*
 * Options screen whose constructor sets the given OptionViewModel as data context and then loads
 * the XAML layout.
 */
#region

using System.Windows;
using System.Windows.Controls;
using installer_bundle.BootstrapperApplication.ViewModels;

#endregion

namespace installer_bundle.BootstrapperApplication.Views
{
    /// <summary>
    ///     Interaction logic for OptionView.xaml
    /// </summary>
    public partial class OptionView : UserControl
    {
        public OptionView(OptionViewModel optionViewModel)
        {
            // Must come before InitializeComponent for the bindings to see it.
            DataContext = optionViewModel;

            InitializeComponent();
        }
    }
}
