/*
 * Starts the WPF application through Prism. On startup it asks an updater whether a newer release
 * exists. If one does, it shows an updating window, tries the install and shuts down. Otherwise it
 * offers to remove an older install and lets Prism continue with type registration and shell
 * creation. Registration maps a few services and uses reflection to find every View and ViewModel
 * type in two fixed namespaces. Once the shell exists, a Closing handler routes close requests to
 * the active view model when it implements IHandleWindowClose, using _canShutdown to let the later
 * shutdown through.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using JobEstimation.ApiClient;
using JobEstimation.Wpf.Interfaces;
using JobEstimation.Wpf.Reports;
using JobEstimation.Wpf.Services;
using JobEstimation.Wpf.SowGeneration;
using JobEstimation.Wpf.Views;
using log4net;
using ValneNex.Core;
using Prism.Ioc;
using Prism.Regions;
using Prism.Unity;
using Syncfusion.Licensing;

namespace JobEstimation.Wpf
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : PrismApplication
    {
        /// <summary>
        /// Keyed by the WPF Application type rather than App, and exposed as a public static field.
        /// </summary>
        public static ILog Log = LogManager.GetLogger(typeof(Application));

        /// <summary>
        /// Becomes true only when a close handler agrees to close. Until then OnWindowClosing
        /// cancels every close it can hand to a handler.
        /// </summary>
        private bool _canShutdown = false;

        /// <summary>
        /// base.OnStartup runs only on the no-update branch. When an update exists, Prism never
        /// registers types or creates the shell.
        /// </summary>
        protected async override void OnStartup(StartupEventArgs e)
        {
            SyncfusionLicenseProvider.RegisterLicense("YOUR-SYNCFUSION-LICENSE-KEY");
            var updateConfig = new UpdateConfig();
            updateConfig.UpdatePath = "https://updates.example/releases";
            var updater = new AppUpdater(updateConfig);
            bool updated = await updater.CheckUpdateExists();
            if (updated)
            {
                UpdatingView updatingView = new UpdatingView();
                Application.Current.MainWindow = updatingView;
                Log.Debug("Showing update window.");
                // The message box blocks until it is dismissed, so installation starts only after
                // the user acknowledges it.
                MessageBox.Show("There is an update available. The application will now shut down and update.");
                try
                {
                    if (await updater.InstallUpdate())
                    {
                        Application.Current.Shutdown();
                    }
                    else
                    {
                        MessageBox.Show("There was a problem installing the update.  reinstall from https://updates.example ");
                    }

                }
                catch (Exception updateError)
                {
                    Log.Error("Error installing update.", updateError);
                    MessageBox.Show("There was a problem installing the update.  reinstall from https://updates.example ");
                }
                // Reached after success, failure or an exception, so the update branch ends in a
                // shutdown request in every case.
                Application.Current.Shutdown();
            }
            else
            {
                // Runs before base.OnStartup, so the uninstall prompt appears before the shell is
                // created.
                UninstallOldApplication();

                Log.Debug("Running Shell and starting application normally.");
                base.OnStartup(e);
            }
        }

        protected override void RegisterTypes(IContainerRegistry containerRegistry)
        {
            // Register gives a new instance on each resolve, while the singleton
            // AuthenticationService is shared by everything that resolves it.
            containerRegistry.Register<EstimateClient, EstimateClient>();
            containerRegistry.Register<Authenticator>();
            containerRegistry.RegisterSingleton<AuthenticationService>();
            containerRegistry.Register<ISowDocument, SowDocument>();

            // Register views from current assembly
            RegisterViews(containerRegistry);
            RegisterViewModels(containerRegistry);
        }

        /// <summary>
        /// The navigation name is the simple class name, so a type JobEstimation.Wpf.Views.EditView
        /// navigates as "EditView". The namespace test is an exact match, so types in nested
        /// namespaces are skipped.
        /// </summary>
        protected virtual void RegisterViews(IContainerRegistry containerRegistry)
        {
            // Get all view types from current assembly
            var views = Assembly.GetAssembly(typeof(App))
                .GetTypes()
                .Where(t => t.Name.EndsWith("View"));

            // Filter for JobEstimation.Wpf.Views namespace only
            foreach (var view in views)
            {
                if (view.Namespace == "JobEstimation.Wpf.Views")
                {
                    containerRegistry.RegisterForNavigation(view, view.Name);
                }
            }

            // Register reports explicitly due to different namespace
            containerRegistry.RegisterForNavigation<ReportViewer>("ReportViewer");
        }

        /// <summary>
        /// Uses the same exact-namespace filter as RegisterViews, but registers plain types for
        /// resolution with no navigation name.
        /// </summary>
        protected virtual void RegisterViewModels(IContainerRegistry containerRegistry)
        {
            var viewModels = Assembly.GetAssembly(typeof(App))
                .GetTypes()
                .Where(t => t.Name.EndsWith("ViewModel"));

            foreach (var viewModel in viewModels)
            {
                if (viewModel.Namespace == "JobEstimation.Wpf.ViewModels")
                {
                    containerRegistry.Register(viewModel);
                }
            }
        }

        protected override Window CreateShell()
        {
            // Resolving through the container injects Shell's constructor dependencies.
            return Container.Resolve<Shell>();
        }

        protected override void InitializeShell(Window shell)
        {
            base.InitializeShell(shell);
            // Hooked after base initialization, when MainWindow refers to the shell.
            Application.Current.MainWindow.Closing += OnWindowClosing;
            Application.Current.ShutdownMode = ShutdownMode.OnMainWindowClose;
        }

        private void UninstallOldApplication()
        {
            var localApplicationDataFolder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // Builds LocalApplicationData\JobEstimator\Update.exe. That file's existence is the
            // only test for an older install.
            var updateExePath = Path.Combine(Path.Combine(localApplicationDataFolder, "JobEstimator"), "Update.exe");
            if (File.Exists(updateExePath))
            {
                MessageBox.Show("A previous version of the job estimator must be removed prior to continuing. The removal process will begin when you click \"Ok.\"", "Uninstalling Older Version");
                // Process.Start returns without waiting for the uninstall to finish, so startup
                // continues at once.
                Process.Start(updateExePath, "--uninstall");
            }
        }

        private void OnWindowClosing(object sender, CancelEventArgs e)
        {
            // Once _canShutdown is set, the handler does nothing. The Shutdown call below can then
            // close the window without asking the view model again.
            if (!_canShutdown)
            {
                var regionManager = Container.Resolve<IRegionManager>();
                var mainRegion = regionManager.Regions["MainRegion"];

                // Get the currently active view
                var currentView = mainRegion.ActiveViews.FirstOrDefault() as FrameworkElement;

                if (currentView != null)
                {
                    // Views whose DataContext is null or lacks IHandleWindowClose fall through,
                    // and the window closes normally.
                    var viewModel = currentView.DataContext;

                    // If the current view implements IHandleWindowClose
                    if (viewModel is IHandleWindowClose closeHandler)
                    {
                        // Handle the close request asynchronously
                        Application.Current.MainWindow.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            // BeginInvoke queues this work, so the Closing event first returns as
                            // cancelled and the handler's check runs afterwards.
                            closeHandler.OnCloseRequested(doClose =>
                            {
                                // When doClose is false nothing happens, and the window stays open
                                // because the close was already cancelled.
                                if (doClose)
                                {
                                    _canShutdown = true; // Allow shutdown

                                    // Manually close The Window
                                    if (Application.Current.MainWindow != null)
                                    {
                                        Application.Current.Shutdown();
                                    }
                                }
                            });
                        }));

                        e.Cancel = true; // Cancel the close event while we check for unsaved data
                    }
                }
            }
        }
    }
}
