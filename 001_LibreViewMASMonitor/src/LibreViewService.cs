/*
 * Stops the Windows services or processes that a client names in a JSON list, keeping only the
 * names a sanitizer lets through, and answers with a status model. StopServices and StopProcesses
 * share one Stop path that differs only in the sanitizer and in the function that stops one name.
 * Any exception on that path becomes an UnexpectedError response instead of reaching the caller.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.ServiceProcess;

using LibreViewMASMonitor.Models;
using LibreViewMASMonitor.Services;

using Newtonsoft.Json;

using NLog;

namespace LibreViewMASMonitor
{
    /// <summary>
    /// Stops the Cytebex software that a client names, as far as the allow-lists permit. Each
    /// request is a JSON array of CytebexSoftwareModel; its FriendlyName values are checked.
    /// </summary>
    public class LibreViewService : ILibreViewService
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// StopService matches on display name, so the names this sanitizer yields are compared
        /// with service display names.
        /// </summary>
        public LibreViewServiceResponseModel StopServices(string cytebexServicesString) =>
            Stop(cytebexServicesString, new ServicesNamesListSanitizer(), StopService);

        public LibreViewServiceResponseModel StopProcesses(string cytebexProcessesString) =>
            Stop(cytebexProcessesString, new ProcessesNamesListSanitizer(), StopProcess);

        /// <summary>
        /// stop is called once per allowed name and returns whether it stopped something; names it
        /// returns false for are left out of the stopped list.
        /// </summary>
        private static LibreViewServiceResponseModel Stop(string request, IListSanitizer<string> sanitizer,
            Func<string, bool> stop)
        {
            try
            {
                // A JSON null or malformed text throws here and is answered by the catch below.
                List<string> names = JsonConvert.DeserializeObject<List<CytebexSoftwareModel>>(request)
                    .Select(software => software.FriendlyName).ToList();
                // ToList forces every stop to run here, before logging. For example, if the
                // sanitizer keeps A and C from [A, B, C] and only C is running, stopped is [C].
                List<string> stopped = sanitizer.SanitizeList(names).Where(stop).ToList();

                Log.Info($"requested: {string.Join(", ", names)}; stopped: {string.Join(", ", stopped)}");

                // An empty request, a list the sanitizer empties, or nothing running all give
                // MASNotRunning.
                return stopped.Count > 0
                    ? new LibreViewServiceResponseModel(LibreViewServiceResponseModel.ServiceResponseCode.MASStopped,
                        $"Stopped: {string.Join(", ", stopped)}", null)
                    : new LibreViewServiceResponseModel(LibreViewServiceResponseModel.ServiceResponseCode.MASNotRunning,
                        "Nothing allowed was running", null);
            }
            catch (Exception ex)
            {
                Log.Error("LibreViewService.StopFailed");
                Log.Error($"Exception: {ex}");

                // Only the message goes back to the client; the full exception is in the log.
                return new LibreViewServiceResponseModel(LibreViewServiceResponseModel.ServiceResponseCode.UnexpectedError,
                    ex.Message, null);
            }
        }

        private static bool StopProcess(string processName)
        {
            Process[] processes = Process.GetProcessesByName(processName);
            foreach (Process process in processes)
            {
                process.Kill();
                // WaitForExit has no timeout, so this call returns only after each killed process
                // has exited.
                process.WaitForExit();
            }

            return processes.Length > 0;
        }

        /// <summary>
        /// The allow-list holds display names, so the service is found by its display name.
        /// </summary>
        private static bool StopService(string displayName)
        {
            ServiceController service = ServiceController.GetServices().FirstOrDefault(s => s.DisplayName == displayName);
            // A service that is missing, stopped or pending counts as not stopped.
            if (service == null || service.Status != ServiceControllerStatus.Running)
            {
                return false;
            }

            service.Stop();
            // After 30 seconds this throws, and Stop then answers UnexpectedError for the whole
            // request, without listing the names already stopped.
            service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
            return true;
        }
    }
}
