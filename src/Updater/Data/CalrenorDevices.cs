/*
 * Looks up per-device update attributes in a fixed table keyed by product code, build variant,
 * device ID and config mode, where 0xFFFF in the last three columns marks a wildcard row.
 * GetDeviceName, GetVersionVariant and GetPostUpdateRoutine all go through getCalrenorDevice. It
 * narrows the table one column at a time by exact equality, returns as soon as one row is left,
 * and falls back to a wildcard row when a column matches nothing. When that lookup yields null,
 * each caller returns its own default: the hex product code, FwVersionVariant.Unknown or
 * PostUpdateRoutine.None. IsSupportedProductCode and GetCalrenorProdCodeAttr look at the product
 * code alone.
 */
using System;
using System.Collections.Generic;
using Serilog;
using TivaCUpdater.Utils;


namespace TivaCUpdater.Updater.Data
{
    /// <summary>
    /// Row order in the table matters, because the wildcard fallbacks and GetCalrenorProdCodeAttr
    /// return the first qualifying row. A column holding 0xFFFF matches no other value; such a row
    /// is chosen only by a fallback or when the caller passes 0xFFFF itself. The last row has
    /// product code 0xFFFFFFFF, which is what a new FirmwareDescriptor reports, so such a
    /// descriptor resolves to that row instead of null.
    /// </summary>
    public static class CalrenorDevices
    {
        /*------------------------------------------------*
         * C O N S T A N T S                              *
         *------------------------------------------------*/
        // Built-in calrenorDevices to update
        private static readonly List<CalrenorDeviceEntry> calrenorDevices = new List<CalrenorDeviceEntry>()
        {
            new CalrenorDeviceEntry(0x2F, BuildVariantAny, CalrenorDeviceIdAny, CalrenorConfigModeAny, new UpdateAttr("E2CAN Gateway LC", FwVersionVariant.MajorMinor, ProdCodeAttr.IgnoreWhenConflictingProductCodes, PostUpdateRoutine.None)),
            new CalrenorDeviceEntry(0x33, BuildVariantAny, CalrenorDeviceIdAny, CalrenorConfigModeAny, new UpdateAttr("RS485 Encoder", FwVersionVariant.MajorMinor, ProdCodeAttr.None, PostUpdateRoutine.None)),
            new CalrenorDeviceEntry(0x34, BuildVariantAny, CalrenorDeviceIdAny, CalrenorConfigModeAny, new UpdateAttr("USB Bridge", FwVersionVariant.MajorMinor, ProdCodeAttr.IgnoreWhenConflictingProductCodes, PostUpdateRoutine.None)),
            new CalrenorDeviceEntry(0x35, BuildVariantAny, CalrenorDeviceIdAny, CalrenorConfigModeAny, new UpdateAttr("E2CAN Gateway MK2", FwVersionVariant.MajorMinor, ProdCodeAttr.IgnoreWhenConflictingProductCodes, PostUpdateRoutine.None)),
            new CalrenorDeviceEntry(0x36, BuildVariantAny, CalrenorDeviceIdAny, CalrenorConfigModeAny, new UpdateAttr("DMS Amplifier (TM4C)", FwVersionVariant.MajorMinor, ProdCodeAttr.IgnoreWhenConflictingProductCodes, PostUpdateRoutine.None)),
            new CalrenorDeviceEntry(0x37, BuildVariantAny, CalrenorDeviceIdAny, CalrenorConfigModeAny, new UpdateAttr("Micro UPS", FwVersionVariant.MajorMinor, ProdCodeAttr.None, PostUpdateRoutine.None)),
            new CalrenorDeviceEntry(0x38, BuildVariantAny, CalrenorDeviceIdAny, CalrenorConfigModeAny, new UpdateAttr("CFS-B-EB", FwVersionVariant.MajorMinor, ProdCodeAttr.None, PostUpdateRoutine.None)),
            new CalrenorDeviceEntry(0x3B, BuildVariantAny, CalrenorDeviceIdAny, CalrenorConfigModeAny, new UpdateAttr("Smart I/O", FwVersionVariant.MajorMinor, ProdCodeAttr.IgnoreWhenConflictingProductCodes, PostUpdateRoutine.None)),
            new CalrenorDeviceEntry(0x3C, BuildVariantAny, CalrenorDeviceIdAny, CalrenorConfigModeAny, new UpdateAttr("CFS Inj Emu", FwVersionVariant.MajorMinor, ProdCodeAttr.None, PostUpdateRoutine.None)),
            new CalrenorDeviceEntry(0x3D, BuildVariantAny, CalrenorDeviceIdAny, CalrenorConfigModeAny, new UpdateAttr("LANLERO POS Tiva", FwVersionVariant.MajorMinor, ProdCodeAttr.None, PostUpdateRoutine.None)),
            new CalrenorDeviceEntry(0x3E, BuildVariantAny, CalrenorDeviceIdAny, CalrenorConfigModeAny, new UpdateAttr("Quavinex Albula Regulator", FwVersionVariant.MajorMinor, ProdCodeAttr.None, PostUpdateRoutine.RestoreAllDefParams)),
            new CalrenorDeviceEntry(0x3F, BuildVariantAny, CalrenorDeviceIdAny, CalrenorConfigModeAny, new UpdateAttr("Quavinex Albula Safety", FwVersionVariant.MajorMinor, ProdCodeAttr.None, PostUpdateRoutine.RestoreAllDefParams)),

            new CalrenorDeviceEntry(0x0CAA, 0xC9, CalrenorDeviceIdAny, CalrenorConfigModeAny, new UpdateAttr("BLDC Drive", FwVersionVariant.Major, ProdCodeAttr.None, PostUpdateRoutine.EraseEepromMarker)),
            new CalrenorDeviceEntry(0x0CAA, 0xC9, 0x0D, CalrenorConfigModeAny, new UpdateAttr("CLSH Yoke", FwVersionVariant.Major, ProdCodeAttr.None, PostUpdateRoutine.EraseEepromMarker)),
            new CalrenorDeviceEntry(0x0CAA, 0xC9, 0x14, CalrenorConfigModeAny, new UpdateAttr("CLSP Joystick", FwVersionVariant.Major, ProdCodeAttr.None, PostUpdateRoutine.EraseEepromMarker)),
            new CalrenorDeviceEntry(0x0CAA, 0xC9, 0x18, CalrenorConfigModeAny, new UpdateAttr("CLSE Joystick", FwVersionVariant.Major, ProdCodeAttr.None, PostUpdateRoutine.EraseEepromMarker)),
            new CalrenorDeviceEntry(0x0CAA, 0xC9, 0x19, CalrenorConfigModeAny, new UpdateAttr("CLSP Cyclic MK2", FwVersionVariant.Major, ProdCodeAttr.None, PostUpdateRoutine.EraseEepromMarker)),
            new CalrenorDeviceEntry(0x0CAA, 0xC9, 0x1A, CalrenorConfigModeAny, new UpdateAttr("CLSB Collective", FwVersionVariant.Major, ProdCodeAttr.None, PostUpdateRoutine.EraseEepromMarker)),
            new CalrenorDeviceEntry(0x0CAA, 0xC9, 0x1B, CalrenorConfigModeAny, new UpdateAttr("CLSP Cyclic MK2", FwVersionVariant.Major, ProdCodeAttr.None, PostUpdateRoutine.EraseEepromMarker)),
            new CalrenorDeviceEntry(0x0CAA, 0xC9, 0x1C, CalrenorConfigModeAny, new UpdateAttr("CLSE MKII Joystick", FwVersionVariant.Major, ProdCodeAttr.None, PostUpdateRoutine.EraseEepromMarker)),
            new CalrenorDeviceEntry(0x0CAA, 0xC9, 0x1E, CalrenorConfigModeAny, new UpdateAttr("Velmeto BLDC Drive", FwVersionVariant.Major, ProdCodeAttr.None, PostUpdateRoutine.EraseEepromMarker)),
            new CalrenorDeviceEntry(0x0CAA, 0xC9, 0x1F, CalrenorConfigModeAny, new UpdateAttr("CLSE Rudder", FwVersionVariant.Major, ProdCodeAttr.None, PostUpdateRoutine.EraseEepromMarker)),
            new CalrenorDeviceEntry(0x0CAA, 0xC9, 0x20, CalrenorConfigModeAny, new UpdateAttr("CLSH Trim Axis", FwVersionVariant.Major, ProdCodeAttr.None, PostUpdateRoutine.EraseEepromMarker)),
            new CalrenorDeviceEntry(0x0CAA, 0xC9, 0x21, CalrenorConfigModeAny, new UpdateAttr("CLSE NG Yoke", FwVersionVariant.Major, ProdCodeAttr.None, PostUpdateRoutine.EraseEepromMarker)),
            new CalrenorDeviceEntry(0x0CAA, 0xC9, 0x22, CalrenorConfigModeAny, new UpdateAttr("EVMEVIO Drive", FwVersionVariant.Major, ProdCodeAttr.None, PostUpdateRoutine.None)),
            new CalrenorDeviceEntry(0x0CAA, 0xC9, 0x24, CalrenorConfigModeAny, new UpdateAttr("CLSE MK II Yoke", FwVersionVariant.Major, ProdCodeAttr.None, PostUpdateRoutine.EraseEepromMarker)),
            new CalrenorDeviceEntry(0x0CAA, 0xC9, 0x25, CalrenorConfigModeAny, new UpdateAttr("CLSE MK II Rudder", FwVersionVariant.Major, ProdCodeAttr.None, PostUpdateRoutine.EraseEepromMarker)),
            new CalrenorDeviceEntry(0x0CAA, 0xC9, 0x26, CalrenorConfigModeAny, new UpdateAttr("CLSB Rudder", FwVersionVariant.Major, ProdCodeAttr.None, PostUpdateRoutine.EraseEepromMarker)),
            new CalrenorDeviceEntry(0x0CAA, 0xC9, 0x27, CalrenorConfigModeAny, new UpdateAttr("BLDC Buttkicker", FwVersionVariant.Major, ProdCodeAttr.None, PostUpdateRoutine.EraseEepromMarker)),
            new CalrenorDeviceEntry(0x0CAA, 0xC9, 0x2D, CalrenorConfigModeAny, new UpdateAttr("CALRENOR Motor Calibration", FwVersionVariant.Major, ProdCodeAttr.None, PostUpdateRoutine.None)),
            new CalrenorDeviceEntry(0x0CAA, 0x12D, 0x22, CalrenorConfigModeAny, new UpdateAttr("EVMEVIO Drive", FwVersionVariant.Major, ProdCodeAttr.None, PostUpdateRoutine.None)),
            new CalrenorDeviceEntry(0x0CAB, BuildVariantAny, CalrenorDeviceIdAny, CalrenorConfigModeAny, new UpdateAttr("bcc Drive", FwVersionVariant.MajorMinor, ProdCodeAttr.None, PostUpdateRoutine.RestoreAllDefParams)),
            new CalrenorDeviceEntry(0x0CAC, 0x01, 0, CalrenorConfigModeAny, new UpdateAttr("CalnoVex SEH-06", FwVersionVariant.MajorMinor, ProdCodeAttr.None, PostUpdateRoutine.None)),
            new CalrenorDeviceEntry(0x0CAD, BuildVariantAny, CalrenorDeviceIdAny, CalrenorConfigModeAny, new UpdateAttr("Alnetro DC Drive", FwVersionVariant.MajorMinor, ProdCodeAttr.None, PostUpdateRoutine.None)),
            new CalrenorDeviceEntry(0x0CAE, BuildVariantAny, CalrenorDeviceIdAny, CalrenorConfigModeAny, new UpdateAttr("Fenvitec Drive", FwVersionVariant.MajorMinor, ProdCodeAttr.None, PostUpdateRoutine.None)),
            new CalrenorDeviceEntry(0x0CAF, 0x02, 0, CalrenorConfigModeAny, new UpdateAttr("CalnoVex SEH-05", FwVersionVariant.MajorMinor, ProdCodeAttr.None, PostUpdateRoutine.None)),
            new CalrenorDeviceEntry(0x0CAF, 0x02, 1, CalrenorConfigModeAny, new UpdateAttr("CalnoVex S-05", FwVersionVariant.MajorMinor, ProdCodeAttr.None, PostUpdateRoutine.None)),
            new CalrenorDeviceEntry(0x0CB0, BuildVariantAny, CalrenorDeviceIdAny, CalrenorConfigModeAny, new UpdateAttr("ULC AC Servo Drive", FwVersionVariant.MajorMinor, ProdCodeAttr.None, PostUpdateRoutine.EraseEepromMarker)),
            new CalrenorDeviceEntry(0x0CB1, BuildVariantAny, CalrenorDeviceIdAny, CalrenorConfigModeAny, new UpdateAttr("Evmevio DC Drive", FwVersionVariant.Major, ProdCodeAttr.None, PostUpdateRoutine.None)),

            new CalrenorDeviceEntry(0xFFFFFFFF, BuildVariantAny, CalrenorDeviceIdAny, CalrenorConfigModeAny, new UpdateAttr("Unknown Device", FwVersionVariant.MajorMinor, ProdCodeAttr.None, PostUpdateRoutine.None))
        };

