using System;

using TivaCUpdater.Utils;

namespace TivaCUpdater.Updater.Model
{
    /// <summary>
    /// Flash layout of the update agent (UA) and the application, as plain addresses and sizes. No
    /// overlap or range checks are done here, so callers get exactly the values they passed in.
    /// </summary>
    public class FlashMemMap
    {
        //
        // NOTE: For a workable definition, keep in synch with ENTIRE build toolchain, including but not limited to:
        //       - FlashMap.h and FlashMap.ld in ua-firmware-tiva project.
        //       - firmware_header.bin.template and firmware.ld in ua-firmware-tiva/misc/fw_build.
        //       - Definitions here...
        //

        // Common...
        public UInt32 UaStartAddr { get; }   // Address of UAgent start
        public UInt32 UaSize { get; }        // Available flash-size for UAgent
        public UInt32 FwStartAddr { get; }   // Application start address
        public UInt32 FwSize { get; }        // Available flash size for application

        // Descriptors...
        public UInt32 UaDescrAddr { get; }   // Descriptor for UA (outside all FW address ranges)
        public UInt32 UaDescrSize { get; }   // Descriptor size for UA
        public UInt32 FwVectorsAddr { get; } // The physical start-address of the binary image.
        public UInt32 FwVectorsSize { get; } // Total number of bytes allocated for the vector table.
        public UInt32 FwDescrAddr { get; }   // Descriptor for FW (part of all FW address ranges)
        public UInt32 FwDescrSize { get; }   // Descriptor size for FW

        /// <summary>
        /// Count of the address/size properties below. Keep it equal to the number of constructor
        /// parameters if one is added or removed.
        /// </summary>
        public const int Items = 10; // Number of variables in this class.

        /// <summary>
        /// All fields zero marks a layout that is not known yet.
        /// </summary>
        public FlashMemMap()
        {
            // Unknown memory map...
            this.UaStartAddr = 0;
            this.UaSize = 0;
            this.FwStartAddr = 0;
            this.FwSize = 0;
            this.UaDescrAddr = 0;
            this.UaDescrSize = 0;
            this.FwVectorsAddr = 0;
            this.FwVectorsSize = 0;
            this.FwDescrAddr = 0;
            this.FwDescrSize = 0;
        }

        /// <summary>
        /// Stores every argument unchanged. The order is UA area, firmware area, then the three
        /// descriptor/vector-table address/size pairs. Swapping two arguments is not detected.
        /// </summary>
        public FlashMemMap(UInt32 uaStartAddr, UInt32 uaSize, UInt32 fwStartAddr, UInt32 fwSize, UInt32 uaDescrAddr, UInt32 uaDescrSize, UInt32 fwVectorsAddr, UInt32 fwVectorsSize, UInt32 fwDescrAddr, UInt32 fwDescrSize)
        {
            this.UaStartAddr     = uaStartAddr;
            this.UaSize          = uaSize;
            this.FwStartAddr     = fwStartAddr;
            this.FwSize          = fwSize;
            this.UaDescrAddr     = uaDescrAddr;
            this.UaDescrSize     = uaDescrSize;
            this.FwVectorsAddr   = fwVectorsAddr;
            this.FwVectorsSize   = fwVectorsSize;
            this.FwDescrAddr     = fwDescrAddr;
            this.FwDescrSize     = fwDescrSize;
        }

        public override string ToString()
        {
            return "Memory map: " +
                "UaStartAddr=" + IntConverter.HexUInt32String(UaStartAddr) + ", " +
                "UaSize=" + IntConverter.HexUInt32String(UaSize) + ", " +
                "FwStartAddr=" + IntConverter.HexUInt32String(FwStartAddr) + ", " +
                "FwSize=" + IntConverter.HexUInt32String(FwSize) + ", " +
                "UaDescrAddr=" + IntConverter.HexUInt32String(UaDescrAddr) + ", " +
                "UaDescrSize=" + IntConverter.HexUInt32String(UaDescrSize) + ", " +
                "FwVectorsAddr=" + IntConverter.HexUInt32String(FwVectorsAddr) + ", " +
                "FwVectorsSize=" + IntConverter.HexUInt32String(FwVectorsSize) + ", " +
                "FwDescrAddr=" + IntConverter.HexUInt32String(FwDescrAddr) + ", " +
                "FwDescrSize=" + IntConverter.HexUInt32String(FwDescrSize);
        }
    }

}
