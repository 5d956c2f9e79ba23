/*
 * Holds the progress screen's percentage and package id as bindable properties. The window view
 * model feeds them on each engine execute-progress event. The screen also has a cancel command
 * that asks for confirmation.
 */
using System;
using System.Windows.Input;

namespace installer_bundle.BootstrapperApplication.ViewModels
{
    /// <summary>The progress screen: the overall percentage and the package being worked on.</summary>
    public class ProgressViewModel : ViewModelBase
    {
        private int _progress;
        private string _message;
        private ICommand _cancelCommand;

        public ProgressViewModel(MainWindowViewModel mainViewModel) : base(mainViewModel)
        {
        }

        public int Progress
        {
            get { return _progress; }
            set { _progress = value; OnPropertyChanged("Progress"); }
        }

        public string Message
        {
            get { return _message; }
            set { _message = value; OnPropertyChanged("Message"); }
        }

        /// <summary>
        /// Posts both values to the bootstrapper's dispatcher in one queued call without waiting
        /// for it, so the caller never blocks on the UI thread.
        /// </summary>
        internal void Report(int percentage, string packageId)
        {
            Bootstrapper.Dispatcher.BeginInvoke(new Action(() =>
            {
                Progress = percentage;
                // Message receives the raw package id, not a display name.
                Message = packageId;
            }));
        }

        public ICommand CancelCommand
        {
            get
            {
                if (_cancelCommand == null)
                {
                    _cancelCommand = new RelayCommand(param => ConfirmCancel());
                }
                return _cancelCommand;
            }
        }
    }
}
