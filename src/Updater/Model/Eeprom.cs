/*
 * Holds the 64-word EEPROM map as 16-bit values, all zero until callers fill them through
 * SetValue. Named properties read fixed indices and combine two adjacent words where a value is 32
 * bits; the constant offsets at the end define those indices. ToString prints raw words for a
 * fixed set of indices, while GetInfo prints the decoded named values.
 */
using System;
using System.Collections.Generic;

using TivaCUpdater.Utils;

namespace TivaCUpdater.Updater.Model
{
    public class Eeprom
    {
        //
        // NOTE: Manually keep in sync with Eeprom.h in ua-firmware-tiva project.
        //


        //
        // The EEPROM "map" contains values for the UA system
        //
        public List<UInt16> Values { get; }

        // All UA_xxxx registers that are used by the UA (as defined in ua-firmware-tiva)
        private List<int> _uaRelevantRegs;


        //
        // Defines...
        //
        public readonly int EepromItems = 64; // Must be consistent with FeeBase.h !

        //
        // Construction
        //
        public Eeprom()
        {
            // EepromItems is an instance field initialized before the constructor body runs, so it
            // already holds 64 here. The list is filled to full length so that indexed writes
            // below 64 never go out of range.
            Values = new List<UInt16>(EepromItems);

            // Reset all entries to 0
            for (int i = 0; i < EepromItems; i++)
            {
                Values.Add(0);
            }


            // Determine which regs are used by the UAgent...
            _uaRelevantRegs = new List<int>();
            // The ranges below select 43 indices in ascending order: 0-19, 30-35, 38-41, 48-55 and
            // 59-63. Indices outside them, such as 26 and 27 used by TotalOpTime, are never
            // printed by ToString.
            for (int i = 0; i < EepromItems; i++)
            {
                // From CiEeprom.h
                if (i >= 0 && i <= 19)
                {
                    _uaRelevantRegs.Add(i);
                }
                if (i >= 30 && i <= 35)
                {
                    _uaRelevantRegs.Add(i);
                }

                // From AxisEeprom.h
                if (i >= 38 && i <= 41)
                {
                    _uaRelevantRegs.Add(i);
                }

                // From IoEeprom.h
                if (i >= 48 && i <= 55)
                {
                    _uaRelevantRegs.Add(i);
                }

                // From PeripheralProcessor.h
                if (i >= 59 && i <= 63)
                {
                    _uaRelevantRegs.Add(i);
                }
            }
        }

        /// <summary>
        /// Writes one word and returns true. An index below 0, or at or above 64, returns false and
        /// leaves the map unchanged. Writing the same index twice keeps the last value.
        /// </summary>
        public bool SetValue(UInt16 value, int index)
        {
            if (index < 0 || index >= EepromItems)
            {
                // Invalid index...
                return false;
            }

            Values[index] = value;
            return true;
        }

        public override string ToString()
        {
            string str = "EEPROM Data: ";
            // The list starts with index 0, so the separator test skips the comma only before the
            // first entry, and the output begins "Reg[0x00]=..., Reg[0x01]=...".
            foreach (int i in _uaRelevantRegs)
            {
                if (i != 0)
                {
                    str += ", ";
                }
                str += "Reg[0x" + i.ToString("X2") + "]=" + IntConverter.HexUInt16String(Values[i]);
            }
            return str;
        }

        /// <summary>
        /// Reports named fields rather than raw indices. LicFeatures and LicExpDate are not
        /// included in this text.
        /// </summary>
        public string GetInfo()
        {
            return "EEPROM info: " +
                "EepromMapVersion=" + IntConverter.HexUInt16String(EepromMapVersion) +
                ", EepromMarker=" + IntConverter.HexUInt16String(EepromMarker) +
                ", Guid=" + IntConverter.HexUInt32String(Guid) +
                ", NodeId1=" + IntConverter.HexUInt16String(NodeId1) +
                ", NodeId2=" + IntConverter.HexUInt16String(NodeId2) +
                ", RevNr=" + IntConverter.HexUInt32String(RevNr) +
                ", S/N=" + IntConverter.HexUInt32String(SerialNr) +
                ", CanBaudrate=" + IntConverter.HexUInt16String(CanBaudrate) +
                ", BuildVariant=" + IntConverter.HexUInt16String(BuildVariant) +
                ", CalrenorConfigMode=" + IntConverter.HexUInt16String(CalrenorConfigMode) +
                ", CalrenorDeviceId=" + IntConverter.HexUInt16String(CalrenorDeviceId) +
                ", TotalOpTime=" + IntConverter.HexUInt32String(TotalOpTime) +
                ", MinFwVers=" + IntConverter.HexUInt16String(MinFwVers) +
                ", MaxFwVers=" + IntConverter.HexUInt16String(MaxFwVers);
        }


        //
        // Get single value...
        //
        public UInt16 EepromMapVersion // Index 0
        {
            get {
                return Values[UA_EEPROM_MAP_VERSION_OFFSET];
            }
        }

        public UInt16 EepromMarker // Index 1
        {
            get {
                return Values[UA_EEPROM_MARKER_OFFSET];
            }
        }

