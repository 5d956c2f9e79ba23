/*
 * Backs the option page of the installer bundle. Each Install* checkbox reads and writes a numeric
 * bundle variable through the shared Model. Each Enable* flag turns off a toolkit that is already
 * installed, and the x64 ones also need a 64-bit system. The Continue command is allowed only
 * while at least one Install* flag is true, and it moves the main window to the connection-info
 * page. The constructor hooks the bootstrapper's PlanComplete and Error events. When planning
 * finishes, the window switches to the progress view and MainWindowViewModel.ApplyAction runs,
 * unless Canceled was set, in which case the dispatcher is shut down.
 */
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Threading;
using static installer_bundle.BootstrapperApplication.Model;
using installer_bundle.BootstrapperApplication.Enums;
using System.Resources;
using installer_bundle.BootstrapperApplication.Views;

namespace installer_bundle.BootstrapperApplication.ViewModels
{
    /// <summary>
    /// Holds no toolkit state of its own apart from the install folder and prompt text. Each flag,
    /// version and install level is read from Model on every get, so bindings always show the
    /// Model's current values.
    /// </summary>
    public class OptionViewModel : ViewModelBase
    {
        /// <summary>
        /// The three commands are built lazily on first read and cached, so every binding that asks
        /// for a command gets the same RelayCommand instance.
        /// </summary>
        private ICommand _continueCommand;
        private ICommand _folderSelectionDialogCommand;
        private ICommand _cancelCommand;
        /// <summary>
        /// Stays null until InstallDir is first read or set, and then acts as the cached, already
        /// formatted folder path.
        /// </summary>
        private string _installDir;
        /// <summary>
        /// Written by the InstallLevel setter, while the getter returns Model.InstallLevel
        /// directly.
        /// </summary>
        private int _installLevel;
        private string _promptText;

        public OptionViewModel(MainWindowViewModel mainViewModel) : base(mainViewModel)
        {
            // The handler added here receives every PropertyChanged event raised by this view
            // model, which is how a change to InstallDir recomputes PromptText.
            PropertyChanged += new PropertyChangedEventHandler(this.OnPropertyChanged);
            // Adds handlers to the bootstrapper's PlanComplete and Error events. Each instance
            // built adds its own pair of handlers.
            this.InitializeEvents();
        }

        public bool IsNewInstall
        {
            // True only when the main view model reports NotPresent. Any other Burn state counts
            // as an existing installation.
            get { return this.MainWindowViewModel.BurnInstallationState == BurnInstallationState.NotPresent; }
        }

        public string InstallDir
        {
            get
            {
                // On the first read, or whenever the cached value is empty, the Model path is run
                // through Engine.FormatString to expand bundle variable references. The change is
                // then raised from inside the getter, so the prompt handler runs against the
                // formatted path. If formatting yields an empty string, this block repeats on
                // every read.
                if(string.IsNullOrEmpty(_installDir))
                {
                    this._installDir = Engine.FormatString(this.Model.InstallDir);
                    OnPropertyChanged("InstallDir");
                }

                return _installDir;
            }
            set
            {
                // The setter stores the value as given, with no formatting, and copies it straight
                // into the Model, so the folder picker's path reaches the engine unchanged.
                this._installDir = value;
                this.Model.InstallDir = this._installDir;
                OnPropertyChanged("InstallDir");
            }
        }

        public bool InstallCppComX86
        {
            // Model.GetNumericVariableStatus turns the bundle's numeric variable into the bool
            // that the checkbox binds to. The other Install* getters work the same way for their
            // own variable.
            get { return this.Model.GetNumericVariableStatus(BundleNumericVariables.INSTALL_CPPCOMX86); }
            set
            {
                this.Model.SetNumericVariableStatus(BundleNumericVariables.INSTALL_CPPCOMX86, value);
                OnPropertyChanged("InstallCppComX86");
            }
        }

