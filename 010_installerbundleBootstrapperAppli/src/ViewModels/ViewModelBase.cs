/*
 * Gives every screen's view model shortcuts that all lead through the window view model to the
 * shared model, bootstrapper and engine. As a result, all screens read and write one
 * InstallationMode and one cancel flag.
 */
using System.ComponentModel;
using System.Windows;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using installer_bundle.BootstrapperApplication.Enums;

namespace installer_bundle.BootstrapperApplication.ViewModels
{
    /// <summary>
    /// What every screen's view model shares: the window's view model, the model, the engine, and
    /// property change notification.
    /// </summary>
    public abstract class ViewModelBase : INotifyPropertyChanged
    {
        protected ViewModelBase(MainWindowViewModel mainWindowViewModel)
        {
            MainWindowViewModel = mainWindowViewModel;
        }

        public MainWindowViewModel MainWindowViewModel { get; private set; }

        /// <summary>
        /// Each access goes through MainWindowViewModel; nothing is held here.
        /// </summary>
        public Model Model { get { return MainWindowViewModel.Model; } }

        public CustomBootstrapperApplication Bootstrapper { get { return Model.Bootstrapper; } }

        public Engine Engine { get { return Model.Engine; } }

        public InstallationMode InstallationMode
        {
            get { return MainWindowViewModel.InstallationMode; }
            set { MainWindowViewModel.InstallationMode = value; }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>Asks the user to confirm a cancel and records the answer.</summary>
        protected void ConfirmCancel()
        {
            // The lock is on this view model instance, so it only serialises confirms made through
            // the same screen's view model.
            lock (this)
            {
                var result = MessageBox.Show("Are you sure you want to cancel?", "Cancel", MessageBoxButton.YesNo);
                // A No writes false, which clears an earlier Yes. A Yes after planning only makes
                // the next progress callbacks return Cancel.
                MainWindowViewModel.Canceled = result == MessageBoxResult.Yes;
            }
        }

        protected void OnPropertyChanged(string propertyName)
        {
            // Raises the change only when a view is subscribed.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