        // The 4-byte CALRENOR vendor ID.
        public const uint CalrenorVendorId = 0x000001A1;
        /// <summary>
        /// Same value as HwSpec.UaProductCode. It has no row in the table, so
        /// IsSupportedProductCode returns false for it and GetDeviceName returns it as hex.
        /// </summary>
        private const uint Tm4cUpdateAgentProductCode = 0x5541004C;
        public static bool IsTm4cUpdateAgentProductCode(uint productCode)
        {
            return productCode == Tm4cUpdateAgentProductCode;
        }

        /// <summary>
        /// True when any row has this product code, with build variant and IDs ignored. 0xFFFFFFFF
        /// counts as supported because the table's last row carries it.
        /// </summary>
        public static bool IsSupportedProductCode(uint productCode)
        {
            foreach (var device in calrenorDevices)
            {
                if (productCode == device.ProductCode)
                    return true;
            }

            return false;
        }

        /// <summary>"BuildVariant". This symbol acts as wildcard character.</summary>
        private const ushort BuildVariantAny = 0xFFFF;
        /// <summary>"CalrenorDeviceId" wildcard.</summary>
        public const ushort CalrenorDeviceIdAny = 0xFFFF;
        /// <summary>"CalrenorConfigMode" wildcard.</summary>
        public const ushort CalrenorConfigModeAny = 0xFFFF;