        public bool InstallCppComX64
        {
            get { return this.Model.GetNumericVariableStatus(BundleNumericVariables.INSTALL_CPPCOMX64); }
            set
            {
                // On a 32-bit system the setter returns before writing the variable or raising a
                // change, so the x64 checkbox keeps whatever value the Model already holds.
                if(!this.Model.Is64BitSystem)
                {
                    return;
                }

                this.Model.SetNumericVariableStatus(BundleNumericVariables.INSTALL_CPPCOMX64, value);
                OnPropertyChanged("InstallCppComX64");
            }
        }

        public bool InstallJava
        {
            get { return this.Model.GetNumericVariableStatus(BundleNumericVariables.INSTALL_JAVA); }
            set
            {
                this.Model.SetNumericVariableStatus(BundleNumericVariables.INSTALL_JAVA, value);
                OnPropertyChanged("InstallJava");
            }
        }

        public bool InstallJavaMaven
        {
            get { return this.Model.GetNumericVariableStatus(BundleNumericVariables.INSTALL_JAVAMAVEN); }
            set
            {
                this.Model.SetNumericVariableStatus(BundleNumericVariables.INSTALL_JAVAMAVEN, value);
                OnPropertyChanged("InstallJavaMaven");
            }
        }

        public bool InstallJavaUber
        {
            get { return this.Model.GetNumericVariableStatus(BundleNumericVariables.INSTALL_JAVAUBER); }
            set
            {
                this.Model.SetNumericVariableStatus(BundleNumericVariables.INSTALL_JAVAUBER, value);
                OnPropertyChanged("InstallJavaUber");
            }
        }

        public bool InstallDotNetX86
        {
            get { return this.Model.GetNumericVariableStatus(BundleNumericVariables.INSTALL_DOTNETX86); }
            set
            {
                this.Model.SetNumericVariableStatus(BundleNumericVariables.INSTALL_DOTNETX86, value);
                OnPropertyChanged("InstallDotNetX86");
            }
        }

        public bool InstallDotNetX64
        {
            get { return this.Model.GetNumericVariableStatus(BundleNumericVariables.INSTALL_DOTNETX64); }
            set
            {
                // Same 64-bit guard as the C++ x64 setter: a 32-bit system leaves the .NET x64
                // variable untouched.
                if(!this.Model.Is64BitSystem)
                {
                    return;
                }

                this.Model.SetNumericVariableStatus(BundleNumericVariables.INSTALL_DOTNETX64, value);
                OnPropertyChanged("InstallDotNetX64");
            }
        }

        public bool InstallDotNetStandardX86
        {
            get { return this.Model.GetNumericVariableStatus(BundleNumericVariables.INSTALL_DOTNETSTANDARDX86); }
            set
            {
                this.Model.SetNumericVariableStatus(BundleNumericVariables.INSTALL_DOTNETSTANDARDX86, value);
                OnPropertyChanged("InstallDotNetStandardX86");
            }
        }

        public bool InstallDotNetStandardX64
        {
            get { return this.Model.GetNumericVariableStatus(BundleNumericVariables.INSTALL_DOTNETSTANDARDX64); }
            set
            {
                // Same 64-bit guard: the .NET Standard x64 variable is written only on a 64-bit
                // system.
                if(!this.Model.Is64BitSystem)
                {
                    return;
                }

                this.Model.SetNumericVariableStatus(BundleNumericVariables.INSTALL_DOTNETSTANDARDX64, value);
                OnPropertyChanged("InstallDotNetStandardX64");
            }
        }

        public bool InstallCX86
        {
            get { return this.Model.GetNumericVariableStatus(BundleNumericVariables.INSTALL_CX86); }
            set
            {
                this.Model.SetNumericVariableStatus(BundleNumericVariables.INSTALL_CX86, value);
                OnPropertyChanged("InstallCX86");
            }
        }

        public bool InstallCX64
        {
            get { return this.Model.GetNumericVariableStatus(BundleNumericVariables.INSTALL_CX64); }
            set
            {
                // Same 64-bit guard for the C x64 variable.
                if(!this.Model.Is64BitSystem)
                {
                    return;
                }

                this.Model.SetNumericVariableStatus(BundleNumericVariables.INSTALL_CX64, value);
                OnPropertyChanged("InstallCX64");
            }
        }

