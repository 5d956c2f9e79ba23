using System;
using System.Windows.Input;

namespace installer_bundle.BootstrapperApplication.ViewModels
{
    /// <summary>The progress screen: the overall percentage and the package being worked on.</summary>
    public class ProgressViewModel : ViewModelBase
    {
        private int progress;
        private string message;
        private ICommand cancelCommand;

        public ProgressViewModel(MainWindowViewModel mainViewModel) : base(mainViewModel)
        {
        }

        public int Progress
        {
            get { return progress; }
            set { progress = value; OnPropertyChanged("Progress"); }
        }

        public string Message
        {
            get { return message; }
            set { message = value; OnPropertyChanged("Message"); }
        }

        internal void Report(int percentage, string packageId)
        {
            Bootstrapper.Dispatcher.BeginInvoke(new Action(() =>
            {
                Progress = percentage;
                Message = packageId;
            }));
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