        /*------------------------------------------------*
         * P U B L I C   M E T H O D S                    *
         *------------------------------------------------*/
        public static string GetDeviceName(uint productCode,
            ushort buildVariant,
            ushort calrenorDeviceId,
            ushort calrenorConfigMode)
        {
            // Example: product code 0x0CAA, build variant 0xC9 and device ID 0x99 resolve through
            // the device-ID wildcard fallback to the first 0xC9 row. A product code with no row
            // gives null, and then the result is the code formatted by
            // IntConverter.HexUInt32String.
            CalrenorDeviceEntry device = getCalrenorDevice(productCode, buildVariant, calrenorDeviceId, calrenorConfigMode);
            if (device == null)
                return IntConverter.HexUInt32String(productCode);

            // Logs the chosen name on each successful lookup; the null path adds nothing here
            // beyond what getCalrenorDevice wrote.
            Log.Information("CalrenorDevices> Get DeviceName: " + device.UpdateAttr.DeviceName.ToString());
            return device.UpdateAttr.DeviceName;
        }

        /// <summary>
        /// Passes wildcards for device ID and config mode. For 0x0CAA with build variant 0xC9, the
        /// build filter leaves 18 rows and the device-ID filter on 0xFFFF leaves only the row
        /// without a specific device ID, so the result is Major.
        /// </summary>
        public static FwVersionVariant GetVersionVariant(uint productCode, ushort buildVariant)
        {
            return GetVersionVariant(productCode, buildVariant, CalrenorDeviceIdAny, CalrenorConfigModeAny);
        }
        public static FwVersionVariant GetVersionVariant(uint productCode,
            ushort buildVariant,
            ushort calrenorDeviceId,
            ushort calrenorConfigMode)
        {
            CalrenorDeviceEntry device = getCalrenorDevice(productCode, buildVariant, calrenorDeviceId, calrenorConfigMode);
            if (device == null)
                return FwVersionVariant.Unknown;

            Log.Information("CalrenorDevices> Get VersionVariant: " + device.UpdateAttr.VersionVariant.ToString());
            return device.UpdateAttr.VersionVariant;
        }

