/*
 * Sets up application-wide logging for the WPF app. log4net is configured from the XML config and
 * watched for changes. Both unhandled-exception sources are routed to the error log, and a
 * command-line switch can lower the log threshold to Debug. Startup and exit are logged, along
 * with a one-off summary of version, working directory, OS and runtime.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows;
using Creative.MinecraftScan.Utils;
using GalaSoft.MvvmLight.Threading;
using log4net;

[assembly: log4net.Config.XmlConfigurator(Watch = true)]

namespace Creative.MinecraftScan
{
    public partial class App
    {
        private static readonly ILog Logger =
            LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        static App()
        {
            DispatcherHelper.Initialize();
        }

        public App()
        {
            DispatcherHelper.Initialize();

            // Both sources are hooked: the AppDomain event sees exceptions from any thread, the
            // dispatcher event only those raised on the UI thread.
            AppDomain.CurrentDomain.UnhandledException += AppCurrentDomainOnUnhandledException;
            Current.DispatcherUnhandledException += CurDispatcherOnUnhandledException;

            // debugMode only decides whether this class's logger and the root logger are raised to
            // Debug; RaiseConfigurationChanged then tells the repository's listeners about the
            // change.
            var debugMode = false;

            // Check whether we are in debug mode.
            var args = Environment.GetCommandLineArgs();
            // Matching uses EndsWith, so any argument whose ending equals
            // Constants.DebugCommandParam turns debug mode on, the executable path entry included.
            if (args.Any(_ => _.EndsWith(Constants.DebugCommandParam)))
            {
                Logger.Info("Select debug mode on startup");
                debugMode = true;
            }

            // Change debug level if enabled
            if (debugMode)
            {
                ((log4net.Repository.Hierarchy.Logger)Logger.Logger).Level = log4net.Core.Level.Debug;
                ((log4net.Repository.Hierarchy.Hierarchy)log4net.LogManager.GetRepository()).Root.Level = log4net.Core.Level.Debug;
                ((log4net.Repository.Hierarchy.Hierarchy)log4net.LogManager.GetRepository()).RaiseConfigurationChanged(EventArgs.Empty);
            }
        }

        private void CurDispatcherOnUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            // Handled is never set, so WPF's usual handling of the exception still follows after
            // it is logged.
            Logger.Error($"Unhandled exception has occurred in current dispatcher, exception is {e?.Exception}");
        }

        private void AppCurrentDomainOnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Logger.Error($"Unhandled exception has occurred in app current domain, exception is {e?.ExceptionObject}");
        }

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            Logger.Info("Application_Startup");
            Logger.Info($"Application and system info is: {GetSystemInfo()}");
        }

        private void Application_Exit(object sender, ExitEventArgs e)
        {
            Logger.Info("Application_Exit");
        }

        private static string GetSystemInfo()
        {
            StringBuilder sys = new StringBuilder();
            // Every entry but the last ends in a comma and newline, so the summary spans five
            // lines; the directory shown is the process's current working directory, not
            // necessarily the assembly's folder.
            return sys
                .Append($"App version is {Assembly.GetExecutingAssembly().GetName().Version}, \n")
                .Append($"App directory is {Environment.CurrentDirectory}, \n")
                .Append($"OS version is {Environment.OSVersion}, \n")
                .Append($"Is 64 bit OS? {Environment.Is64BitOperatingSystem}, \n")
                .Append($".Net version is {Environment.Version}")
                .ToString();
        }
    }
}