        /// <summary>
        /// Index 3 holds the upper half and index 2 the lower half. With Values[3] = 0x1234 and
        /// Values[2] = 0x5678, the result is 0x12345678. The cast to UInt32 makes the shift and sum
        /// unsigned 32-bit arithmetic.
        /// </summary>
        public UInt32 Guid // Index 2,3
        {
            get {
                return ((UInt32)Values[UA_EEPROM_GUID_HI_OFFSET] << 16) + Values[UA_EEPROM_GUID_LO_OFFSET];
            }
        }

        public UInt16 NodeId1 // Index 8
        {
            get {
                return Values[UA_EEPROM_NODE_ID_1_OFFSET];
            }
        }

        public UInt16 NodeId2 // Index 9
        {
            get {
                return Values[UA_EEPROM_NODE_ID_2_OFFSET];
            }
        }

        /// <summary>
        /// Uses the same high-word-first combination as Guid, with index 11 as the upper half and
        /// 10 as the lower.
        /// </summary>
        public UInt32 RevNr // Index 10,11
        {
            get {
                return ((UInt32)Values[UA_EEPROM_REV_NR_HI_OFFSET] << 16) + Values[UA_EEPROM_REV_NR_LO_OFFSET];
            }
        }

        public UInt32 SerialNr // Index 12,13
        {
            get {
                return ((UInt32)Values[UA_EEPROM_SERIAL_NR_HI_OFFSET] << 16) + Values[UA_EEPROM_SERIAL_NR_LO_OFFSET];
            }
        }

        public UInt16 CanBaudrate // Index 14
        {
            get {
                return Values[UA_EEPROM_CAN_BAUDRATE];
            }
        }

        public UInt16 BuildVariant // Index 15
        {
            get {
                return Values[UA_EEPROM_BUILD_VARIANT];
            }
        }

        public UInt16 CalrenorConfigMode // Index 18
        {
            get {
                return Values[UA_EEPROM_CALRENOR_CONFIG_MODE];
            }
        }
        public UInt16 CalrenorDeviceId // Index 19
        {
            get {
                return Values[UA_EEPROM_CALRENOR_DEVICE_ID];
            }
        }

        /// <summary>
        /// Combines index 27 (upper) with 26 (lower). Neither index is among those ToString prints.
        /// </summary>
        public UInt32 TotalOpTime // Index 26,27
        {
            get {
                return ((UInt32)Values[UA_EEPROM_TOTAL_OP_TIME_HI] << 16) + Values[UA_EEPROM_TOTAL_OP_TIME_LO];
            }
        }

        public UInt16 MinFwVers // Index 30
        {
            get {
                return Values[UA_EEPROM_MIN_FW_VERS];
            }
        }

        public UInt16 MaxFwVers // Index 31
        {
            get {
                return Values[UA_EEPROM_MAX_FW_VERS];
            }
        }

        /// <summary>
        /// Combines index 57 (upper) with 56 (lower). Neither ToString nor GetInfo prints this
        /// value.
        /// </summary>
        public UInt32 LicFeatures // Index 56,57
        {
            get {
                return ((UInt32)Values[UA_EEPROM_LIC_FEATURES_HI] << 16) + Values[UA_EEPROM_LIC_FEATURES_LO];
            }
        }

        /// <summary>
        /// Index 58 is also outside the indices ToString prints.
        /// </summary>
        public UInt16 LicExpDate // Index 58
        {
            get {
                return Values[UA_EEPROM_LIC_EXP_DATE];
            }
        }



        // As defined in Eeprom.h:
        const int UA_EEPROM_MAP_VERSION_OFFSET = 0;
        const int UA_EEPROM_MARKER_OFFSET = 1;

        /// <summary>
        /// Each 32-bit pair places its LO word at the lower index and its HI word at the next one
        /// up. The combining getters above depend on this order.
        /// </summary>
        const int UA_EEPROM_GUID_LO_OFFSET  = 2;
        const int UA_EEPROM_GUID_HI_OFFSET  = 3;
        const int UA_EEPROM_NODE_ID_1_OFFSET = 8;
        const int UA_EEPROM_NODE_ID_2_OFFSET = 9;
        const int UA_EEPROM_REV_NR_LO_OFFSET = 10;
        const int UA_EEPROM_REV_NR_HI_OFFSET = 11;
        const int UA_EEPROM_SERIAL_NR_LO_OFFSET = 12;
        const int UA_EEPROM_SERIAL_NR_HI_OFFSET = 13;
        const int UA_EEPROM_CAN_BAUDRATE = 14;
        const int UA_EEPROM_BUILD_VARIANT = 15;

        const int UA_EEPROM_CALRENOR_CONFIG_MODE = 18;
        const int UA_EEPROM_CALRENOR_DEVICE_ID = 19;

        const int UA_EEPROM_TOTAL_OP_TIME_LO = 26;
        const int UA_EEPROM_TOTAL_OP_TIME_HI = 27;

        const int UA_EEPROM_MIN_FW_VERS = 30;
        const int UA_EEPROM_MAX_FW_VERS = 31;

        const int UA_EEPROM_LIC_FEATURES_LO = 56;
        const int UA_EEPROM_LIC_FEATURES_HI = 57;

        const int UA_EEPROM_LIC_EXP_DATE = 58;
    }
}