        /// <summary>
        /// Matches on product code only and returns the first matching row's attribute; unknown
        /// codes give None. Rows that share a product code all carry the same ProdCodeAttr in this
        /// table, so which row comes first does not change the result.
        /// </summary>
        public static ProdCodeAttr GetCalrenorProdCodeAttr(uint productCode)
        {
            foreach (var device in calrenorDevices)
            {
                if (productCode == device.ProductCode)
                    return device.UpdateAttr.ProdCodeAttr;
            }

            return ProdCodeAttr.None;
        }

        /// <summary>
        /// Examples: 0x0CAA, 0xC9, 0x0D gives EraseEepromMarker, and 0x0CAA with build variant
        /// 0x12D gives None for any device ID because the build filter leaves one row. A lookup
        /// that ends in null also gives None, so callers cannot tell that case from a row that asks
        /// for None.
        /// </summary>
        public static PostUpdateRoutine GetPostUpdateRoutine(uint productCode, ushort buildVariant, ushort calrenorDeviceId, ushort calrenorConfigMode)
        {
            CalrenorDeviceEntry device = getCalrenorDevice(productCode, buildVariant, calrenorDeviceId, calrenorConfigMode);
            if (device == null)
                return PostUpdateRoutine.None;

            Log.Information("CalrenorDevices> Get PostUpdateRoutine: " + device.UpdateAttr.PostUpdateRoutine.ToString());
            return device.UpdateAttr.PostUpdateRoutine;
        }

