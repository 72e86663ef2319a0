using System.ComponentModel;
using LibreViewDeviceDrivers.Interfaces;
using LibreViewDeviceDrivers.Managers;
using NLog;

namespace LibreViewDeviceDrivers.Utilities
{
    /// <summary>
    /// The callback a third-party driver runs with. The drivers report the device type and serial
    /// number only through LogMessage, as "deviceId: N" and "serialNumber: S"; cancellation comes
    /// from the worker that runs the driver.
    /// </summary>
    internal class ThirdPartyDriverCallback : IDriverCallback
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        private readonly BackgroundWorker _worker;

        public ThirdPartyDriverCallback(BackgroundWorker worker)
        {
            _worker = worker;
        }

        public PnpDeviceManager.DeviceType DeviceType { get; private set; } = PnpDeviceManager.DeviceType.NoDevice;

        public string SerialNumber { get; private set; }

        public void OnProgress(double progress)
        {
            Log.Info($"progress: {progress}");
        }

        public bool IsCancelled()
        {
            return _worker.CancellationPending;
        }

        public void LogMessage(string message)
        {
            Log.Info(message);

            if (message.StartsWith("deviceId: "))
                DeviceType = (PnpDeviceManager.DeviceType)int.Parse(message.Substring("deviceId: ".Length));
            else if (message.StartsWith("serialNumber: "))
                SerialNumber = message.Substring("serialNumber: ".Length);
        }
    }
}
