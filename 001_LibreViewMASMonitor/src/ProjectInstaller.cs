/*
 * Registers the executable as an automatically starting Windows service named LibreViewMASMonitor,
 * running under LocalSystem.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace LibreViewMASMonitor
{
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        private ServiceProcessInstaller _process;
        private ServiceInstaller _service;

        public ProjectInstaller()
        {
            _process = new ServiceProcessInstaller
            {
                Account = ServiceAccount.LocalSystem
            };
            _service = new ServiceInstaller
            {
                ServiceName = "LibreViewMASMonitor",
                StartType = ServiceStartMode.Automatic
            };
            Installers.Add(_process);
            Installers.Add(_service);

            // Starts the service right after installation so it runs without waiting for a reboot;
            // the name used here must match the ServiceName that WindowsService sets.
            AfterInstall += (sender, args) => new ServiceController(_service.ServiceName).Start();
        }
    }
}
