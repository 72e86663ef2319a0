/*
 * Checks the program's start-up paths that need no meter: rejected launch arguments, uploading a
 * stored payload file, a refused token, failed uploads, and the test option. Each run gets one
 * comma-separated argument string built by the gateway, plus optional extra key:value pairs. The
 * status is read from the websocket route by default, or from the long-poll route when
 * forceLP:true is given.
 */
using System;
using System.IO;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace LibreViewTests
{
    /// <summary>
    /// The device-driver program's start: launch arguments, status channel and upload.
    /// </summary>
    public class StartTests
    {
        [Fact]
        public void BadLaunchArguments_AreReportedWithTheirErrorCode()
        {
            using (var gateway = new TestGateway())
            {
                // "Weekly" is not an upload type the program accepts; the error name is read from
                // standard error.
                var (exitCode, errors) = gateway.Run(gateway.Arguments("Weekly"));
                Assert.Equal(100, exitCode);
                Assert.Contains("GetProcessedArgumentsError.InvalidUploadType", errors);

                (exitCode, errors) = gateway.Run(gateway.Arguments("Linked", "debug"));
                Assert.Equal(100, exitCode);
                Assert.Contains("GetProcessedArgumentsError.ArgumentMalformed", errors);
            }
        }

        [Fact]
        public void PayloadFile_IsUploadedAndTheOutcomeReportedOverTheWebsocket()
        {
            using (var gateway = new TestGateway())
            {
                string payload = gateway.WriteFile("payload.bin", "stored reading");

                // With payloadFile, the program uploads the file's bytes as they are: DeviceId is
                // taken from payloadType and SerialNumber from payloadSN.
                var (exitCode, _) = gateway.Run(gateway.Arguments("Linked",
                    $"payloadFile:{payload},payloadType:40026,payloadSN:SN-1"));

                Assert.Equal(0, exitCode);
                JObject upload = Assert.Single(gateway.Uploads());
                Assert.Equal("stored reading", Encoding.UTF8.GetString(Convert.FromBase64String((string)upload["DeviceData"])));
                Assert.Equal("SN-1", (string)upload["SerialNumber"]);
                Assert.Equal(40026, (int)upload["DeviceId"]);
                Assert.Equal("PC.1.0.0", (string)upload["GatewayType"]);
                Assert.Equal("1.0.0", (string)upload["Diagnostics"]["ApplicationVersion"]);
                Assert.Equal("exe", (string)upload["Diagnostics"]["InstallType"]);
                Assert.NotNull(gateway.Message("websocket", "\"status\":\"Success\""));
            }
        }

        [Fact]
        public void RefusedToken_IsInvalidUploadTokenOverTheLongPoll()
        {
            using (var gateway = new TestGateway())
            {
                string payload = gateway.WriteFile("payload.bin", "stored reading");

                // Replacing the token changes only the userToken argument; the web side was
                // created with the real token, so it refuses the upload.
                var (exitCode, _) = gateway.Run(gateway.Arguments("Linked",
                    $"payloadFile:{payload},payloadType:40026,payloadSN:SN-1,forceLP:true").Replace(TestGateway.Token, "WRONG"));

                Assert.Equal(12, exitCode);
                Assert.Empty(gateway.Uploads());
                Assert.NotNull(gateway.Message("longpoll", "\"status\":\"InvalidUploadToken\""));
                // An empty text matches any websocket line, so this passes only if nothing at all
                // arrived on that route within about five seconds.
                Assert.Null(gateway.Message("websocket", ""));
            }
        }

        [Fact]
        public void UploadFailures_MapToTheirResponses()
        {
            using (var gateway = new TestGateway())
            {
                // Built once, then edited for each run. Only servicesEndpoint contains "/upload",
                // so each edit changes just the upload address.
                string arguments = gateway.Arguments("Linked",
                    $"payloadFile:{gateway.WriteFile("payload.bin", "x")},payloadType:40026,payloadSN:SN-1");

                // The web side answers 404 here: the upload failed.
                Assert.Equal(13, gateway.Run(arguments.Replace("/upload", "/elsewhere")).ExitCode);
                // The websocket endpoint keeps the gateway's port, so the failure status still
                // reaches the web side.
                Assert.NotNull(gateway.Message("websocket", "\"status\":\"DataUploadFailed\""));

                // Nothing listens on port 1: no network.
                Assert.Equal(1, gateway.Run(arguments.Replace($"{gateway.Port}/upload", "1/upload")).ExitCode);
                Assert.NotNull(gateway.Message("websocket", "\"status\":\"NetworkException\""));
            }
        }

        [Fact]
        public void TestOption_SendsItsTestErrorAndEnds()
        {
            using (var gateway = new TestGateway())
            {
                // The test option makes the program report the named error and stop without
                // reading a device; the exit code is still 0.
                Assert.Equal(0, gateway.Run(gateway.Arguments("Linked", "test:-7")).ExitCode);
                Assert.NotNull(gateway.Message("websocket", "\"error\":\"MAS_ERROR_DATA_CRC\""));

                Assert.Equal(0, gateway.Run(gateway.Arguments("Linked", "test:1003,forceLP:true")).ExitCode);
                Assert.NotNull(gateway.Message("longpoll", "\"error\":\"INVALID_TEST_ERROR: 1003\""));
                // Uploads reads the whole folder, so this confirms that neither test run uploaded
                // anything.
                Assert.Empty(gateway.Uploads());
            }
        }
    }
}
