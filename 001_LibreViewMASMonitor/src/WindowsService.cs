/*
 * Hosts the LibreViewService WCF endpoint inside a Windows service, and also provides the
 * executable's entry point. Run interactively with a single -install or -uninstall argument, Main
 * invokes the installer; otherwise it hands control to the service controller, which then calls
 * OnStart and OnStop. OnStart opens a ServiceHost at the ServiceBaseUrl app setting. OnStop
 * releases mutexes through MutexHelper before closing that host. Logging is configured in code,
 * with Info and Error entries going to separate files that are archived daily.
 */
using System;
using System.Configuration;
using System.Configuration.Install;
using System.Reflection;
using System.ServiceModel;
using System.ServiceProcess;

using LibreViewMASMonitor.Helpers;

using NLog;
using NLog.Config;
using NLog.Targets;

namespace LibreViewMASMonitor
{
    internal class WindowsService : ServiceBase
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Stays null until OnStart assigns it; OnStop treats null as nothing to shut down and sets
        /// it back to null afterwards.
        /// </summary>
        public ServiceHost ServiceHost = null;

        public WindowsService()
        {
            ServiceName = "LibreViewMASMonitor";
        }

        /// <summary>
        /// This is the main entry point for the installed and running Windows service.
        /// The executable will be invoked by Windows with no parameters.
        /// However when the executable is run interactively for development, the arguments can contain -install or -uninstall.
        /// </summary>
        /// <param name="args"></param>
        public static void Main(string[] args)
        {
            SetUpLogging();

            // An interactive run never enters the service loop; with no arguments, several
            // arguments or any other single argument, Main returns without doing anything.
            if (Environment.UserInteractive)
            {
                if (args.Length != 1)
                {
                    return;
                }

                switch (args[0])
                {
                    case "-install":
                    {
                        ManagedInstallerClass.InstallHelper(new[] { Assembly.GetExecutingAssembly().Location });
                        break;
                    }
                    case "-uninstall":
                    {
                        // The "/u" switch makes the installer helper uninstall the same assembly
                        // instead of installing it.
                        ManagedInstallerClass.InstallHelper(new[] { "/u", Assembly.GetExecutingAssembly().Location });
                        break;
                    }
                }
            }
            else
            {
                Run(new WindowsService());
            }
        }

        protected override void OnStart(string[] args)
        {
            // Main has already configured logging in this process, so this call replaces it with
            // an equal configuration.
            SetUpLogging();

            // Closes any host left from an earlier start before a new one replaces it.
            ServiceHost?.Close();

            // new Uri throws if the setting is missing or is not an absolute URI, and the service
            // start then fails.
            Uri adr = new Uri(ConfigurationManager.AppSettings["ServiceBaseUrl"]);
            ServiceHost = new ServiceHost(typeof(LibreViewService), adr);

            ServiceHost.Open();
            Log.Info("LibreViewMASMonitor started successfully");
        }

        protected override void OnStop()
        {
            if (ServiceHost == null)
            {
                return;
            }

            try
            {
                // A failure here is only logged, so the host below is still closed.
                MutexHelper.ReleaseMutexes();
            }
            catch (Exception ex)
            {
                Log.Error("OnStop.ReleaseMutexesFailed");
                Log.Error($"Exception: {ex}");
            }

            ServiceHost.Close();
            ServiceHost = null;
        }

        private static void SetUpLogging()
        {
            // Backslashes become forward slashes to match the slash-joined suffixes, e.g.
            // C:\ProgramData becomes
            // C:/ProgramData/LibreViewDeviceDrivers/logs/LibreViewMASMonitor.
            string logPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)
                .Replace('\\', '/') + "/LibreViewDeviceDrivers/logs/LibreViewMASMonitor";

            LoggingConfiguration config = new LoggingConfiguration();

            // Archives roll over daily, take sequential two-digit numbers within a day, and are
            // capped at 30 files.
            FileTarget infoFileTarget = new FileTarget("infoFileTarget")
            {
                FileName = logPath + "/LibreViewMASMonitor.Info.log",
                Layout = @"${longdate}|${level:uppercase=true}|${callsite}|${logger:shortName=true}: ${message}",
                KeepFileOpen = false,
                ArchiveFileName = logPath + "/Info_${shortdate}.{##}.log",
                ArchiveNumbering = ArchiveNumberingMode.Sequence,
                ArchiveEvery = FileArchivePeriod.Day,
                MaxArchiveFiles = 30
            };
            config.AddTarget(infoFileTarget);

            FileTarget errorFileTarget = new FileTarget("errorFileTarget")
            {
                FileName = logPath + "/LibreViewMASMonitor.Exception.log",
                Layout =
                    @"${longdate}|${level:uppercase=true}|${callsite}|${logger:shortName=true}" +
                    @"${newline}Message: ${message}" +
                    @"${onexception:${newline}Exception\: ${exception:format=ToString}}" +
                    @"${newline}",
                KeepFileOpen = false,
                ArchiveFileName = logPath + "/Exception_${shortdate}.{##}.log",
                ArchiveNumbering = ArchiveNumberingMode.Sequence,
                ArchiveEvery = FileArchivePeriod.Day,
                MaxArchiveFiles = 30
            };
            config.AddTarget(errorFileTarget);

            // Each rule matches exactly one level, so Trace, Debug, Warn and Fatal entries are
            // written nowhere.
            config.AddRuleForOneLevel(LogLevel.Info, infoFileTarget);
            config.AddRuleForOneLevel(LogLevel.Error, errorFileTarget);

            LogManager.Configuration = config;
        }
    }
}
