/*
 * Feeds a comma-separated command string through GetArguments and then GetProcessedArguments, and
 * checks either the resulting dictionary or the Message of the plain Exception that is thrown.
 */
using System;
using LibreViewDeviceDrivers.Helpers;
using Xunit;

namespace LibreViewTests
{
    public class ArgumentHelperTests
    {
        [Fact]
        public void GetProcessedArguments_KeepsListedKeysAndAddsTheSettings()
        {
            // The leading bare item becomes uploadType, and servicesEndpoint keeps every colon
            // after its first, as the expected value with its port shows.
            var arguments = ArgumentHelper.GetProcessedArguments(ArgumentHelper.GetArguments(
                "1-Time,userToken:T,servicesEndpoint:https://host:8443/x,unknown:1,domain:D"));

            Assert.Equal("1-Time", arguments["uploadType"]);
            Assert.Equal("https://host:8443/x", arguments["servicesEndpoint"]);
            // A key outside the accepted set, such as unknown, is dropped, not refused.
            Assert.False(arguments.ContainsKey("unknown"));
            // These five entries are filled in although the command string never gave them.
            Assert.Equal("1.0.0", arguments["version"]);
            Assert.Equal("PC.1.0.0", arguments["gatewayType"]);
            Assert.Equal("false", arguments["useProxy"]);
            Assert.Equal("true", arguments["useDefaultProxy"]);
            Assert.Equal("exe", arguments["installType"]);
        }

        /// <summary>
        /// The upload type is case-sensitive, a key with no value is malformed, and so is a key
        /// given twice.
        /// </summary>
        [Theory]
        [InlineData("linked,userToken:T", "GetProcessedArgumentsError.InvalidUploadType")]
        [InlineData("Linked,userToken", "GetProcessedArgumentsError.ArgumentMalformed")]
        [InlineData("Linked,userToken:T,userToken:U", "GetProcessedArgumentsError.ArgumentMalformed")]
        public void GetProcessedArguments_ThrowsItsErrorCode(string commandArgs, string error)
        {
            // Assert.Throws matches the exact type Exception, so a subclass thrown here would fail
            // the test.
            var exception = Assert.Throws<Exception>(() =>
                ArgumentHelper.GetProcessedArguments(ArgumentHelper.GetArguments(commandArgs)));

            Assert.Equal(error, exception.Message);
        }
    }
}
