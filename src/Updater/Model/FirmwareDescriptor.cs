using System;

using TivaCUpdater.FirmwareBinary;
using TivaCUpdater.Updater.Data;
using TivaCUpdater.Utils;

namespace TivaCUpdater.Updater.Model
{
    /// <summary>
    /// Firmware Descriptor in Tiva firmware image; used by both UA and downloaded firmware file.
    /// </summary>
    public class FirmwareDescriptor
    {
        //
        // NOTE: For a workable definition, keep in synch with ENTIRE build toolchain, including but not limited to:
        //       - FwDescriptor.h in ua-firmware-tiva project.
        //       - FwDescriptor.ld in ua-firmware-tiva/misc/fw_build.
        //       - Definitions here...
        //

        public readonly int FwDescrItems = 16;

        //
        // Defines...
        //
        public static readonly int FwDescrU32Items = 12;                   // Must be consistent with FW_DESCR_U32_ITEMS !
        public static readonly UInt32 FwDescrValidMarker = 0x581ACA58;      // Must be consistent with FW_DESCR_MARKER !
        public static readonly UInt32 FwDescrVersMin = 0x00010000;          // v1.0 - Must be consistent with FW_DESCR_VERS_MIN !
        public static readonly UInt32 FwDescrVersMax = 0x00010000;          // v1.0 - Must be consistent with FW_DESCR_VERS_MAX !
        public static readonly UInt32 UnassignedProductCode = 0xFFFFFFFF;   // Must be consistent with FW_DESCR_UNASSIGNED_PRODUCT_CODE !
        public static readonly UInt32 UnassignedUaSignCrc = 0xFFFFFFFF;     // Must be consistent with FW_DESCR_UNASSIGNED_UA_SIGN_CRC !

        //
        // Descriptor members...
        //
        public UInt32 FwDescrMarker { get; }      // [00]: Marker for validation of firmware.
        public UInt32 FwDescrVers { get; }        // [01]: Version of this Firmware Descriptor.
        /// <summary>
        /// Each 32-bit word [02], [08], [09] and [10] holds two 16-bit fields. The low half is
        /// listed first.
        /// </summary>
        public UInt16 FwVersion { get; }          // [02]: FW version, encoded as (Major<<8) + Minor, Major=0x00-0xFF, Minor=0x00-0xFF
        public UInt16 Reserved0 { get; }          // [02]: Currently not used..
        public UInt32 ProductCode { get; }        // [03]: Product Code; 0xFFFFFFFF if not necessary or unassigned.
        public UInt32 FwStartAddr { get; }        // [04]: Application start address (as defined in FLSH_MAP_CFG__FIRMWARE__VECTORS_ADDR). Must be kept in sync with StartAddress.
        public UInt32 FwSize { get; }             // [05]: Application size (as defined in MCU_CFG_FWDESCR__FLASH_END__DATA_ADDR)
        public UInt32 HwFeatures { get; }         // [06]: Bitfield with supported features like "eeprom-var1", etc.
        public UInt32 BuildTimestamp { get; }     // [07]: Build date/time, Unix-time, UTC, 0xFFFFFFFF if unassigned.
        public UInt16 BuildVariant { get; }       // [08]: Variant ID, to differentiate between FW variants of same Major/Minor version (0xFFFF means 'unknown/unused')
        public UInt16 Reserved1 { get; }          // [08]: Currently not used.
        public UInt16 Reserved2 { get; }          // [09]: Currently not used.
        public UInt16 Reserved3 { get; }          // [09]: Currently not used.
        public UInt16 Reserved4 { get; }          // [10]: Currently not used.
        public UInt16 Reserved5 { get; }          // [10]: Currently not used.
        public UInt32 UaSignCrc { get; }          // [11]: Update Agent signature: CRC-32 over FwDescrMarker down to UaSignMarker (i.e. [00..10])

        /// <summary>
        /// Defaults to twelve zero words. Since 0 is not the valid marker, IsFwDescrValid is false
        /// for this object.
        /// </summary>
        public FirmwareDescriptor()
            :this (new uint[FirmwareDescriptor.FwDescrU32Items])
        {
        }

