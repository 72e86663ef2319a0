/*
 * Reads stored blood glucose results from a meter through a USB HID cable and returns them as
 * UTF-8 JSON appended to the caller's buffer. GetData opens the cable from a hex "vid,pid" string,
 * then sends a fixed series of command batches through the shared RocheDriverUtility helpers
 * (CmdSetSmartLinkState, CmdReset, ExecuteSequence). Each batch is a flat byte list plus a frame
 * count, and replies come back in a shared answer string. Replies are parsed for the instrument
 * name, model, serial number, units and record count, and then each record is read one at a time.
 * Kept readings go into a BrironiaModel, which is serialized only after the cable is closed.
 */
using HidLibrary;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using LibreViewDeviceDrivers.Interfaces;
using LibreViewDeviceDrivers.Managers;
using LibreViewDeviceDrivers.Models;
using static LibreViewDeviceDrivers.Models.BrironiaModel;
using static LibreViewDeviceDrivers.Utilities.RocheDriverUtility;
using System.Globalization;
using LibreViewDeviceDrivers.Utilities;

namespace LibreViewDeviceDrivers.Drivers.ThirdPartyDrivers.Roche
{
    /// <summary>
    /// Stateless driver: all session state lives in locals of GetData. CloseDevice does nothing,
    /// because GetData's finally block already closes the cable.
    /// </summary>
    class RocheCompactPlusDriver : IDriver
    {

        private const bool SKIP_CONTROL_SOLUTIONS = true;	// Control Solutions are stored in the Mag Card

        // deviceId, which I made up - It is in LibreView reference set.
        const int deviceId = (int)PnpDeviceManager.DeviceType.AccuChekCompact;

        // for Roche-reader device
        const char STX = (char)0x02;
        /// <summary>
        /// Replies to the single-shot read commands are located by this character; the value field
        /// starts one position after it.
        /// </summary>
        const char ACK = (char)0x06;


        // NOTE:  This device does not use the "user" argument.	


        //======================================= GET DATA ===============================

