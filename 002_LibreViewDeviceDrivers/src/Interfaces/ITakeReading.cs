/*
 * Reads a detected device, returning a result code and raw bytes through deviceData.
 */
namespace LibreViewDeviceDrivers.Interfaces
{
    using LibreViewDeviceDrivers.Models;

    internal interface ITakeReading
    {
        TakeReadingsResponse TakeReading(PnpDeviceModel device, IDriverCallback callback, out byte[] deviceData);
    }
}
