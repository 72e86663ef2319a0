/*
 * Finds connected USB and serial devices by querying WMI's Win32_PnPEntity class, maps each
 * entry's vendor and product IDs to a DeviceType, filters by SupportedDevices and a fixed cable
 * list, resolves a port string, and keeps one entry per type, sorted by SortOrder.
 * SearchForDevices repeats that query until a device appears or the timeout runs out, sending
 * KeepAlive messages over the route LddManager selects. RunDeviceDrivers wraps each found device
 * in a BackgroundWorker and starts only the first. The DoWork handlers run a driver on a task,
 * poll it once a second, retry up to the device's attempt limit, and store the first successful
 * result in the shared static _deviceData, raising DataHasBeenSet. State lives in static fields of
 * a lazily created singleton, so the properties show the results of the last search and driver
 * run.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO.Ports;
using System.Linq;
using System.Management;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using LibreViewDeviceDrivers.Configuration;
using LibreViewDeviceDrivers.Helpers;
using LibreViewDeviceDrivers.Interfaces;
using LibreViewDeviceDrivers.Models;
using LibreViewDeviceDrivers.Utilities;
using Newtonsoft.Json;
using NLog;

namespace LibreViewDeviceDrivers.Managers
{
    /// <summary>
    /// Single shared instance reached through Instance. The lists and device data are static
    /// fields, so every caller sees the same search results and driver state.
    /// </summary>
    internal sealed class PnpDeviceManager
    {
        #region enum declarations

        /// <summary>
        /// Read from PnpDeviceModel.DeviceManufacturer by RunDeviceDrivers and
        /// CancelRemainingDrivers. Cytebex selects CytebexDeviceDriver_DoWork; every other value
        /// selects ThirdPartyDeviceDriver_DoWork.
        /// </summary>
        public enum DeviceManufacturer
        {
            Cytebex = 1,
            Bayer = 2,
            Lifescan = 3,
            Roche = 4,
            Unknown = 5
        }

        /// <summary>
        /// The numeric values matter. They are compared with the ints in SupportedDevices, passed
        /// to DriverFactory.GetInstance and stored in DeviceDataModel. NoDevice (-1) marks an entry
        /// that matched no ID pair. The small values 8 to 12 are the cable types, which
        /// GetCurrentlyConnectedDevices accepts through its own list.
        /// </summary>
        public enum DeviceType
        {
            NoDevice = -1,
            EncryptedDevice = 0,

            Libre = 40026,
            Libre2 = 40027,
            Libre3 = 40031,
            LibrePro = 40028,
            Fsi = 40029,
            Neo = 40030,
            /// <summary>
            /// Shares the value 40022 with one member of DeviceTypeCytebexLegacy. This is the type
            /// given to any VID_1A61 product ID that none of the more specific checks match.
            /// </summary>
            CytebexLegacy = 40022,

            Breeze2 = 80004,
            Ultra2 = 80006,
            UltraMini = 80005,
            ContourNextUsb = 80001,
            Contour = 80002,
            ContourNextEz = 80003,

            VerioIq = 80008,
            AccuChekAviva = 80009,
            AccuChekNano = 80010,
            AccuChekCompact = 80011,

            ThirdPartyCable = 8,
            Roche360Cable = 9,
            RocheSmartPixCable = 10,
            BayerSerialCable = 11,
            OneTouchSerialCable = 12
        }

        /// <summary>
        /// Numbers in the 40021 to 40025 range, next to the Cytebex values in DeviceType. None of
        /// the lookups in this class assign these values.
        /// </summary>
        public enum DeviceTypeCytebexLegacy
        {
            FreeStyleLite = 40021,
            FreeStyleFlash = 40022,
            FreeStyleFreedom = 40023,
            FreeStyleFreedomLite = 40024,
            PrecisionXceed = 40025,
        }

        #endregion

        #region field declarations

        // constants
        private const int DeviceSearchTimeout = 3000;
        /// <summary>
        /// DeviceSearchTimeout is the pause in milliseconds between search passes in
        /// SearchForDevices. DriverThreadTimeout is the pause between checks on a running driver
        /// task. With the modulo-60 counter in the DoWork loops, this gives one KeepAlive about
        /// every 60 seconds.
        /// </summary>
        private const int DriverThreadTimeout = 1000;

        // private static
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Lazy&lt;T&gt; with the default thread-safety mode runs the private constructor once,
        /// even when Instance is first read from several threads at once.
        /// </summary>
        private static readonly Lazy<PnpDeviceManager> Lazy =
            new Lazy<PnpDeviceManager>(() => new PnpDeviceManager());

        /// <summary>
        /// Guards the check-and-set of _deviceData in both DoWork handlers, so that only one worker
        /// stores its result and raises DataHasBeenSet.
        /// </summary>
        private static readonly object DeviceDataLock = new object();

        // public
        public int[] SupportedDevices;

        // private static
        private static List<PnpDeviceModel> _deviceList;
        /// <summary>
        /// Rebuilt by each RunDeviceDrivers call in the order of _deviceList, which
        /// RefineDeviceList has sorted by SortOrder. Entry 0 is the worker that gets started.
        /// </summary>
        private static List<Tuple<PnpDeviceModel, BackgroundWorker>> _sortedDeviceDriverList;
        /// <summary>
        /// Stays null until a driver succeeds. After that, later successful workers do not replace
        /// it, because both handlers write it only while it is still null.
        /// </summary>
        private static DeviceDataModel _deviceData;
        /// <summary>
        /// Milliseconds from the start of a DoWork handler to its successful result, across all
        /// retries. RunDeviceDrivers resets it to 0.
        /// </summary>
        private static int _dataExtractionTime;

        #endregion

        #region accessor/modifier methods

        /// <summary>
        /// The only way to get the manager, because the constructor is private.
        /// </summary>
        public static PnpDeviceManager Instance
        {
            get { return Lazy.Value; }
        }

        private PnpDeviceManager()
        {
            Log.Info("PnpDeviceManager instantiated");
        }

        #endregion

        #region event subscriptions

        #region delegate declarations and events

        /// <summary>
        /// Raised from a BackgroundWorker thread, not the caller's thread, with
        /// PropertyChangedEventArgs("data"). It is raised at most once while _deviceData stays set.
        /// </summary>
        public event EventHandler DataHasBeenSet;

        #endregion event delegate declarations and events declarations

        #region event subscription methods and event handlers

        #endregion event subscription methods and event handlers

        #endregion

        #region property declarations

        /// <summary>
        /// The setter lets a caller replace the list that RunDeviceDrivers turns into workers.
        /// SearchForDevices and GetCurrentlyConnectedDevices callers overwrite it too.
        /// </summary>
        public List<PnpDeviceModel> DeviceList
        {
            get { return _deviceList; }
            set { _deviceList = value; }
        }

        public List<Tuple<PnpDeviceModel, BackgroundWorker>> SortedDeviceDriverList
        {
            get { return _sortedDeviceDriverList; }
        }

        public DeviceDataModel DeviceData
        {
            get { return _deviceData; }
        }

        public int DataExtractionTime
        {
            get { return _dataExtractionTime; }
        }

        #endregion

        #region method declarations

        /// <summary>
        /// Returns the milliseconds left of the timeout once a device is found or time runs out.
        /// Example: dataExtractionTimeoutMinutes = 2 gives 120000 ms. If a device shows up on the
        /// third re-query, about 9 s in, the result is about 111000. If the first query, taken
        /// before the stopwatch starts, already finds a device, the loop is skipped and nearly the
        /// full 120000 comes back. A timeout of 0 or less also skips the loop.
        /// </summary>
        public int SearchForDevices(int dataExtractionTimeoutMinutes)
        {
            _deviceList = GetCurrentlyConnectedDevices();

            var stopwatch = new Stopwatch();
            stopwatch.Start();

            var keepAliveCounter = 1;
            var stopwatchElapsedMilliseconds = stopwatch.ElapsedMilliseconds;
            var dataExtractionTimeoutMilliseconds = dataExtractionTimeoutMinutes * 60000;

            Log.Info($"dataExtractionTimeoutMilliseconds: {dataExtractionTimeoutMilliseconds}");

            // Stops as soon as at least one valid device is present. Each pass costs one 3000 ms
            // sleep plus a WMI query.
            while (stopwatchElapsedMilliseconds < dataExtractionTimeoutMilliseconds && _deviceList.Count < 1)
            {
                // The counter starts at 1 and is checked before the sleep, so the first KeepAlive
                // goes out on the 20th pass, about 57 s in, and then every 20 passes.
                if (keepAliveCounter % 20 == 0) //send a KeepAlive message every 20 search iterations to the websocket server
                {
                    // Route values other than the two cases send nothing.
                    switch (LddManager.WebsocketRoute)
                    {
                        case LddManager.WebsocketRouteEnum.Websocket:
                            WebsocketHelper.SendMessage(LddManager.Ws, "KeepAlive", LddManager.Client,
                                LddManager.Version,
                                LddManager.ClientPlatform);
                            break;
                        case LddManager.WebsocketRouteEnum.LongPoll:
                            LongPollHelper.SendMessage(LddManager.Proxy, "KeepAlive", LddManager.Client,
                                LddManager.Version,
                                LddManager.ClientPlatform);
                            break;
                    }
                }

                // Waits before querying again, so WMI is polled at most about once every 3 s.
                Thread.Sleep(DeviceSearchTimeout);
                _deviceList = GetCurrentlyConnectedDevices();

                stopwatchElapsedMilliseconds = stopwatch.ElapsedMilliseconds;
                Log.Info($"stopwatchElapsedMilliseconds: {stopwatchElapsedMilliseconds}");

                keepAliveCounter++;
            }

            stopwatch.Stop();

            try
            {
                // The last pass can overshoot the deadline by up to one sleep plus the query time.
                // That makes the difference negative, and it is clamped to 0.
                var timeoutRemaining = dataExtractionTimeoutMilliseconds - (int)stopwatchElapsedMilliseconds;
                return timeoutRemaining < 0 ? 0 : timeoutRemaining;
            }
            catch
            {
                Log.Info("failed to cast stopwatchElapsedMilliseconds to int");
                Log.Info("returning 0...");
                return 0;
            }
        }

        /// <summary>
        /// Runs a single WMI scan and returns the accepted devices, with duplicate types removed
        /// and the list sorted. Entries are dropped when their ID shape or vendor/product pair is
        /// not recognised, when the type is in neither SupportedDevices nor the cable list, or when
        /// no COM port can be resolved. A failure on one entry only skips that entry. A failure of
        /// the query itself is rethrown.
        /// </summary>
        public List<PnpDeviceModel> GetCurrentlyConnectedDevices()
        {
            var validDeviceList = new List<PnpDeviceModel>();
            // Cable types pass the support filter even when SupportedDevices does not list them.
            // They can only be detected while IsHcp is true, because only that branch assigns
            // them.
            var supportedCables = new List<int>
            {
                (int)DeviceType.ThirdPartyCable,
                (int)DeviceType.Roche360Cable,
                (int)DeviceType.RocheSmartPixCable,
                (int)DeviceType.BayerSerialCable,
                (int)DeviceType.OneTouchSerialCable
            };

            Log.Info($"isHcp: {LddManager.Instance.IsHcp}");

            Log.Info(
                $"supported devices: {JsonConvert.SerializeObject(SupportedDevices, Formatting.None)}");

            Log.Info(
                $"supported cables: {JsonConvert.SerializeObject(supportedCables, Formatting.None)}");

            try
            {
                // Any exception from the query, enumeration or refinement is logged and replaced
                // with a new Exception that carries only the fixed message text.
                using (var searcher = new ManagementObjectSearcher("Select * From Win32_PnPEntity"))
                {
                    var deviceCollection = searcher.Get();
                    foreach (var device in deviceCollection)
                        try
                        {
                            // Each entry has its own try, so an exception while parsing one device
                            // is logged and the scan moves on to the next.
                            Log.Info("---");
                            Log.Info($"device: {device}");

                            // Missing WMI properties become the literal "null". That keeps the
                            // Contains and Equals calls below from hitting a null reference.
                            var deviceId = (string)device.GetPropertyValue("DeviceID") ?? "null";
                            var deviceName = (string)device.GetPropertyValue("Name") ?? "null";
                            var deviceDescription = (string)device.GetPropertyValue("Description") ?? "null";

                            Log.Info($"deviceId: {deviceId}");
                            Log.Info($"deviceName: {deviceName}");
                            Log.Info($"deviceDescription: {deviceDescription}");

                            // This is a substring test anywhere in the ID, so an ID that merely
                            // contains one of these markers also enters parsing.
                            if (deviceId.Contains(@"HID") || deviceId.Contains(@"USB") ||
                                deviceId.Contains(@"FTDIBUS"))
                            {
                                // Example: "USB\VID_1A61&PID_3650\0001" gives the segment
                                // "VID_1A61&PID_3650", which splits into "VID_1A61" and
                                // "PID_3650". FTDIBUS IDs use '+', so
                                // "FTDIBUS\VID_0403+PID_6001+X\0000" gives VID_0403, PID_6001 and
                                // X. An ID with no backslash makes [1] throw, and the per-device
                                // catch handles it.
                                var deviceVidPid = deviceId.Split('\\')[1].Split(new[] { '&', '+' });

                                string deviceVid, devicePid;

                                // Only a split with at least two parts is used. The first part is
                                // treated as the vendor ID and the second as the product ID, and
                                // any extra parts are ignored.
                                switch (deviceVidPid.Length)
                                {
                                    case 0:
                                        Log.Info($"deviceVidPid length 0: {deviceVidPid}");
                                        break;
                                    case 1:
                                        Log.Info($"deviceVidPid length 1: {deviceVidPid}");
                                        break;
                                    default:
                                        deviceVid = deviceVidPid[0];
                                        devicePid = deviceVidPid[1];

                                        Log.Info($"vid: {deviceVid}");
                                        Log.Info($"pid: {devicePid}");

                                        var deviceType = DeviceType.NoDevice;

                                        // These vendor/product pairs are recognised only in IsHcp
                                        // mode: the serial cables, two meters and PID_3670 under
                                        // VID_1A61. Outside that mode, only the VID_1A61 block
                                        // below can set a type.
                                        if (LddManager.Instance.IsHcp)
                                        {
                                            if (deviceVid.Equals("VID_1A61", StringComparison.OrdinalIgnoreCase) &&
                                                devicePid.Equals("PID_3670", StringComparison.OrdinalIgnoreCase))
                                                deviceType = DeviceType.LibrePro;
                                            // This is a separate if, not an else-if. A VID_1A61
                                            // device already typed as LibrePro has a different
                                            // vendor ID, so none of these branches touch it.
                                            if (deviceVid.Equals("VID_1A79", StringComparison.OrdinalIgnoreCase))
                                            {
                                                if (devicePid.Equals("PID_6001", StringComparison.OrdinalIgnoreCase))
                                                    deviceType = DeviceType.BayerSerialCable;
                                                else if (devicePid.Equals("PID_7410",
                                                             StringComparison.OrdinalIgnoreCase))
                                                    deviceType = DeviceType.ContourNextUsb;
                                            }
                                            else if (deviceVid.Equals("VID_0403", StringComparison.OrdinalIgnoreCase))
                                            {
                                                if (devicePid.Equals("PID_6001", StringComparison.OrdinalIgnoreCase))
                                                    deviceType = DeviceType.ThirdPartyCable;
                                            }
                                            else if (deviceVid.Equals("VID_10C4", StringComparison.OrdinalIgnoreCase))
                                            {
                                                if (devicePid.Equals("PID_85A7", StringComparison.OrdinalIgnoreCase))
                                                    deviceType = DeviceType.VerioIq;
                                            }
                                            else if (deviceVid.Equals("VID_067B", StringComparison.OrdinalIgnoreCase))
                                            {
                                                if (devicePid.Equals("PID_2303", StringComparison.OrdinalIgnoreCase))
                                                    deviceType = DeviceType.OneTouchSerialCable;
                                            }
                                            else if (deviceVid.Equals("VID_173A", StringComparison.OrdinalIgnoreCase))
                                            {
                                                if (devicePid.Equals("PID_2106", StringComparison.OrdinalIgnoreCase))
                                                    deviceType = DeviceType.Roche360Cable;
                                                else if (devicePid.Equals("PID_083A", StringComparison.OrdinalIgnoreCase))
                                                    deviceType = DeviceType.RocheSmartPixCable;
                                            }
                                        }

                                        // cytebex devices
                                        if (deviceVid.Equals("VID_1A61", StringComparison.OrdinalIgnoreCase))
                                        {
                                            // This block runs in both modes. PID_3670 never
                                            // reaches the CytebexLegacy fallback. In IsHcp mode it
                                            // stays LibrePro, and otherwise it stays NoDevice and
                                            // is skipped. Any other unmatched VID_1A61 product ID,
                                            // for example PID_1234, becomes CytebexLegacy.
                                            if (devicePid.Equals("PID_3450", StringComparison.OrdinalIgnoreCase) ||
                                                devicePid.Equals("PID_3460", StringComparison.OrdinalIgnoreCase))
                                                deviceType = DeviceType.Fsi;
                                            else if (devicePid.Equals("PID_3650", StringComparison.OrdinalIgnoreCase))
                                                deviceType = DeviceType.Libre;
                                            else if (devicePid.Equals("PID_3950", StringComparison.OrdinalIgnoreCase))
                                                deviceType = DeviceType.Libre2;
                                            else if (devicePid.Equals("PID_3960", StringComparison.OrdinalIgnoreCase))
                                                deviceType = DeviceType.Libre3;
                                            else if (devicePid.Equals("PID_3850", StringComparison.OrdinalIgnoreCase))
                                                deviceType = DeviceType.Neo;
                                            else if (deviceType == DeviceType.NoDevice &&
                                                     !devicePid.Equals("PID_3670", StringComparison.OrdinalIgnoreCase))
                                                deviceType = DeviceType.CytebexLegacy;
                                        }

                                        Log.Info($"deviceType: {deviceType}");

                                        // The continue statements inside this switch move on to
                                        // the next WMI entry of the foreach.
                                        if (deviceType == DeviceType.NoDevice)
                                        {
                                            Log.Info($"deviceType didn't match a supported device: {deviceType}");
                                            continue;
                                        }

                                        // SupportedDevices is read here, so it has to be assigned
                                        // before a search. The device type must appear in it or in
                                        // the cable list.
                                        if (!SupportedDevices.Contains((int)deviceType) &&
                                            !supportedCables.Contains((int)deviceType))
                                        {
                                            Log.Info($"deviceType not supported: {deviceType}");
                                            continue;
                                        }

                                        // Fails only for the types that need a "(COMn)" in their
                                        // WMI name. Other types get an empty or derived port and
                                        // pass.
                                        if (!GetDeviceComPort(deviceType, deviceName, deviceVid,
                                                devicePid,
                                                out var comPort))
                                        {
                                            Log.Info(
                                                $"could not get device com port for deviceType: {deviceType}");
                                            continue;
                                        }

                                        // The full WMI property dump is logged only for accepted
                                        // devices, which keeps the log shorter for the many
                                        // unrelated entries.
                                        foreach (var property in device.Properties)
                                            Log.Info($"{property.Name}: {property.Value}");

                                        var deviceModel = new PnpDeviceModel(deviceType, deviceName,
                                            deviceDescription, deviceVid, devicePid, comPort);
                                        validDeviceList.Add(deviceModel);
                                        // Leaves the switch, not the loop.
                                        break;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Log.Error("SearchForDevicesError.DeviceIdentificationFailed");
                            Log.Error($"Exception: {ex}");
                        }

                    Log.Info("---");

                    // Releases the WMI objects before the list is refined.
                    deviceCollection.Dispose();

                    Log.Info("raw device list:");
                    PrintDeviceList(validDeviceList);

                    // Collapses repeated device types to one entry and orders the list by
                    // SortOrder.
                    validDeviceList = RefineDeviceList(validDeviceList);

                    Log.Info("refined device list:");
                    PrintDeviceList(validDeviceList);
                }
            }
            catch (Exception ex)
            {
                Log.Error("GetCurrentlyConnectedDevicesError.ManagementObjectSearcherFailed");
                Log.Error($"Exception: {ex}");

                throw new Exception("GetCurrentlyConnectedDevicesError.ManagementObjectSearcherFailed");
            }

            return validDeviceList;
        }

        /// <summary>
        /// Sets comPort to the value the driver later receives as its comPort argument. The
        /// serial-adapter cables and VerioIq need a "(COMn)" in their friendly name, or the method
        /// returns false. The Roche cables get "VID,PID" without the prefixes, for example VID_173A
        /// and PID_2106 give "173A,2106". Every other type gets an empty string and a true result.
        /// </summary>
        private static bool GetDeviceComPort(DeviceType deviceType, string deviceName, string deviceVid,
            string devicePid, out string comPort)
        {
            comPort = string.Empty;

            switch (deviceType)
            {
                case DeviceType.ThirdPartyCable:
                case DeviceType.BayerSerialCable:
                case DeviceType.OneTouchSerialCable:
                case DeviceType.VerioIq:
                    if (string.IsNullOrWhiteSpace(deviceName))
                    {
                        Log.Info("deviceName was null or whitespace");
                        return false;
                    }

                    // Upper-casing makes both the "COM" test and the regex case-insensitive with
                    // respect to the name.
                    deviceName = deviceName.ToUpperInvariant(); // ex: USB Serial Port (COM3)
                    if (!deviceName.Contains("COM")) return false;

                    // Example: "USB SERIAL PORT (COM3)" gives "COM3". A name containing COM but no
                    // "(COMn)" group has no usable port, and the method returns false.
                    comPort = Regex.Match(deviceName, @"\((?=COM)(?<com>COM\d+)\)").Groups["com"].Value;
                    if (comPort == string.Empty) return false;
                    break;

                case DeviceType.Roche360Cable:
                case DeviceType.RocheSmartPixCable:
                    // Substring(4) strips the four-character "VID_" or "PID_" prefix. An ID
                    // shorter than four characters would throw here, and the caller's per-device
                    // catch handles that.
                    comPort = string.Join(",", deviceVid.Substring(4), devicePid.Substring(4));
                    break;
            }

            return true;
        }

        /// <summary>
        /// Deduplication happens in place on the passed list. The sort returns a new list, and
        /// OrderBy keeps equal SortOrder entries in their existing order.
        /// </summary>
        private static List<PnpDeviceModel> RefineDeviceList(List<PnpDeviceModel> deviceList)
        {
            RemoveDuplicateDevices(deviceList);

            return deviceList.OrderBy(d => d.SortOrder).ToList();
        }

        /// <summary>
        /// Keeps the first device of each type in WMI order. Example: [A1, B1, A2] gives the types
        /// [A, B]. Step A keeps A1, removes A1 and A2, then re-appends A1, giving [B1, A1]. Step B
        /// does the same with B1, giving [A1, B1]. The result has one device per type, in the order
        /// the types first appeared.
        /// </summary>
        private static void RemoveDuplicateDevices(List<PnpDeviceModel> deviceList)
        {
            try
            {
                var deviceCountArray = new List<DeviceType>();
                foreach (var device in deviceList)
                {
                    var deviceType = device.DeviceType;

                    if (!deviceCountArray.Contains(deviceType))
                        deviceCountArray.Add(deviceType);
                }

                // Each type is processed once. Removing and re-appending one type leaves every
                // other type in the list, so each lookup finds its device.
                foreach (var deviceType in deviceCountArray)
                    if (deviceList.Exists(x => x.DeviceType == deviceType))
                    {
                        var device = deviceList.Find(x => x.DeviceType == deviceType);
                        deviceList.RemoveAll(x => x.DeviceType == deviceType);
                        deviceList.Add(device);
                    }
            }
            catch (Exception ex)
            {
                Log.Error("PnpDeviceManagerError.DeviceRemovalFailed");
                Log.Error($"Exception: {ex}");

                throw new Exception("RemoveDuplicateDevicesError.DeviceRemovalFailed");
            }
        }

        /// <summary>
        /// Logs USB change notifications by code: 2 means added, 3 means removed, and anything else
        /// is reported as unsupported. It changes no state.
        /// </summary>
        private void DeviceListener_OnUploadStatusChanged(object sender, List<PnpDeviceModel> changedDeviceList)
        {
            foreach (var device in changedDeviceList)
            {
                var usbDeviceChangeEvent = device.UsbChangeEvent;

                switch (usbDeviceChangeEvent)
                {
                    case 2:
                        Log.Info($"{device.DeviceType} device added");
                        break;
                    case 3:
                        Log.Info($"{device.DeviceType} device removed");
                        break;
                    default:
                        Log.Info($"{device.DeviceType} device raised an unsupported event: {usbDeviceChangeEvent}");
                        break;
                }
            }
        }

        #region manager methods

        /// <summary>
        /// Cytebex devices get a worker for the Cytebex driver; all others, the cables and meters
        /// that the search finds in IsHcp mode, get one for the third-party drivers.
        /// </summary>
        public void RunDeviceDrivers()
        {
            // Clears the results of earlier runs before the new workers are built. The old worker
            // list is dropped without being cancelled here.
            _dataExtractionTime = 0;
            _sortedDeviceDriverList = new List<Tuple<PnpDeviceModel, BackgroundWorker>>();

            foreach (var device in _deviceList)
            {
                var backgroundWorker = new BackgroundWorker { WorkerSupportsCancellation = true };
                // The manufacturer decides which driver pipeline runs. The same test in
                // CancelRemainingDrivers must match it so that the right handler is detached.
                if (device.DeviceManufacturer == DeviceManufacturer.Cytebex)
                    backgroundWorker.DoWork += CytebexDeviceDriver_DoWork;
                else
                    backgroundWorker.DoWork += ThirdPartyDeviceDriver_DoWork;

                backgroundWorker.RunWorkerCompleted += DeviceDriver_RunWorkerCompleted;

                var deviceDriverTuple = new Tuple<PnpDeviceModel, BackgroundWorker>(device, backgroundWorker);
                _sortedDeviceDriverList.Add(deviceDriverTuple);
            }

            // With no devices, no worker starts and the event is never raised.
            if (_sortedDeviceDriverList.Count <= 0) return;

            //runs one device driver at a time in case there were multiple devices connected
            var firstDevice = _sortedDeviceDriverList[0].Item1;
            // The device travels as e.Argument, which the DoWork handlers cast back to
            // PnpDeviceModel. The later entries stay idle in the list.
            _sortedDeviceDriverList[0].Item2.RunWorkerAsync(firstDevice);
        }

        /// <summary>
        /// Runs CytebexDriverHelper.ExtractData on a task and retries until a result reports
        /// success. A MAS_ERROR exception stops the retries at once, and an attempt count of
        /// MaxDataExtractionAttempts also ends them. Cancellation is checked before each attempt
        /// and after every one-second poll, and it returns with e.Cancel set. Errors leave as
        /// exceptions, which BackgroundWorker puts in RunWorkerCompleted's e.Error.
        /// </summary>
        public void CytebexDeviceDriver_DoWork(object sender, DoWorkEventArgs e)
        {
            var worker = sender as BackgroundWorker;
            if (worker == null)
            {
                Log.Error("CytebexDriver_DoWorkError.SenderIsNotBackgroundWorker");
                return;
            }

            try
            {
                var device = (PnpDeviceModel)e.Argument;
                var stopwatch = new Stopwatch();
                stopwatch.Start();

                var extractionAttemptCount = 1;
                // This result object is replaced only when ExtractData returns. If the task
                // throws, the loop sees only IsCompleted, and the value from the previous attempt,
                // or this initial one, is what gets checked below.
                DataExtractionResultModel dataExtractionResult = new DataExtractionResultModel();

                do
                {
                    if (worker.CancellationPending)
                    {
                        e.Cancel = true;
                        return;
                    }

                    Log.Info($"starting {device.DeviceType} driver task...");

                    try
                    {
                        var driverTask = Task.Run(() =>
                        {
                            dataExtractionResult = CytebexDriverHelper.ExtractData(device);
                        });

                        var driverThreadTimeoutCounter = 0;
                        while (!driverTask.IsCompleted)
                        {
                            // The counter starts at 0, so a KeepAlive goes out on the first poll
                            // and then every 60 polls, about once a minute.
                            if (driverThreadTimeoutCounter % 60 == 0) //send a KeepAlive message every 60 sec
                            {
                                switch (LddManager.WebsocketRoute)
                                {
                                    case LddManager.WebsocketRouteEnum.Websocket:
                                        WebsocketHelper.SendMessage(LddManager.Ws, "KeepAlive", LddManager.Client,
                                            LddManager.Version,
                                            LddManager.ClientPlatform
                                        );
                                        break;
                                    case LddManager.WebsocketRouteEnum.LongPoll:
                                        LongPollHelper.SendMessage(LddManager.Proxy, "KeepAlive", LddManager.Client,
                                            LddManager.Version,
                                            LddManager.ClientPlatform);
                                        break;
                                }
                            }

                            Thread.Sleep(DriverThreadTimeout);

                            driverThreadTimeoutCounter++;
                            Log.Info($"{device.DeviceType} device driver processing...");

                            // Cancelling stops this handler's waiting only. The task gets no
                            // cancellation signal and may keep running after the return.
                            if (worker.CancellationPending)
                            {
                                e.Cancel = true;
                                Log.Info(
                                    $"{device.DeviceType} device driver background worker has been cancelled successfully");
                                return;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Error("CytebexDriver_DoWorkError.DriverFailed");
                        Log.Error($"Exception: {ex}");
                    }

                    Log.Info(
                        $"{device.DeviceType} device driver task finished with status: {dataExtractionResult.Result}");

                    if (dataExtractionResult.Result)
                        break;

                    // A MAS_ERROR is thrown without further attempts. The outer catch rethrows it
                    // unchanged, so the caller sees its original message.
                    if (dataExtractionResult.Exception != null &&
                        dataExtractionResult.Exception.Message.Contains("MAS_ERROR"))
                    {
                        Log.Error("CytebexDriver_DoWorkError.DeviceDriverError");
                        Log.Error(
                            $"Exception: Critical {device.DeviceType} driver error occurred that requires user action: {dataExtractionResult.Exception.Message}");

                        throw dataExtractionResult.Exception;
                    }

                    // Example: with MaxDataExtractionAttempts = 3, attempts 1 and 2 fail and
                    // retry, and the third failure throws here. A limit of 1 or less allows only
                    // one attempt.
                    if (extractionAttemptCount >= device.MaxDataExtractionAttempts)
                    {
                        Log.Info("max data extraction attempts exceeded");
                        Log.Info("returning...");

                        throw new Exception("CytebexDriver_DoWorkError.MaxDataExtractionAttemptsExceeded");
                    }

                    Log.Info(
                        $"data extraction attempt {extractionAttemptCount}/{device.MaxDataExtractionAttempts} failed");
                    Log.Info("trying again...");
                    extractionAttemptCount++;
                } while (true);

                stopwatch.Stop();
                // Measures all attempts together, including the one-second polling waits.
                _dataExtractionTime = (int)stopwatch.ElapsedMilliseconds;

                // Double-checked locking. The first successful worker stores its data and raises
                // the event inside the lock, and any later success is logged nowhere and
                // discarded.
                if (_deviceData == null)
                    lock (DeviceDataLock)
                    {
                        if (_deviceData == null)
                        {
                            _deviceData = dataExtractionResult.DeviceData;

                            Log.Info(
                                $"data extraction for the device with deviceId {device.DeviceId} completed successfully");

                            DataHasBeenSet?.Invoke(this, new PropertyChangedEventArgs("data"));
                        }
                    }
            }
            catch (Exception ex)
            {
                // MAS_ERROR messages pass through with their original exception. Every other
                // failure, including running out of attempts, is reported with the fixed
                // BackgroundWorkerFailed message.
                if (ex.Message.Contains("MAS_ERROR"))
                {
                    Log.Error("CytebexDriver_DoWorkError.DeviceDriverErrorReceived");
                    Log.Error($"Exception: Received critical device driver error: {ex.Message}");
                    throw;
                }

                Log.Error("CytebexDriver_DoWorkError.BackgroundWorkerFailed");
                Log.Error($"Exception: {ex}");
                throw new Exception("CytebexDriver_DoWorkError.BackgroundWorkerFailed");
            }
        }

        /// <summary>
        /// Gets the driver list for the device type and runs the drivers one after another on a
        /// task. The pass succeeds when a driver reports Success and the callback has reported a
        /// type and a serial number. Otherwise the outer loop repeats, up to
        /// MaxDataExtractionAttempts passes. A successful pass builds a DeviceDataModel from the
        /// collected bytes and stores it the same way the Cytebex handler does.
        /// </summary>
        public void ThirdPartyDeviceDriver_DoWork(object sender, DoWorkEventArgs e)
        {
            var worker = sender as BackgroundWorker;
            if (worker == null)
            {
                Log.Error("ThirdPartyDriver_DoWorkError.SenderIsNotBackgroundWorker");
                return;
            }

            try
            {
                var device = (PnpDeviceModel)e.Argument;

                List<IDriver> driverInstances;
                try
                {
                    // The factory may return several drivers for a type; each is tried in turn
                    // until one reports Status.Success.
                    driverInstances = Configuration.DriverConfiguration.DriverFactory.GetInstance((int)device.DeviceType);
                }
                catch (Exception ex)
                {
                    Log.Error("ThirdPartyDriver_DoWorkError.GetInstanceFailed");
                    Log.Error($"Exception: {ex}");

                    throw new Exception("ThirdPartyDriver_DoWorkError.GetInstanceFailed");
                }

                var stopwatch = new Stopwatch();
                stopwatch.Start();

                // The counter is incremented before the check. With a limit of 2, passes 1 and 2
                // run, and the third throws before any driver starts. A limit of 0 throws at once.
                var extractionAttemptCount = 0;

                do
                {
                    if (worker.CancellationPending)
                    {
                        e.Cancel = true;
                        return;
                    }

                    if (++extractionAttemptCount > device.MaxDataExtractionAttempts)
                    {
                        Log.Info("max data extraction attempts exceeded");
                        throw new Exception("ThirdPartyDriver_DoWorkError.MaxDataExtractionAttemptsExceeded");
                    }

                    // Reset on each pass, so a success from an earlier pass cannot carry over.
                    var status = Status.DeviceError;

                    var readingBuffer = new List<byte>();
                    // A fresh callback each pass, so a device type or serial number reported on a
                    // failed pass is not reused.
                    var deviceCommunicationCallback = new ThirdPartyDriverCallback(worker);

                    foreach (var driver in driverInstances)
                    {
                        if (worker.CancellationPending)
                        {
                            e.Cancel = true;
                            // The break leaves status unsuccessful. The next outer pass sees
                            // CancellationPending and returns with e.Cancel set.
                            break;
                        }

                        Log.Info($"starting {device.DeviceType} driver task...");

                        // A driver that failed may have left partial readings; the next starts afresh.
                        readingBuffer.Clear();

                        try
                        {
                            var driverTask = Task.Run(() =>
                            {
                                // comPort is the string from GetDeviceComPort, for example "COM3"
                                // or "173A,2106". Exceptions thrown inside the task are not
                                // observed, because the wait loop checks only IsCompleted, so such
                                // a driver counts as having returned DeviceError.
                                status = driver.GetData(readingBuffer, deviceCommunicationCallback,
                                    user: -1, comPort: device.ComPort);
                            });

                            var driverThreadTimeoutCounter = 0;
                            while (!driverTask.IsCompleted)
                            {
                                // Same pattern as the Cytebex handler: a KeepAlive on the first
                                // poll and then about every 60 s while the driver runs.
                                if (driverThreadTimeoutCounter % 60 == 0) //send a KeepAlive message every 60 sec
                                {
                                    switch (LddManager.WebsocketRoute)
                                    {
                                        case LddManager.WebsocketRouteEnum.Websocket:
                                            WebsocketHelper.SendMessage(LddManager.Ws, "KeepAlive",
                                                LddManager.Client, LddManager.Version,
                                                LddManager.ClientPlatform
                                            );
                                            break;
                                        case LddManager.WebsocketRouteEnum.LongPoll:
                                            LongPollHelper.SendMessage(LddManager.Proxy, "KeepAlive",
                                                LddManager.Client, LddManager.Version,
                                                LddManager.ClientPlatform);
                                            break;
                                    }
                                }

                                Thread.Sleep(DriverThreadTimeout);

                                driverThreadTimeoutCounter++;
                                Log.Info($"{device.DeviceType} device driver processing...");

                                if (worker.CancellationPending)
                                {
                                    e.Cancel = true;
                                    Log.Info(
                                        $"{device.DeviceType} device driver background worker has been cancelled successfully");
                                    // Returns from the whole handler, leaving the task unawaited.
                                    return;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Log.Error("ThirdPartyDriver_DoWorkError.DriverFailed");
                            Log.Error($"Exception: {ex}");
                        }

                        Log.Info(
                            $"{device.DeviceType} device driver task finished with status: {status}");

                        // The first driver that reports Success ends the inner loop. Its readings
                        // remain in readingBuffer for the checks below.
                        if (status == Status.Success) break;
                    }

                    // Success needs a driver that reports Status.Success, and the callback reporting
                    // both a device type and a serial number; otherwise the outer loop runs again,
                    // up to MaxDataExtractionAttempts passes.
                    if (status != Status.Success)
                        Log.Info("no driver read the device");
                    else if (deviceCommunicationCallback.DeviceType == DeviceType.NoDevice)
                        Log.Info("the driver failed to report its deviceType");
                    else if (deviceCommunicationCallback.SerialNumber == null)
                        Log.Info("the driver failed to report its serialNumber");
                    else
                    {
                        stopwatch.Stop();
                        // The time covers every pass and driver tried, from the moment the driver
                        // list was obtained.
                        _dataExtractionTime = (int)stopwatch.ElapsedMilliseconds;

                        var parsedData = readingBuffer.ToArray();
                        var deviceType = (int)deviceCommunicationCallback.DeviceType;
                        var serialNumber = deviceCommunicationCallback.SerialNumber;

                        // The raw reading bytes are stored together with the type and serial
                        // number the driver reported, not the type found by the search.
                        var currentDeviceData =
                            new DeviceDataModel(parsedData, deviceType, serialNumber, false, "");

                        if (_deviceData == null)
                            lock (DeviceDataLock)
                            {
                                if (_deviceData == null)
                                {
                                    _deviceData = currentDeviceData;

                                    Log.Info(
                                        $"data extraction for the device with deviceId {device.DeviceId} completed successfully");

                                    DataHasBeenSet?.Invoke(this, new PropertyChangedEventArgs("data"));
                                }
                            }

                        // Ends the retry loop after a success, even when another worker had
                        // already stored the data.
                        break;
                    }
                } while (true);
            }
            catch (Exception ex)
            {
                // Every failure, including GetInstanceFailed and running out of attempts, reaches
                // RunWorkerCompleted with the single BackgroundWorkerFailed message.
                Log.Error("ThirdPartyDriver_DoWorkError.BackgroundWorkerFailed");
                Log.Error($"Exception: {ex}");
                throw new Exception("ThirdPartyDriver_DoWorkError.BackgroundWorkerFailed");
            }
        }

        /// <summary>
        /// Success and cancellation leave e.Error null and are ignored. Only exceptions thrown from
        /// DoWork are forwarded to LddManager.HandleDeviceDriverError. This handler does not start
        /// the next worker in the list.
        /// </summary>
        public static void DeviceDriver_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Error == null) return;

            Log.Error("DeviceDriver_RunWorkerCompleted.DeviceDriverErrorReceived");
            Log.Error($"Exception: Received critical device driver error: {e.Error.Message}");

            LddManager.HandleDeviceDriverError(e.Error);
        }

        /// <summary>
        /// Needs RunDeviceDrivers to have run first, because the list it walks is created there.
        /// CancelAsync only raises CancellationPending, which the DoWork loops check about once a
        /// second.
        /// </summary>
        public void CancelRemainingDrivers()
        {
            foreach (var driverTuple in _sortedDeviceDriverList)
            {
                var device = driverTuple.Item1;
                var backgroundWorker = driverTuple.Item2;

                // The handlers are detached right after cancelling. A busy worker that finishes
                // later therefore no longer reaches DeviceDriver_RunWorkerCompleted, and starting
                // it again would do nothing.
                if (backgroundWorker.IsBusy) backgroundWorker.CancelAsync();

                if (device.DeviceManufacturer == DeviceManufacturer.Cytebex)
                    backgroundWorker.DoWork -= CytebexDeviceDriver_DoWork;
                else
                    backgroundWorker.DoWork -= ThirdPartyDeviceDriver_DoWork;

                backgroundWorker.RunWorkerCompleted -= DeviceDriver_RunWorkerCompleted;
            }
        }

        /// <summary>
        /// Writes each device's index, type and name to the log. It is used for the lists before
        /// and after refinement.
        /// </summary>
        public static void PrintDeviceList(IEnumerable<PnpDeviceModel> deviceList)
        {
            var i = 0;
            foreach (var device in deviceList)
            {
                Log.Info($"device[{i}]: DeviceType={device.DeviceType}, Name={device.Name}");
                i++;
            }
        }

        #endregion

        #endregion
    }
}
