/*
 * Result codes for the drivers: Status comes back from IDriver calls, and TakeReadingsResponse
 * from ITakeReading.TakeReading.
 */
namespace LibreViewDeviceDrivers.Interfaces
{
    /// <summary>
    /// Device driver terminal status codes.
    /// </summary>
    internal enum Status
    {
        /// <summary>
        /// Values are explicit, so reordering members keeps each code's number.
        /// </summary>
        Success = 0,
        Cancelled = 1,
        DeviceNotFound = 2,
        DeviceError = 3,
        UnknownModel = 4
    }

    /// <summary>
    /// Status codes returned by LibreViewDeviceDriver.TakeReading method.
    /// </summary>
    internal enum TakeReadingsResponse
    {
        /// <summary>
        /// Numbered implicitly from 0 up to TimestampDiscrepancy at 21, so inserting a member
        /// renumbers those after it; UnexpectedError is pinned at 100.
        /// </summary>
        Success,
        NetworkException,
        ServiceException,
        UnableToLoadDeviceDriver,
        DeviceNotFoundInConfig,
        DeviceAssemblyNotFound,
        DeviceClassNotLoaded,
        UserCancelled,
        DeviceError,
        DeviceNotFound,
        UnsupportedFirmware,
        NoRecordsFound,
        InvalidUploadToken,
        DataUploadFailed,
        SuccessNoNewItems,
        SuccessSomeInvalidItems,
        IncorrectDeviceType,
        CorruptData,
        InvalidAllItemsFutureDated,
        SuccessSomeInvalidItemsFutureDated,
        DeviceRegisteredToAnotherUser,
        TimestampDiscrepancy,
        UnexpectedError = 100
    }
}