        /**
         * @brief Returns the best-matching device.
         * 
         * @param productCode		TM4C product code, invariant
         * @param buildVariant		TM4C build variant let by filter criteria
         * @param calrenorDeviceId		TM4C & CCM device ID
         * @param calrenorConfigMode		TM4C & CCM config mode
         *
         * @return the best-matching device, or null if none matches
         *
         * */
        private static CalrenorDeviceEntry getCalrenorDevice(uint productCode,
            ushort buildVariant,
            ushort calrenorDeviceId,
            ushort calrenorConfigMode)
        {
            // Collects the row count of each stage. The finally block writes it to the log on
            // every exit, including early returns and thrown exceptions.
            String log = String.Empty;

            try
            {
                Log.Information("CalrenorDevices> Get CALRENOR device: ProductCode=" + IntConverter.HexUInt32String(productCode)
                    + ", BuildVariant=" + IntConverter.HexUInt16String(buildVariant)
                    + ", CalrenorDeviceId=" + IntConverter.HexUInt16String(calrenorDeviceId)
                    + ", CalrenorConfigMode=" + IntConverter.HexUInt16String(calrenorConfigMode));

                // Now it's getting interesting
                List<CalrenorDeviceEntry> filteredDevices = filterCalrenorDevicesByProductCode(calrenorDevices, productCode);
                // A product code with a single row is returned right after this, whatever build
                // variant, device ID or config mode was passed. Example: 0x0CAC yields "CalnoVex
                // SEH-06" even for device ID 5.
                log = "Filter by ProductCode: " + filteredDevices.Count + " entries";

                // As fast as possible, nothing to do if only one fish is left
                if (filteredDevices.Count == 1)
                    return filteredDevices[0];
                // Filter returned nothing, i.e. the ProductCode argument is invalid.
                if (filteredDevices.Count == 0)
                {
                    // Returns before the later stages run, so the log string holds only the
                    // product-code count.
                    Log.Warning("CalrenorDevices> Couldn't find any compatible devices!");
                    return null;
                }

                // Trace for product code 0x0CAA: the first stage leaves 19 rows. Build variant
                // 0xC9 leaves 18, so the lookup goes on to the device ID, while build variant
                // 0x12D leaves one row, which is returned.
                List<CalrenorDeviceEntry> filteredDevicesByBuildVariant = filterCalrenorDevicesByBuildVariant(filteredDevices, buildVariant);
                log += ", filter by BuildVariant: " + filteredDevicesByBuildVariant.Count + " entries";

                // As fast as possible, nothing to do if only one fish is left
                if (filteredDevicesByBuildVariant.Count == 1)
                    return filteredDevicesByBuildVariant[0];
                // Filter returned nothing, fall back to the wildcard entry.
                if (filteredDevicesByBuildVariant.Count == 0)
                {
                    // Only rows with a wildcard build variant qualify, and the first one in table
                    // order wins. If there is none, as for 0x0CAA, the loop ends and the later
                    // stages run on the empty list, so every following filter returns zero rows
                    // and the lookup ends in null. For example, 0x0CAA with build variant 0x50
                    // gives null although the product code is known.
                    foreach (var device in filteredDevices)
                    {
                        if (BuildVariantAny == device.BuildVariant)
                            return device;
                    }
                }

                // This stage filters the build-variant result, not the product-code list. Device
                // ID 0x14 with 0x0CAA and 0xC9 leaves exactly one row, which is returned.
                List<CalrenorDeviceEntry> filteredDevicesByCalrenorDeviceId = filterCalrenorDevicesByCalrenorDeviceId(filteredDevicesByBuildVariant, calrenorDeviceId);
                log += ", filter by CalrenorDeviceId: " + filteredDevicesByCalrenorDeviceId.Count + " entries";

                // As fast as possible, nothing to do if only one fish is left
                if (filteredDevicesByCalrenorDeviceId.Count == 1)
                    return filteredDevicesByCalrenorDeviceId[0];
                // Filter returned nothing, fall back to the wildcard entry.
                if (filteredDevicesByCalrenorDeviceId.Count == 0)
                {
                    // Example: device ID 0x99 matches no 0xC9 row, so this loop returns the first
                    // 0xC9 row whose device ID is the wildcard. As with the build-variant
                    // fallback, a miss falls through to the next stage with an empty list.
                    foreach (var device in filteredDevicesByBuildVariant)
                    {
                        if (CalrenorDeviceIdAny == device.CalrenorDeviceId)
                            return device;
                    }
                }

                // With the rows as listed, no two rows share product code, build variant and
                // device ID. The previous stage therefore never leaves more than one row, and this
                // stage only ever receives an empty list.
                List<CalrenorDeviceEntry> filteredDevicesByCalrenorConfigMode = filterCalrenorDevicesByCalrenorConfigMode(filteredDevicesByCalrenorDeviceId, calrenorConfigMode);
                log += ", filter by CalrenorConfigMode: " + filteredDevicesByCalrenorConfigMode.Count + " entries";

                // As fast as possible, nothing to do if only one fish is left
                if (filteredDevicesByCalrenorConfigMode.Count == 1)
                    return filteredDevicesByCalrenorConfigMode[0];
                // Filter returned nothing, fall back to the wildcard entry.
                if (filteredDevicesByCalrenorConfigMode.Count == 0)
                {
                    // Falls back to the first row with a wildcard config mode. When more than one
                    // row matches the config mode, nothing breaks the tie and the lookup reaches
                    // the null return below.
                    foreach (var device in filteredDevicesByCalrenorDeviceId)
                    {
                        if (CalrenorConfigModeAny == device.CalrenorConfigMode)
                            return device;
                    }
                }

                // Reached when the last stage has no single match and no wildcard row to fall back
                // to.
                Log.Warning("CalrenorDevices> Couldn't find filter match!");
                return null;
            }
            finally
            {
                // After a device-ID match for 0x0CAA the text reads "Filter by ProductCode: 19
                // entries, filter by BuildVariant: 18 entries, filter by CalrenorDeviceId: 1
                // entries".
                Log.Information("CalrenorDevices> " + log);
            }
        }

