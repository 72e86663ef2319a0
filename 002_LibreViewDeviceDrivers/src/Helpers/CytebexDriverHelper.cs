using System;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.ServiceProcess;
using System.Linq;
using System.Security.Cryptography;
using LibreViewDeviceDrivers.Models;
using LibreViewDeviceDrivers.Managers;
using System.Globalization;

namespace LibreViewDeviceDrivers.Helpers
{
    // Class containing methods to interact with and extract data from Cytebex
    // devices via Cytebex drivers 
    internal static class CytebexDriverHelper
    {
        #region Private Variables and Properties

        /// <summary>
        /// Logger shared by the static helper; every driver callback and ExtractData step writes
        /// through it.
        /// </summary>
        private static readonly NLog.Logger Log = NLog.LogManager.GetCurrentClassLogger();

        // storing important variables like read completion status, device id,
        // error condition, json read, byte read, and delegate variables 
        // inside the CytebexDriverHelper class to account for async operations 
        // and to make them globally available. looked like SessionManager from
        // the native uMAS-Driver instantiated the EventHandler delegate object 
        // in a similar way when the StartMAS function was called. the 
        // instantiated EventHandler delegates are then utilized by the 
        // functions OnReadComplete, OnDeviceConnected, OnDeviceDisconnected, 
        // and OnDeviceError. a decision where to store them will need to be
        // made as we can't call StartMAS directly from the ExtractData 
        // function without instantiating the delegate object and simply 
        // putting them inside ExtractData will not work properly
        private static bool _isReadComplete;
        /// <summary>
        /// Device id reported by the raw-bytes read callback. It is only meaningful when _readBytes
        /// is set.
        /// </summary>
        private static int _readDeviceId;
        /// <summary>
        /// An empty string means no error. Any non-blank value makes the wait loop in ExtractData
        /// return a failed result at once.
        /// </summary>
        private static string _readError;
        private static string _readJson;
        /// <summary>
        /// Set only by ReadComplete. A read counts as raw bytes only when this is non-null and
        /// _readJson is blank.
        /// </summary>
        private static byte[] _readBytes;
        /// <summary>
        /// These delegate fields keep the callbacks passed to native code reachable. A delegate
        /// created inline could be collected while the driver still holds its function pointer.
        /// </summary>
        private static MeterUpdateCallback _onMeterUpdateCallback;
        private static MeterAttachCallback _onMeterAttachCallback;
        private static MeterDetachCallback _onMeterDetachCallback;
        private static MeterReadCompleteCallback _onMeterReadCompleteCallback;
        /// <summary>
        /// Same rule for the MAS callbacks: the fields must hold the delegates for as long as MAS
        /// can call them, which lasts at least until StopMAS.
        /// </summary>
        private static MasCbConnect _deviceConnected;
        private static MasCbDisconnect _deviceDisconnected;
        private static MasCbReadComplete _readComplete;
        private static MasCbError _deviceError;

        #endregion Private Variables and Properties

        #region Imported DLL Functions

        /// <summary>
        /// The FSI and legacy device types both start through this entry point.
        /// </summary>
        [DllImport(@"adcmal_aa.dll", CallingConvention = CallingConvention.Cdecl,
           EntryPoint = "InitAACppDriver")]
        public static extern void InitAACppDriver(MeterAttachCallback meterAttachCallback,
            MeterDetachCallback meterDetachCallback,
            MeterReadCompleteCallback meterReadCompleteCallback);

        [DllImport(@"adcmal.dll", CallingConvention = CallingConvention.Cdecl,
           EntryPoint = "InitNeoCppDriver")]
        public static extern void InitNeoCppDriver(MeterAttachCallback meterAttachCallback,
            MeterDetachCallback meterDetachCallback,
            MeterReadCompleteCallback meterReadCompleteCallback);

