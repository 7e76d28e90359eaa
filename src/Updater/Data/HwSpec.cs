/*
 * Maps chip identification to a supported chip and its flash layout, and recognises an
 * update-agent device. GetChipId turns a DeviceId into a ChipId, and IsSupportedChipId rejects the
 * unknown result. GetFlashMemMap then gives the FlashMemMap for that chip, falling back to a
 * parameterless FlashMemMap for an unknown chip, so checking support first keeps that case apart.
 * IsUpdateAgent compares a device type and an identity object against fixed values, and ObjIdx
 * names fixed index values.
 */
using TivaCUpdater.Updater.Model;


namespace TivaCUpdater.Updater.Data
{
    // ****************** Hardware specific data ********************
    public static class HwSpec
    {
        /*------------------------------------------------*
         * C O N S T A N T S                              *
         *------------------------------------------------*/
        private const uint CalrenorVendorId = 0x000001A1;
        /// <summary>
        /// Compared with the devType argument in IsUpdateAgent. UaProductCode below equals the
        /// update-agent product code in CalrenorDevices.
        /// </summary>
        private const uint UaDeviceType = 0x00700000;
        private const uint UaProductCode = 0x5541004C;

        /*------------------------------------------------*
         * P U B L I C   M E T H O D S                    *
         *------------------------------------------------*/
        public static ChipId GetChipId(DeviceId devId)
        {
            // Only the listed combinations of family, device class and part number map to a chip.
            // Any other part number in a known class breaks out of the inner switch and ends at
            // CID_UNKNOWN, as does any other family.
            if (devId.Family == Family.F_TC_Series)
            {
                switch (devId.DeviceClass)
                {
                    case (DeviceClass.DC_M4C_123x):
                        switch (devId.PartNumber)
                        {
                            case (PartNumber.PN_123FH6PM):
                                return ChipId.CID_123FH6PM;
                            case (PartNumber.PN_123GH6PGE):
                                return ChipId.CID_123GH6PGE;
                            case (PartNumber.PN_123GH6PM):
                                return ChipId.CID_123GH6PM;
                        }
                        break;
                    case (DeviceClass.DC_Snowflake):
                        switch (devId.PartNumber)
                        {
                            case (PartNumber.PN_1294NCPDT):
                                return ChipId.CID_1294NCPDT;
                            case (PartNumber.PN_1294KCPDT):
                                return ChipId.CID_1294KCPDT;
                        }
                        break;
                }
            }

            return ChipId.CID_UNKNOWN;
        }

        /// <summary>
        /// Any value other than CID_UNKNOWN passes, including an int cast to ChipId that names no
        /// member.
        /// </summary>
        public static bool IsSupportedChipId(ChipId chipId)
        {
            if (ChipId.CID_UNKNOWN == chipId)
                return false;

            return true;
        }

        /// <summary>
        /// The three CID_123 chips get identical maps, and the two CID_1294 chips differ only in
        /// the fourth argument, 0x000F4000 against 0x00074000. Each call builds a new FlashMemMap.
        /// </summary>
        public static FlashMemMap GetFlashMemMap(ChipId chipId)
        {
            if (ChipId.CID_123FH6PM == chipId)
            {
                return new FlashMemMap
                (
                    0x00000000, 0x00005800, 0x00005800,
                    0x0003A800, 0x0000026C, 0x00000020,
                    0x00005800, 0x0000026C, 0x00005A80,
                    0x00000030
                );
            }
            else if (ChipId.CID_123GH6PGE == chipId)
            {
                return new FlashMemMap
                (
                    0x00000000, 0x00005800, 0x00005800,
                    0x0003A800, 0x0000026C, 0x00000020,
                    0x00005800, 0x0000026C, 0x00005A80,
                    0x00000030
                );
            }
            else if (ChipId.CID_123GH6PM == chipId)
            {
                return new FlashMemMap
                (
                    0x00000000, 0x00005800, 0x00005800,
                    0x0003A800, 0x0000026C, 0x00000020,
                    0x00005800, 0x0000026C, 0x00005A80,
                    0x00000030
                );
            }
            else if (ChipId.CID_1294NCPDT == chipId)
            {
                return new FlashMemMap
                (
                    0x00000000, 0x0000C000, 0x0000C000,
                    0x000F4000, 0x00000208, 0x00000020,
                    0x0000C000, 0x00000208, 0x0000C210,
                    0x00000030
                );
            }
            else if (ChipId.CID_1294KCPDT == chipId)
            {
                return new FlashMemMap
                (
                    0x00000000, 0x0000C000, 0x0000C000,
                    0x00074000, 0x00000208, 0x00000020,
                    0x0000C000, 0x00000208, 0x0000C210,
                    0x00000030
                );
            }

            // Unknown chips get a map from the parameterless constructor instead of an exception,
            // so callers need IsSupportedChipId to tell this case apart.
            return new FlashMemMap();
        }

        /// <summary>
        /// All three checks must pass. The constants repeat the values in CalrenorDevices and must
        /// stay equal to them. idObj must not be null once devType matches.
        /// </summary>
        public static bool IsUpdateAgent(uint devType, IdentityObject idObj)
        {
            // devType is checked first, so idObj is never read for any other device type and may
            // then be null.
            if (UaDeviceType != devType)
                return false;

            // vendor ID
            if (idObj.VendorId != CalrenorVendorId)
                return false;

            if (idObj.ProductCode != UaProductCode)
                return false;

            return true;
        }

        /*------------------------------------------------*
         * T Y P E S                                      *
         *------------------------------------------------*/
        public enum ChipId : int
        {
            /// <summary>
            /// CID_UNKNOWN is 0, so an uninitialized ChipId field or default(ChipId) reads as
            /// unknown.
            /// </summary>
            CID_UNKNOWN = 0,
            CID_123FH6PM = 1,
            CID_123GH6PGE = 2,
            CID_123GH6PM = 3,
            CID_1294NCPDT = 4,
            CID_1294KCPDT = 5
        }

        /// <summary>
        /// Every member has an explicit value, so reordering or inserting members does not change
        /// the value of any existing member.
        /// </summary>
        public enum ObjIdx : int
        {
            DevType = 0x1000,
            RestoreDefParams = 0x1011,
            IdObj = 0x1018,
            EepromRawAcc = 0x2400,
            Password = 0x2401,
            UaDescr_ua = 0x5000,
            UaDescr_fw = 0x5001,
            FwDescr_ua = 0x5010,
            FwDescr_fw = 0x5011,
            ShMem_ua = 0x5020,
            ShMem_fw = 0x5021,
            Eeprom_ua = 0x5030,
            Eeprom_fw = 0x5031,
            DevId = 0x5040,
            InitRdFwFlash = 0x5080,
            ReadFwFlash = 0x5081,
            EraseMem = 0x5090,
            InitFwBuf = 0x50A0,
            InitFwBufEncr = 0x50A1,
            ReadFwBufWrIdx = 0x50A8,
            WriteFwBuf = 0x50B0,
            WriteFwBufEncrypted = 0x50B1,
            FlashFwBuf = 0x50B8,
            UaStatusFlags = 0x50C0,
            ResetCauseFlags = 0x50C1,
            UaReason = 0x50C2,
            SignFw = 0x50D0,
            ResetDevice = 0x50F0,
        }
    }
}
