/*
 * Downloads blood glucose readings from a meter through a USB HID cable and returns them as UTF-8
 * JSON appended to the caller's buffer. GetData finds the cable from a vendor/product id pair
 * passed in the comPort string and opens it. It prepares the cable through RocheDriverUtility,
 * then runs a fixed order of command sequences: status, instrument name, model number, serial
 * number, record count, each record, acknowledge, power down. Each sequence's tab-separated text
 * reply is split and picked apart by position. Any non-Success status ends the session early, any
 * exception becomes DeviceError, and the cable is closed in every case before the model is
 * serialized.
 */
using LibreViewDeviceDrivers.Interfaces;
using LibreViewDeviceDrivers.Managers;
using LibreViewDeviceDrivers.Models;
using LibreViewDeviceDrivers.Utilities;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace LibreViewDeviceDrivers.Drivers.ThirdPartyDrivers.Roche
{
    /// <summary>
    /// Driver for meters whose instrument name starts with "Aviva", holding no state between calls;
    /// all session state lives in locals of GetData.
    /// </summary>
    class RocheAvivaDriver : IDriver
    {
        private const bool SKIP_CONTROL_SOLUTIONS = true;
        /// <summary>
        /// Only written to the log after the instrument name check; it does not reach the JSON
        /// model.
        /// </summary>
        private const int deviceId = (int)PnpDeviceManager.DeviceType.AccuChekAviva;

        /// <summary>
        /// Fills a BrironiaModel from the meter and appends its JSON to buffer, returning Success
        /// only after the whole command order has completed. The buffer is appended to, not
        /// cleared, so existing bytes stay in front of the JSON.
        /// </summary>
        public Status GetData(List<byte> buffer, IDriverCallback callback, int user = -1, string comPort = "")
        {
            // These argument checks sit outside the try block, so their exceptions reach the
            // caller instead of being turned into DeviceError.
            if (buffer == null)
            {
                throw new Exception("buffer == null");
            }

            if (callback == null)
            {
                throw new Exception("callback == null");
            }

            // Only the default of -1 is accepted; any other user value is rejected.
            if (user != -1)
            {
                throw new Exception("user parameter not supported");
            }

            // Create header and model
            BrironiaModel brironiaModel = new BrironiaModel();
            // The unit is fixed here because readings are parsed straight into valueInMgPerDl with
            // no conversion.
            brironiaModel.deviceSettings.factoryConfig.UOM = "mg/dL";
            brironiaModel.header.device.modelName = "Aviva";
            brironiaModel.header.device.reportSoftware = "TODO";

            string json;
            HidLibrary.HidDevice device = null;

            try
            {
                // comPort carries the cable's vendor and product ids as hex, comma separated,
                // rather than a port name; an empty string or one without a comma fails before any
                // device access.
                if (comPort == "" || !comPort.Contains(','))
                {
                    callback.LogMessage("Expected to have the vid pid passed in");
                    return Status.DeviceNotFound;
                }
                // Each part is parsed as hex, so "0A,1F" gives 10 and 31. Only the first two parts
                // are used; a non-hex or empty part such as in "0A," makes int.Parse throw, which
                // the catch turns into DeviceError.
                List<int> idVendorAndidProduct = comPort.Split(',').Select(x => int.Parse(x, System.Globalization.NumberStyles.HexNumber)).ToList();
                // Enumerate filters by vendor id and the single product id; when several cables
                // match, only the first one is used.
                var list = HidLibrary.HidDevices.Enumerate(idVendorAndidProduct[0], new int[] { idVendorAndidProduct[1] });
                device = list.FirstOrDefault();
                if (device is null || !device.IsConnected)
                {
                    callback.LogMessage("Could not find the cable to connect to");
                    return Status.DeviceNotFound;
                }
                callback.LogMessage("Cable found");

                // Opening can fail silently, so IsOpen is checked afterward rather than relying on
                // an exception.
                device.OpenDevice();
                if (!device.IsOpen)
                {
                    callback.LogMessage("Could not open connection to the cable");
                    return Status.DeviceNotFound;
                }

                callback.LogMessage("command for smartPix...");
                // The cable setup and reset must come before any command sequence; their status is
                // passed back unchanged when it is not Success.
                Status status = RocheDriverUtility.CmdSetSmartLinkState(device, callback);
                if (status != Status.Success)
                {
                    return status;
                }

                callback.LogMessage("Reset cable...");
                status = RocheDriverUtility.CmdReset(device, callback);
                if (status != Status.Success)
                {
                    return status;
                }

                callback.LogMessage("Read and clear status...");
                // Each command array is appended to cmdAndData and commandCount is incremented
                // once per array, so the count always matches the number of commands packed into
                // the list passed to ExecuteSequence.
                int commandCount = 0;
                List<byte> cmdAndData = new List<byte>();
                cmdAndData.AddRange(new byte[] { 0x05, 0x02, 0x00, 0x0B });
                commandCount++;
                cmdAndData.AddRange(new byte[] { 0x04, 0x02, 0x00, 0x0D });
                commandCount++;
                cmdAndData.AddRange(new byte[] { 0x02, 0x05, 0x00, 0x04, 0x00, 0xff, 0x00 });
                commandCount++;
                cmdAndData.AddRange(new byte[] { 0x05, 0x02, 0x00, 0x06 });
                commandCount++;
                // monitorResult is passed by ref and set back to an empty string before every
                // sequence, so each reply is parsed on its own.
                string monitorResult = "";
                status = RocheDriverUtility.ExecuteSequence(device, cmdAndData, commandCount, ref monitorResult, callback);
                if (status != Status.Success)
                {
                    return status;
                }

                callback.LogMessage("Get instrument name...");
                commandCount = 0;
                cmdAndData.Clear();
                cmdAndData.AddRange(new byte[] { 0x05, 0x02, 0x00, 0x49 });
                commandCount++;
                cmdAndData.AddRange(new byte[] { 0x04, 0x02, 0x00, 0x0D });
                commandCount++;
                cmdAndData.AddRange(new byte[] { 0x02, 0x05, 0x01, 0x01, 0x06, 0x00, 0x00 });
                commandCount++;
                cmdAndData.AddRange(new byte[] { 0x02, 0x05, 0x01, 0x01, 0x02, 0x00, 0x00 });
                commandCount++;
                cmdAndData.AddRange(new byte[] { 0x03, 0x03, 0x02, 0x01, 0x00 });
                commandCount++;
                cmdAndData.AddRange(new byte[] { 0x02, 0x05, 0x00, 0x08, 0x00, 0x00, 0x00 });
                commandCount++;
                cmdAndData.AddRange(new byte[] { 0x02, 0x05, 0x03, 0x00, 0x00, 0x00, 0x00 });
                commandCount++;
                cmdAndData.AddRange(new byte[] { 0x05, 0x02, 0x00, 0x06 });
                commandCount++;
                monitorResult = "";
                status = RocheDriverUtility.ExecuteSequence(device, cmdAndData, commandCount, ref monitorResult, callback);
                if (status != Status.Success)
                {
                    return status;
                }
                // The instrument name is the second tab-separated field; a reply with fewer fields
                // throws and ends as DeviceError.
                string instrumentName = monitorResult.Split('\t')[1];
                callback.LogMessage("instrumentName: " + instrumentName);
                // A name that does not start with "Aviva" means some other meter is on the cable,
                // so the session stops as DeviceNotFound after the cable is closed in finally.
                if (!instrumentName.StartsWith("Aviva"))
                {
                    return Status.DeviceNotFound;
                }

                callback.LogMessage("deviceId: " + deviceId.ToString());

                callback.LogMessage("Get model number...");
                commandCount = 0;
                cmdAndData.Clear();
                cmdAndData.AddRange(new byte[] { 0x05, 0x04, 0x00, 0x43, 0x09, 0x34 });
                commandCount++;
                cmdAndData.AddRange(new byte[] { 0x04, 0x02, 0x00, 0x0D });
                commandCount++;
                cmdAndData.AddRange(new byte[] { 0x02, 0x05, 0x01, 0x01, 0x06, 0x00, 0x00 });
                commandCount++;
                cmdAndData.AddRange(new byte[] { 0x02, 0x05, 0x01, 0x01, 0x02, 0x00, 0x00 });
                commandCount++;
                cmdAndData.AddRange(new byte[] { 0x03, 0x03, 0x02, 0x01, 0x00 });
                commandCount++;
                cmdAndData.AddRange(new byte[] { 0x02, 0x05, 0x00, 0x08, 0x00, 0x00, 0x00 });
                commandCount++;
                cmdAndData.AddRange(new byte[] { 0x02, 0x05, 0x03, 0x00, 0x00, 0x00, 0x00 });
                commandCount++;
                cmdAndData.AddRange(new byte[] { 0x05, 0x02, 0x00, 0x06 });
                commandCount++;
                monitorResult = "";
                status = RocheDriverUtility.ExecuteSequence(device, cmdAndData, commandCount, ref monitorResult, callback);
                if (status != Status.Success)
                {
                    return status;
                }
                // The model number is the third tab-separated field; it is only logged and is not
                // stored in the model.
                string modelNumber = monitorResult.Split('\t')[2];
                callback.LogMessage("modelNumber: " + modelNumber);

                callback.LogMessage("Get serial number...");
                commandCount = 0;
                cmdAndData.Clear();
                cmdAndData.AddRange(new byte[] { 0x05, 0x04, 0x00, 0x43, 0x09, 0x33 });
                commandCount++;
                cmdAndData.AddRange(new byte[] { 0x04, 0x02, 0x00, 0x0D });
                commandCount++;
                cmdAndData.AddRange(new byte[] { 0x02, 0x05, 0x01, 0x01, 0x06, 0x00, 0x00 });
                commandCount++;
                cmdAndData.AddRange(new byte[] { 0x02, 0x05, 0x01, 0x01, 0x02, 0x00, 0x00 });
                commandCount++;
                cmdAndData.AddRange(new byte[] { 0x03, 0x03, 0x02, 0x01, 0x00 });
                commandCount++;
                cmdAndData.AddRange(new byte[] { 0x02, 0x05, 0x00, 0x08, 0x00, 0x00, 0x00 });
                commandCount++;
                cmdAndData.AddRange(new byte[] { 0x02, 0x05, 0x03, 0x00, 0x00, 0x00, 0x00 });
                commandCount++;
                cmdAndData.AddRange(new byte[] { 0x05, 0x02, 0x00, 0x06 });
                commandCount++;
                monitorResult = "";
                status = RocheDriverUtility.ExecuteSequence(device, cmdAndData, commandCount, ref monitorResult, callback);
                if (status != Status.Success)
                {
                    return status;
                }
                string serialNumber = monitorResult.Split('\t')[2];
                callback.LogMessage("serialNumber: " + serialNumber);
                // The serial number becomes the device's uniqueIdentifier in the JSON header and
                // is logged again after serialization.
                brironiaModel.header.device.uniqueIdentifier = serialNumber;

                callback.LogMessage("Get number records...");
                commandCount = 0;
                cmdAndData.Clear();
                cmdAndData.AddRange(new byte[] { 0x05, 0x02, 0x00, 0x60 });
                commandCount++;
                cmdAndData.AddRange(new byte[] { 0x04, 0x02, 0x00, 0x0D });
                commandCount++;
                cmdAndData.AddRange(new byte[] { 0x02, 0x05, 0x01, 0x01, 0x06, 0x00, 0x00 });
                commandCount++;
                cmdAndData.AddRange(new byte[] { 0x02, 0x05, 0x01, 0x01, 0x02, 0x00, 0x00 });
                commandCount++;
                cmdAndData.AddRange(new byte[] { 0x03, 0x03, 0x02, 0x01, 0x00 });
                commandCount++;
                cmdAndData.AddRange(new byte[] { 0x02, 0x05, 0x00, 0x08, 0x00, 0x00, 0x00 });
                commandCount++;
                cmdAndData.AddRange(new byte[] { 0x02, 0x05, 0x03, 0x00, 0x00, 0x00, 0x00 });
                commandCount++;
                cmdAndData.AddRange(new byte[] { 0x05, 0x02, 0x00, 0x06 });
                commandCount++;
                monitorResult = "";
                status = RocheDriverUtility.ExecuteSequence(device, cmdAndData, commandCount, ref monitorResult, callback);
                if (status != Status.Success)
                {
                    return status;
                }
                // The record count arrives as text in the second field and is used twice: as
                // characters echoed into the first read command and as an integer loop bound.
                string numberRecords = monitorResult.Split('\t')[1];
                callback.LogMessage("numberRecords: " + numberRecords);
                // Each of the first three characters is cast to its character code, so "025" gives
                // the bytes 0x30, 0x32, 0x35 and a recordCount of 25. The count text must be at
                // least three characters long or this throws and ends as DeviceError.
                byte byte1numberRecords = (byte)numberRecords[0];
                byte byte2numberRecords = (byte)numberRecords[1];
                byte byte3numberRecords = (byte)numberRecords[2];
                int recordCount = int.Parse(numberRecords);

                // With zero records, no record is read and no acknowledge is sent; the session
                // goes straight to power down.
                if (recordCount > 0)
                {
                    callback.LogMessage("Read first record...");
                    commandCount = 0;
                    cmdAndData.Clear();
                    // Only this first read command carries the three count characters; the later
                    // reads in the loop send a shorter sequence without them.
                    cmdAndData.AddRange(new byte[] { 0x05, 0x08, 0x00, 0x61, 0x09, 0x31, 0x09, byte1numberRecords, byte2numberRecords, byte3numberRecords });
                    commandCount++;
                    cmdAndData.AddRange(new byte[] { 0x04, 0x02, 0x00, 0x0D });
                    commandCount++;
                    cmdAndData.AddRange(new byte[] { 0x02, 0x05, 0x01, 0x01, 0x06, 0x00, 0x00 });
                    commandCount++;
                    cmdAndData.AddRange(new byte[] { 0x02, 0x05, 0x01, 0x01, 0x02, 0x00, 0x00 });
                    commandCount++;
                    cmdAndData.AddRange(new byte[] { 0x03, 0x03, 0x02, 0x01, 0x00 });
                    commandCount++;
                    cmdAndData.AddRange(new byte[] { 0x02, 0x05, 0x00, 0x08, 0x00, 0x00, 0x00 });
                    commandCount++;
                    cmdAndData.AddRange(new byte[] { 0x02, 0x05, 0x03, 0x00, 0x00, 0x00, 0x00 });
                    commandCount++;
                    monitorResult = "";
                    status = RocheDriverUtility.ExecuteSequence(device, cmdAndData, commandCount, ref monitorResult, callback);
                    if (status != Status.Success)
                    {
                        return status;
                    }
                    string[] records = monitorResult.Split('\t');
                    // In the first record's reply the value, time, date and flags sit at fields 3
                    // to 6, while replies inside the loop carry them at fields 1 to 4.
                    string value = records[3];
                    string time = records[4];
                    string date = records[5];
                    string flags = records[6];
                    callback.LogMessage("recordNumber: 1");
                    callback.LogMessage("glucoseValue: " + value);
                    callback.LogMessage("time: " + time);
                    callback.LogMessage("date: " + date);
                    callback.LogMessage("flags: " + flags);

                    // A record is skipped when the flags' seventh character is '1' or '2' or their
                    // sixth is '4'; flags must have at least seven characters, otherwise indexing
                    // throws and the whole download ends as DeviceError.
                    if (!(flags[6] == '1' || flags[6] == '2' || flags[5] == '4'))
                    {
                        // The date is read as two-digit year, month and day at offsets 0, 2 and 4,
                        // and the time as hour and minute at offsets 0 and 2.
                        string year = date.Substring(0, 2);
                        string month = date.Substring(2, 2);
                        string day = date.Substring(4, 2);
                        string hour = time.Substring(0, 2);
                        string minute = time.Substring(2, 2);

                        BrironiaModel.BloodGlucoseEntry bloodGlucoseEntry = new BrironiaModel.BloodGlucoseEntry();
                        // "20" is prefixed to the two-digit year and seconds are fixed at 00,
                        // giving a local timestamp with no zone offset, for example "20" + "yy" +
                        // "-MM-ddTHH:mm:00".
                        bloodGlucoseEntry.timeStamp = string.Format("20{0}-{1}-{2}T{3}:{4}:00", year, month, day, hour, minute);
                        // The reading must be a plain integer string; anything int.Parse rejects
                        // ends the download as DeviceError and discards entries gathered so far.
                        bloodGlucoseEntry.valueInMgPerDl = int.Parse(value);
                        brironiaModel.measurementLog.bloodGlucoseEntries.Add(bloodGlucoseEntry);
                    }

                    // Starts at 2 because the first record has already been read, so recordCount
                    // records are read in total, each with the same shorter command sequence.
                    for (int i = 2; i <= recordCount; i++)
                    {
                        callback.LogMessage("Read next record...");
                        commandCount = 0;
                        cmdAndData.Clear();
                        cmdAndData.AddRange(new byte[] { 0x04, 0x02, 0x00, 0x06 });
                        commandCount++;
                        cmdAndData.AddRange(new byte[] { 0x02, 0x05, 0x01, 0x01, 0x02, 0x00, 0x00 });
                        commandCount++;
                        cmdAndData.AddRange(new byte[] { 0x03, 0x03, 0x02, 0x01, 0x00 });
                        commandCount++;
                        cmdAndData.AddRange(new byte[] { 0x02, 0x05, 0x00, 0x08, 0x00, 0x00, 0x00 });
                        commandCount++;
                        cmdAndData.AddRange(new byte[] { 0x02, 0x05, 0x03, 0x00, 0x00, 0x00, 0x00 });
                        commandCount++;
                        monitorResult = "";
                        status = RocheDriverUtility.ExecuteSequence(device, cmdAndData, commandCount, ref monitorResult, callback);
                        if (status != Status.Success)
                        {
                            return status;
                        }
                        records = monitorResult.Split('\t');
                        value = records[1];
                        time = records[2];
                        date = records[3];
                        flags = records[4];
                        callback.LogMessage("recordNumber: " + i.ToString());
                        callback.LogMessage("glucoseValue: " + value);
                        callback.LogMessage("time: " + time);
                        callback.LogMessage("date: " + date);
                        callback.LogMessage("flags: " + flags);

                        // Same skip rule and parsing as for the first record, applied to the
                        // shifted field positions of this reply.
                        if (!(flags[6] == '1' || flags[6] == '2' || flags[5] == '4'))
                        {
                            string year = date.Substring(0, 2);
                            string month = date.Substring(2, 2);
                            string day = date.Substring(4, 2);
                            string hour = time.Substring(0, 2);
                            string minute = time.Substring(2, 2);

                            BrironiaModel.BloodGlucoseEntry bloodGlucoseEntry = new BrironiaModel.BloodGlucoseEntry();
                            bloodGlucoseEntry.timeStamp = string.Format("20{0}-{1}-{2}T{3}:{4}:00", year, month, day, hour, minute);
                            bloodGlucoseEntry.valueInMgPerDl = int.Parse(value);
                            brironiaModel.measurementLog.bloodGlucoseEntries.Add(bloodGlucoseEntry);
                        }

                    }

                    // The acknowledge is sent once, after the last record, and only when at least
                    // one record was read.
                    callback.LogMessage("Send <ACK>...");
                    commandCount = 0;
                    cmdAndData.Clear();
                    cmdAndData.AddRange(new byte[] { 0x05, 0x02, 0x00, 0x06 });
                    commandCount++;
                    monitorResult = "";
                    status = RocheDriverUtility.ExecuteSequence(device, cmdAndData, commandCount, ref monitorResult, callback);
                    if (status != Status.Success)
                    {
                        return status;
                    }
                }

                callback.LogMessage("Power down...");
                commandCount = 0;
                cmdAndData.Clear();
                // Power down is the last sequence of a successful session; its failure status is
                // returned even though all records were already read, so no JSON is produced.
                cmdAndData.AddRange(new byte[] { 0x05, 0x02, 0x00, 0x1D });
                commandCount++;
                cmdAndData.AddRange(new byte[] { 0x04, 0x02, 0x00, 0x0D });
                commandCount++;
                cmdAndData.AddRange(new byte[] { 0x02, 0x05, 0x01, 0x01, 0x06, 0x00, 0x00 });
                commandCount++;
                cmdAndData.AddRange(new byte[] { 0x02, 0x05, 0x01, 0x01, 0x06, 0x00, 0x00 });
                commandCount++;
                monitorResult = "";
                status = RocheDriverUtility.ExecuteSequence(device, cmdAndData, commandCount, ref monitorResult, callback);
                if (status != Status.Success)
                {
                    return status;
                }
            }
            catch (Exception e)
            {
                callback.LogMessage(e.Message);
                return Status.DeviceError;
            }
            finally
            {
                // The cable's handle is closed however the session ended.
                device?.CloseDevice();
            }

            // Reached only on success, since every failure path returns earlier, so the JSON is
            // never built from a partial session.
            json = brironiaModel.ConvertToJson();

            callback.LogMessage("serialNumber: " + brironiaModel.header.device.uniqueIdentifier);
            callback.LogMessage(json);
            // The JSON text is encoded as UTF-8 and appended after any bytes already in the
            // buffer; the logged length includes those earlier bytes.
            buffer.AddRange(Encoding.UTF8.GetBytes(json));
            callback.LogMessage("Buffer Length: " + buffer.Count);

            return Status.Success;
        }

        /// <summary>
        /// Nothing is closed here because GetData already closes the cable in its finally block, so
        /// this always returns Success.
        /// </summary>
        public Status CloseDevice(IDriverCallback callback, int user, bool success)
        {
            // Don't need to do anything to close device
            return Status.Success;
        }
    }
}
