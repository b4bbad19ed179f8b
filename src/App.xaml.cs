/*
 * Starts the WPF application by registering the tool with the shared infrastructure, creating its
 * data folder, configuring a daily rolling Serilog file log and hooking three unhandled-exception
 * sources. It then loads settings, applies the colour scheme, shows the main window and queues the
 * update check for idle time. Settings live in a static property that any window may change and
 * then persist through SaveSettings. The order matters because the folder must exist before the
 * logger binds its file, and the colour scheme reads the loaded settings.
 */
using Serilog;

namespace PcbTrace
{
    /// <summary>Application.</summary>
    public partial class App: System.Windows.Application
    {

        public static bool Started => ArchiveTools.Shared.Infrastructure.Tool.Started;

        /// <summary>Writes the current settings back to disk. Cross-window callers need this: set a property in <see cref="Settings"/>, then call here to persist.</summary>
        public static void SaveSettings()
            => ArchiveTools.Shared.Infrastructure.Tool.SaveSettings();



        protected override void OnStartup(System.Windows.StartupEventArgs e)
        {
            // Lambdas are passed rather than values, so later reads and saves see the settings
            // loaded further down instead of the default instance.
            ArchiveTools.Shared.Infrastructure.Tool.Start(Identity, () => Settings, () => ArchiveTools.Shared.Infrastructure.SettingsStore.Save(Settings));

            // Create the folder before Serilog binds its file.
            try{ ArchiveTools.Shared.Infrastructure.AppPaths.EnsureCreated(); }
            catch(System.Exception ex) when(ex is System.IO.IOException || ex is System.UnauthorizedAccessException){ ArchiveTools.Shared.Dialogs.MessageDialog.Show(null, "PCB Trace", "PCB Trace cannot write its folder", ArchiveTools.Shared.Infrastructure.AppPaths.Root +System.Environment.NewLine +System.Environment.NewLine +ex.Message); Shutdown(1); return; }

            // Rolls daily and also when the file size limit is reached, keeping at most 14 rolled
            // files.
            Serilog.Log.Logger=new Serilog.LoggerConfiguration()
                .MinimumLevel.Information()
                .WriteTo.File(ArchiveTools.Shared.Infrastructure.AppLogs.RollingFile, rollingInterval: Serilog.RollingInterval.Day, rollOnFileSizeLimit: true, retainedFileCountLimit: 14)
                .CreateLogger();

            // Dispatcher exceptions can be recovered from, so they are handled below and the app
            // keeps running.
            DispatcherUnhandledException+=OnDispatcherUnhandledException;
            // Catches exceptions from non-dispatcher threads, which the handler can only log and
            // flush.
            System.AppDomain.CurrentDomain.UnhandledException+=OnDomainUnhandledException;
            // Catches faulted tasks whose exceptions were never awaited or read, reported when the
            // task is finalized.
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException+=OnUnobservedTaskException;

            // Replaces the default settings instance, so anything read from Settings before this
            // line saw defaults.
            Settings=ArchiveTools.Shared.Infrastructure.SettingsStore.Load<PcbTrace.Infrastructure.AppSettings>();
            // Registers the light and dark resource pairs before any scheme is applied.
            ArchiveTools.Shared.Infrastructure.ColorSchemes.Pairs(ColourPairs);
            ArchiveTools.Shared.Infrastructure.ColorSchemes.FollowEveryWindow();
            ArchiveTools.Shared.Infrastructure.ColorSchemes.Apply(Settings.ColorScheme);

            Serilog.Log.Information("PCB Trace {Version} starting, data in {Root}", ArchiveTools.Shared.Infrastructure.AppVersion.Current, ArchiveTools.Shared.Infrastructure.AppPaths.Root);
            base.OnStartup(e);
            MainWindow=new MainWindow();
            MainWindow.Show();
            // ApplicationIdle defers the update check until the main window has rendered and the
            // queue is empty.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle, new System.Action(ArchiveTools.Shared.Infrastructure.AppUpdates.OnStartup));
        }

        protected override void OnExit(System.Windows.ExitEventArgs e)
        {
            Serilog.Log.Information("PCB Trace exiting with code {Code}", e.ApplicationExitCode);
            // Flushes buffered log events before the process ends.
            Serilog.Log.CloseAndFlush();
            base.OnExit(e);
        }



        private static void OnDispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            Serilog.Log.Fatal(e.Exception, "Unhandled exception on the dispatcher thread");
            try
            {
                // Showing the dialog may itself throw, so that is caught and logged instead of
                // raising a new unhandled exception.
                ArchiveTools.Shared.Dialogs.MessageDialog.Show(null, "PCB Trace", "Something went wrong", "It has been logged.\n\n"+e.Exception.Message);
            }
            catch(System.Exception ex)
            {
                Serilog.Log.Error(ex, "The message about it could not be shown");
            }
            // Marks the exception handled so WPF does not terminate the application.
            e.Handled=true;
        }

        private static void OnDomainUnhandledException(object sender, System.UnhandledExceptionEventArgs e)
        {
            Serilog.Log.Fatal(e.ExceptionObject as System.Exception, "Unhandled exception on a background thread");
            // Flushes now because the process may terminate once this event returns.
            Serilog.Log.CloseAndFlush();
        }

        private static void OnUnobservedTaskException(object sender, System.Threading.Tasks.UnobservedTaskExceptionEventArgs e)
        {
            Serilog.Log.Error(e.Exception, "Unobserved task exception");
            // Marks the exception observed so it is not escalated further.
            e.SetObserved();
        }

        /// <summary>Identity of the tool.</summary>
        public static readonly ArchiveTools.Shared.Infrastructure.ToolIdentity Identity=new("PcbTrace", "PCB Trace", "pcbtrace", "solvonia-pcbtrace");

        public static PcbTrace.Infrastructure.AppSettings Settings {get; private set;}=new PcbTrace.Infrastructure.AppSettings();

        # region Easier access
        /// <summary>
        /// Edits go straight into Settings and reach disk only when SaveSettings is called.
        /// </summary>
        public static double BrushSize {get => Settings.BrushSize; set => Settings.BrushSize=value;}

        public static double EraserSize {get => Settings.EraserSize; set => Settings.EraserSize=value;}
        #endregion
        /// <summary>Light and dark colour resources.</summary>
        public static readonly (System.Uri light, System.Uri dark)[] ColourPairs=
        [
            (new System.Uri("pack://application:,,,/PcbTrace;component/Views/AppColors.Light.xaml"),
             new System.Uri("pack://application:,,,/PcbTrace;component/Views/AppColors.Dark.xaml")),
        ];
    }
}