        public bool EnableCppComX86
        {
            // An Enable* flag is false once Model reports the package as installed, which greys
            // out the matching checkbox. The x64 variants below also require Is64BitSystem.
            get { return !this.Model.GetInstalledPackageStatus(PackageIDs.CppToolkitX86); }
        }

        public bool EnableCppComX64
        {
            get { return !this.Model.GetInstalledPackageStatus(PackageIDs.CppToolkitX64) && this.Model.Is64BitSystem; }
        }

        public bool EnableJava
        {
            get { return !this.Model.GetInstalledPackageStatus(PackageIDs.JavaToolkit); }
        }

        public bool EnableJavaMaven
        {
            get { return !this.Model.GetInstalledPackageStatus(PackageIDs.JavaMavenToolkit); }
        }

        public bool EnableJavaUber
        {
            get { return !this.Model.GetInstalledPackageStatus(PackageIDs.JavaUberToolkit); }
        }

        public bool EnableDotNetX86
        {
            get { return !this.Model.GetInstalledPackageStatus(PackageIDs.DotNetToolkitX86); }
        }

        public bool EnableDotNetX64
        {
            get { return !this.Model.GetInstalledPackageStatus(PackageIDs.DotNetToolkitX64) && this.Model.Is64BitSystem; }
        }

        public bool EnableDotNetStandardX86
        {
            get { return !this.Model.GetInstalledPackageStatus(PackageIDs.DotNetStandardToolkitX86); }
        }

        public bool EnableDotNetStandardX64
        {
            get { return !this.Model.GetInstalledPackageStatus(PackageIDs.DotNetStandardToolkitX64) && this.Model.Is64BitSystem; }
        }

        public bool EnableCX86
        {
            get { return !this.Model.GetInstalledPackageStatus(PackageIDs.CToolkitX86); }
        }

        public bool EnableCX64
        {
            get { return !this.Model.GetInstalledPackageStatus(PackageIDs.CToolkitX64) && this.Model.Is64BitSystem; }
        }

        public bool IsNewCppComX86
        {
            // IsNew* flags come straight from Model.GetOldPackageStatus for the package. The x64
            // ones are also ANDed with Is64BitSystem, so they are always false on a 32-bit system.
            get { return this.Model.GetOldPackageStatus(PackageIDs.CppToolkitX86); }
        }

        public bool IsNewCppComX64
        {
            get { return this.Model.GetOldPackageStatus(PackageIDs.CppToolkitX64) && this.Model.Is64BitSystem; }//C++ 64bits only installed on 64bit system
        }

        public bool IsNewJava
        {
            get { return this.Model.GetOldPackageStatus(PackageIDs.JavaToolkit); }
        }

        public bool IsNewJavaMaven
        {
            get { return this.Model.GetOldPackageStatus(PackageIDs.JavaMavenToolkit); }
        }

        public bool IsNewJavaUber
        {
            get { return this.Model.GetOldPackageStatus(PackageIDs.JavaUberToolkit); }
        }

        public bool IsNewDotNetX86
        {
            get { return this.Model.GetOldPackageStatus(PackageIDs.DotNetToolkitX86); }
        }

        public bool IsNewDotNetX64
        {
            get { return this.Model.GetOldPackageStatus(PackageIDs.DotNetToolkitX64) && this.Model.Is64BitSystem; }
        }

        public bool IsNewCX86
        {
            get { return this.Model.GetOldPackageStatus(PackageIDs.CToolkitX86); }
        }

        public bool IsNewCX64
        {
            get { return this.Model.GetOldPackageStatus(PackageIDs.CToolkitX64) && this.Model.Is64BitSystem; }
        }

        public bool IsNewDotNetStandardX86
        {
            get { return this.Model.GetOldPackageStatus(PackageIDs.DotNetStandardToolkitX86); }
        }

        public bool IsNewDotNetStandardX64
        {
            get { return this.Model.GetOldPackageStatus(PackageIDs.DotNetStandardToolkitX64) && this.Model.Is64BitSystem; }
        }

        public int InstallLevel
        {
            // Reads the Model rather than _installLevel, so a level changed elsewhere in the Model
            // shows up here.
            get { return this.Model.InstallLevel; }
            set
            {
                this._installLevel = value;
                this.Model.InstallLevel = this._installLevel;
                OnPropertyChanged("InstallLevel");
            }
        }

