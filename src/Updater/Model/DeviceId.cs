/*
 * Decodes two 32-bit device identification words into named fields by shifting and masking bit
 * ranges. did0 supplies version, class and revision. did1 supplies family, part number, pin count,
 * temperature range, package, RoHS and qualification. Every field is read-only and set once in the
 * constructor, and ToString prints a subset of them for logging.
 */
using System;

using TivaCUpdater.Utils;

namespace TivaCUpdater.Updater.Model
{
    public class DeviceId
    {
        public UInt32 Did0Version { get; }
        public DeviceClass DeviceClass { get; }
        public UInt32 MajorRevision { get; }
        public UInt32 MinorRevision { get; }
        public UInt32 Did1Version { get; }
        public Family Family { get; }
        public PartNumber PartNumber { get; }
        public UInt32 PinCount { get; }
        public TemperatureRange TemperatureRange { get; }
        public PackageType PackageType { get; }
        public bool RoHSCompliant { get; }
        public QualificationStatus QualificationStatus { get; }

        /// <summary>
        /// The enum fields are plain casts, so a bit pattern with no matching enum member still
        /// produces a value rather than an error.
        /// </summary>
        public DeviceId(UInt32 did0, UInt32 did1)
        {
            // Mask 0x7 keeps only bits 30 to 28, so bit 31 does not affect the version.
            Did0Version = ((did0 >> 28) & 0x7);
            DeviceClass = (DeviceClass)((did0 >> 16) & 0xFF);
            MajorRevision = ((did0 >> 8) & 0xF);
            MinorRevision = (did0 & 0xF);
            Did1Version = ((did1 >> 28) & 0x7);
            Family = (Family)((did1 >> 24) & 0xF);
            PartNumber = (PartNumber)((did1 >> 16) & 0xFF);
            PinCount = 0;
            // Bits 15 to 13 of did1 select the pin count. For example, did1 = 0x6000 gives (0x6000
            // >> 13) & 0x7 = 3, which means 64 pins. Codes 0 and 1 leave the count at 0, as do
            // codes 6 and 7 with a class not listed.
            switch ((did1 >> 13) & 0x7)
            {
                case 2:
                    PinCount = 100;
                    break;
                case 3:
                    PinCount = 64;
                    break;
                case 4:
                    PinCount = 144;
                    break;
                case 5:
                    PinCount = 157;
                    break;
                case 6:
                    // DeviceClass is decoded from did0 above, so it must stay assigned before this
                    // switch.
                    if (DeviceClass == DeviceClass.DC_M4C_123x)
                    {
                        PinCount = 168;
                    }
                    else if (DeviceClass == DeviceClass.DC_Snowflake)
                    {
                        PinCount = 128;
                    }
                    break;
                case 7:
                    if (DeviceClass == DeviceClass.DC_Snowflake)
                    {
                        PinCount = 212;
                    }
                    break;
            }
            TemperatureRange = (TemperatureRange)((did1 >> 5) & 0x7);
            PackageType = (PackageType)((did1 >> 3) & 0x3);
            RoHSCompliant = (((did1 >> 2) & 0x1) == 1);
            QualificationStatus = (QualificationStatus)(did1 & 0x3);
        }

        public override string ToString()
        {
            return "Device ID: Family=" + Family.ToString() +
                ", DeviceClass=" + DeviceClass.ToString() +
                ", PartNumber=" + PartNumber.ToString() +
                ", Revision=" + MajorRevision + "." + MinorRevision;
        }
    }

}
