/*
 * Runs one reading session from the command line. It parses the packed launch arguments and sets
 * up the proxy and the status route to the web page, which is a websocket or long-poll POSTs. It
 * then either loads a payload file or searches for devices, asks the MAS monitor to free Cytebex
 * hardware, runs the drivers and waits for data. Finally it uploads the result with the user's
 * token. The static properties are shared state that Main fills before SendMessage,
 * HandleDeviceDriverError or Upload read them. A finished read is reported to the page as a
 * TakeReadingsResponse and returned as the exit code.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.ServiceModel;
using System.Threading;
using LibreViewDeviceDrivers.Configuration.CytebexSoftwareConfiguration;
using LibreViewDeviceDrivers.Helpers;
using LibreViewDeviceDrivers.Interfaces;
using LibreViewDeviceDrivers.LibreViewService;
using LibreViewDeviceDrivers.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WebSocketSharp;

namespace LibreViewDeviceDrivers.Managers
{
    /// <summary>
    /// The program's start: reads the launch arguments, opens the status channel to the web page,
    /// gets the device data and uploads it. The exit code is the TakeReadingsResponse of the run.
    /// </summary>
    internal sealed class LddManager
    {
        /// <summary>
        /// Chosen in Main: LongPoll only when forceLP is true.
        /// </summary>
        public enum WebsocketRouteEnum
        {
            Websocket,
            LongPoll
        }

        private static readonly NLog.Logger Log = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Lazy builds the one instance on first access to Instance, thread-safely.
        /// </summary>
        private static readonly Lazy<LddManager> Lazy = new Lazy<LddManager>(() => new LddManager());

        public static LddManager Instance
        {
            get { return Lazy.Value; }
        }

        /// <summary>
        /// True for a "1-Time" upload, which also looks for third-party cables and meters.
        /// </summary>
        public bool IsHcp { get; set; }

        /// <summary>
        /// These statics are set in Main and read by SendMessage, Upload and
        /// HandleDeviceDriverError.
        /// </summary>
        public static WebsocketRouteEnum WebsocketRoute { get; set; }
        public static WebSocket Ws { get; set; }
        public static IWebProxy Proxy { get; set; }
        public static string Client { get; set; }
        public static string Version { get; set; }
        public static string ClientPlatform { get; set; }

        /// <summary>
        /// All launch arguments arrive packed in args[0]; further entries are ignored.
        /// </summary>
        public static int Main(string[] args)
        {
            Dictionary<string, string> arguments;
            try
            {
                // An empty args array or unparsable argument text ends the run here with
                // UnexpectedError, and nothing is sent to the page because no route is open yet.
                arguments = ArgumentHelper.GetProcessedArguments(ArgumentHelper.GetArguments(args[0]));
            }
            catch (Exception ex)
            {
                Log.Error($"Main.ArgumentsFailed: {ex.Message}");
                return (int)TakeReadingsResponse.UnexpectedError;
            }

            try
            {
                // Argument gives null for a missing key, but the indexer lookups below throw, so
                // version, gatewayType and uploadType are required and their absence reaches the
                // catch.
                Client = Argument(arguments, "connectionId");
                Version = arguments["version"];
                ClientPlatform = arguments["gatewayType"];
                // Only the exact text "1-Time" sets IsHcp.
                Instance.IsHcp = arguments["uploadType"] == "1-Time";
                TestHelper.setDebugMode(IsTrue(arguments, "debug"));

                bool useProxy = IsTrue(arguments, "useProxy");
                bool useDefaultProxy = IsTrue(arguments, "useDefaultProxy");
                // useProxy false gives no proxy whatever useDefaultProxy says. With useProxy true,
                // useDefaultProxy chooses the system proxy; otherwise proxyAddress is required.
                Proxy = !useProxy ? null : useDefaultProxy ? WebRequest.DefaultWebProxy : new WebProxy(arguments["proxyAddress"]);

                WebsocketRoute = IsTrue(arguments, "forceLP") ? WebsocketRouteEnum.LongPoll : WebsocketRouteEnum.Websocket;
                // Set on both routes; it stays null when signalrEndpoint is absent.
                LongPollHelper.Endpoint = Argument(arguments, "signalrEndpoint");
                if (WebsocketRoute == WebsocketRouteEnum.Websocket)
                {
                    Ws = new WebSocket(Argument(arguments, "connectionEndpoint"));
                    // Only an explicit proxyAddress is applied to the websocket; with
                    // useDefaultProxy it gets none.
                    if (useProxy && !useDefaultProxy)
                        Ws.SetProxy(arguments["proxyAddress"], null, null);
                    Ws.Connect();
                }

                // A test argument sends the chosen test error to the page and exits with Success,
                // with no read or upload. Non-numeric text throws in int.Parse and reaches the
                // catch.
                string test = Argument(arguments, "test");
                if (test != null)
                {
                    if (WebsocketRoute == WebsocketRouteEnum.Websocket)
                        TestHelper.SendTestError(Ws, int.Parse(test));
                    else
                        TestHelper.SendTestError(Proxy, int.Parse(test));
                    return (int)TakeReadingsResponse.Success;
                }

                string payloadFile = Argument(arguments, "payloadFile");
                TakeReadingsResponse failure = TakeReadingsResponse.Success;
                // With payloadFile, the device search is skipped. The file's bytes are uploaded as
                // read data, with payloadType as the device id, payloadSN as the serial, no
                // timestamp discrepancy and an empty meter time.
                DeviceDataModel deviceData = payloadFile != null
                    ? new DeviceDataModel(File.ReadAllBytes(payloadFile), int.Parse(arguments["payloadType"]),
                        Argument(arguments, "payloadSN"), false, "")
                    : ReadDevice(out failure);
                // Only ReadDevice can give null here, and failure then says why.
                if (deviceData == null)
                    return Report(failure);

                return Report(Upload(deviceData, arguments, useProxy, useDefaultProxy));
            }
            catch (Exception ex)
            {
                Log.Error("Main.RunFailed");
                Log.Error($"Exception: {ex}");
                try
                {
                    // This send can fail too, for example when no websocket was opened. It is
                    // caught so that the UnexpectedError exit code still comes back.
                    SendMessage("GatewayError", new JObject { { "error", ex.Message } });
                }
                catch (Exception sendException)
                {
                    Log.Error($"Main.ReportFailed: {sendException.Message}");
                }

                return (int)TakeReadingsResponse.UnexpectedError;
            }
            finally
            {
                // Runs on every return of the try, the test and error paths included; on the
                // long-poll route Ws is null.
                Ws?.Close();
            }
        }

        /// <summary>
        /// Reports a driver error that needs the user, such as a MAS_ERROR, and ends the run.
        /// </summary>
        public static void HandleDeviceDriverError(Exception ex)
        {
            Log.Error("HandleDeviceDriverError.DeviceDriverErrorReceived");
            Log.Error($"Exception: {ex.Message}");

            SendMessage("GatewayError", new JObject { { "error", ex.Message } });
            Ws?.Close();
            // Environment.Exit ends the process without running Main's finally block, which is why
            // Ws is closed just above.
            Environment.Exit((int)TakeReadingsResponse.DeviceError);
        }

        /// <summary>
        /// Searches for the supported devices, runs their drivers and waits for the first device
        /// data until the search timeout runs out.
        /// </summary>
        private static DeviceDataModel ReadDevice(out TakeReadingsResponse failure)
        {
            PnpDeviceManager manager = PnpDeviceManager.Instance;
            // SupportedDevices is a comma list of integers; a missing setting or non-numeric entry
            // throws, and Main answers UnexpectedError.
            manager.SupportedDevices = ConfigurationManager.AppSettings["SupportedDevices"].Split(',').Select(int.Parse).ToArray();

            // The value returned here is the limit passed to Wait below, so search time and read
            // time share one budget.
            int timeoutRemaining = manager.SearchForDevices(int.Parse(ConfigurationManager.AppSettings["DataExtractionTimeoutMinutes"]));
            // failure is set before each return, and Main reads it only when null comes back:
            // DeviceNotFound for an empty list, DeviceError after drivers ran without data.
            failure = TakeReadingsResponse.DeviceNotFound;
            if (manager.DeviceList.Count == 0)
            {
                Log.Info("no device was found");
                return null;
            }

            StopCytebexSoftware(manager.DeviceList);

            using (var dataHasBeenSet = new ManualResetEventSlim())
            {
                // Subscribing before RunDeviceDrivers lets data set during the run still release
                // the wait.
                manager.DataHasBeenSet += (sender, e) => dataHasBeenSet.Set();
                manager.RunDeviceDrivers();
                // Wait returns false when the limit runs out. Either way, drivers still running
                // are cancelled, and DeviceData is returned only if the event fired.
                bool hasData = dataHasBeenSet.Wait(timeoutRemaining);
                manager.CancelRemainingDrivers();

                failure = TakeReadingsResponse.DeviceError;
                return hasData ? manager.DeviceData : null;
            }
        }

        /// <summary>
        /// Asks the MAS monitor to stop the Cytebex services and processes that hold the devices
        /// found, so that the Cytebex driver can have them. A monitor that can't be reached is
        /// logged, and the read goes on.
        /// </summary>
        private static void StopCytebexSoftware(List<PnpDeviceModel> devices)
        {
            // Types are compared as decimal text of the enum value, as in each entry's Devices
            // list; a device of type 5 matches Devices "3,5".
            List<string> deviceTypes = devices.Where(d => d.DeviceManufacturer == PnpDeviceManager.DeviceManufacturer.Cytebex)
                .Select(d => ((int)d.DeviceType).ToString()).ToList();
            if (deviceTypes.Count == 0)
                return;

            // Keeps only software tied to a found device and sends just Name and FriendlyName. If
            // nothing matches, "[]" is sent and the monitor answers MASNotRunning.
            string Request(List<CytebexSoftwareModel> software) => JsonConvert.SerializeObject(software
                .Where(s => s.Devices != null && s.Devices.Split(',').Intersect(deviceTypes).Any())
                .Select(s => new { s.Name, s.FriendlyName }));

            try
            {
                // The endpoint comes from the "LibreViewService" client entry in the configuration
                // file.
                using (var factory = new ChannelFactory<ILibreViewService>("LibreViewService"))
                {
                    ILibreViewService service = factory.CreateChannel();
                    var response = service.StopServices(Request(CytebexSoftwareFactory.GetCytebexServices()));
                    Log.Info($"StopServices: {response.Status}: {response.Message}");
                    // Services are asked first, then processes, on the same channel.
                    response = service.StopProcesses(Request(CytebexSoftwareFactory.GetCytebexProcesses()));
                    Log.Info($"StopProcesses: {response.Status}: {response.Message}");
                }
            }
            catch (Exception ex)
            {
                Log.Error("StopCytebexSoftware.MasMonitorFailed");
                Log.Error($"Exception: {ex}");
            }
        }

        private static TakeReadingsResponse Upload(DeviceDataModel deviceData, Dictionary<string, string> arguments,
            bool useProxy, bool useDefaultProxy)
        {
            // Both DeviceDataModel forms are copied; fields a form does not set keep their
            // defaults (null or 0).
            var payload = new StoreUploadPayloadModel
            {
                GatewayType = ClientPlatform,
                SerialNumber = deviceData.SerialNumber,
                DeviceId = deviceData.DeviceId,
                DriverInternalDeviceId = deviceData.DriverInternalDeviceId,
                DriverVariableKey = deviceData.DriverVariableKey,
                EstimatedMeterTime = deviceData.EstimatedMeterTime,
                DataExtractionTimestamp = deviceData.DataExtractionTimestamp,
                TimestampDiscrepancy = deviceData.TimestampDiscrepancy,
                Diagnostics = new DiagnosticsModel
                {
                    ApplicationVersion = Version,
                    DataExtractionTime = PnpDeviceManager.Instance.DataExtractionTime,
                    InstallType = arguments["installType"],
                    IsOperatingSystem64Bit = Environment.Is64BitOperatingSystem,
                    OperatingSystem = Environment.OSVersion.ToString(),
                    UseDefaultProxy = useDefaultProxy,
                    UseProxy = useProxy
                },
                DeviceData = deviceData.Data
            };

            try
            {
                // A null Proxy means the request goes out without a proxy.
                using (var webClient = new WebClient { Proxy = Proxy })
                {
                    webClient.Headers[HttpRequestHeader.ContentType] = "application/json";
                    webClient.Headers[HttpRequestHeader.Authorization] = "Bearer " + Argument(arguments, "userToken");
                    // The payload is POSTed to servicesEndpoint; an error status throws
                    // WebException. Other exceptions reach Main's catch.
                    webClient.UploadString(Argument(arguments, "servicesEndpoint"), JsonConvert.SerializeObject(payload));
                }

                return TakeReadingsResponse.Success;
            }
            catch (WebException ex)
            {
                Log.Error("Upload.Failed");
                Log.Error($"Exception: {ex}");

                // No HTTP response (connection, DNS or proxy failure) gives NetworkException; 401
                // gives InvalidUploadToken; any other status gives DataUploadFailed.
                var response = ex.Response as HttpWebResponse;
                if (response == null)
                    return TakeReadingsResponse.NetworkException;
                return response.StatusCode == HttpStatusCode.Unauthorized
                    ? TakeReadingsResponse.InvalidUploadToken
                    : TakeReadingsResponse.DataUploadFailed;
            }
        }

        /// <summary>
        /// Tells the web page how the run ended; the exit code says the same.
        /// </summary>
        private static int Report(TakeReadingsResponse response)
        {
            Log.Info($"TakeReadingsResponse: {response}");
            // The status is sent as the enum name, such as "DeviceNotFound", and its number
            // becomes the exit code. If the send throws, Main's catch returns UnexpectedError
            // instead.
            SendMessage("TakeReadingsResponse", new JObject { { "status", response.ToString() } });
            return (int)response;
        }

        private static void SendMessage(string type, JObject payload)
        {
            // Both transports get the same text from WebsocketHelper.CreateMessage.
            if (WebsocketRoute == WebsocketRouteEnum.Websocket)
                WebsocketHelper.SendMessage(Ws, type, Client, Version, ClientPlatform, payload);
            else
                LongPollHelper.SendMessage(Proxy, type, Client, Version, ClientPlatform, payload);
        }

        /// <summary>
        /// Optional arguments read as null rather than throwing.
        /// </summary>
        private static string Argument(Dictionary<string, string> arguments, string key) =>
            arguments.TryGetValue(key, out string value) ? value : null;

        /// <summary>
        /// Case-insensitive: "True" and "true" count, while "1", "yes", a missing key or null are
        /// false.
        /// </summary>
        private static bool IsTrue(Dictionary<string, string> arguments, string key) =>
            bool.TryParse(Argument(arguments, key), out bool value) && value;
    }
}