        //
        // Iterates over the given devices.
        //
        // The list returned by this method contains all devices that match the given ProductCode.
        //
        private static List<CalrenorDeviceEntry> filterCalrenorDevicesByProductCode(List<CalrenorDeviceEntry> devices, uint productCode)
        {
            // Builds a new list, leaves the input untouched and keeps table order, which the
            // first-match fallbacks rely on. Equality is exact, so nothing here treats 0xFFFF
            // specially.
            List<CalrenorDeviceEntry> filteredDevices = new List<CalrenorDeviceEntry>();

            foreach (CalrenorDeviceEntry device in devices)
            {
                if (productCode == device.ProductCode)
                    filteredDevices.Add(device);
            }

            return filteredDevices;
        }

        //
        // Iterates over the given devices.
        //
        // The list returned by this method contains all devices that match the given BuildVariant.
        //
        private static List<CalrenorDeviceEntry> filterCalrenorDevicesByBuildVariant(List<CalrenorDeviceEntry> devices, ushort buildVariant)
        {
            // A wildcard row passes this filter only when buildVariant itself is 0xFFFF.
            List<CalrenorDeviceEntry> filteredDevices = new List<CalrenorDeviceEntry>();

            foreach (CalrenorDeviceEntry device in devices)
            {
                if (buildVariant == device.BuildVariant)
                    filteredDevices.Add(device);
            }

            return filteredDevices;
        }

