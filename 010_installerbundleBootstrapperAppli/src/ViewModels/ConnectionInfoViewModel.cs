/*
 * Backs the connection-details page: four text properties read and write bundle string variables
 * through Model, trimming on read. Install sets the install mode and asks the main window model to
 * plan an install. Back returns to the option page, and Cancel writes the user's confirmation into
 * the shared Canceled flag.
 */
using System;
using System.Windows;
using System.Windows.Input;
using static installer_bundle.BootstrapperApplication.Model;
using installer_bundle.BootstrapperApplication.Views;

namespace installer_bundle.BootstrapperApplication.ViewModels
{
    public class ConnectionInfoViewModel : ViewModelBase
    {
        /// <summary>
        /// Each command is created on the first read of its property and then reused, so every
        /// binding gets the same instance.
        /// </summary>
        private ICommand _installCommand;
        private ICommand _cancelCommand;
        private ICommand _backCommand;

        public ConnectionInfoViewModel(MainWindowViewModel mainViewModel)
            : base(mainViewModel)
        { }

        /// <summary>
        /// True only when Burn reports the bundle as not present; any other installation state
        /// counts as an existing install.
        /// </summary>
        public bool IsNewInstall { get { return MainWindowViewModel.BurnInstallationState == Enums.BurnInstallationState.NotPresent; } }

        public string InstallButtonText
        {
            // For example, an already installed bundle shows Modify, yet InstallCommand still
            // plans LaunchAction.Install.
            get { return this.IsNewInstall ? "Install" : "Modify"; }
        }

        public string ConnectionString
        {
            // The setter stores the value untrimmed and only the getter trims, so surrounding
            // spaces are dropped on read, not on write.
            get { return Model.GetStringVariable(BundleStringVariables.RT_CONNECTION).Trim(); }
            set
            {
                Model.SetStringVariable(BundleStringVariables.RT_CONNECTION, value);
                OnPropertyChanged("ConnectionString");
            }
        }

        public string HostString
        {
            get { return Model.GetStringVariable(BundleStringVariables.RT_HOST).Trim(); }
            set
            {
                Model.SetStringVariable(BundleStringVariables.RT_HOST, value);
                OnPropertyChanged("HostString");
            }
        }

        public string UserString
        {
            get { return Model.GetStringVariable(BundleStringVariables.RT_USER).Trim(); }
            set
            {
                Model.SetStringVariable(BundleStringVariables.RT_USER, value);
                OnPropertyChanged("UserString");
            }
        }

        public string PasswdString
        {
            get { return Model.GetStringVariable(BundleStringVariables.RT_PASSWD).Trim(); }
            set
            {
                Model.SetStringVariable(BundleStringVariables.RT_PASSWD, value);
                OnPropertyChanged("PasswdString");
            }
        }

        public ICommand InstallCommand
        {
            get 
            {
                if (_installCommand == null)
                {
                    _installCommand = new RelayCommand(param =>
                    {
                        this.InstallationMode = Enums.InstallationMode.Install;
                        // Planning reads nothing from this page, so the connection values must
                        // already be in the bundle variables through the setters above.
                        this.MainWindowViewModel.PlanAction(Microsoft.Tools.WindowsInstallerXml.Bootstrapper.LaunchAction.Install);
                    });
                }
                return _installCommand;
            }
        }

        public ICommand CancelCommand
        {
            get 
            {
                if (_cancelCommand == null)
                {
                    _cancelCommand = new RelayCommand(param =>
                        {
                            lock (this)
                            {
                                var result = MessageBox.Show("Are you sure you want to cancel?",
                                                "Cancel", MessageBoxButton.YesNo);
                                // Answering No writes false instead of leaving the flag alone, so
                                // a cancel requested earlier is withdrawn.
                                if (result == MessageBoxResult.Yes)
                                {
                                    MainWindowViewModel.Canceled = true;
                                }
                                else
                                {
                                    MainWindowViewModel.Canceled = false;
                                }
                            }
                        },
                        param => true);
                }

                return _cancelCommand;
            }
        }

        public ICommand BackCommand
        {
            get
            {
                if (_backCommand == null)
                {
                    _backCommand = new RelayCommand(param =>
                        {
                            // A new OptionView is built on each use but is given the existing
                            // OptionViewModel, so that page keeps its view model state.
                            MainWindowViewModel.CurrentView = new OptionView(MainWindowViewModel.OptionViewModel);
                        },
                        param => true);
                }

                return _backCommand;
            }
        }
    }
}
