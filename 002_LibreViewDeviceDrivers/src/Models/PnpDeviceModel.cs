/*
 * Describes one detected plug-and-play meter or cable. The caller supplies its type, name,
 * description, USB vendor and product ids and COM port, and the constructor derives everything
 * else from the type through four switch lookups. Those lookups read only their argument, never
 * instance state, so each can also be called on its own for any type. Every property except
 * DeviceId and UsbChangeEvent is fixed once constructed. A type missing from a switch falls to its
 * default, which gives manufacturer Unknown, sort order int.MaxValue and zero for both extraction
 * limits.
 */
using LibreViewDeviceDrivers.Managers;

namespace LibreViewDeviceDrivers.Models
{
    class PnpDeviceModel
    {
        public PnpDeviceManager.DeviceType DeviceType { get; }
        public PnpDeviceManager.DeviceManufacturer DeviceManufacturer { get; }
        public string Name { get; }
        /// <summary>
        /// Starts as the type's enum value but stays settable, so after construction it can drift
        /// away from DeviceType.
        /// </summary>
        public int DeviceId { get; set; }
        public string Description { get; }
        public string DeviceVid { get; }
        public string DevicePid { get; }
        public string ComPort { get; }
        public int SortOrder { get; }
        public int MaxDataExtractionAttempts { get; }
        public int MaxDataExtractionTimePerAttemptMilliseconds { get; }
        /// <summary>
        /// The constructor never sets this, so it stays 0 until a caller assigns it.
        /// </summary>
        public int UsbChangeEvent { get; set; }

        public PnpDeviceModel(PnpDeviceManager.DeviceType deviceType, string name, string description, string deviceVid, string devicePid, string comPort)
        {
            DeviceType = deviceType;
            // The cast takes the enum member's underlying integer, so renumbering or reordering
            // DeviceType members changes every DeviceId.
            DeviceId = (int)deviceType;
            Name = name;
            Description = description;
            DeviceVid = deviceVid;
            DevicePid = devicePid;
            ComPort = comPort;
            // Each derived value comes from the deviceType argument rather than the property, so
            // the order of these four calls has no effect on the result.
            SortOrder = GetDeviceSortOrder(deviceType);
            DeviceManufacturer = GetDeviceManufacturer(deviceType);
            MaxDataExtractionAttempts = GetMaxDataExtractionAttempts(deviceType);
            MaxDataExtractionTimePerAttemptMilliseconds = GetMaxDataExtractionTimePerAttemptMilliseconds(deviceType);
        }

        /// <summary>
        /// Groups types by maker. Contour and ContourNextEz appear in the other three lookups but
        /// not here, so they fall to the default and report Unknown.
        /// </summary>
        public PnpDeviceManager.DeviceManufacturer GetDeviceManufacturer(PnpDeviceManager.DeviceType deviceType)
        {
            switch (deviceType)
            {
                case PnpDeviceManager.DeviceType.CytebexLegacy:
                case PnpDeviceManager.DeviceType.Libre:
                case PnpDeviceManager.DeviceType.Libre2:
                case PnpDeviceManager.DeviceType.LibrePro:
                case PnpDeviceManager.DeviceType.Fsi:
                case PnpDeviceManager.DeviceType.Neo:
                case PnpDeviceManager.DeviceType.Libre3:
                    return PnpDeviceManager.DeviceManufacturer.Cytebex;
                case PnpDeviceManager.DeviceType.BayerSerialCable:
                case PnpDeviceManager.DeviceType.ContourNextUsb:
                case PnpDeviceManager.DeviceType.Breeze2:
                    return PnpDeviceManager.DeviceManufacturer.Bayer;
                case PnpDeviceManager.DeviceType.OneTouchSerialCable:
                case PnpDeviceManager.DeviceType.UltraMini:
                case PnpDeviceManager.DeviceType.Ultra2:
                case PnpDeviceManager.DeviceType.VerioIq:
                    return PnpDeviceManager.DeviceManufacturer.Lifescan;
                case PnpDeviceManager.DeviceType.Roche360Cable:
                case PnpDeviceManager.DeviceType.RocheSmartPixCable:
                case PnpDeviceManager.DeviceType.AccuChekAviva:
                case PnpDeviceManager.DeviceType.AccuChekNano:
                case PnpDeviceManager.DeviceType.AccuChekCompact:
                    return PnpDeviceManager.DeviceManufacturer.Roche;
                // Gives the same Unknown as the default branch, so removing this case would not
                // change any result.
                case PnpDeviceManager.DeviceType.ThirdPartyCable:
                    return PnpDeviceManager.DeviceManufacturer.Unknown;
                default:
                    return PnpDeviceManager.DeviceManufacturer.Unknown;
            }
        }

