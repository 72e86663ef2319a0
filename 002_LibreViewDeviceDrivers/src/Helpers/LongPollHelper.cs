/*
 * Posts one status message, with the same text the websocket route sends, to the long-poll
 * endpoint as JSON.
 */
using System.Net;
using Newtonsoft.Json.Linq;

namespace LibreViewDeviceDrivers.Helpers
{
    internal static class LongPollHelper
    {
        private static readonly NLog.Logger Log = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// The signalrEndpoint that the messages are posted to.
        /// </summary>
        public static string Endpoint { get; set; }

        public static void SendMessage(IWebProxy proxy, string type, string client, string version, string clientPlatform,
            JObject payload = null)
        {
            string message = WebsocketHelper.CreateMessage(type, client, version, clientPlatform, payload);
            Log.Info($"long poll message: {message}");

            using (var webClient = new WebClient { Proxy = proxy })
            {
                webClient.Headers[HttpRequestHeader.ContentType] = "application/json";
                // Endpoint must be set before this call; LddManager.Main sets it from
                // signalrEndpoint. UploadString sends a POST and throws WebException if the
                // request fails.
                webClient.UploadString(Endpoint, message);
            }
        }
    }
}
