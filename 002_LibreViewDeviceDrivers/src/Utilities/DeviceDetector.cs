namespace LibreViewDeviceDrivers.Utilities
{
    using System.Collections.Generic;
    using LibreViewDeviceDrivers.Models;

    /// <summary>Delegate for raising Device Detected Events.</summary>
    internal delegate void DeviceDetectedEventHandler(object sender, List<PnpDeviceModel> deviceList);
}
