/*
 * Drives the license page. Title is filled once at construction from a resource format and the
 * bundle display name. Continue is enabled only while LicenseAccepted is true and moves to the
 * option page on the shared OptionViewModel. Cancel stores the user's confirmation in the main
 * model's Canceled flag.
 */
using System.Windows;
using System.Windows.Input;
using installer_bundle.BootstrapperApplication.Views;

namespace installer_bundle.BootstrapperApplication.ViewModels
{
    public class InstallViewModel : ViewModelBase
    {
        private ICommand _continueCommand;
        private ICommand _cancelCommand;
        private bool _licenseAccepted;

        public InstallViewModel(MainWindowViewModel mainViewModel)
            : base(mainViewModel)
        {
            // Title is computed only here and its setter raises no change notification, so later
            // changes do not reach the page unless it re-reads the value.
            InitializeEvents();
        }

        public string Title { get; set; }

        public bool LicenseAccepted
        {
            get { return _licenseAccepted; }
            set
            {
                _licenseAccepted = value;
                OnPropertyChanged("LicenseAccepted");
                // Also raises InstallEnabled, so anything bound to that name re-reads it when
                // acceptance changes.
                OnPropertyChanged("InstallEnabled");
            }
        }

        public ICommand ContinueCommand
        {
            get
            {
                if (_continueCommand == null)
                {
                    _continueCommand = new RelayCommand(param =>
                        {
                            MainWindowViewModel.CurrentView = new OptionView(MainWindowViewModel.OptionViewModel);
                        }, 
                        param => LicenseAccepted);
                }
                return _continueCommand;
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

        private void InitializeEvents()
        {
            // The resource string is a format whose first placeholder receives the bundle display
            // name.
            Title = string.Format(Properties.Resources.strInstallLicenseTerms, Model.BundleInfo.BundleAttributes.DisplayName);
        }
    }
}
