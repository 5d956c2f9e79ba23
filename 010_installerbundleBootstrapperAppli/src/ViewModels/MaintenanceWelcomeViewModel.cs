/*
 * Backs the maintenance screen's four buttons. Each command is built on its first read and kept. A
 * command records the mode that the finish screen will later report, then either switches the
 * window to the options screen or plans an engine action. Planning marks the run as started, so a
 * later cancel no longer closes the window at once.
 */
using System.Windows.Input;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using installer_bundle.BootstrapperApplication.Enums;
using installer_bundle.BootstrapperApplication.Views;

namespace installer_bundle.BootstrapperApplication.ViewModels
{
    /// <summary>
    /// The screen shown when the bundle is installed: modify goes on to the options screen, repair
    /// and uninstall are planned at once.
    /// </summary>
    public class MaintenanceWelcomeViewModel : ViewModelBase
    {
        private ICommand _modifyCommand;
        private ICommand _repairCommand;
        private ICommand _uninstallCommand;
        private ICommand _cancelCommand;

        public MaintenanceWelcomeViewModel(MainWindowViewModel mainViewModel) : base(mainViewModel)
        {
        }

        public ICommand ModifyCommand
        {
            get
            {
                if (_modifyCommand == null)
                {
                    // Modify plans nothing here: it only sets the mode and shows the options
                    // screen with the shared OptionViewModel.
                    _modifyCommand = new RelayCommand(param =>
                    {
                        InstallationMode = InstallationMode.Modify;
                        MainWindowViewModel.CurrentView = new OptionView(MainWindowViewModel.OptionViewModel);
                    });
                }
                return _modifyCommand;
            }
        }

        public ICommand RepairCommand
        {
            get
            {
                if (_repairCommand == null)
                {
                    // The mode is set before planning, so the finish screen reached after apply
                    // reports a repair.
                    _repairCommand = new RelayCommand(param =>
                    {
                        InstallationMode = InstallationMode.Repair;
                        MainWindowViewModel.PlanAction(LaunchAction.Repair);
                    });
                }
                return _repairCommand;
            }
        }

        public ICommand UninstallCommand
        {
            get
            {
                if (_uninstallCommand == null)
                {
                    _uninstallCommand = new RelayCommand(param =>
                    {
                        InstallationMode = InstallationMode.Uninstall;
                        // PlanAction marks the run as started before it calls Engine.Plan. From
                        // then on, a confirmed cancel only flags the engine's progress callbacks.
                        MainWindowViewModel.PlanAction(LaunchAction.Uninstall);
                    });
                }
                return _uninstallCommand;
            }
        }

        public ICommand CancelCommand
        {
            get
            {
                if (_cancelCommand == null)
                {
                    // This is the same confirmation the progress screen uses. Before anything is
                    // planned, a Yes shuts down the dispatcher and the window closes.
                    _cancelCommand = new RelayCommand(param => ConfirmCancel());
                }
                return _cancelCommand;
            }
        }
    }
}
