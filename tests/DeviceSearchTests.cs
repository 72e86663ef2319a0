/*
 * Runs PnpDeviceManager's device search against a fixed device list, DriverFactory's lookups, and
 * two Roche drivers, all in this process. Search and Read write their text to a temp file and
 * point LDD_DEVICE_LIST, and ROCHE_METER_FILE for Read, at it, so ManagementObjectSearcher.Get
 * sees exactly those devices. Search also sets the HCP flag and the supported ids on the shared
 * singletons, so these stay as the last test left them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using LibreViewDeviceDrivers.Configuration.DriverConfiguration;
using LibreViewDeviceDrivers.Drivers.ThirdPartyDrivers.Roche;
using LibreViewDeviceDrivers.Interfaces;
using LibreViewDeviceDrivers.Managers;
using LibreViewDeviceDrivers.Models;
using LibreViewDeviceDrivers.Utilities;
using Newtonsoft.Json.Linq;
using Xunit;

namespace LibreViewTests
{
    /// <summary>
    /// The rules the device search and the third-party drivers rest on, in the test's own process.
    /// The tests of this class run one at a time, since they set the stand-ins' environment.
    /// </summary>
    public class DeviceSearchTests
    {
        /// <summary>
        /// Ten devices: two Libres with the same PID, a Libre Pro, two FTDI ports of which only one
        /// names a COM port, a Roche cable, a FreeStyle Lite, a Verio IQ and two system entries.
        /// </summary>
        private const string DeviceList =
            @"USB\VID_1A61&PID_3650\A|Libre first|x
USB\VID_1A61&PID_3650\B|Libre second|x
USB\VID_1A61&PID_3670\C|Libre Pro|x
FTDIBUS\VID_0403+PID_6001+X\0000|USB Serial Port (COM3)|x
FTDIBUS\VID_0403+PID_6001+Y\0000|USB Serial Port|x
USB\VID_173A&PID_2106\D|Roche cable|x
USB\VID_1A61&PID_3999\E|FreeStyle Lite|x
USB\VID_10C4&PID_85A7\F|Verio IQ (COM4)|x
ROOT\SYSTEM\0001|System|x
USB\ROOT_HUB|Hub|x";

        internal static string TempFile(string text)
        {
            // GetTempFileName creates an empty file, and WriteAllText then replaces its contents.
            string path = Path.GetTempFileName();
            File.WriteAllText(path, text);
            return path;
        }

        private static List<PnpDeviceModel> Search(bool isHcp)
        {
            Environment.SetEnvironmentVariable("LDD_DEVICE_LIST", TempFile(DeviceList));
            LddManager.Instance.IsHcp = isHcp;
            // Replaces the supported ids before every search, so each search starts from the same
            // list.
            PnpDeviceManager.Instance.SupportedDevices = new[] { 40022, 40026, 40027, 40028, 40029, 40030, 40031 };
            return PnpDeviceManager.Instance.GetCurrentlyConnectedDevices();
        }

        [Fact]
        public void Search_InHcpMode_FindsCablesAndLibrePro_WithoutDuplicates_InSortOrder()
        {
            List<PnpDeviceModel> devices = Search(true);

            // In sort order: the second Libre is dropped as a duplicate, the FTDI port with no
            // (COMn) in its name is left out, COM3 is taken from the name, and the Roche cable's
            // ComPort holds its vid,pid. The Verio IQ and the system entries give nothing.
            Assert.Equal(new[]
                {
                    "LibrePro/Libre Pro/", "Libre/Libre first/", "CytebexLegacy/FreeStyle Lite/",
                    "ThirdPartyCable/USB Serial Port (COM3)/COM3", "Roche360Cable/Roche cable/173A,2106"
                },
                devices.Select(d => $"{d.DeviceType}/{d.Name}/{d.ComPort}"));
        }

        [Fact]
        public void Search_WhenLinked_FindsOnlyTheSupportedCytebexDevices()
        {
            // When linked, neither the cables nor the Libre Pro are found.
            Assert.Equal(new[] { "Libre", "CytebexLegacy" }, Search(false).Select(d => d.DeviceType.ToString()));
        }

        [Fact]
        public void DriverFactory_MapsGroupsAndKeysToDrivers()
        {
            // The RocheSmartPixCable group gives both Roche drivers with Aviva first; an unknown
            // key and the ThirdPartyCable type both throw.
            Assert.Equal(new[] { typeof(RocheAvivaDriver), typeof(RocheCompactPlusDriver) },
                DriverFactory.GetInstance((int)PnpDeviceManager.DeviceType.RocheSmartPixCable).Select(d => d.GetType()));
            Assert.IsType<RocheCompactPlusDriver>(DriverFactory.GetInstance("RocheCompactPlus"));
            Assert.ThrowsAny<Exception>(() => DriverFactory.GetInstance("Unknown"));
            Assert.ThrowsAny<Exception>(() => DriverFactory.GetInstance((int)PnpDeviceManager.DeviceType.ThirdPartyCable));
        }

        /// <summary>
        /// A null meter clears ROCHE_METER_FILE; comPort defaults to the cable's vid,pid, the form
        /// the search gives a Roche cable.
        /// </summary>
        private static Status Read(IDriver driver, string meter, List<byte> buffer, string comPort = "173A,2106")
        {
            Environment.SetEnvironmentVariable("LDD_DEVICE_LIST", TempFile(RocheTests.RocheCable));
            Environment.SetEnvironmentVariable("ROCHE_METER_FILE", meter == null ? null : TempFile(meter));
            return driver.GetData(buffer, new ThirdPartyDriverCallback(new BackgroundWorker()), comPort: comPort);
        }

        [Fact]
        public void CompactPlus_InMgDl_KeepsValues_AndLeavesOutColourMeterReadings()
        {
            var buffer = new List<byte>();
            Status status = Read(new RocheCompactPlusDriver(),
                "meter: Compact Plus\nmodel: 62\nserial: S1\nunits: mg/dL\n" +
                "record: 101 2025-03-01 08:00 0000\nrecord: 99 2025-03-02 08:00 2000\nrecord: 250 2025-03-03 08:00 0000\n",
                buffer);

            Assert.Equal(Status.Success, status);
            // The 99 record, whose last field differs, is left out, and the mg/dL values pass
            // through unchanged.
            Assert.Equal(new[] { 101, 250 }, JObject.Parse(Encoding.UTF8.GetString(buffer.ToArray()))
                ["measurementLog"]["bloodGlucoseEntries"].Select(e => (int)e["valueInMgPerDl"]));
        }

        [Fact]
        public void Drivers_RefuseWhatTheyCannotRead()
        {
            var buffer = new List<byte>();
            // A Compact Plus is not an Aviva, and an Aviva is not a Compact Plus.
            Assert.NotEqual(Status.Success, Read(new RocheAvivaDriver(), "meter: Compact Plus\nunits: mg/dL\n", buffer));
            Assert.NotEqual(Status.Success, Read(new RocheCompactPlusDriver(), RocheTests.AvivaMeter, buffer));
            // A cable with no meter on it, and no vid/pid to find the cable by.
            Assert.Equal(Status.DeviceError, Read(new RocheAvivaDriver(), null, buffer));
            Assert.Equal(Status.DeviceNotFound, Read(new RocheAvivaDriver(), RocheTests.AvivaMeter, buffer, "COM3"));
            // None of the four refused reads writes into the shared buffer.
            Assert.Empty(buffer);
        }
    }
}