        //
        // Iterates over the given devices.
        //
        // The list returned by this method contains all devices that match the given CalrenorDeviceId.
        //
        private static List<CalrenorDeviceEntry> filterCalrenorDevicesByCalrenorDeviceId(List<CalrenorDeviceEntry> devices, ushort calrenorDeviceId)
        {
            // A wildcard row passes this filter only when calrenorDeviceId itself is 0xFFFF.
            List<CalrenorDeviceEntry> filteredDevices = new List<CalrenorDeviceEntry>();

            foreach (CalrenorDeviceEntry device in devices)
            {
                if (calrenorDeviceId == device.CalrenorDeviceId)
                    filteredDevices.Add(device);
            }

            return filteredDevices;
        }

        //
        // Iterates over the given devices.
        //
        // The list returned by this method contains all devices that match the given CalrenorConfigMode.
        //
        private static List<CalrenorDeviceEntry> filterCalrenorDevicesByCalrenorConfigMode(List<CalrenorDeviceEntry> devices, ushort calrenorConfigMode)
        {
            // A wildcard row passes this filter only when calrenorConfigMode itself is 0xFFFF.
            List<CalrenorDeviceEntry> filteredDevices = new List<CalrenorDeviceEntry>();

            foreach (CalrenorDeviceEntry device in devices)
            {
                if (calrenorConfigMode == device.CalrenorConfigMode)
                    filteredDevices.Add(device);
            }

            return filteredDevices;
        }
    }
}
