/*
 * Runs Cytebex device reads both end to end through the gateway and in this process. The
 * end-to-end tests write a one-line device file for LDD_DEVICE_LIST, which
 * ManagementObjectSearcher.Get reads as DeviceID|Name|Description, and a reading file for
 * CYTEBEX_READING_FILE, then check the exit code, the stored uploads and the printed websocket
 * messages. The in-process tests set the same reading variable on this process and call
 * CytebexDriverHelper.ExtractData directly. Environment variables are process-wide, so each
 * in-process test overwrites what the one before it set.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using LibreViewDeviceDrivers.Helpers;
using LibreViewDeviceDrivers.Managers;
using LibreViewDeviceDrivers.Models;
using Newtonsoft.Json.Linq;
using Xunit;

namespace LibreViewTests
{
    /// <summary>
    /// Reading Cytebex devices through the reader libraries' stand-in. The tests of this class run one
    /// at a time: one starts the MAS monitor, and the others set the reader's environment.
    /// </summary>
    public class CytebexTests
    {
        /// <summary>
        /// The Neo test swaps the PID part of this DeviceID to get another device type from the
        /// same line.
        /// </summary>
        private const string LibreDevice = @"USB\VID_1A61&PID_3650\A|FreeStyle Libre|USB Input Device";

        /// <summary>
        /// The MAS monitor under mono-service, at the ServiceBaseUrl of its App.config.
        /// </summary>
        private static Process StartMasMonitor()
        {
            // Each start gets its own lock file under a new GUID, so no two runs share one.
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            Process monitor = Process.Start(new ProcessStartInfo("mono-service",
                $"--no-daemon -l:{Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".lock")} -d:{folder} LibreViewMASMonitor.exe")
            {
                UseShellExecute = false
            });
            // Polls port 8733 every 100 ms for about 10 seconds at most; a successful connect
            // means the monitor is listening. If it never answers, the process is still returned
            // and the test fails later rather than here.
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    using (new TcpClient("localhost", 8733))
                        return monitor;
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }

            return monitor;
        }

        [Fact]
        public void LibreRead_StopsTheSoftwareThroughTheMonitor_AndUploadsTheRawReading()
        {
            using (var gateway = new TestGateway())
            {
                Process monitor = StartMasMonitor();
                // This named process is the one the run must get stopped, as the WaitForExit below
                // checks.
                Process software = MasMonitorTests.StartNamed("adcmald");
                try
                {
                    byte[] reading = { 0x52, 0x61, 0x77, 0x00, 0xFF, 0x10 };
                    string readingFile = Path.Combine(gateway.Folder, "reading.bin");
                    File.WriteAllBytes(readingFile, reading);

                    // Each pair is set in the gateway's environment: one Libre in the device list,
                    // and the raw bytes as its reading.
                    var (exitCode, _) = gateway.Run(gateway.Arguments("Linked", "debug:true"),
                        ("LDD_DEVICE_LIST", gateway.WriteFile("devices.txt", LibreDevice)),
                        ("CYTEBEX_READING_FILE", readingFile));

                    Assert.Equal(0, exitCode);
                    Assert.True(software.WaitForExit(5000), "adcmald was not stopped");

                    // Assert.Single fails on no upload as well as on more than one.
                    JObject upload = Assert.Single(gateway.Uploads());
                    Assert.Equal(1, (int)upload["DriverInternalDeviceId"]);
                    Assert.NotNull((string)upload["DataExtractionTimestamp"]);
                    // The reader hands the reading on XORed with the session key, which the upload carries.
                    byte[] key = Convert.FromBase64String((string)upload["DriverVariableKey"]);
                    Assert.Equal(16, key.Length);
                    // Undoes the XOR byte by byte with key[i % 16]; a 6-byte reading therefore
                    // uses only key[0] to key[5].
                    Assert.Equal(reading, Convert.FromBase64String((string)upload["DeviceData"]).Select((b, i) => (byte)(b ^ key[i % 16])));

                    // Besides the stop, the run must leave a StartMAS entry in this log.
                    Assert.Contains("StartMAS", File.ReadAllText(Path.Combine(gateway.Folder, "LibreViewDeviceDrivers/logs/uMasLog.info.log")));
                }
                finally
                {
                    // Cleanup runs even after a failed assert; the monitor gets SIGTERM instead of
                    // Kill, and the test waits at most 10 seconds for it to exit.
                    if (!software.HasExited) software.Kill();
                    Process.Start("kill", $"-TERM {monitor.Id}").WaitForExit();
                    monitor.WaitForExit(10000);
                }
            }
        }

        [Fact]
        public void NeoRead_TakesItsIdFromTheModelName_AndFlagsTheMetersClock()
        {
            using (var gateway = new TestGateway())
            {
                // On a machine whose culture has another calendar, the times are still read as en-US.
                var (exitCode, _) = gateway.Run(gateway.Arguments("Linked"),
                    ("LANG", "th_TH.UTF-8"),
                    ("LDD_DEVICE_LIST", gateway.WriteFile("devices.txt", LibreDevice.Replace("PID_3650", "PID_3850"))),
                    ("CYTEBEX_READING_FILE", gateway.WriteFile("reading.json",
                        "{\"header\":{\"device\":{\"modelName\":\"FreeStyleInsulinX\",\"uniqueIdentifier\":\"NEO-7\"}}," +
                        "\"deviceSettings\":{\"meterTimestamp\":\"2025-01-01 22:05:00\"}}")));

                Assert.Equal(0, exitCode);
                JObject upload = Assert.Single(gateway.Uploads());
                // The device id follows the model name in the reading's header, not the PID in the
                // device list.
                Assert.Equal(40029, (int)upload["DeviceId"]);
                Assert.Equal("NEO-7", (string)upload["SerialNumber"]);
                // The 22:05 meter clock lies far from the current time, so it is flagged and shown
                // in en-US form as 10:05 PM.
                Assert.True((bool)upload["TimestampDiscrepancy"]);
                Assert.Equal("01 Jan 2025 10:05 PM", (string)upload["EstimatedMeterTime"]);
                string reading = Encoding.UTF8.GetString(Convert.FromBase64String((string)upload["DeviceData"]));
                // Under the th_TH culture's Buddhist calendar the year would run 543 ahead, so
                // matching DateTime.Now.Year shows the timestamp was written with the Gregorian
                // calendar.
                Assert.Equal(DateTime.Now.Year, ((DateTime)JObject.Parse(reading)["deviceSettings"]["timestamp"]).Year);
            }
        }

        [Fact]
        public void ReaderError_EndsTheRunWithAGatewayError()
        {
            using (var gateway = new TestGateway())
            {
                var (exitCode, _) = gateway.Run(gateway.Arguments("Linked"),
                    ("LDD_DEVICE_LIST", gateway.WriteFile("devices.txt", LibreDevice)),
                    ("CYTEBEX_READING_FILE", gateway.WriteFile("reading.txt", "error: -7")));

                // A reader error ends the run with exit code 8 and no upload; the two fragments
                // are matched separately within the one GatewayError message.
                Assert.Equal(8, exitCode);
                Assert.Empty(gateway.Uploads());
                Assert.NotNull(gateway.Message("websocket", "{\"type\":\"GatewayError\",\"client\":\"C1\""));
                Assert.NotNull(gateway.Message("websocket", "\"error\":\"MAS_ERROR_DATA_CRC\""));
            }
        }

        /// <summary>
        /// Points this process at the reading, turns debug mode off and runs ExtractData on a
        /// device built from the type alone, with fixed strings for the rest.
        /// </summary>
        private static DataExtractionResultModel Extract(PnpDeviceManager.DeviceType deviceType, string reading)
        {
            Environment.SetEnvironmentVariable("CYTEBEX_READING_FILE", DeviceSearchTests.TempFile(reading));
            TestHelper.setDebugMode(false);
            return CytebexDriverHelper.ExtractData(new PnpDeviceModel(deviceType, "device", "", "", "", ""));
        }

        /// <summary>
        /// A null meterTimestamp leaves deviceSettings empty, so the meter clock is missing, not
        /// null.
        /// </summary>
        private static string Json(string modelName, string meterTimestamp) =>
            new JObject
            {
                { "header", new JObject { { "device", new JObject { { "modelName", modelName }, { "uniqueIdentifier", "U1" } } } } },
                { "deviceSettings", meterTimestamp == null ? new JObject() : new JObject { { "meterTimestamp", meterTimestamp } } }
            }.ToString();

        [Fact]
        public void ExtractData_JsonRules()
        {
            // The first listed name found wins, so a FreedomLite is taken for a Freedom.
            Assert.Equal(40023, Extract(PnpDeviceManager.DeviceType.Neo, Json("FreeStyleFreedomLite", null)).DeviceData.DeviceId);
            // An unknown model keeps the device's id; no model name at all gives -1.
            Assert.Equal(40030, Extract(PnpDeviceManager.DeviceType.Neo, Json("Neo", null)).DeviceData.DeviceId);
            Assert.Equal(-1, Extract(PnpDeviceManager.DeviceType.LibrePro, "{\"header\":{\"device\":{}}}").DeviceData.DeviceId);

            // A meter clock within 10 minutes is no discrepancy, and neither is a missing one.
            DeviceDataModel onTime = Extract(PnpDeviceManager.DeviceType.LibrePro,
                Json("LibrePro", DateTime.Now.AddMinutes(-9).ToString("yyyy-MM-dd HH:mm:ss"))).DeviceData;
            // Nine minutes back lies inside the window, so no estimated meter time is set either.
            Assert.False(onTime.TimestampDiscrepancy);
            Assert.Null(onTime.EstimatedMeterTime);
            Assert.False(Extract(PnpDeviceManager.DeviceType.LibrePro, Json("LibrePro", null)).DeviceData.TimestampDiscrepancy);

            // A read with no payload gives no result.
            DataExtractionResultModel empty = Extract(PnpDeviceManager.DeviceType.Fsi, "");
            // An empty reading fails quietly, with Result false and no Exception, unlike the error
            // readings below.
            Assert.False(empty.Result);
            Assert.Null(empty.Exception);
        }

        /// <summary>
        /// Negative and positive codes both come back as names; 7 gives the unexpected-error name.
        /// </summary>
        [Theory]
        [InlineData("error: -18", "MAS_ERROR_READ_COMM")]
        [InlineData("error: 7", "MAS_ERROR_UNEXPECTED_ERROR")]
        public void ExtractData_NamesTheReadersErrorCodes(string reading, string name)
        {
            DataExtractionResultModel result = Extract(PnpDeviceManager.DeviceType.Libre, reading);

            Assert.False(result.Result);
            // The error name travels as the Exception's Message.
            Assert.Equal(name, result.Exception.Message);
        }
    }
}
