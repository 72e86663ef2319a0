using System.Collections.Generic;
using System.Text;
using HidLibrary;
using LibreViewDeviceDrivers.Interfaces;

namespace LibreViewDeviceDrivers.Utilities
{
    /// <summary>
    /// Talks to a Roche cable over HID. A command is its type, the length of its data, then the
    /// data: types 0x04 and 0x05 carry bytes for the meter after a leading 0x00, 0x01 sets the
    /// cable's link state, and the others set up the cable. The cable answers every command with
    /// one report that holds what the meter has sent since the last one.
    /// </summary>
    internal static class RocheDriverUtility
    {
        public static Status CmdSetSmartLinkState(HidDevice device, IDriverCallback callback)
        {
            string answer = "";
            return ExecuteSequence(device, new List<byte> { 0x01, 0x01, 0x01 }, 1, ref answer, callback);
        }

        public static Status CmdReset(HidDevice device, IDriverCallback callback)
        {
            string answer = "";
            return ExecuteSequence(device, new List<byte> { 0x01, 0x01, 0x00 }, 1, ref answer, callback);
        }

        /// <summary>
        /// Sends commandCount commands from cmdAndData in order and appends every answer to answer.
        /// </summary>
        public static Status ExecuteSequence(HidDevice device, List<byte> cmdAndData, int commandCount, ref string answer,
            IDriverCallback callback)
        {
            int position = 0;
            for (int i = 0; i < commandCount; i++)
            {
                if (callback.IsCancelled())
                {
                    return Status.Cancelled;
                }

                int length = cmdAndData[position + 1] + 2;
                byte[] command = cmdAndData.GetRange(position, length).ToArray();
                position += length;

                if (!device.Write(command))
                {
                    callback.LogMessage("Could not write to the cable");
                    return Status.DeviceError;
                }

                HidDeviceData report = device.Read();
                if (report.Status != HidDeviceData.ReadStatus.Success)
                {
                    callback.LogMessage($"Could not read from the cable: {report.Status}");
                    return Status.DeviceError;
                }

                answer += Encoding.ASCII.GetString(report.Data);
            }

            return Status.Success;
        }
    }
}
