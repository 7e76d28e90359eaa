/*
 * Holds one contiguous run of firmware bytes and its start address, with an encryption flag. The
 * type offers an emptiness check, comparisons against another block or a byte list, and an address
 * range test.
 */
using System;
using System.Collections.Generic;

namespace TivaCUpdater.FirmwareBinary
{
    public class FirmwareBlock
    {
        public UInt32 StartAddr { get; }
        public List<byte> Data { get; }
        /// <summary>
        /// Derived from the live Data list, so it follows any bytes added to or removed from it.
        /// </summary>
        public UInt32 FirmwareBlockSize { get => (UInt32)Data.Count; }
        public bool IsEncrypted { get; }
        

        /// <summary>
        /// An empty block at address 0, which IsValid reports as not valid.
        /// </summary>
        public FirmwareBlock() : this(0, new List<byte>(), false) { }
        public FirmwareBlock(UInt32 startAddr, List<byte> data, bool isEncrypted)
        {
            StartAddr = startAddr;
            Data = data;
            IsEncrypted = isEncrypted;
        }

        public bool IsValid()
        {
            return Data.Count > 0;
        }

        /// <summary>
        /// Compares the address and the bytes, but not IsEncrypted.
        /// </summary>
        public bool IsEqual(FirmwareBlock b)
        {
            if (StartAddr != b.StartAddr)
            {
                return false;
            }
            if (Data.Count != b.Data.Count)
            {
                return false;
            }
            for (int i = 0; i < Data.Count; i++)
            {
                if (Data[i] != b.Data[i])
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Only the end of the range may reach the end of the block. For StartAddr 0x1000 with
        /// 0x100 bytes, (0x10F0, 0x10) returns true and (0x10F0, 0x11) returns false.
        /// </summary>
        public bool Contains(UInt32 addr, UInt32 size)
        {
            if (addr < StartAddr)
            {
                return false;
            }
            if((addr + size) > (StartAddr + Data.Count))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Compares the bytes alone and ignores StartAddr.
        /// </summary>
        public bool IsDataEqual(List<byte> d)
        {
            if (Data.Count != d.Count)
            {
                return false;
            }
            for (int i = 0; i < Data.Count; i++)
            {
                if (Data[i] != d[i])
                {
                    return false;
                }
            }
            return true;
        }


    }
}
