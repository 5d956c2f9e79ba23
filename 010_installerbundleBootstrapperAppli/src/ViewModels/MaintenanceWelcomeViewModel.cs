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
        private ICommand modifyCommand, repairCommand, uninstallCommand, cancelCommand;

        public MaintenanceWelcomeViewModel(MainWindowViewModel mainViewModel) : base(mainViewModel)
        {
        }

        public ICommand ModifyCommand
        {
            get
            {
                return modifyCommand ?? (modifyCommand = new RelayCommand(param =>
                {
                    InstallationMode = InstallationMode.Modify;
                    MainWindowViewModel.CurrentView = new OptionView(MainWindowViewModel.OptionViewModel);
                }));
            }
        }

        public ICommand RepairCommand
        {
            get
            {
                return repairCommand ?? (repairCommand = new RelayCommand(param =>
                {
                    InstallationMode = InstallationMode.Repair;
                    MainWindowViewModel.PlanAction(LaunchAction.Repair);
                }));
            }
        }

        public ICommand UninstallCommand
        {
            get
            {
                return uninstallCommand ?? (uninstallCommand = new RelayCommand(param =>
                {
                    InstallationMode = InstallationMode.Uninstall;
                    MainWindowViewModel.PlanAction(LaunchAction.Uninstall);
                }));
            }
        }

        public ICommand CancelCommand
        {
            get
            {
                return cancelCommand ?? (cancelCommand = new RelayCommand(param => ConfirmCancel()));
            }
        }
    }
}
