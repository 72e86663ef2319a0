/*
 * Builds simulated gateway error messages for testing and sends them over either a WebSocket or a
 * long-poll proxy connection. Both SendTestError overloads turn an integer test option into an
 * error name through checkError, put it in a JSON object under "error", and send it as a
 * "GatewayError" message with "testingLDD" in the three remaining string arguments. A static debug
 * flag is kept separately and is read and written only through its getter and setter.
 */
using Newtonsoft.Json.Linq;
using System.Net;
using WebSocketSharp;
namespace LibreViewDeviceDrivers.Helpers
{
    internal static class TestHelper
    {
        /// <summary>
        /// One flag shared by the whole process; it stays false until setDebugMode is called.
        /// </summary>
        private static bool debug = false;

        public static bool isDebugMode()
        {
            return debug;
        }

        public static void setDebugMode(bool d)
        {
            debug = d;
        }

        public static void SendTestError(WebSocket ws, int testOption)
        {
            // Unknown options are not rejected: they become an INVALID_TEST_ERROR name that is
            // still sent.
            string testError = checkError(testOption);
            JObject payload = new JObject
            {
                { "error", testError }
            };
            WebsocketHelper.SendMessage(ws, "GatewayError", "testingLDD", "testingLDD", "testingLDD", payload);
        }

        public static void SendTestError(IWebProxy proxy, int testOption)
        {
            string testError = checkError(testOption);
            JObject payload = new JObject
            {
                { "error", testError }
            };
            LongPollHelper.SendMessage(proxy, "GatewayError", "testingLDD", "testingLDD", "testingLDD", payload);
        }

        /// <summary>
        /// Codes with no case fall to the default, so -13 to -17, 1002 to 1004 and 1009 all give
        /// the invalid form; codes 1010 and 1011 give the same names as -7 and -18.
        /// </summary>
        private static string checkError(int errorCode)
        {
            string testError;
            switch (errorCode)
            {
                case -1: testError = "MAS_ERROR_READ_FAILED"; break;
                case -2: testError = "MAS_ERROR_WRITE_FAILED"; break;
                case -3: testError = "MAS_ERROR_VALIDATION_FAILED"; break;
                case -4: testError = "MAS_ERROR_API"; break;
                case -5: testError = "MAS_ERROR_COMMAND_FAILED"; break;
                case -6: testError = "MAS_ERROR_COMPRESSION"; break;
                case -7: testError = "MAS_ERROR_DATA_CRC"; break;
                case -8: testError = "MAS_ERROR_AUTHENTICATION"; break;
                case -9: testError = "MAS_ERROR_LINK"; break;
                case -10: testError = "MAS_ERROR_READ_TIMEOUT"; break;
                case -11: testError = "MAS_ERROR_INVALID_DEVICE_DATE"; break;
                case -12: testError = "MAS_ERROR_DEVICE_LOCKED"; break;
                case -18: testError = "MAS_ERROR_READ_COMM"; break;
                case 1000: testError = "DEFAULT_ERROR"; break;
                case 1001: testError = "AA_SHUTDOWN_FAILED"; break;
                case 1005: testError = "STOREUPLOAD_FAILED"; break;
                case 1006: testError = "UPLOAD_FAILED"; break;
                case 1007: testError = "MATCHSERIAL_FAILED"; break;
                case 1008: testError = "CREATEPATIENT_FAILED"; break;
                case 1010: testError = "MAS_ERROR_DATA_CRC"; break;
                case 1011: testError = "MAS_ERROR_READ_COMM"; break;
                // The code is kept in the text, so 1009 yields "INVALID_TEST_ERROR: 1009".
                default: testError = $"INVALID_TEST_ERROR: {errorCode}"; break;
            }

            return testError;
        }
    }
}
