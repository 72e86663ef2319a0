// Stand-in for HidLibrary, which NuGet does not serve and which needs Windows' HID API. The HID
// devices are the USB/HID entries of the device list (see stubs/System.Management); each is a Roche
// cable, and the meter on it is the one that the file named by ROCHE_METER_FILE describes.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;

namespace HidLibrary
{
    public static class HidDevices
    {
        public static IEnumerable<HidDevice> Enumerate(int vendorId, params int[] productIds)
        {
            using (var searcher = new ManagementObjectSearcher("Select * From Win32_PnPEntity"))
            {
                return searcher.Get()
                    .Select(device => ((string)device.GetPropertyValue("DeviceID")).ToUpperInvariant())
                    .Where(id => productIds.Any(pid => id.Contains($"VID_{vendorId:X4}&PID_{pid:X4}")))
                    .Select(id => new HidDevice(RocheMeter.Load(Environment.GetEnvironmentVariable("ROCHE_METER_FILE"))))
                    .ToList();
            }
        }
    }

    public class HidDevice
    {
        private readonly RocheMeter _meter;

        internal HidDevice(RocheMeter meter)
        {
            _meter = meter;
        }

        public bool IsConnected => true;

        public bool IsOpen { get; private set; }

        public void OpenDevice()
        {
            IsOpen = true;
        }

        public void CloseDevice()
        {
            IsOpen = false;
        }

        /// <summary>
        /// Takes one cable command, [type, length, data...]. Types 0x04 and 0x05 pass data[1..] on
        /// to the meter; the others set up the cable and only get an answer.
        /// </summary>
        public bool Write(byte[] data)
        {
            if (!IsOpen || data.Length < 2 || data.Length != data[1] + 2)
                return false;

            if ((data[0] == 0x04 || data[0] == 0x05) && data.Length > 3)
                _meter?.Receive(data.Skip(3));

            return true;
        }

        /// <summary>
        /// The cable's answer report: what the meter has sent since the last read.
        /// </summary>
        public HidDeviceData Read() =>
            IsOpen
                ? new HidDeviceData(_meter?.TakeOutput() ?? new byte[0], HidDeviceData.ReadStatus.Success)
                : new HidDeviceData(new byte[0], HidDeviceData.ReadStatus.NotConnected);
    }

    public class HidDeviceData
    {
        public enum ReadStatus
        {
            Success,
            NotConnected
        }

        public HidDeviceData(byte[] data, ReadStatus status)
        {
            Data = data;
            Status = status;
        }

        public byte[] Data { get; }
        public ReadStatus Status { get; }
    }
}
