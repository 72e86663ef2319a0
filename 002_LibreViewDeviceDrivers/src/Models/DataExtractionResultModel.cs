using System;

namespace LibreViewDeviceDrivers.Models
{
    /// <summary>
    /// What one data extraction attempt gave: the device data on success, the driver's error on a
    /// failure that has one, and neither when nothing was read.
    /// </summary>
    class DataExtractionResultModel
    {
        public bool Result { get; }
        public Exception Exception { get; }
        public DeviceDataModel DeviceData { get; }

        public DataExtractionResultModel()
        {
        }

        public DataExtractionResultModel(Exception exception)
        {
            Exception = exception;
        }

        public DataExtractionResultModel(byte[] data, int deviceId, string serialNumber, bool timestampDiscrepancy,
            string estimatedMeterTime)
        {
            Result = true;
            DeviceData = new DeviceDataModel(data, deviceId, serialNumber, timestampDiscrepancy, estimatedMeterTime);
        }

        public DataExtractionResultModel(byte[] data, int deviceId, int driverInternalDeviceId, string driverVariableKey,
            string dataExtractionTimestamp)
        {
            Result = true;
            DeviceData = new DeviceDataModel(data, deviceId, driverInternalDeviceId, driverVariableKey,
                dataExtractionTimestamp);
        }
    }
}
