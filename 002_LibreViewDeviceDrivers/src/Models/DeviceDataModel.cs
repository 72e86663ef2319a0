namespace LibreViewDeviceDrivers.Models
{
    /// <summary>
    /// The data read from a device and what the upload needs to know about it. Readings in JSON
    /// carry a serial number and timestamp check; raw bytes carry the driver's own device id, key
    /// and extraction time instead.
    /// </summary>
    class DeviceDataModel
    {
        public byte[] Data { get; }
        public int DeviceId { get; }
        public string SerialNumber { get; }
        public bool TimestampDiscrepancy { get; }
        public string EstimatedMeterTime { get; }
        public int DriverInternalDeviceId { get; }
        public string DriverVariableKey { get; }
        public string DataExtractionTimestamp { get; }

        public DeviceDataModel(byte[] data, int deviceId, string serialNumber, bool timestampDiscrepancy,
            string estimatedMeterTime)
        {
            Data = data;
            DeviceId = deviceId;
            SerialNumber = serialNumber;
            TimestampDiscrepancy = timestampDiscrepancy;
            EstimatedMeterTime = estimatedMeterTime;
        }

        public DeviceDataModel(byte[] data, int deviceId, int driverInternalDeviceId, string driverVariableKey,
            string dataExtractionTimestamp)
        {
            Data = data;
            DeviceId = deviceId;
            DriverInternalDeviceId = driverInternalDeviceId;
            DriverVariableKey = driverVariableKey;
            DataExtractionTimestamp = dataExtractionTimestamp;
        }
    }
}