        /// <summary>
        /// Ranks LibrePro at 0 and the other Cytebex types at 10 through 15 in the listed order.
        /// Every listed cable and third-party meter shares 16, so those types are not ordered
        /// against one another by this value. Unlisted types get int.MaxValue.
        /// </summary>
        public int GetDeviceSortOrder(PnpDeviceManager.DeviceType deviceType)
        {
            switch (deviceType)
            {
                case PnpDeviceManager.DeviceType.LibrePro:
                    return 0;
                case PnpDeviceManager.DeviceType.Libre3:
                    return 10;
                case PnpDeviceManager.DeviceType.Libre2:
                    return 11;
                case PnpDeviceManager.DeviceType.Libre:
                    return 12;
                case PnpDeviceManager.DeviceType.Neo:
                    return 13;
                case PnpDeviceManager.DeviceType.Fsi:
                    return 14;
                case PnpDeviceManager.DeviceType.CytebexLegacy:
                    return 15;
                case PnpDeviceManager.DeviceType.ThirdPartyCable:
                case PnpDeviceManager.DeviceType.Roche360Cable:
                case PnpDeviceManager.DeviceType.RocheSmartPixCable:
                case PnpDeviceManager.DeviceType.BayerSerialCable:
                case PnpDeviceManager.DeviceType.OneTouchSerialCable:
                case PnpDeviceManager.DeviceType.ContourNextUsb:
                case PnpDeviceManager.DeviceType.Contour:
                case PnpDeviceManager.DeviceType.ContourNextEz:
                case PnpDeviceManager.DeviceType.Breeze2:
                case PnpDeviceManager.DeviceType.UltraMini:
                case PnpDeviceManager.DeviceType.Ultra2:
                case PnpDeviceManager.DeviceType.VerioIq:
                case PnpDeviceManager.DeviceType.AccuChekAviva:
                case PnpDeviceManager.DeviceType.AccuChekNano:
                case PnpDeviceManager.DeviceType.AccuChekCompact:
                    return 16;
                // int.MaxValue puts unlisted types after every ranked one when compared in
                // ascending order; adding anything to it would overflow.
                default:
                    return int.MaxValue;
            }
        }

        /// <summary>
        /// Libre, Libre2 and Libre3 get a single attempt and the other listed types get 5. For
        /// example, UltraMini gets 5 attempts of up to 45 000 ms each from the next method, 225 000
        /// ms in total.
        /// </summary>
        public int GetMaxDataExtractionAttempts(PnpDeviceManager.DeviceType deviceType)
        {
            switch (deviceType)
            {
                case PnpDeviceManager.DeviceType.Libre:
                case PnpDeviceManager.DeviceType.Libre2:
                case PnpDeviceManager.DeviceType.Libre3:
                    return 1;
                case PnpDeviceManager.DeviceType.ThirdPartyCable:
                case PnpDeviceManager.DeviceType.Roche360Cable:
                case PnpDeviceManager.DeviceType.RocheSmartPixCable:
                case PnpDeviceManager.DeviceType.BayerSerialCable:
                case PnpDeviceManager.DeviceType.OneTouchSerialCable:
                case PnpDeviceManager.DeviceType.CytebexLegacy:
                case PnpDeviceManager.DeviceType.LibrePro:
                case PnpDeviceManager.DeviceType.Fsi:
                case PnpDeviceManager.DeviceType.Neo:
                case PnpDeviceManager.DeviceType.ContourNextUsb:
                case PnpDeviceManager.DeviceType.Contour:
                case PnpDeviceManager.DeviceType.ContourNextEz:
                case PnpDeviceManager.DeviceType.Breeze2:
                case PnpDeviceManager.DeviceType.UltraMini:
                case PnpDeviceManager.DeviceType.Ultra2:
                case PnpDeviceManager.DeviceType.VerioIq:
                case PnpDeviceManager.DeviceType.AccuChekAviva:
                case PnpDeviceManager.DeviceType.AccuChekNano:
                case PnpDeviceManager.DeviceType.AccuChekCompact:
                    return 5;
                // An unlisted type gets 0 attempts, matching the 0 per-attempt time it gets below.
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Limits are in milliseconds: 600 000 ms (10 minutes) for the three Libre types and 45 000
        /// ms (45 seconds) for the rest. The groups are the same as in the attempts method, so a
        /// Libre type gets one 10-minute attempt.
        /// </summary>
        public int GetMaxDataExtractionTimePerAttemptMilliseconds(PnpDeviceManager.DeviceType deviceType)
        {
            switch (deviceType)
            {
                case PnpDeviceManager.DeviceType.Libre:
                case PnpDeviceManager.DeviceType.Libre2:
                case PnpDeviceManager.DeviceType.Libre3:
                    return 600000;
                case PnpDeviceManager.DeviceType.ThirdPartyCable:
                case PnpDeviceManager.DeviceType.Roche360Cable:
                case PnpDeviceManager.DeviceType.RocheSmartPixCable:
                case PnpDeviceManager.DeviceType.BayerSerialCable:
                case PnpDeviceManager.DeviceType.OneTouchSerialCable:
                case PnpDeviceManager.DeviceType.CytebexLegacy:
                case PnpDeviceManager.DeviceType.LibrePro:
                case PnpDeviceManager.DeviceType.Fsi:
                case PnpDeviceManager.DeviceType.Neo:
                case PnpDeviceManager.DeviceType.ContourNextUsb:
                case PnpDeviceManager.DeviceType.Contour:
                case PnpDeviceManager.DeviceType.ContourNextEz:
                case PnpDeviceManager.DeviceType.Breeze2:
                case PnpDeviceManager.DeviceType.UltraMini:
                case PnpDeviceManager.DeviceType.Ultra2:
                case PnpDeviceManager.DeviceType.VerioIq:
                case PnpDeviceManager.DeviceType.AccuChekAviva:
                case PnpDeviceManager.DeviceType.AccuChekNano:
                case PnpDeviceManager.DeviceType.AccuChekCompact:
                    return 45000;
                default:
                    return 0;
            }
        }
    }
}
