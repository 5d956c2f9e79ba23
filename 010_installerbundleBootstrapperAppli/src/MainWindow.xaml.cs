#region

using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;

#endregion

namespace installer_bundle.BootstrapperApplication
{
    /// <summary>
    ///     The user interface shown during the install of the
    ///     application.
    /// </summary>
    public partial class MainWindow
    {
        public MainWindow(MainWindowViewModel viewModel)
        {
            DataContext = viewModel;

            // Set the window handle in the view model so the view model can
            // parent modal dialogs.
            viewModel.Hwnd = new WindowInteropHelper(this).EnsureHandle();

            InitializeComponent();

            // Closing the window shuts down the bootstrapper's dispatcher, which ends its message
            // loop.
            Closing += (sender, e) => viewModel.Model.Bootstrapper.Dispatcher.InvokeShutdown();

            MouseDown += MainWindow_MouseDown;
        }

        private void MainWindow_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove only works while the left button is down, so other buttons are ignored.
            if (e.ChangedButton == MouseButton.Left)
                DragMove();
        }
    }
}