        public Interfaces.Status GetData(System.Collections.Generic.List<byte> buffer, Interfaces.IDriverCallback callback, int user = -1, string comPort = "")
        {
            // Buffer is the output root json.
            if (buffer == null) throw new Exception("buffer == null");

            // Callback is the set of API methods and connection in to Windows services.
            if (callback == null) throw new Exception("callback == null");

            // Always has to be -1
            if (user != -1) throw new Exception("user parameter not supported");

            // Need a model
            BrironiaModel model = new BrironiaModel();

            // factory UOM, IU of most companies use.
            model.deviceSettings.factoryConfig.UOM = "mg/dL";

            model.header.device.modelName = "Compact Plus";
            // Left as a literal placeholder; nothing in this class reads the device's software
            // version.
            model.header.device.reportSoftware = "TODO";


           // Go!
            string json = ""; 
            // Starts as null so the finally block can close the cable only when enumeration
            // actually found one.
            HidDevice hidDevice = null;

            // Any exception in this block is logged and turned into Status.DeviceError. That
            // covers a bad hex id, a reply too short for a Substring call, a non-numeric field for
            // int.Parse, and HID errors. Early returns of other statuses also pass through
            // finally.
            try
            {
                // Go find the drivers for the com port, must have a pid and vid
                if (comPort == "" || !comPort.Contains(','))
                {
                    // comPort must carry the vendor and product ids as hex, comma separated. For
                    // example, "ABCD,1234" parses to 43981 and 4660. Only the first two parts are
                    // used, and a part that is not hex throws and ends in DeviceError.
                    callback.LogMessage("Expected to have the vid pid passed in");
                    return Status.DeviceNotFound;
                }

                // if it has a pid and vid then do this. 
                List<int> numbers = comPort.Split(',').Select(x => int.Parse(x, NumberStyles.HexNumber)).ToList();

                // Find it  
                hidDevice = HidDevices.Enumerate(numbers[0], numbers[1]).FirstOrDefault();

                // Is the devices valid?
                if (hidDevice == null || !hidDevice.IsConnected)
                {
                    // Enumerate matches on vendor and product id; if several cables match, the
                    // first one is used.
                    callback.LogMessage("Could not find the cable to connect to");
                    return Status.DeviceNotFound;
                }

                callback.LogMessage("Cable found");     // verbose

                // Else open it because it looks like it is connected.
                hidDevice.OpenDevice();

                // Is it open?
                if (hidDevice.IsOpen == false)
                {
                    // OpenDevice does not report failure directly, so IsOpen is checked
                    // afterwards.
                    callback.LogMessage("Could not open connection to the cable");
                    return Status.DeviceNotFound;
                }


                // Is open, go further.

                Status res = Status.Success;
                // count is incremented once per frame appended to cmd. It travels with the flat
                // byte list into ExecuteSequence, because the list alone does not mark where one
                // frame ends.
                int count = 0;
                // Reused for every batch; each batch begins with Clear so frames from the previous
                // step are not resent.
                List<byte> cmd = new List<byte>();
                // Receives the reply text by ref. Most reads reset it to empty first, so the
                // ACK/STX search only sees the current reply.
                string answer = "";

                //-----------------------------------------------------
                callback.LogMessage("command for smartPix...");

                // Any non-success status from this first exchange ends the session before any
                // other command is sent.
                res = CmdSetSmartLinkState(hidDevice, callback);
                if (res != Status.Success)
                {
                    return res;
                }

                //-----------------------------------------------------
                callback.LogMessage("Read & Clear Status...");

                // The result of this first status batch is never checked. res is overwritten by
                // the reset inside the loop below, so a failure here does not stop the session.
                count = 0;
                cmd.Clear();
                cmd.AddRange(new byte[] { 0x05, 0x02, 0x00, 0x0B });
                count++;
                cmd.AddRange(new byte[] { 0x04, 0x02, 0x00, 0x0D });
                count++;
                cmd.AddRange(new byte[] { 0x02, 0x05, 0x01, 0x01, 0x06, 0x00, 0x00 });
                count++;
                cmd.AddRange(new byte[] { 0x02, 0x05, 0x01, 0x01, 0x02, 0x00, 0x00 });
                count++;
                cmd.AddRange(new byte[] { 0x03, 0x03, 0x02, 0x01, 0x00 });
                count++;
                cmd.AddRange(new byte[] { 0x02, 0x05, 0x00, 0x08, 0x00, 0x00, 0x00 });
                count++;
                cmd.AddRange(new byte[] { 0x02, 0x05, 0x03, 0x00, 0x00, 0x00, 0x00 });
                count++;
                cmd.AddRange(new byte[] { 0x02, 0x05, 0x01, 0x01, 0x06, 0x00, 0x00 });
                count++;

                answer = "";
                res = ExecuteSequence(hidDevice, cmd, count, ref answer, callback);

                //-----------------------------------------------------
                int retryCount = 0;

                // Up to four attempts, each running reset, three configuration frames and the
                // connect batch. A failed reset returns at once without retrying. The three
                // configuration results are overwritten, so only the connect batch decides whether
                // the loop breaks.
                do
                {

                    callback.LogMessage("Reset cable...");
                    res = CmdReset(hidDevice, callback);
                    if (res != Status.Success)
                    {
                        return res;
                    }

                    //-----------------------------------------------------
                    callback.LogMessage("Cfg...");

                    // The three configuration batches below each hold a single frame, so count is
                    // 1 for each.
                    count = 0;
                    cmd.Clear();
                    cmd.AddRange(new byte[] { 0x07, 0x06, 0x01, 0x00, 0x02, 0x08, 0x00, 0x01 });
                    count++;

                    // answer is not cleared before these configuration steps; it is reset before
                    // the connect batch, whose reply is the one that matters.
                    res = ExecuteSequence(hidDevice, cmd, count, ref answer, callback);

                    //-----------------------------------------------------
                    callback.LogMessage("Cfg...");

                    count = 0;
                    cmd.Clear();
                    cmd.AddRange(new byte[] { 0x07, 0x03, 0x01, 0x02, 0x03 });
                    count++;

                    res = ExecuteSequence(hidDevice, cmd, count, ref answer, callback);

                    //-----------------------------------------------------
                    callback.LogMessage("Cfg...");

                    count = 0;
                    cmd.Clear();
                    cmd.AddRange(new byte[] { 0x07, 0x03, 0x01, 0x07, 0x32 });
                    count++;

                    res = ExecuteSequence(hidDevice, cmd, count, ref answer, callback);

                    //-----------------------------------------------------
                    callback.LogMessage("Initialize Communications/Connect...");

                    count = 0;
                    cmd.Clear();
                    // Connect batch: three frames, so count ends at 3.
                    cmd.AddRange(new byte[] { 0x05, 0x02, 0x00, 0x3F });
                    count++;
                    cmd.AddRange(new byte[] { 0x04, 0x02, 0x00, 0x0D });
                    count++;
                    cmd.AddRange(new byte[] { 0x02, 0x05, 0x02, 0x00, 0x00, 0x00, 0x00 });
                    count++;

                    answer = "";
                    res = ExecuteSequence(hidDevice, cmd, count, ref answer, callback);

                    //-----------------------------------------------------
                    if (res == Status.Success)
                    {
                        // Leaves the loop with res == Success, so the check after the loop passes.
                        break;
                    }

                    retryCount++;

                } while (retryCount < 4);

                // Reached with a failure only after four attempts; the last connect status is
                // returned.
                if (res != Status.Success)
                {
                    return res;
                }

                //-----------------------------------------------------
                callback.LogMessage("Read & Clear Status...");

                // Same eight frames as the first status batch. This time a failure is returned, so
                // the session stops before any meter data is read.
                count = 0;
                cmd.Clear();
                cmd.AddRange(new byte[] { 0x05, 0x02, 0x00, 0x0B });
                count++;
                cmd.AddRange(new byte[] { 0x04, 0x02, 0x00, 0x0D });
                count++;
                cmd.AddRange(new byte[] { 0x02, 0x05, 0x01, 0x01, 0x06, 0x00, 0x00 });
                count++;
                cmd.AddRange(new byte[] { 0x02, 0x05, 0x01, 0x01, 0x02, 0x00, 0x00 });
                count++;
                cmd.AddRange(new byte[] { 0x03, 0x03, 0x02, 0x01, 0x00 });
                count++;
                cmd.AddRange(new byte[] { 0x02, 0x05, 0x00, 0x08, 0x00, 0x00, 0x00 });
                count++;
                cmd.AddRange(new byte[] { 0x02, 0x05, 0x03, 0x00, 0x00, 0x00, 0x00 });
                count++;
                cmd.AddRange(new byte[] { 0x02, 0x05, 0x01, 0x01, 0x06, 0x00, 0x00 });
                count++;

                answer = "";
                res = ExecuteSequence(hidDevice, cmd, count, ref answer, callback);
                if (res != Status.Success)
                {
                    return res;
                }


                //-----------------------------------------------------
                callback.LogMessage("Read Instrument Name...");

                // The first frame differs from the status batch; the seven frames after it are the
                // same.
                count = 0;
                cmd.Clear();
                cmd.AddRange(new byte[] { 0x05, 0x02, 0x00, 0x49 });
                count++;
                cmd.AddRange(new byte[] { 0x04, 0x02, 0x00, 0x0D });
                count++;
                cmd.AddRange(new byte[] { 0x02, 0x05, 0x01, 0x01, 0x06, 0x00, 0x00 });
                count++;
                cmd.AddRange(new byte[] { 0x02, 0x05, 0x01, 0x01, 0x02, 0x00, 0x00 });
                count++;
                cmd.AddRange(new byte[] { 0x03, 0x03, 0x02, 0x01, 0x00 });
                count++;
                cmd.AddRange(new byte[] { 0x02, 0x05, 0x00, 0x08, 0x00, 0x00, 0x00 });
                count++;
                cmd.AddRange(new byte[] { 0x02, 0x05, 0x03, 0x00, 0x00, 0x00, 0x00 });
                count++;
                cmd.AddRange(new byte[] { 0x02, 0x05, 0x01, 0x01, 0x06, 0x00, 0x00 });
                count++;

                answer = "";
                res = ExecuteSequence(hidDevice, cmd, count, ref answer, callback);
                if (res != Status.Success)
                {
                    return res;
                }

                // Reply layout: ACK, one character, a two-digit decimal length, then the value.
                // For example, "\x06\x0205ABCDE" gives IndexOf = 0 and stxpos = 1. It parses "05"
                // into len = 5 and takes "ABCDE". If ACK is missing, IndexOf returns -1, stxpos
                // becomes 0 and parsing starts at the front.
                int stxpos = answer.IndexOf(ACK) + 1;

                int len = int.Parse(answer.Substring(stxpos + 1, 2));
                string instrumentName = answer.Substring(stxpos + 3, len);
                callback.LogMessage("instrumentName: " + instrumentName);
                // Any other instrument ends the session with DeviceNotFound. The cable is still
                // closed in finally, but the power-down batch is not sent.
                if (!instrumentName.StartsWith("GCP2")) // not a Compact Plus;
                {
                    return Status.DeviceNotFound;
                }

                // deviceId is a compile-time constant taken from the PnpDeviceManager device type;
                // it is only logged here.
                callback.LogMessage("deviceId: " + deviceId.ToString());


                //-----------------------------------------------------
                callback.LogMessage("Read Meter Configuration - Read Model Type...");

                // Read model type: the first frame grows to six bytes because it carries extra
                // parameter bytes. The parsed model number is only logged and is not put into the
                // model.
                count = 0;
                cmd.Clear();
                cmd.AddRange(new byte[] { 0x05, 0x04, 0x00, 0x43, 0x20, 0x34 });
                count++;
                cmd.AddRange(new byte[] { 0x04, 0x02, 0x00, 0x0D });
                count++;
                cmd.AddRange(new byte[] { 0x02, 0x05, 0x01, 0x01, 0x06, 0x00, 0x00 });
                count++;
                cmd.AddRange(new byte[] { 0x02, 0x05, 0x01, 0x01, 0x02, 0x00, 0x00 });
                count++;
                cmd.AddRange(new byte[] { 0x03, 0x03, 0x02, 0x01, 0x00 });
                count++;
                cmd.AddRange(new byte[] { 0x02, 0x05, 0x00, 0x08, 0x00, 0x00, 0x00 });
                count++;
                cmd.AddRange(new byte[] { 0x02, 0x05, 0x03, 0x00, 0x00, 0x00, 0x00 });
                count++;
                cmd.AddRange(new byte[] { 0x02, 0x05, 0x01, 0x01, 0x06, 0x00, 0x00 });
                count++;

                answer = "";
                res = ExecuteSequence(hidDevice, cmd, count, ref answer, callback);
                if (res != Status.Success)
                {
                    return res;
                }

                // Same ACK-relative layout as the instrument name: two decimal length digits, then
                // the value.
                stxpos = answer.IndexOf(ACK) + 1;

                len = int.Parse(answer.Substring(stxpos + 1, 2));
                string modelNumber = answer.Substring(stxpos + 3, len);
                callback.LogMessage("modelNumber: " + modelNumber);

                //-----------------------------------------------------
                callback.LogMessage("Read Meter Configuration - Read Serial Number...");

                // Same frames as the model read except the last byte of the first frame, which
                // selects the serial number instead.
                count = 0;
                cmd.Clear();
                cmd.AddRange(new byte[] { 0x05, 0x04, 0x00, 0x43, 0x20, 0x33 });
                count++;
                cmd.AddRange(new byte[] { 0x04, 0x02, 0x00, 0x0D });
                count++;
                cmd.AddRange(new byte[] { 0x02, 0x05, 0x01, 0x01, 0x06, 0x00, 0x00 });
                count++;
                cmd.AddRange(new byte[] { 0x02, 0x05, 0x01, 0x01, 0x02, 0x00, 0x00 });
                count++;
                cmd.AddRange(new byte[] { 0x03, 0x03, 0x02, 0x01, 0x00 });
                count++;
                cmd.AddRange(new byte[] { 0x02, 0x05, 0x00, 0x08, 0x00, 0x00, 0x00 });
                count++;
                cmd.AddRange(new byte[] { 0x02, 0x05, 0x03, 0x00, 0x00, 0x00, 0x00 });
                count++;
                cmd.AddRange(new byte[] { 0x02, 0x05, 0x01, 0x01, 0x06, 0x00, 0x00 });
                count++;

                answer = "";

                res = ExecuteSequence(hidDevice, cmd, count, ref answer, callback);
                if (res != Status.Success)
                {
                    return res;
                }

                stxpos = answer.IndexOf(ACK) + 1;

                len = int.Parse(answer.Substring(stxpos + 1, 2));
                string serialNumber = answer.Substring(stxpos + 3, len);
                callback.LogMessage("serialNumber: " + serialNumber);
                // The serial number becomes the device's unique identifier in the JSON header.
                model.header.device.uniqueIdentifier = serialNumber;

                //-----------------------------------------------------
                callback.LogMessage("Read Meter Setup - Read units...");

                // Read units: the parsed text is lower-cased so the later comparison with "mg/dl"
                // ignores case.
                count = 0;
                cmd.Clear();
                cmd.AddRange(new byte[] { 0x05, 0x04, 0x00, 0x53, 0x20, 0x33 });
                count++;
                cmd.AddRange(new byte[] { 0x04, 0x02, 0x00, 0x0D });
                count++;
                cmd.AddRange(new byte[] { 0x02, 0x05, 0x01, 0x01, 0x06, 0x00, 0x00 });
                count++;
                cmd.AddRange(new byte[] { 0x02, 0x05, 0x01, 0x01, 0x02, 0x00, 0x00 });
                count++;
                cmd.AddRange(new byte[] { 0x03, 0x03, 0x02, 0x01, 0x00 });
                count++;
                cmd.AddRange(new byte[] { 0x02, 0x05, 0x00, 0x08, 0x00, 0x00, 0x00 });
                count++;
                cmd.AddRange(new byte[] { 0x02, 0x05, 0x03, 0x00, 0x00, 0x00, 0x00 });
                count++;
                cmd.AddRange(new byte[] { 0x02, 0x05, 0x01, 0x01, 0x06, 0x00, 0x00 });
                count++;

                answer = "";
                res = ExecuteSequence(hidDevice, cmd, count, ref answer, callback);
                if (res != Status.Success)
                {
                    return res;
                }

                stxpos = answer.IndexOf(ACK) + 1;

                len = int.Parse(answer.Substring(stxpos + 1, 2));
                // Any text other than "mg/dl" is treated later as tenths of mmol/L.
                string units = answer.Substring(stxpos + 3, len).ToLower();
                callback.LogMessage("units: " + units);

                //-----------------------------------------------------
                callback.LogMessage("Read Number of Stored Results...");

                // Read record count; the reply value is expected to be at least four characters.
                count = 0;
                cmd.Clear();
                cmd.AddRange(new byte[] { 0x05, 0x02, 0x00, 0x60 });
                count++;
                cmd.AddRange(new byte[] { 0x04, 0x02, 0x00, 0x0D });
                count++;
                cmd.AddRange(new byte[] { 0x02, 0x05, 0x01, 0x01, 0x06, 0x00, 0x00 });
                count++;
                cmd.AddRange(new byte[] { 0x02, 0x05, 0x01, 0x01, 0x02, 0x00, 0x00 });
                count++;
                cmd.AddRange(new byte[] { 0x03, 0x03, 0x02, 0x01, 0x00 });
                count++;
                cmd.AddRange(new byte[] { 0x02, 0x05, 0x00, 0x08, 0x00, 0x00, 0x00 });
                count++;
                cmd.AddRange(new byte[] { 0x02, 0x05, 0x03, 0x00, 0x00, 0x00, 0x00 });
                count++;
                cmd.AddRange(new byte[] { 0x02, 0x05, 0x01, 0x01, 0x06, 0x00, 0x00 });
                count++;

                answer = "";
                res = ExecuteSequence(hidDevice, cmd, count, ref answer, callback);
                if (res != Status.Success)
                {
                    return res;
                }

                stxpos = answer.IndexOf(ACK) + 1;

                len = int.Parse(answer.Substring(stxpos + 1, 2));
                // Indices 1 to 3 are read just below, so a value shorter than four characters
                // throws and the session ends in DeviceError.
                string numberRecords = answer.Substring(stxpos + 3, len);
                callback.LogMessage("numberRecords: " + numberRecords);

                // Index 0 is never used; only the last three characters become command digits. For
                // "0042", the characters '0', '4' and '2' are taken, and recordCount is 42.
                byte hundredsDigit = (byte)numberRecords[1];
                byte tensDigit = (byte)numberRecords[2];
                byte onesDigit = (byte)numberRecords[3];
                // int.Parse accepts leading spaces or zeros here, so a padded count such as " 42"
                // still parses to 42 while the three digits keep the raw characters.
                int recordCount = int.Parse(numberRecords);

                // With no stored results the whole record phase, including the closing
                // acknowledgement, is skipped. The JSON then has no glucose entries.
                if (recordCount > 0)
                {
                    //-----------------------------------------------------
                    callback.LogMessage("Read first record...");

                    // This batch has seven frames: it lacks the trailing frame that ends the
                    // status-style batches.
                    count = 0;
                    cmd.Clear();
                    // The record count is sent as ASCII digits with no leading zeros, so the
                    // second byte of the command (the length) grows by one per digit: 0x06 for one
                    // digit, 0x07 for two, 0x08 for three. For example a count of 42 sends tensDigit
                    // and onesDigit, the characters '4' and '2'.
                    if (recordCount < 10)
                    {
                        cmd.AddRange(new byte[] { 0x05, 0x06, 0x00, 0x61, 0x20, 0x31, 0x20, onesDigit });
                    }
                    else if (recordCount < 100)
                    {
                        cmd.AddRange(new byte[] { 0x05, 0x07, 0x00, 0x61, 0x20, 0x31, 0x20, tensDigit, onesDigit });
                    }
                    else
                    {
                        cmd.AddRange(new byte[] { 0x05, 0x08, 0x00, 0x61, 0x20, 0x31, 0x20, hundredsDigit, tensDigit, onesDigit });
                    }
                    // A single increment covers whichever of the three variable-length frames was
                    // added.
                    count++;
                    cmd.AddRange(new byte[] { 0x04, 0x02, 0x00, 0x0D });
                    count++;
                    cmd.AddRange(new byte[] { 0x02, 0x05, 0x01, 0x01, 0x06, 0x00, 0x00 });
                    count++;
                    cmd.AddRange(new byte[] { 0x02, 0x05, 0x01, 0x01, 0x02, 0x00, 0x00 });
                    count++;
                    cmd.AddRange(new byte[] { 0x03, 0x03, 0x02, 0x01, 0x00 });
                    count++;
                    cmd.AddRange(new byte[] { 0x02, 0x05, 0x00, 0x08, 0x00, 0x00, 0x00 });
                    count++;
                    cmd.AddRange(new byte[] { 0x02, 0x05, 0x03, 0x00, 0x00, 0x00, 0x00 });
                    count++;

                    answer = "";
                    res = ExecuteSequence(hidDevice, cmd, count, ref answer, callback);
                    if (res != Status.Success)
                    {
                        return res;
                    }

                    // First record: fixed-width fields follow the two hex length digits. With
                    // stxpos = 1, the value is at 4..7, the time at 8..11, the date at 12..17 and
                    // the flags at 18..21.
                    stxpos = answer.IndexOf(ACK) + 1;

                    // Parsed as hex, unlike the decimal lengths above. The fields below are cut at
                    // fixed widths (4, 4, 6, 4) rather than by len.
                    len = int.Parse(answer.Substring(stxpos + 1, 2), NumberStyles.HexNumber);
                    string glucoseValue = answer.Substring(stxpos + 3, 4);
                    string time = answer.Substring(stxpos + 7, 4);
                    string date = answer.Substring(stxpos + 11, 6);
                    string flags = answer.Substring(stxpos + 17, 4);

                    callback.LogMessage("recordNumber: 1");
                    callback.LogMessage("glucoseValue: " + glucoseValue);
                    callback.LogMessage("time: " + time);
                    callback.LogMessage("date: " + date);
                    callback.LogMessage("flags: " + flags);

                    // control solution detected!
                    if (flags[0] == 0x38 && flags[1] == 0x30)
                    {
                    }
                    // sample was with the color meter
                    else if (flags[0] == 0x32 && flags[1] == 0x30)
                    {
                    }
                    else
                    {

                        // Date is day, month, two-digit year; time is hour then minute. The year
                        // gets a "20" prefix, so a date field DDMMYY and time hhmm become
                        // "20YY-MM-DDThh:mm:00": seconds are zero and there is no zone offset.
                        string day = date.Substring(0, 2);
                        string month = date.Substring(2, 2);
                        string year = date.Substring(4, 2);

                        string hour = time.Substring(0, 2);
                        string min = time.Substring(2, 2);

                        BloodGlucoseEntry entry = new BloodGlucoseEntry();
                        entry.timeStamp = string.Format("20{0}-{1}-{2}T{3}:{4}:00", year, month, day, hour, min);

                        if (units == "mg/dl")
                        {
                            // mg/dL readings are stored as the four-digit integer directly; for
                            // example, "0123" becomes 123.
                            entry.valueInMgPerDl = int.Parse(glucoseValue);
                        }
                        else
                        {
                            // Example: "0072" gives 72, then 7.2 mmol/L, then 129.6, which rounds
                            // to 130 mg/dL. The factor 18 is the usual glucose mmol/L to mg/dL
                            // conversion.
                            double mmolValue = int.Parse(glucoseValue);
                            mmolValue = mmolValue / 10; // tenths of mmol/L -> mmol/L
                            mmolValue = mmolValue * 18; // mmol/L -> mg/dL
                            mmolValue = Math.Round(mmolValue, MidpointRounding.AwayFromZero);
                            entry.valueInMgPerDl = (int)mmolValue;
                        }

                        // Entries are appended in the order the meter returns them; the record
                        // number is not stored.
                        model.measurementLog.bloodGlucoseEntries.Add(entry);
                    }

                    // The first record is read with the indexed command above; every later one is
                    // pulled one at a time by acknowledging the previous record, so the loop runs
                    // recordCount - 1 more times and records arrive in meter order.
                    for (int i = 2; i <= recordCount; i++)
                    {
                        //-----------------------------------------------------
                        callback.LogMessage("Read next record...");
                        // Next-record batch: five frames, starting with an acknowledgement frame
                        // instead of a numbered read request.
                        count = 0;
                        cmd.Clear();
                        cmd.AddRange(new byte[] { 0x04, 0x02, 0x00, 0x06 });
                        count++;
                        cmd.AddRange(new byte[] { 0x02, 0x05, 0x01, 0x01, 0x02, 0x00, 0x00 });
                        count++;
                        cmd.AddRange(new byte[] { 0x03, 0x03, 0x02, 0x01, 0x00 });
                        count++;
                        cmd.AddRange(new byte[] { 0x02, 0x05, 0x00, 0x08, 0x00, 0x00, 0x00 });
                        count++;
                        cmd.AddRange(new byte[] { 0x02, 0x05, 0x03, 0x00, 0x00, 0x00, 0x00 });
                        count++;

                        answer = "";
                        res = ExecuteSequence(hidDevice, cmd, count, ref answer, callback);
                        if (res != Status.Success)
                        {
                            return res;
                        }

                        // Replies here are located by STX itself, not one past ACK. The field
                        // offsets (+1, +3, +7, +11, +17) are therefore relative to the STX
                        // character. If STX is absent, stxpos is -1 and Substring throws, ending
                        // in DeviceError.
                        stxpos = answer.IndexOf(STX);

                        // Parsed as hex like the first record; the fields below still use fixed
                        // widths.
                        len = int.Parse(answer.Substring(stxpos + 1, 2), NumberStyles.HexNumber);
                        glucoseValue = answer.Substring(stxpos + 3, 4);
                        time = answer.Substring(stxpos + 7, 4);
                        date = answer.Substring(stxpos + 11, 6);
                        flags = answer.Substring(stxpos + 17, 4);

                        callback.LogMessage("recordNumber: " + i.ToString());
                        callback.LogMessage("glucoseValue: " + glucoseValue);
                        callback.LogMessage("time: " + time);
                        callback.LogMessage("date: " + date);
                        callback.LogMessage("flags: " + flags);


                        // Same filter as for the first record: control-solution and color-meter
                        // readings are dropped, and every other flag value is kept.
                        if (flags[0] == 0x38 && flags[1] == 0x30)
                        {
                            // Control Solution 
                            // Do not do anyting
                        }
                        // sample was with the color meter
                        else if (flags[0] == 0x32 && flags[1] == 0x30)
                        {
                        }
                        else
                        {
                            // Same date, time and unit conversion as the first record. A change to
                            // one block has to be made in both.
                            string day = date.Substring(0, 2);
                            string month = date.Substring(2, 2);
                            string year = date.Substring(4, 2);

                            string hour = time.Substring(0, 2);
                            string min = time.Substring(2, 2);

                            BloodGlucoseEntry entry = new BloodGlucoseEntry();
                            entry.timeStamp = string.Format("20{0}-{1}-{2}T{3}:{4}:00", year, month, day, hour, min);

                            if (units == "mg/dl")
                            {
                                entry.valueInMgPerDl = int.Parse(glucoseValue);
                            }
                            else
                            {
                                double mmolValue = int.Parse(glucoseValue);
                                mmolValue = mmolValue / 10; // tenths of mmol/L -> mmol/L
                                mmolValue = mmolValue * 18; // mmol/L -> mg/dL
                                mmolValue = Math.Round(mmolValue, MidpointRounding.AwayFromZero);
                                entry.valueInMgPerDl = (int)mmolValue;
                            }

                            model.measurementLog.bloodGlucoseEntries.Add(entry);
                        }
                    }

                    //-----------------------------------------------------
                    callback.LogMessage("Send <ACK>...");

                    // A single acknowledgement frame closes the record transfer. It is sent only
                    // when at least one record was read.
                    count = 0;
                    cmd.Clear();
                    cmd.AddRange(new byte[] { 0x05, 0x02, 0x00, 0x06 });
                    count++;

                    answer = "";
                    res = ExecuteSequence(hidDevice, cmd, count, ref answer, callback);
                    if (res != Status.Success)
                    {
                        return res;
                    }
                }

                // Logs the model once while the cable is still open; it is printed again after the
                // cable is closed.
                PrintModel(callback, model);

                //-----------------------------------------------------
                callback.LogMessage("Power down...");

                // Power-down batch: four frames, the last two identical. Its result is not
                // checked, so the read still counts as successful if this step fails.
                count = 0;
                cmd.Clear();
                cmd.AddRange(new byte[] { 0x05, 0x02, 0x00, 0x1D });
                count++;
                cmd.AddRange(new byte[] { 0x04, 0x02, 0x00, 0x0D });
                count++;
                cmd.AddRange(new byte[] { 0x02, 0x05, 0x01, 0x01, 0x06, 0x00, 0x00 });
                count++;
                cmd.AddRange(new byte[] { 0x02, 0x05, 0x01, 0x01, 0x06, 0x00, 0x00 });
                count++;

                answer = "";
                res = ExecuteSequence(hidDevice, cmd, count, ref answer, callback);

            }
            catch (Exception e)
            {
                // Only the exception message is logged, not the stack trace, and no JSON is
                // produced.
                callback.LogMessage(e.Message);
                return Status.DeviceError;
            }
            finally
            {
                // The cable's handle is closed however the session ended.
                hidDevice?.CloseDevice();
            }


            // Reached only when the try block finished without an early return or exception.
            callback.LogMessage("before converting to json.");

            // print model here.

            PrintModel(callback, model); 
            
            // This is where we convert the model to json, print the json and we can add it to the buffer.
            json = model.ConvertToJson();

            // uniqueIdentifier holds the serial number parsed from the meter's reply.
            callback.LogMessage("serialNumber: " + model.header.device.uniqueIdentifier);
            callback.LogMessage(json);

            // The JSON is appended, so anything already in the caller's buffer stays in front of
            // it.
            buffer.AddRange(Encoding.UTF8.GetBytes(json));
            callback.LogMessage("Buffer Length: " + buffer.Count);

            return Status.Success;
        }
            
