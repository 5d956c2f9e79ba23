/*
 * Builds the finish screen's text from the shared cancel flag, the apply's status and the chosen
 * mode. It also offers a Close command that shuts down the dispatcher.
 */
using System.Windows.Input;
using installer_bundle.BootstrapperApplication.Enums;

namespace installer_bundle.BootstrapperApplication.ViewModels
{
    /// <summary>The finish screen: what was done, or that it failed, and Close.</summary>
    public class FinishViewModel : ViewModelBase
    {
        private ICommand _closeCommand;

        public FinishViewModel(MainWindowViewModel mainViewModel) : base(mainViewModel)
        {
        }

        /// <summary>The status of the apply: 0 on success, else an error code.</summary>
        public int Status { get; set; }

        public string Message
        {
            get
            {
                // Cancel is checked first, so a canceled run reads as canceled even when Status
                // holds a nonzero code.
                if (MainWindowViewModel.Canceled) return "The operation was canceled.";
                // The code prints as eight uppercase hex digits; for example, 1603 shows as
                // 0x00000643.
                if (Status != 0) return string.Format("The operation failed (error 0x{0:X8}).", Status);
                switch (InstallationMode)
                {
                    case InstallationMode.Uninstall: return "The toolkits were removed.";
                    case InstallationMode.Repair: return "The toolkits were repaired.";
                    // Install and Modify both land here, so a modify also reports "installed".
                    default: return "The toolkits were installed.";
                }
            }
        }

        public ICommand CloseCommand
        {
            get
            {
                if (_closeCommand == null)
                {
                    // The command is built once and reused. Shutting down the dispatcher ends
                    // Dispatcher.Run in the bootstrapper's Run, which then quits the engine with
                    // the model's final result.
                    _closeCommand = new RelayCommand(param => Bootstrapper.Dispatcher.InvokeShutdown());
                }
                return _closeCommand;
            }
        }
    }
}
