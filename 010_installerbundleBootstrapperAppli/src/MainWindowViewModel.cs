using System;
using System.ComponentModel;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using installer_bundle.BootstrapperApplication.Enums;
using installer_bundle.BootstrapperApplication.ViewModels;
using installer_bundle.BootstrapperApplication.Views;

namespace installer_bundle.BootstrapperApplication
{
    /// <summary>
    /// The window's view model: it holds the screens' view models and the current screen, and
    /// follows the engine through detect, plan and apply. After detection it shows the licence
    /// screen for a new install or the maintenance screen; after apply, the finish screen. A
    /// confirmed cancel stops the engine at its next progress report.
    /// </summary>
    public class MainWindowViewModel : INotifyPropertyChanged
    {
        private const int UserExit = 1602;
        private object _currentView;
        private bool _canceled;
        private bool _started;

        public MainWindowViewModel(Model model)
        {
            Model = model;
            // Until an apply's status replaces it, the run ends as the user's exit.
            Model.FinalResult = UserExit;
            InstallViewModel = new InstallViewModel(this);
            OptionViewModel = new OptionViewModel(this);
            ConnectionInfoViewModel = new ConnectionInfoViewModel(this);
            ProgressViewModel = new ProgressViewModel(this);
            FinishViewModel = new FinishViewModel(this);
            MaintenanceWelcomeViewModel = new MaintenanceWelcomeViewModel(this);

            var ba = model.Bootstrapper;
            ba.DetectBegin += (sender, e) =>
                BurnInstallationState = e.Installed ? BurnInstallationState.Present : BurnInstallationState.NotPresent;
            ba.DetectComplete += (sender, e) => ba.Dispatcher.Invoke(new Action(() =>
                CurrentView = BurnInstallationState == BurnInstallationState.NotPresent
                    ? (object)new InstallView(InstallViewModel)
                    : new MaintenanceWelcomeView(MaintenanceWelcomeViewModel)));
            ba.CacheAcquireProgress += (sender, e) => e.Result = Canceled ? Result.Cancel : Result.Ok;
            ba.ExecuteProgress += (sender, e) =>
            {
                ProgressViewModel.Report(e.OverallPercentage, e.PackageId);
                e.Result = Canceled ? Result.Cancel : Result.Ok;
            };
            ba.Progress += (sender, e) => e.Result = Canceled ? Result.Cancel : Result.Ok;
            ba.ApplyComplete += (sender, e) =>
            {
                Model.FinalResult = e.Status;
                FinishViewModel.Status = e.Status;
                ba.Dispatcher.Invoke(new Action(() => CurrentView = new FinishView(FinishViewModel)));
            };
        }

        public Model Model { get; private set; }

        /// <summary>The window's handle, the parent of the engine's dialogs.</summary>
        public IntPtr Hwnd { get; set; }

        public BurnInstallationState BurnInstallationState { get; private set; }

        public InstallationMode InstallationMode { get; set; }

        /// <summary>
        /// Set when the user confirms a cancel: before anything is planned the window closes at
        /// once; once planning has started, the plan is not applied or the engine is stopped at its
        /// next progress report.
        /// </summary>
        public bool Canceled
        {
            get { return _canceled; }
            set
            {
                _canceled = value;
                if (value && !_started)
                {
                    Model.Bootstrapper.Dispatcher.InvokeShutdown();
                }
            }
        }

        public InstallViewModel InstallViewModel { get; private set; }
        public OptionViewModel OptionViewModel { get; private set; }
        public ConnectionInfoViewModel ConnectionInfoViewModel { get; private set; }
        public ProgressViewModel ProgressViewModel { get; private set; }
        public FinishViewModel FinishViewModel { get; private set; }
        public MaintenanceWelcomeViewModel MaintenanceWelcomeViewModel { get; private set; }

        public object CurrentView
        {
            get { return _currentView; }
            set
            {
                _currentView = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("CurrentView"));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>Plans the action; OptionViewModel applies it once planned.</summary>
        public void PlanAction(LaunchAction action)
        {
            _started = true;
            Model.Engine.Plan(action);
        }

        public void ApplyAction()
        {
            Model.Engine.Apply(Hwnd);
        }
    }
}
