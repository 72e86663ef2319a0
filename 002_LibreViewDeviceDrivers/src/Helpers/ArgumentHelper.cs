/*
 * Turns a comma-separated command string into a keyed argument dictionary, then adds values read
 * from the application config. GetArguments splits the raw string, and its result feeds
 * GetProcessedArguments. That method expects the upload type first and "key:value" pairs after it.
 * A bad upload type, a malformed pair, or a missing AppVersion or GatewayType setting ends the
 * call with an exception, while missing proxy flags fall back to defaults.
 */
using System;
using System.Linq;

namespace LibreViewDeviceDrivers.Helpers
{
    class ArgumentHelper
    {
        private static readonly NLog.Logger Log = NLog.LogManager.GetCurrentClassLogger();

        public static string[] GetArguments(string commandArgs)
        {
            // No trimming is done, so "a, b" yields " b", and its key will then match no known
            // key.
            return commandArgs.Split(',');
        }

        public static System.Collections.Generic.Dictionary<string, string> GetProcessedArguments(string[] parsedArgs)
        {
            // The check is case-sensitive and exact. Split always returns at least one element, so
            // index 0 exists for input from GetArguments.
            if (!(parsedArgs[0] == "Linked" || parsedArgs[0] == "1-Time"))
            {
                Log.Error($"GetProcessedArgumentsError.InvalidUploadType");
                throw new Exception("GetProcessedArgumentsError.InvalidUploadType");
            }

            var processedArgs =
                new System.Collections.Generic.Dictionary<string, string> { { "uploadType", parsedArgs[0] } };

            Log.Info("processedArgs[\"uploadType\"]: " + processedArgs["uploadType"]);

            try
            {
                string[] mandatoryKeys = { "userToken", "servicesEndpoint", "domain" };
                string[] optionalKeys = {"connectionEndpoint", "signalrEndpoint", "connectionId", "payloadFile", "payloadType", "forceLP", "payloadSN", "debug", "test" };
                // Only listed keys are kept and other keys are dropped. A key given twice makes
                // Add throw, which is reported as ArgumentMalformed.
                foreach (var key in mandatoryKeys.Concat(optionalKeys))
                {
                    foreach (var arg in parsedArgs.Skip(1))
                    {
                        // The split happens before the key test, so any element without ':' fails
                        // at index 1, even one with an unknown key. With at most two parts,
                        // "a:b:c" gives key "a" and value "b:c".
                        var keyValue = arg.Split(new[] { ':' }, 2);
                        var argKey = keyValue[0];
                        var argValue = keyValue[1];

                        if (argKey != key)
                        {
                            continue;
                        }

                        processedArgs.Add(argKey, argValue);
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error($"GetProcessedArgumentsError.ArgumentMalformed");
                Log.Error($"Exception: {e}");

                throw new Exception("GetProcessedArgumentsError.ArgumentMalformed");
            }

            string appVersion = System.Configuration.ConfigurationManager.AppSettings["AppVersion"];

            if (appVersion == null)
            {
                Log.Error($"GetProcessedArgumentsError.VersionInfoMissing");
                throw new Exception("GetProcessesArgumentsError.VersionInfoMissing");
            }

            processedArgs.Add("version", appVersion);

            Log.Info("processedArgs[\"version\"]: " + appVersion);

            string gatewayType = System.Configuration.ConfigurationManager.AppSettings["GatewayType"];

            if (gatewayType == null)
            {
                Log.Error($"GetProcessedArgumentsError.GatewayTypeMissing");
                throw new Exception("GetProcessedArgumentsError.GatewayTypeMissing");
            }

            // For example, GatewayType "Win" with AppVersion "1.2" stores "Win.1.2".
            processedArgs.Add("gatewayType", $"{gatewayType}.{appVersion}");

            Log.Info("processedArgs[\"gatewayType\"]: " + gatewayType);

            string useProxyValue = System.Configuration.ConfigurationManager.AppSettings["UseProxy"];
            if (useProxyValue == null)
            {
                Log.Error($"GetProcessedArgumentsError.UseProxyMissing");
                useProxyValue = "false";
            }
            processedArgs.Add("useProxy", useProxyValue);

            string useDefaultProxy = System.Configuration.ConfigurationManager.AppSettings["UseDefaultProxy"];
            if (useDefaultProxy == null)
            {
                Log.Error($"GetProcessedArgumentsError.UseDefaultProxyMissing");
                useDefaultProxy = "true";
            }
            processedArgs.Add("useDefaultProxy", useDefaultProxy);

            string proxyAddress = System.Configuration.ConfigurationManager.AppSettings["ProxyAddress"];
            // Convert.ToBoolean throws FormatException for text other than true/false. A null
            // address is allowed and stored unless the proxy is on and the default proxy is off.
            if (proxyAddress == null && System.Convert.ToBoolean(useProxyValue) == true && System.Convert.ToBoolean(useDefaultProxy) == false)
            {
                Log.Error($"GetProcessedArgumentsError.ProxyAddressMissing");
                throw new Exception("GetProcessedArgumentsError.ProxyAddressMissing");
            }
            processedArgs.Add("proxyAddress", proxyAddress);

            // A missing InstallType setting defaults to "exe" instead of failing.
            string installType = System.Configuration.ConfigurationManager.AppSettings["InstallType"] ?? "exe";
            processedArgs.Add("installType", installType);

            return processedArgs;
        }
    }
}
