/*
 * Property bag for one upload, holding group and gateway identifiers, the meter's serial number
 * and device ids, timestamps with a discrepancy flag, the diagnostics block, and the raw device
 * data as bytes.
 */
namespace LibreViewDeviceDrivers.Models
{
    class StoreUploadPayloadModel
    {
        public string GroupId { get; set; }
        public string GatewayType { get; set; }
        public string SerialNumber { get; set; }
        public int DeviceId { get; set; }
        public int DriverInternalDeviceId { get; set; }
        public string DriverVariableKey { get; set; }
        public string EstimatedMeterTime { get; set; }
        public string DataExtractionTimestamp { get; set; }
        public bool TimestampDiscrepancy { get; set; }
        public DiagnosticsModel Diagnostics { get; set; }
        public byte[] DeviceData { get; set; }
    }
}