        /// <summary>
        /// The Apollo and Athena init functions also take an update callback, which the Neo and AA
        /// drivers do not.
        /// </summary>
        [DllImport(@"MAS.FreeStyleLibre.dll", CallingConvention = CallingConvention.Cdecl,
           EntryPoint = "InitApolloCppDriver")]
        public static extern void InitApolloCppDriver(MeterAttachCallback meterAttachCallback,
            MeterDetachCallback meterDetachCallback,
            MeterReadCompleteCallback meterReadCompleteCallback,
            MeterUpdateCallback meterUpdateCallback);

        [DllImport(@"MAS.FreeStyleLibrePro.dll", CallingConvention = CallingConvention.Cdecl,
            EntryPoint = "InitAthenaCppDriver")]
        public static extern void InitAthenaCppDriver(MeterAttachCallback meterAttachCallback,
            MeterDetachCallback meterDetachCallback,
            MeterReadCompleteCallback meterReadCompleteCallback,
            MeterUpdateCallback meterUpdateCallback);

        [DllImport(@"LibreReaderInterface.dll", CallingConvention = CallingConvention.Cdecl,
           EntryPoint = "SetDebugLogging")]
        public static extern void SetDebugLogging([MarshalAs(UnmanagedType.LPWStr)] string logFile, int logLevel);

        /// <summary>
        /// Takes the key bytes plus their length. Returns false on failure, and the reason is then
        /// read through GetLastErrorCode.
        /// </summary>
        [DllImport(@"LibreReaderInterface.dll", CallingConvention = CallingConvention.Cdecl,
           EntryPoint = "StartMAS")]
        public static extern bool StartMAS(byte[] pKey, int keyLen,
            MasCbConnect cbConnect,
            MasCbDisconnect cbDisconnect,
            MasCbReadComplete cbReadComplete,
            MasCbError cbError);

        [DllImport(@"LibreReaderInterface.dll", CallingConvention = CallingConvention.Cdecl,
           EntryPoint = "StopMAS")]
        public static extern bool StopMAS();

        /// <summary>
        /// Read only after StartMAS returns false, and turned into a name by ProcessMasError.
        /// </summary>
        [DllImport(@"LibreReaderInterface.dll", CallingConvention = CallingConvention.Cdecl,
           EntryPoint = "GetLastErrorCode")]
        public static extern int GetLastErrorCode();

        #endregion Imported DLL Functions

        #region Meter Callbacks

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void MeterUpdateCallback();

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void MeterAttachCallback();

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void MeterDetachCallback();

        /// <summary>
        /// The BStr marshalling turns the native string into a managed string before
        /// OnMeterReadComplete runs.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public delegate void MeterReadCompleteCallback(
            [MarshalAs(UnmanagedType.BStr)] string json);

        // temporary
        public static void OnMeterUpdate()
        {
            Console.WriteLine("OnMeterUpdate");
        }

        // temporary
        public static void OnMeterAttach()
        {
            Console.WriteLine("OnMeterAttach");
        }

        // temporary
        public static void OnMeterDetach()
        {
            Console.WriteLine("OnMeterDetach");
        }

        // temporary
        public static void OnMeterReadComplete(string json)
        {
            // The JSON must be stored before the flag is set, because the wait loop reads
            // _readJson as soon as _isReadComplete turns true.
            _readJson = json;
            _isReadComplete = true;
        }

        #endregion Meter Callbacks

        #region Meter Callbacks cont. (from the UMasLib library)

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void MasCbConnect([MarshalAs(UnmanagedType.I4)] Int32 type,
            [MarshalAs(UnmanagedType.I4)] Int32 deviceId);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void MasCbDisconnect([MarshalAs(UnmanagedType.I4)] Int32 deviceId);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void MasCbError([MarshalAs(UnmanagedType.I4)] Int32 deviceId,
            [MarshalAs(UnmanagedType.I4)] Int32 error);