        /// <summary>
        /// Expects exactly FwDescrU32Items (12) words in descriptor order. Any other length throws.
        /// A null array throws when Length is read.
        /// </summary>
        public FirmwareDescriptor(UInt32[] descrVal)
        {
            if (descrVal.Length != FwDescrU32Items)
            {
                throw new ApplicationException("FirmwareDescriptor: Invalid Descriptor Length!");
            }

            this.FwDescrMarker = descrVal[0];
            this.FwDescrVers = descrVal[1];

            // Low half of word [02]. Example: 0xABCD1203 gives FwVersion 0x1203, read as major
            // 0x12, minor 0x03, and Reserved0 0xABCD.
            this.FwVersion = (UInt16)descrVal[2];            // [02]: FW version, encoded as (major<<8) + (minor)
            this.Reserved0 = (UInt16)(descrVal[2] >> 16);    // [02]: Currently not used.

            this.ProductCode = descrVal[3];                // [03]: Product Code; 0xFFFFFFFF if not necessary or unassigned.
            this.FwStartAddr = descrVal[4];              // [04]: Application start address (as defined in FLSH_MAP_CFG__FIRMWARE__VECTORS_ADDR). Must be kept in sync with StartAddress.
            this.FwSize = descrVal[5];                   // [05]: Application size (as defined in MCU_CFG_FWDESCR__FLASH_END__DATA_ADDR)
            this.HwFeatures = descrVal[6];                 // [06]: Bitfield with supported features like "eeprom-var1", etc.
            this.BuildTimestamp = descrVal[7];             // [07]: Build date/time, Unix-time, UTC, 0xFFFFFFFF if unassigned.

            this.BuildVariant = (UInt16)(descrVal[8]);        // [08]: Variant ID, to differentiate between different FW variants of same Major/Minor version (0xFFFF means 'unknown/unused')
            this.Reserved1 = (UInt16)(descrVal[8] >> 16);    // [08]: Currently not used.

            this.Reserved2 = (UInt16)(descrVal[9]);        // [09]: Currently not used.
            this.Reserved3 = (UInt16)(descrVal[9] >> 16);    // [09]: Currently not used.

            this.Reserved4 = (UInt16)(descrVal[10]);        // [10]: Currently not used.
            this.Reserved5 = (UInt16)(descrVal[10] >> 16);    // [10]: Currently not used.

            this.UaSignCrc = descrVal[11];             // [11]: Update Agent signature: CRC-32 over FwDescrMarker down to UaSignMarker (i.e. [00..10])
        }

        /// <summary>
        /// True only when words [00..10] all read as all-ones, as in erased flash. UaSignCrc in
        /// word [11] is not part of this test.
        /// </summary>
        public bool IsFwDescrEmpty()
        {
            if (FwDescrMarker != UInt32.MaxValue)
            {
                return false;
            }
            if (FwDescrVers != UInt32.MaxValue)
            {
                return false;
            }
            if (FwVersion != UInt16.MaxValue)
            {
                return false;
            }
            if (Reserved0 != UInt16.MaxValue)
            {
                return false;
            }
            if (ProductCode != UInt32.MaxValue)
            {
                return false;
            }
            if (FwStartAddr != UInt32.MaxValue)
            {
                return false;
            }
            if (FwSize != UInt32.MaxValue)
            {
                return false;
            }
            if (HwFeatures != UInt32.MaxValue)
            {
                return false;
            }
            if (BuildTimestamp != UInt32.MaxValue)
            {
                return false;
            }
            if (BuildVariant != UInt16.MaxValue)
            {
                return false;
            }
            if (Reserved1 != UInt16.MaxValue)
            {
                return false;
            }
            if (Reserved2 != UInt16.MaxValue)
            {
                return false;
            }
            if (Reserved3 != UInt16.MaxValue)
            {
                return false;
            }
            if (Reserved4 != UInt16.MaxValue)
            {
                return false;
            }
            if (Reserved5 != UInt16.MaxValue)
            {
                return false;
            }
            
            
            return true;
        }

        /// <summary>
        /// Only the marker word is compared. Use this as the gate before trusting the other fields.
        /// </summary>
        public bool IsFwDescrValid()
        {
            return (this.FwDescrMarker == FwDescrValidMarker);
        }

        /// <summary>
        /// Version is (major&lt;&lt;16)+minor, so v1.0 is 0x00010000. Min and max are currently
        /// equal, so only that exact value passes.
        /// </summary>
        public bool IsFwDescrVersSupported()
        {
            if ((this.FwDescrVers < FwDescrVersMin) || (this.FwDescrVers > FwDescrVersMax))
            {
                // Invalid version...
                return false;
            }

            // Valid version
            return true;
        }

