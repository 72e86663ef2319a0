/*
 * Runs the program end to end against a Roche cable. Each test writes a device list and a meter
 * dump into the gateway's folder, points the program at them through LDD_DEVICE_LIST and
 * ROCHE_METER_FILE, runs it, and then checks the exit code, the stored uploads and the status
 * lines the web side recorded. Reading unpacks an upload's DeviceData so the glucose entries can
 * be compared. The linked run uses a copy of the program whose search timeout is shortened to one
 * minute.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace LibreViewTests
{
    /// <summary>
    /// Finding a Roche cable and reading the meter on it, from the start to the upload.
    /// </summary>
    public class RocheTests
    {
        /// <summary>
        /// The single device-list entry, with its fields split by pipes; the Compact Plus test
        /// swaps its PID_2106 part for PID_083A and gets a different DeviceId.
        /// </summary>
        public const string RocheCable = @"USB\VID_173A&PID_2106\6&2A1B|Accu-Chek 360 cable|HID-compliant device";

        /// <summary>
        /// Header lines come first, then one record per line as value, date, time and a seven-digit
        /// flag field; only the first and fourth records should reach the upload.
        /// </summary>
        public const string AvivaMeter =
            "meter: Aviva\nmodel: 520\nserial: 52012345678\nunits: mg/dL\n" +
            "record: 123 2025-01-14 08:30 0000000\n" +
            "record: 95 2025-01-15 12:05 0000001\n" +
            "record: 140 2025-01-16 19:45 0000040\n" +
            "record: 88 2025-01-17 07:10 0000000\n";

        /// <summary>
        /// Decodes DeviceData from base64 to UTF-8 JSON. DateParseHandling.None keeps timeStamp as
        /// its original text; otherwise Json.NET would turn it into a DateTime, and the
        /// interpolated timeStamp would no longer print as "2025-01-14T08:30:00".
        /// </summary>
        private static JObject Reading(JObject upload) =>
            JObject.Load(new JsonTextReader(new StringReader(
                    Encoding.UTF8.GetString(Convert.FromBase64String((string)upload["DeviceData"]))))
                { DateParseHandling = DateParseHandling.None });

        [Fact]
        public void OneTimeRun_ReadsAnAvivaThroughTheCable()
        {
            using (var gateway = new TestGateway())
            {
                // The program's standard error is discarded here; the results are read from the
                // exit code, the uploads folder and the web side's messages.
                var (exitCode, _) = gateway.Run(gateway.Arguments("1-Time"),
                    ("LDD_DEVICE_LIST", gateway.WriteFile("devices.txt", RocheCable)),
                    ("ROCHE_METER_FILE", gateway.WriteFile("meter.txt", AvivaMeter)));

                Assert.Equal(0, exitCode);
                // Assert.Single fails unless exactly one upload file was stored, and returns that
                // file's JSON.
                JObject upload = Assert.Single(gateway.Uploads());
                Assert.Equal(80009, (int)upload["DeviceId"]);
                // The serial comes from the meter file's serial line and is carried into both the
                // upload envelope and the decoded header.
                Assert.Equal("52012345678", (string)upload["SerialNumber"]);
                JObject reading = Reading(upload);
                Assert.Equal("52012345678", (string)reading["header"]["device"]["uniqueIdentifier"]);
                // The control-solution record (flag 1) and the flagged one (4) are left out.
                Assert.Equal(new[] { "2025-01-14T08:30:00/123", "2025-01-17T07:10:00/88" },
                    reading["measurementLog"]["bloodGlucoseEntries"].Select(e => $"{e["timeStamp"]}/{e["valueInMgPerDl"]}"));
                // Message polls the web side's lines for about five seconds, 50 times at 100 ms,
                // so messages that arrive late are still found.
                Assert.NotNull(gateway.Message("websocket", "\"type\":\"KeepAlive\""));
                Assert.NotNull(gateway.Message("websocket", "\"status\":\"Success\""));
            }
        }

        [Fact]
        public void OneTimeRun_ReadsACompactPlusInMmolWithTheGroupsNextDriver()
        {
            using (var gateway = new TestGateway())
            {
                var (exitCode, _) = gateway.Run(gateway.Arguments("1-Time"),
                    ("LDD_DEVICE_LIST", gateway.WriteFile("devices.txt", RocheCable.Replace("PID_2106", "PID_083A"))),
                    ("ROCHE_METER_FILE", gateway.WriteFile("meter.txt",
                        "meter: Compact Plus\nmodel: 62\nserial: GCP2-0042\nunits: mmol/L\n" +
                        "record: 7.2 2025-02-01 08:00 0000\n" +
                        "record: 5.5 2025-02-02 09:30 8000\n" +
                        "record: 6.1 2025-02-03 21:15 0400\n")));

                Assert.Equal(0, exitCode);
                JObject upload = Assert.Single(gateway.Uploads());
                // The same cable with another PID gives a different DeviceId, which shows that
                // another driver made the reading.
                Assert.Equal(80011, (int)upload["DeviceId"]);
                // Each mmol/L value is multiplied by about 18 and rounded: 7.2 gives 129.6,
                // rounded to 130, and 6.1 gives 109.8, rounded to 110.
                Assert.Equal("GCP2-0042", (string)upload["SerialNumber"]);
                // 7.2 and 6.1 mmol/L in mg/dL; the control solution (80) is left out.
                Assert.Equal(new[] { 130, 110 },
                    Reading(upload)["measurementLog"]["bloodGlucoseEntries"].Select(e => (int)e["valueInMgPerDl"]));
            }
        }

        /// <summary>
        /// Both cases give exit code 8 and report the same BackgroundWorkerFailed error, whether no
        /// meter answers or the meter answers but a record can't be parsed.
        /// </summary>
        [Theory]
        // No meter on the cable: no driver reports a device.
        [InlineData(null)]
        // A record the Aviva driver can't read, after it has reported the meter: no driver succeeds.
        [InlineData("meter: Aviva\nmodel: 520\nserial: 52012345678\nunits: mg/dL\nrecord: 123 2025-01-14 08:30 00\n")]
        public void OneTimeRun_GivesUpAfterTheAttemptsWithoutUploading(string meter)
        {
            using (var gateway = new TestGateway())
            {
                // When there is no meter, the variable is set to an empty string rather than left
                // out, so a value inherited from the test's own environment can't reach the
                // program.
                var (exitCode, _) = gateway.Run(gateway.Arguments("1-Time"),
                    ("LDD_DEVICE_LIST", gateway.WriteFile("devices.txt", RocheCable)),
                    ("ROCHE_METER_FILE", meter == null ? "" : gateway.WriteFile("meter.txt", meter)));

                Assert.Equal(8, exitCode);
                Assert.Empty(gateway.Uploads());
                Assert.NotNull(gateway.Message("websocket", "\"error\":\"ThirdPartyDriver_DoWorkError.BackgroundWorkerFailed\""));
            }
        }

        [Fact]
        public void LinkedRun_SeesNoCable_KeepsTheChannelAliveAndReportsNoDeviceAfterTheTimeout()
        {
            using (var gateway = new TestGateway())
            {
                // This lowers DataExtractionTimeoutMinutes in a copied config from 5 to 1. With 5,
                // the search would outlast the 120-second wait in Run.
                gateway.UseSearchTimeout(1);

                var (exitCode, _) = gateway.Run(gateway.Arguments("Linked"),
                    ("LDD_DEVICE_LIST", gateway.WriteFile("devices.txt", RocheCable)),
                    ("ROCHE_METER_FILE", gateway.WriteFile("meter.txt", AvivaMeter)));

                // Exit code 9 goes with the DeviceNotFound status, and exit code 8 goes with a
                // driver failure.
                Assert.Equal(9, exitCode);
                Assert.Empty(gateway.Uploads());
                // The search sends a KeepAlive each minute while it finds nothing.
                Assert.NotNull(gateway.Message("websocket", "\"type\":\"KeepAlive\""));
                Assert.NotNull(gateway.Message("websocket", "\"status\":\"DeviceNotFound\""));
            }
        }
    }
}