        /// <summary>
        /// Data arrives as a native pointer plus a byte length. It has to be copied out during the
        /// callback, because the pointer is only used inside it.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void MasCbReadComplete([MarshalAs(UnmanagedType.I4)] Int32 deviceId,
            [MarshalAs(UnmanagedType.I4)] Int32 type,
            IntPtr encryptedJson,
            [MarshalAs(UnmanagedType.I4)] Int32 length);

        // not used but appears to cause driver fail when omitted from implementation
        // from SessionManager class
        public static void DeviceConnected(Int32 type, Int32 deviceId)
        {
            Log.Info($"OnDeviceConnected: type: {type}, deviceId: {deviceId}");
        }

        // not used but appears to cause driver fail when omitted from implementation
        public static void DeviceDisconnected(Int32 deviceId)
        {
            Log.Info($"OnDeviceDisconnected: deviceId: {deviceId}");
        }

        // acquire callback for Neo A or Apollo device, these read raw data
        public static void ReadComplete(Int32 deviceId,
            Int32 type,
            IntPtr encryptedJson,
            Int32 length)
        {
            Log.Info($"OnReadComplete: type: {type}, deviceId: {deviceId}, data: {encryptedJson}, length: {length}");
            byte[] encryptedJsonByteArray = new byte[length];
            // Copies exactly length bytes into a managed array, so later code never touches the
            // native buffer.
            Marshal.Copy(encryptedJson, encryptedJsonByteArray, 0, length);
            _readDeviceId = deviceId;
            _readBytes = encryptedJsonByteArray;
            // The flag is set last so that _readBytes and _readDeviceId are already in place when
            // the waiting thread sees it.
            _isReadComplete = true;
        }
        
        /// <summary>
        /// Error callback. It maps the native code to a name and stores it in _readError, which
        /// ends the wait loop early with a failure.
        /// </summary>
        public static void DeviceError(Int32 deviceId,
            Int32 error)
        {
            Log.Info($"OnDeviceError: deviceId: {deviceId}, error: {error}");
            string error_message;

            switch (error)
            {
                case -1: //0xffffffff
                    error_message = "MAS_ERROR_READ_FAILED";
                    Log.Info($"{error_message} ({error}): Device read failed");
                    break;
                case -2: //0xfffffffe
                    error_message = "MAS_ERROR_WRITE_FAILED";
                    Log.Info($"{error_message} ({error}): Write to meter failed");
                    break;
                case -3: //0xfffffffd
                    error_message = "MAS_ERROR_VALIDATION_FAILED";
                    Log.Info($"{error_message}  ({error}): Data Validation failed");
                    break;
                case -4: //0xfffffffc
                    error_message = "MAS_ERROR_API";
                    Log.Info($"{error_message}  ({error}): API Error");
                    break;
                case -5: //0xfffffffb
                    error_message = "MAS_ERROR_COMMAND_FAILED";
                    Log.Info($"{error_message} ({error}): Serial command failed on reader");
                    break;
                case -6: //0xfffffffa
                    error_message = "MAS_ERROR_COMPRESSION";
                    Log.Info($"{error_message} ({error}): Data compression error");
                    break;
                case -7: //0xfffffff9
                    error_message = "MAS_ERROR_DATA_CRC";
                    Log.Info($"{error_message} ({error}): Data CRC error");
                    break;
                case -8: //0xfffffff8
                    error_message = "MAS_ERROR_AUTHENTICATION";
                    Log.Info($"{error_message} ({error}): Authentication failed");
                    break;
                case -9: //0xfffffff7
                    error_message = "MAS_ERROR_LINK";
                    Log.Info($"{error_message} ({error}): USB link error");
                    break;
                case -10: //0xfffffff6
                    error_message = "MAS_ERROR_READ_TIMEOUT";
                    Log.Info($"{error_message} ({error}): Data read operation timed out (timeout is 60 seconds)");
                    break;
                case -11: //0xfffffff5
                    error_message = "MAS_ERROR_INVALID_DEVICE_DATE";
                    Log.Info($"{error_message} ({error}): Invalid date or date/time not set on reader");
                    break;
                case -12: //0xfffffff4
                    error_message = "MAS_ERROR_DEVICE_LOCKED";
                    Log.Info($"{error_message} ({error}): MAS_ERROR_DEVICE_LOCKED");
                    break;
                // Codes -13 to -17 are StartMAS codes handled in ProcessMasError. Here -18 is
                // matched by its negative value directly.
                case -18: //0xffffffee // modified logic to check negative value instead of the calculated value based on C++ enum behavior (-REN_ERR_READ_COMM)
                    error_message = "MAS_ERROR_READ_COMM";
                    Log.Info($"{error_message} ({error}): Reader communication failure");
                    break;
                // Any unlisted code still yields a non-empty message, so an unknown error stops
                // the wait instead of being ignored.
                default:
                    error_message = "MAS_ERROR_UNEXPECTED_ERROR";
                    Log.Info($"{error_message} ({error}): Error code undefined");
                    break;
            }
            _readError = error_message;
        }

        #endregion Meter Callbacks cont. (from the UMasLib library)

        #region Read/Write Meter Methods

        /// <summary>
        /// Starts the driver that fits device.DeviceType, polls until a read completes, fails or
        /// times out, then builds the result. All state is static, so two calls must not overlap.
        /// </summary>
        public static DataExtractionResultModel ExtractData(PnpDeviceModel device)
        {
            // The default result is returned when nothing valid was read: timeout, unknown device
            // type, a parse failure, or data that is both or neither JSON and bytes.
            DataExtractionResultModel deviceMeasurements = new DataExtractionResultModel();

            // initialize values before reading
            _isReadComplete = false;
            // Reset every shared field so that data or errors from an earlier call cannot satisfy
            // this one. The delegates stay: native code from an earlier call may still hold them.
            _readError = "";
            _readJson = null;
            _readBytes = null;

            // begin read device data logic
            Boolean didStartMas = false;

            // A fresh random 16-byte key for each call. It goes to StartMAS and, Base64-encoded,
            // into the raw-bytes result.
            byte[] key = new byte[16];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) rng.GetBytes(key);
            int keyLen = key.Length;

            string logFile = "";

            switch (device.DeviceType)
            {
                case PnpDeviceManager.DeviceType.Libre:
                case PnpDeviceManager.DeviceType.Libre2:
                case PnpDeviceManager.DeviceType.Libre3:

                    // The debug log goes under the user's ApplicationData folder and is enabled
                    // only in debug mode.
                    if (TestHelper.isDebugMode())
                    {
                        Log.Info("set debug logging");
                        logFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), $"LibreViewDeviceDrivers/logs/uMasLog.info.log");
                        Log.Info(logFile);
                        SetDebugLogging(logFile, 0);
                    }

                    Log.Info($"starting a {device.DeviceType.ToString()} driver...");

                    //when functions are called the Garbage Collector causes a crash across all drivers, so this
                    //approach is used to prevent the Garbage Collector from being called for the MeterCallback functions
                    _deviceConnected = _deviceConnected ?? DeviceConnected;
                    _deviceDisconnected = _deviceDisconnected ?? DeviceDisconnected;
                    _readComplete = _readComplete ?? ReadComplete;
                    _deviceError = _deviceError ?? DeviceError;

                    // Must run after the four delegate fields are assigned, so the native side
                    // receives pointers that stay reachable.
                    didStartMas = StartMAS(key, keyLen, _deviceConnected, _deviceDisconnected, _readComplete, _deviceError);

                    try
                    {
                        Log.Info($"didStartMas: {didStartMas}");
                        if (!didStartMas)
                        {
                            // The failure is logged and kept as the read error, so the wait loop
                            // below returns it at once.
                            throw new Exception(ProcessMasError(GetLastErrorCode()));
                        }
                    }
                    catch (Exception e)
                    {
                        Log.Error($"Exception occurred while processing while processing {device.DeviceType.ToString()} driver start error: {e}");
                        _readError = e.Message;
                    }

                    break;

                case PnpDeviceManager.DeviceType.LibrePro:

                    Log.Info("starting a LibrePro driver...");

                    _onMeterUpdateCallback = _onMeterUpdateCallback ?? OnMeterUpdate;
                    _onMeterAttachCallback = _onMeterAttachCallback ?? OnMeterAttach;
                    _onMeterDetachCallback = _onMeterDetachCallback ?? OnMeterDetach;
                    _onMeterReadCompleteCallback = _onMeterReadCompleteCallback ?? OnMeterReadComplete;

                    // here, to avoid premature garbage collection, we created the delegate objects as members of
                    // the class and pass by member variable name instead of creating a new one every time
                    // otherwise, similar results were acquired as those seen in the MasCb* methods

                    InitAthenaCppDriver(_onMeterAttachCallback, _onMeterDetachCallback, _onMeterReadCompleteCallback, _onMeterUpdateCallback);

                    break;

                case PnpDeviceManager.DeviceType.Neo:

                    Log.Info("starting a Neo driver...");

                    _onMeterAttachCallback = _onMeterAttachCallback ?? OnMeterAttach;
                    _onMeterDetachCallback = _onMeterDetachCallback ?? OnMeterDetach;
                    _onMeterReadCompleteCallback = _onMeterReadCompleteCallback ?? OnMeterReadComplete;

                    InitNeoCppDriver(_onMeterAttachCallback,
                        _onMeterDetachCallback,
                        _onMeterReadCompleteCallback);

                    break;

                case PnpDeviceManager.DeviceType.Fsi:

                    Log.Info("starting an Fsi driver...");

                    _onMeterAttachCallback = _onMeterAttachCallback ?? OnMeterAttach;
                    _onMeterDetachCallback = _onMeterDetachCallback ?? OnMeterDetach;
                    _onMeterReadCompleteCallback = _onMeterReadCompleteCallback ?? OnMeterReadComplete;

                    InitAACppDriver(_onMeterAttachCallback,
                        _onMeterDetachCallback,
                        _onMeterReadCompleteCallback);

                    break;

                case PnpDeviceManager.DeviceType.CytebexLegacy:

                    Log.Info("starting an Cytebex Legacy driver...");

                    _onMeterAttachCallback = _onMeterAttachCallback ?? OnMeterAttach;
                    _onMeterDetachCallback = _onMeterDetachCallback ?? OnMeterDetach;
                    _onMeterReadCompleteCallback = _onMeterReadCompleteCallback ?? OnMeterReadComplete;

                    InitAACppDriver(_onMeterAttachCallback,
                        _onMeterDetachCallback,
                        _onMeterReadCompleteCallback);

                    break;

                default:

                    // An unsupported type starts no driver, so the wait below simply runs out the
                    // full timeout.
                    Log.Info($"no driver exists for this device: {device.DeviceType}");

                    break;
            }

            // wait some period of time for data to be read before failing
            Stopwatch stopWatch = new Stopwatch();
            stopWatch.Start();

            // Polls every 100 ms for up to MaxDataExtractionTimePerAttemptMilliseconds. Example:
            // 30000 ms allows about 300 checks.
            while (!_isReadComplete && stopWatch.ElapsedMilliseconds < device.MaxDataExtractionTimePerAttemptMilliseconds)
            {
                if (!String.IsNullOrWhiteSpace(_readError))
                {
                    Log.Info($"critical {device.DeviceType} driver error occurred: {_readError}");
                    deviceMeasurements = new DataExtractionResultModel(new Exception(_readError));
                    // This early return skips StopMAS at the end of the method, so a started MAS
                    // session stays running on this path.
                    return deviceMeasurements;
                }

                Thread.Sleep(100);
            }
           
            if (_isReadComplete)
            {
                // Exactly one kind of payload is accepted. If JSON and bytes are both set, or
                // neither is, nothing is built and the default result is returned.
                bool hasDataJson = !String.IsNullOrWhiteSpace(_readJson) && _readBytes == null;
                bool hasDataBytes = _readBytes != null && String.IsNullOrWhiteSpace(_readJson);

                // -1 is kept when the JSON has no modelName. The bytes path sets 0 instead.
                int processing = -1;

                bool hasTimestampDiscrepancy = false;
                string uniqueId = null;
                string estimatedMeterTime = null;
                
                if (hasDataJson)
                {
                    try
                    {
                        JObject res = JObject.Parse(_readJson);
                
                        /*
                         * The reader still does not have a modelName for the 
                         * FreeStyle InsulinX and Precision Xceed so we are manually 
                         * checking the model name to give it its own unique deviceId
                         */
                        if (res["header"]["device"]["modelName"] != null)
                        {
                          // A recognised model name overrides device.DeviceId. Otherwise the
                          // existing id is kept.
                          processing = GetDeviceIdFromModelName(res["header"]["device"]["modelName"].ToString(), device.DeviceId);
                          device.DeviceId = processing;
                        }

                        // hard coded the en-US culture var as culture settings may be
                        // different across deployed systems
                        // en-US uses mm/dd/yyyy hh:mm:ss tt
                        // en-AU and other alternative formats use dd/mm/yyyy
                        // hh:mm:ss tt instead, resulting in an exception being 
                        // thrown many measurements later

                        JObject deviceSettings = res["deviceSettings"] as JObject;
                        if (deviceSettings != null)
                        {
                            // Assumes header.device.uniqueIdentifier exists whenever
                            // deviceSettings exists. If it is absent, the outer catch drops the
                            // whole result.
                            uniqueId = res["header"]["device"]["uniqueIdentifier"].ToString();

                            CultureInfo culture = new CultureInfo("en-US");
                            string thisDateTimeFormat = "yyyy-MM-dd hh:mm:ss tt";
                            // Current local time, round-tripped through a fixed en-US 12-hour
                            // format. This drops sub-second precision; the parse uses en-US too.
                            string now = DateTime.Now.ToString(thisDateTimeFormat, culture);
                            Log.Info("now string is: " + now);

                            DateTime dateTime = DateTime.Parse(now, culture);

                            // Replaces any timestamp the driver supplied with the upload time,
                            // then re-serialises the JSON so the stored payload carries it.
                            deviceSettings.Remove("timestamp");
                            deviceSettings.Add("timestamp", dateTime);

                            Log.Info("dateTime: " + dateTime.ToString());

                            _readJson = res.ToString();

                            try
                            {
                                DateTime meterTimestamp = (DateTime)deviceSettings["meterTimestamp"];
                                // Trimmed to whole seconds in the same way as dateTime, so the two
                                // values compare at equal precision.
                                meterTimestamp = DateTime.Parse(meterTimestamp.ToString(thisDateTimeFormat, culture), culture);

                                Log.Info($"meterTimestamp: {meterTimestamp}");

                                double timestampDifference = Math.Abs((dateTime - meterTimestamp).TotalMinutes);

                                Log.Info($"timestamp discrepancy: {timestampDifference}");

                                // Drift of more than 10 minutes in either direction is flagged.
                                // Example: meter 10:00, PC 10:12 gives 12 minutes, which sets the
                                // flag.
                                hasTimestampDiscrepancy = timestampDifference > 10;

                                if (hasTimestampDiscrepancy)
                                {
                                    Log.Info($"found timestamp discrepancy... calculating estimated time");

                                    /*
                                     * Combine the individual information we need from
                                     * the date-time object to form date. Be sure to 
                                     * use "D2" to format the date.
                                     * see link for more info: https://stackoverflow.com/a/19875155/3827767
                                     */
                                    string timestampDate = $"{meterTimestamp.Day.ToString("D2", culture)} {meterTimestamp.ToString("MMM", culture)} {meterTimestamp.Year}";
                                    Log.Info($"timestamp date: {timestampDate}");

                                    /*
                                     * Add date and time together
                                     */
                                    estimatedMeterTime = timestampDate + " " + meterTimestamp.ToString("hh:mm tt", culture);
                                    Log.Info($"estimatedMeterTime: {estimatedMeterTime}");
                                }
                            }
                            catch (Exception e)
                            {
                                Log.Info("device does not contain a meter timestamp");
                                Log.Error($"CytebexDriverHelper.MeterTimestampMissing");
                                Log.Error($"Exception: {e}");
                            }
                        }

                        // Built from _readJson after it was rewritten, so the uploaded bytes
                        // include the new timestamp.
                        deviceMeasurements = new DataExtractionResultModel(System.Text.Encoding.UTF8.GetBytes(_readJson), processing, uniqueId, hasTimestampDiscrepancy, estimatedMeterTime);
                    }
                    catch (Exception e)
                    {
                        Log.Error($"CytebexDriverHelper.DataReadFailed");
                        Log.Error($"Exception: {e}");
                    }

                }
                else if (hasDataBytes)
                {
                    // the uploadType is currently unknown because this is a
                    // Neo A or Apollo device and thus the Gateway will not
                    // upload anything right now until something is figured 
                    // out with the raw data (which this is), so set it to 0
                    // to prevent any cloud calls from succussing later on in
                    // the method calls

                    byte[] readBytes = _readBytes;
                    // Upload type 0, as the comment above says. The key is Base64-encoded so the
                    // receiver can use it with these raw bytes.
                    processing = 0;
                    int deviceId = _readDeviceId;
                    string encodedKey = System.Convert.ToBase64String(key);
                    string currentTimestamp = DateTime.Now.ToString("yyyy-MM-dd hh:mm tt", CultureInfo.InvariantCulture);

                    deviceMeasurements = new DataExtractionResultModel(readBytes, processing, deviceId, encodedKey, currentTimestamp);
                }
            }
            else
            {
                Log.Info("the driver failed to read data from the device.");
            }

            // Only a successful StartMAS is stopped. The Init*CppDriver paths have no stop call
            // here.
            if (didStartMas)
            {
                Log.Info("stopping MAS");
                StopMAS();
            }

            // heads up: if the number of elements processed, the uploadType,
            // or the readJson/readBytes are not correct, then this method
            // will also return empty
            return deviceMeasurements;
        }

        #endregion Read/Write Meter Methods

        #region Helpers

        /// <summary>
        /// Maps StartMAS failure codes -13 to -17 to names and always appends the raw code.
        /// Example: -14 gives "START_MAS_ERROR_SERVICE_RUNNING: -14".
        /// </summary>
        private static string ProcessMasError(int errorCode)
        {
            string processedValue = "UNRECOGNIZED_ERROR_CODE";
            switch (errorCode)
            {
                case -13: //0xfffffff3
                    processedValue = "START_MAS_ERROR_LOGGER_START";
                    break;
                case -14: //0xfffffff2
                    processedValue = "START_MAS_ERROR_SERVICE_RUNNING";
                    break;
                case -15: //0xfffffff1
                    processedValue = "START_MAS_ERROR_INTERFACE_ERROR";
                    break;
                case -16: //0xfffffff0
                    processedValue = "START_MAS_ERROR_LOCK_PATH_CREATE";
                    break;
                case -17: //0xffffffef
                    processedValue = "START_MAS_ERROR_HID_INIT";
                    break;
            }

            return processedValue + $": {errorCode}";
        }

        private static int GetDeviceIdFromModelName(string modelName, int deviceTypeId)
        {
            // Matching is case-insensitive substring matching, checked in order, so the first
            // listed name found in the model wins.
            modelName = modelName.ToUpper();
            if (modelName.Contains("FREESTYLELITE"))
            {
                return (int)PnpDeviceManager.DeviceTypeCytebexLegacy.FreeStyleLite;
            } 
            else if (modelName.Contains("FREESTYLEFLASH"))
            {
                return (int)PnpDeviceManager.DeviceTypeCytebexLegacy.FreeStyleFlash;
            } 
            else if (modelName.Contains("FREESTYLEFREEDOM"))
            {
                return (int)PnpDeviceManager.DeviceTypeCytebexLegacy.FreeStyleFreedom;
            } 
            else if (modelName.Contains("FREEDOMLITE"))
            {
                return (int)PnpDeviceManager.DeviceTypeCytebexLegacy.FreeStyleFreedomLite;
            } 
            else if (modelName.Contains("PRECISIONXCEED"))
            {
                return (int)PnpDeviceManager.DeviceTypeCytebexLegacy.PrecisionXceed;
            } 
            else if (modelName.Contains("FREESTYLEINSULINX"))
            {
                return (int)PnpDeviceManager.DeviceType.Fsi;
            }

            // An unrecognised model keeps the id the caller already has.
            return deviceTypeId;
        }

        #endregion Helpers
    }
}
