/*
 * Byte packing, hex formatting and marshalling helpers. The Conv functions take their arguments
 * highest-order first and assemble them into a wider integer. The Hex functions print 0x-prefixed,
 * uppercase, zero-padded text. The last two copy a structure to or from a byte array through a
 * temporary unmanaged buffer that is freed in a finally block even if copying throws.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace TivaCUpdater.Utils
{
    static class IntConverter
    {
        public static UInt16 Conv2BytesToUInt16(byte b1, byte b0)
        {
            // b1 is the high byte, so (0x12, 0x34) gives 0x1234.
            return (UInt16)((b1 << 8) | b0);
        }


        public static UInt32 Conv4BytesToUInt32(byte b3, byte b2, byte b1, byte b0)
        {
            // Each byte is widened to UInt32 before shifting, so a set bit 31 from b3 stays an
            // unsigned value. (0x12, 0x34, 0x56, 0x78) gives 0x12345678.
            return ((UInt32)b3 << 24) | ((UInt32)b2 << 16) | ((UInt32)b1 << 8) | b0;
        }


        public static UInt32 Conv2UInt16ToUInt32(UInt16 w1, UInt16 w0)
        {
            return ((UInt32)w1 << 16) | w0;
        }

        public static string HexUInt16String(this UInt16 value)
        {
            return ("0x" + value.ToString("X4"));
        }

        public static string HexUInt32String(this UInt32 value)
        {
            return ("0x" + value.ToString("X8"));
        }

        /// <summary>
        /// length is a byte count that picks the digit width. Case 1 truncates to 2 digits, so
        /// HexString(0x1234, 1) gives "0x34". Case 3 masks to 24 bits. Any other length, including
        /// 0 or more than 4, prints all 8 digits.
        /// </summary>
        public static string HexString(int value, int length)
        {
            switch (length)
            {
                case 1:
                    return ("0x" + ((byte)value).ToString("X2"));
                case 2:
                    return ("0x" + ((ushort)value).ToString("X4"));
                case 3:
                    return ("0x" + (value & 0x00FFFFFF).ToString("X6"));
                case 4:
                default:
                    return ("0x" + value.ToString("X8"));
            }
        }

        public static string BytesAsSpaceSeparatedString(List<byte> data, int offset, int length )
        {
            string output = string.Empty;

            // A range past the end of the list yields an empty string instead of throwing.
            if (offset + length > data.Count)
            {
                return output;
            }

            for(int i = 0; i < length; i++)
            {
                output += data[offset + i].ToString("X2");
                // Every byte, including the last, is followed by a space, so the text {0x0A, 0xFF}
                // becomes "0A FF ".
                output += ' ';
            }

            return output;
        }

        public static byte[] StructureToByteArray(object obj)
        {
            // The byte count is the structure's unmanaged marshalled size, which is also the
            // length of the returned array.
            int len = Marshal.SizeOf(obj);
            byte[] arr = new byte[len];
            IntPtr ptr = Marshal.AllocHGlobal(len);
            try
            {
                Marshal.StructureToPtr(obj, ptr, false);
                Marshal.Copy(ptr, arr, 0, len);
            }
            finally
            {
                Marshal.FreeHGlobal(ptr);
            }
            return arr;
        }

        public static void ByteArrayToStructure(byte[] byteArr, ref object obj)
        {
            // The size is taken from obj, so obj must already hold an instance of the target type.
            // byteArr must have at least that many bytes, or Marshal.Copy throws.
            int len = Marshal.SizeOf(obj);
            IntPtr ptr = Marshal.AllocHGlobal(len);
            try
            {
                Marshal.Copy(byteArr, 0, ptr, len);
                // PtrToStructure creates a new boxed instance, which is why obj is passed by ref.
                obj = Marshal.PtrToStructure(ptr, obj.GetType());
            }
            finally
            {
                Marshal.FreeHGlobal(ptr);
            }
        }



    }
}