        public string CppComX86DisplayName
        {
            // Each display name is a fixed label followed by the package version from the Model.
            // For example, a version of "1.2.3" gives "C++ x86 (v1.2.3)".
            get { return "C++ x86 (v" + this.Model.GetPackageVersion(PackageIDs.CppToolkitX86) + ")"; }
        }

        public string CppComX64DisplayName
        {
            get { return "C++ x64 (v" + this.Model.GetPackageVersion(PackageIDs.CppToolkitX64) + ")"; }
        }

        public string DotNetX86DisplayName
        {
            get { return ".Net x86 (v" + this.Model.GetPackageVersion(PackageIDs.DotNetToolkitX86) + ")"; }
        }

        public string DotNetX64DisplayName
        {
            get { return ".Net x64 (v" + this.Model.GetPackageVersion(PackageIDs.DotNetToolkitX64) + ")"; }
        }

        public string JavaDisplayName
        {
            get { return "Java (v" + this.Model.GetPackageVersion(PackageIDs.JavaToolkit) + ")"; }
        }

        public string JavaMavenDisplayName
        {
            get { return "Java (Maven) (v" + this.Model.GetPackageVersion(PackageIDs.JavaMavenToolkit) + ")"; }
        }

        public string JavaUberDisplayName
        {
            get { return "Java (Uber) (v" + this.Model.GetPackageVersion(PackageIDs.JavaUberToolkit) + ")"; }
        }

        public string CX86DisplayName
        {
            get { return "C x86 (v" + this.Model.GetPackageVersion(PackageIDs.CToolkitX86) + ")"; }
        }

        public string CX64DisplayName
        {
            get { return "C x64 (v" + this.Model.GetPackageVersion(PackageIDs.CToolkitX64) + ")"; }
        }

        public string DotNetStandardX86DisplayName
        {
            get { return ".Net Standard x86 (v" + this.Model.GetPackageVersion(PackageIDs.DotNetStandardToolkitX86) + ")"; }
        }

        public string DotNetStandardX64DisplayName
        {
            get { return ".Net Standard x64 (v" + this.Model.GetPackageVersion(PackageIDs.DotNetStandardToolkitX64) + ")"; }
        }

        public string PromptText
        {
            // Holds whatever the InstallDir handler last wrote. It stays null until InstallDir
            // first changes.
            get { return this._promptText; }
            set
            {
                this._promptText = value;
                OnPropertyChanged("PromptText");
            }
        }

        public ICommand ContinueCommand
        {
            // Its can-execute check is InstallEnabled, so Continue stays disabled while no toolkit
            // is ticked. Each execution wraps the shared ConnectionInfoViewModel in a new
            // ConnectionInfoView.
            get
            {
                if (this._continueCommand == null)
                {
                    this._continueCommand = new RelayCommand(
                        (object param) =>
                        {
                            this.MainWindowViewModel.CurrentView = new ConnectionInfoView(this.MainWindowViewModel.ConnectionInfoViewModel);
                        },
                        (object param) => { return InstallEnabled; });
                }
                return this._continueCommand;
            }
        }

        public bool InstallEnabled
        {
            get
            {
                // ORs all eleven Install* flags. Each operand reads the Model again, so the result
                // follows the current bundle variables rather than any cached value.
                return InstallCppComX86 || InstallCppComX64 || InstallJava || InstallJavaMaven || InstallJavaUber || InstallDotNetX86 ||
                InstallDotNetX64 || InstallCX86 || InstallCX64 || InstallDotNetStandardX86 || InstallDotNetStandardX64;
            }
        }

        public ICommand FolderSelectionDialogCommand
        {
            get
            {
                if (this._folderSelectionDialogCommand == null)
                {
                    this._folderSelectionDialogCommand = new RelayCommand(
                        (object param) =>
                        {
                            // The WinForms folder dialog is disposed by the using block. Only an
                            // OK result assigns InstallDir, through the setter, which updates the
                            // Model and PromptText. Cancelling the dialog keeps the previous path.
                            using (FolderBrowserDialog dialog = new FolderBrowserDialog())
                            {
                                if (dialog.ShowDialog() == DialogResult.OK)
                                {
                                    this.InstallDir = dialog.SelectedPath;
                                }
                            }
                        },
                        (object param) => { return true; });
                }
                return this._folderSelectionDialogCommand;
            }
        }

