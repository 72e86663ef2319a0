/*
 * Calls LibreViewService's StopProcesses and StopServices directly with the JSON they take, an
 * array of Name/FriendlyName objects, and checks the status, message and result of each response,
 * then checks the two name sanitizers. The processes to stop are copies of /bin/sleep started
 * under a chosen file name, and each test kills its own copy in finally if it is still running.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

using LibreViewMASMonitor;
using LibreViewMASMonitor.Models;
using LibreViewMASMonitor.Services;

using Xunit;

using Code = LibreViewMASMonitor.Models.LibreViewServiceResponseModel.ServiceResponseCode;

namespace LibreViewTests
{
    public class MasMonitorTests
    {
        /// <summary>Starts a copy of sleep under the given process name.</summary>
        internal static Process StartNamed(string name)
        {
            // A new GUID folder lets the file carry the exact name without clashing with another
            // copy.
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.Copy("/bin/sleep", path);
            // Sixty seconds is long enough to outlast a test if nothing stops it.
            return Process.Start(path, "60");
        }

        /// <summary>
        /// Builds a one-entry array in which Name gets .exe appended and FriendlyName is the bare
        /// name.
        /// </summary>
        private static string Request(string friendlyName) =>
            $"[{{\"Name\":\"{friendlyName}.exe\",\"FriendlyName\":\"{friendlyName}\"}}]";

        [Fact]
        public void StopProcesses_KillsAnAllowedProcess()
        {
            Process process = StartNamed("adcmald");
            try
            {
                LibreViewServiceResponseModel response = new LibreViewService().StopProcesses(Request("adcmald"));

                // The process must exit within 5 seconds of the MASStopped answer.
                Assert.Equal(Code.MASStopped, response.Status);
                Assert.True(process.WaitForExit(5000));
            }
            finally
            {
                if (!process.HasExited) process.Kill();
            }
        }

        [Fact]
        public void StopProcesses_LeavesAProcessOffTheList()
        {
            Process process = StartNamed("notonthelist");
            try
            {
                LibreViewServiceResponseModel response = new LibreViewService().StopProcesses(Request("notonthelist"));

                // A name off the list is answered with MASNotRunning, and the process keeps
                // running.
                Assert.Equal(Code.MASNotRunning, response.Status);
                Assert.False(process.HasExited);
            }
            finally
            {
                process.Kill();
            }
        }

        [Fact]
        public void StopServices_AnswersWithTheErrorOfThisMachinesServiceController()
        {
            LibreViewServiceResponseModel response = new LibreViewService().StopServices(Request("Meter Abstraction Server"));

            // Mono does not implement ServiceController, so the step throws and the answer says so.
            Assert.Equal(Code.UnexpectedError, response.Status);
            Assert.Contains("not implemented", response.Message);
        }

        [Fact]
        public void MalformedRequest_IsAnUnexpectedError()
        {
            // A bare string instead of a JSON array gives UnexpectedError and no Result.
            LibreViewServiceResponseModel response = new LibreViewService().StopProcesses("adcmald");

            Assert.Equal(Code.UnexpectedError, response.Status);
            Assert.Null(response.Result);
        }

        [Fact]
        public void Sanitizers_KeepOnlyExactValues()
        {
            // Only exact, case-sensitive matches survive, so upper-case and .exe forms are
            // dropped, and the input order is kept.
            Assert.Equal(new List<string> { "adcmald", "FreeStyle Libre" },
                new ProcessesNamesListSanitizer().SanitizeList(
                    new List<string> { "adcmald", "ADCMALD", "adcmald.exe", "FreeStyle Libre.exe", "FreeStyle Libre" }));

            Assert.Equal(new List<string> { "Meter Abstraction Server" },
                new ServicesNamesListSanitizer().SanitizeList(
                    new List<string> { "adcmald", "meter abstraction server", "Meter Abstraction Server" }));
        }
    }
}
