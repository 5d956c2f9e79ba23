#region using

using System;
using System.Windows;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

#endregion

namespace installer_bundle.BootstrapperApplication
{
    /// <summary>
    /// Runs an uninstall with no screens: Uninstall starts detection, and each completion handler
    /// starts the next step, ending in Quit.
    /// </summary>
    public class SilentViewModel
    {
        public SilentViewModel(Model model)
        {
            Model = model;
            // Handlers are attached here so they are in place before Uninstall calls Detect;
            // otherwise plan, apply and quit would not follow.
            InitializeEvents();
        }

        public Model Model { get; set; }

        #region Public methods

        public void Uninstall()
        {
            Model.Bootstrapper.Engine.Detect();
        }

        #endregion

        #region Private methods

        private void InitializeEvents()
        {
            Model.Bootstrapper.DetectComplete += DetectComplete;
            Model.Bootstrapper.PlanComplete += PlanComplete;
            Model.Bootstrapper.ApplyComplete += ApplyComplete;
            Model.Bootstrapper.Error += ExecuteError;
        }

        /// <summary>
        /// Plan the uninstall once detection has completed.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void DetectComplete(object sender, DetectCompleteEventArgs e)
        {
            Model.Bootstrapper.Engine.Plan(LaunchAction.Uninstall);
        }

        /// <summary>
        /// Close the application after the changes have been applied.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ApplyComplete(object sender, ApplyCompleteEventArgs e)
        {
            // The apply status becomes the exit code the engine quits with.
            Model.Bootstrapper.Engine.Quit(e.Status);
        }

        /// <summary>
        /// Start applying the changes necessary to get the current machine to the state of the bundle.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void PlanComplete(object sender, PlanCompleteEventArgs e)
        {
            // There is no window in silent mode, so no parent handle is given.
            Model.Bootstrapper.Engine.Apply(IntPtr.Zero);
        }

        private void ExecuteError(object sender, ErrorEventArgs e)
        {
            // Error callbacks that arrive at the same time show their message boxes one at a time.
            lock (this)
            {
                var errorMessage = e.ErrorMessage;
                MessageBox.Show(errorMessage);
            }
        }
        #endregion
    }
}
