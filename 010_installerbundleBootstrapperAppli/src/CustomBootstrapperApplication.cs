using System.Windows.Threading;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

[assembly: BootstrapperApplication(typeof(installer_bundle.BootstrapperApplication.CustomBootstrapperApplication))]

namespace installer_bundle.BootstrapperApplication
{
    /// <summary>
    /// The class Burn loads (BootstrapperCore.config names this assembly): it runs the silent
    /// uninstall when Burn asks to uninstall without the full user interface, else the installer's
    /// window, on this thread's dispatcher, and then quits the engine.
    /// </summary>
    public class CustomBootstrapperApplication : Microsoft.Tools.WindowsInstallerXml.Bootstrapper.BootstrapperApplication
    {
        public Dispatcher Dispatcher { get; private set; }

        protected override void Run()
        {
            Dispatcher = Dispatcher.CurrentDispatcher;
            var model = new Model(this);
            if (Command.Action != LaunchAction.Uninstall || Command.Display == Display.Full)
            {
                var viewModel = new MainWindowViewModel(model);
                new MainWindow(viewModel).Show();
                Engine.Detect();
                Dispatcher.Run();
                Engine.Quit(model.FinalResult);
            }
            else
            {
                // SilentViewModel quits the engine when the uninstall is applied.
                ApplyComplete += (sender, e) => Dispatcher.InvokeShutdown();
                new SilentViewModel(model).Uninstall();
                Dispatcher.Run();
            }
        }
    }
}