        public bool IsProductCodeAssigned()
        {
            return (this.ProductCode != UnassignedProductCode);
        }

        public enum HwFeatureFlag : UInt32
        {
            EepromVar1 = 0x00000001,
        }

        /// <summary>
        /// True only if every bit of flag is set in HwFeatures, which matters if a flag ever
        /// combines several bits.
        /// </summary>
        public bool IsHwFeatureSupported(HwFeatureFlag flag)
        {
            return ((this.HwFeatures & (uint)(flag)) == (uint)(flag));
        }


        public bool IsUaSignCrcAssigned()
        {
            return (this.UaSignCrc != UnassignedUaSignCrc);
        }

        /// <summary>
        /// An empty descriptor prints as one tag. Otherwise raw hex is always printed, and decoded
        /// text is added only when the marker is valid, because the other fields are meaningless
        /// without it.
        /// </summary>
        public override string ToString()
        {
            string val = "Firmware descriptor:";

            if (IsFwDescrEmpty())
            {
                val += " <EMPTY> (all 0xFF)";
            }
            else
            {
                bool isValid = IsFwDescrValid();
                val +=
                    " FwDescrMarker=" + IntConverter.HexUInt32String(FwDescrMarker);
                if (isValid)
                {
                    val += " (valid marker)";
                }
                else
                {
                    val += " (invalid marker)";
                }
                val +=
                    ", FwDescrVers=" + IntConverter.HexUInt32String(FwDescrVers);
                if (isValid)
                {
                    val += " (v" + (FwDescrVers >> 16) + "." + (FwDescrVers & 0xFFFF);
                    if (!IsFwDescrVersSupported())
                    {
                        val += "; not supported";
                    }
                    val += ")";
                }
                val +=
                    ", FwVersion=" + IntConverter.HexUInt16String(this.FwVersion);
                if (isValid)
                {
                    val += " (" + StringHelper.GetFwVersionString(this.FwVersion, CalrenorDevices.GetVersionVariant(this.ProductCode, this.BuildVariant)) + ")";
                }
                val += ", Reserved0=" + IntConverter.HexUInt16String(this.Reserved0) +
                    ", ProductCode=" + IntConverter.HexUInt32String(this.ProductCode) +
                    ", FwStartAddr=" + IntConverter.HexUInt32String(this.FwStartAddr) +
                    ", FwSize=" + IntConverter.HexUInt32String(this.FwSize);
                if (isValid)
                {
                    // Integer division truncates. For example, 0x3FC00 bytes (261120) shows as
                    // 255kB, and so does 0x3FFFF.
                    val += " (" + (FwSize / 1024) + "kB)";
                }
                val +=
                    ", HwFeatures=" + IntConverter.HexUInt32String(this.HwFeatures);
                if (isValid)
                {
                    string str = String.Empty;
                    if (IsHwFeatureSupported(HwFeatureFlag.EepromVar1))
                    {
                        str += "eeprom-var1";
                    }

                    if (!String.IsNullOrEmpty(str))
                    {
                        val += " (" + str + ")";
                    }
                }
                val +=
                    ", BuildTimestamp=" + IntConverter.HexUInt32String(this.BuildTimestamp);
                if (isValid)
                {
                    val += " (" + StringHelper.GetTimestampString(this.BuildTimestamp) + ")";
                }
                val +=
                    ", BuildVariant=" + IntConverter.HexUInt16String(this.BuildVariant);
                // BuildVariant is decoded only if FirmwareData also accepts it. Otherwise only the
                // hex value is shown.
                if (isValid && FirmwareData.IsValidBuildVariant(BuildVariant))
                {
                    val += " (" + StringHelper.GetBuildVariantString(BuildVariant) + ")";
                }
                val +=
                    ", Reserved1=" + IntConverter.HexUInt16String(this.Reserved1) +
                    ", Reserved2=" + IntConverter.HexUInt16String(this.Reserved2) +
                    ", Reserved3=" + IntConverter.HexUInt16String(this.Reserved3) +
                    ", Reserved4=" + IntConverter.HexUInt16String(this.Reserved4) +
                    ", Reserved5=" + IntConverter.HexUInt16String(this.Reserved5) +
                    ", UaSignCrc=" + IntConverter.HexUInt32String(this.UaSignCrc);
            }
            return val;
        }
    }
}