        public ICommand CancelCommand
        {
            get
            {
                if (this._cancelCommand == null)
                {
                    this._cancelCommand = new RelayCommand(
                        (object param) =>
                        {
                            // Locks the same object as ExecuteError while the confirmation box is
                            // open, so this prompt and the error box never run their blocks at the
                            // same time.
                            lock (this)
                            {
                                MessageBoxResult result = System.Windows.MessageBox.Show("Are you sure you want to cancel?", "Cancel", MessageBoxButton.YesNo);
                                if (result == MessageBoxResult.Yes)
                                {
                                    // Canceled is only a flag; PlanComplete reads it later to
                                    // decide whether to shut down instead of applying. Answering
                                    // No clears a Yes given earlier.
                                    this.MainWindowViewModel.Canceled = true;
                                }
                                else
                                {
                                    this.MainWindowViewModel.Canceled = false;
                                }
                            }
                        },
                        (object param) => { return true; });
                }
                return this._cancelCommand;
            }
        }

        private void OnPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Reacts only to InstallDir changes; every other property name is ignored.
            if("InstallDir" == e.PropertyName)
            {
                if(this.Model.Is64BitSystem)
                {
                    // The x86 folder comes from the system, while the 64-bit folder is matched by
                    // a fixed "C:\Program Files" string.
                    string programFilesX86Path = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
                    string programFilesPath = @"C:\Program Files";

                    // The x86 test has to come first, because "C:\Program Files (x86)\X" also
                    // contains "C:\Program Files". That path finds the x86 folder and clears the
                    // prompt. "C:\Program Files\X" matches only the second test, so the note is
                    // shown. Both matches ignore case and may occur anywhere in the path.
                    if(_installDir.IndexOf(programFilesX86Path, StringComparison.OrdinalIgnoreCase) < 0
                        && _installDir.IndexOf(programFilesPath, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        PromptText = "Please note that X86 toolkits  and Java toolkits will be installed to \"Program Files (x86)\" instead of \"Program Files\".";
                    }
                    else
                    {
                        PromptText = "";
                    }
                }
                else
                {
                    // A 32-bit system has no separate x86 folder, so no note is shown.
                    PromptText = "";
                }
            }
        }

        private void InitializeEvents()
        {
            // The engine raises these events. PlanComplete continues the install flow and Error
            // shows the engine's message.
            Bootstrapper.PlanComplete += new EventHandler<PlanCompleteEventArgs>(PlanComplete);
            Bootstrapper.Error += new EventHandler<ErrorEventArgs>(ExecuteError);
        }

        /// <summary>
        /// Runs once Burn finishes planning the action chosen earlier, and either stops the
        /// application or starts applying that plan.
        /// </summary>
        void PlanComplete(object sender, PlanCompleteEventArgs e)//After planning is complete
        {
			// If the user confirmed cancel, the dispatcher is shut down and ApplyAction is
			// skipped, so the plan is never executed.
			if(this.MainWindowViewModel.Canceled)
			{
                Bootstrapper.Dispatcher.InvokeShutdown();
                return;
            }
            // The view switch is queued with BeginInvoke so the ProgressView is created on the
            // dispatcher's thread. ApplyAction then runs right away, without waiting for the
            // switch to happen.
            this.Model.Bootstrapper.Dispatcher.BeginInvoke(new System.Action(() =>
            {
                this.MainWindowViewModel.CurrentView = new ProgressView(this.MainWindowViewModel.ProgressViewModel);
            }));

            this.MainWindowViewModel.ApplyAction();
        }

        void ExecuteError(object sender, ErrorEventArgs e)
        {
            // Shares the lock with the cancel prompt. The message box blocks this handler until
            // the user dismisses it.
            lock (this)
            {
                string errorMessage = e.ErrorMessage;
                System.Windows.MessageBox.Show(errorMessage);
            }
        }
    }
}