        //======================================= CloseDevice ===============================

        public Status CloseDevice(Interfaces.IDriverCallback callback, int user, bool success)
        {
            // Nothing to release here: the HID handle is opened and closed within GetData. All
            // arguments are ignored.
            return Status.Success;
        }

        #region Private Methods

        /// <summary>
        /// Builds one multi-line text block and logs it with a single LogMessage call. It does not
        /// change the model. recordNumber is printed for each entry even though GetData never sets
        /// it.
        /// </summary>
        private void PrintModel(IDriverCallback callback, BrironiaModel model)
        {

            // echo command to print out the results from the model.
            StringBuilder sb = new StringBuilder();
            sb.AppendLine();
            sb.AppendLine("Here is the output of the model");

            sb.AppendLine("\t ModelName: " + model.header.device.modelName);
            sb.AppendLine("\t reportSoftware: " + model.header.device.reportSoftware);
            sb.AppendLine("\t uniqueIdentifier: " + model.header.device.uniqueIdentifier);

            sb.AppendLine("\t UOM: " + model.deviceSettings.factoryConfig.UOM);

            // cycle through the blood glocuse ennties
            foreach (BloodGlucoseEntry entry in model.measurementLog.bloodGlucoseEntries)
            {
                // Prints whatever default recordNumber the entry holds.
                sb.AppendLine("\t\t recordNumber: " + entry.recordNumber);

                sb.AppendLine("\t\t timeStamp: " + entry.timeStamp);

                sb.AppendLine("\t\t valueInMgPerDl: " + entry.valueInMgPerDl);
            }

            //Print all the values for the given model.
            callback.LogMessage(sb.ToString());
        }

        #endregion

    }
}
