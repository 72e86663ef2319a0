/*
 * Contract for drivers that DriverFactory creates: GetData fills a byte buffer and CloseDevice
 * closes the device, each returning a Status.
 */
namespace LibreViewDeviceDrivers.Interfaces
{
    using System.Collections.Generic;

    internal interface IDriver
    {
        Status GetData(List<byte> buffer, IDriverCallback callback, int user = -1, string comPort = "");
        Status CloseDevice(IDriverCallback callback, int user, bool success);
    }
}
