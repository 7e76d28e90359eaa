/*
 * Parses fixed-width ASCII hexadecimal text into binary values. The two public converters read the
 * first 4 or 2 bytes of an array, most significant digit first. Each byte goes through one digit
 * helper that accepts 0-9, A-F and a-f. A non-hex byte or a too-short array makes the call return
 * false, so callers must check the result before using the output.
 */
using System;
namespace TivaCUpdater.Utils
{
    public static class AsciiToHexConverter
    {
        public static bool Convert4AsciiBytesToUInt16(byte[] input, ref UInt16 output)
        { 
            // Only the first four bytes are read. Longer arrays are accepted and the remaining
            // bytes are ignored.
            if (input.Length < 4)
            {
                return false;
            }

            UInt16 tmp;
            byte hexDig = 0;

            if (!asciiHexDigitToBinHexDigit(input[0], ref hexDig))
            {
                return false;
            }
            // Each digit is shifted into its own nibble, so the text "1A2f" becomes 0x1A2F.
            tmp = (UInt16)(hexDig << 12);

            if (!asciiHexDigitToBinHexDigit(input[1], ref hexDig))
            {
                return false;
            }
            tmp |= (UInt16)(hexDig << 8);

            if (!asciiHexDigitToBinHexDigit(input[2], ref hexDig))
            {
                return false;
            }
            tmp |= (UInt16)(hexDig << 4);

            if (!asciiHexDigitToBinHexDigit(input[3], ref hexDig))
            {
                return false;
            }
            tmp |= (UInt16)(hexDig);

            // The output is written only after all four digits have parsed, so a failure leaves
            // the caller's value unchanged.
            output = tmp;

            return true;
        }


        public static bool Convert2AsciiBytesToByte( byte[] input, ref byte output )
        {
            if (input.Length < 2)
            {
                return false;
            }

            byte tmp;
            byte hexDig = 0;

            if (!asciiHexDigitToBinHexDigit(input[0], ref hexDig))
            {
                return false;
            }
            tmp = (byte)(hexDig << 4);

            if (!asciiHexDigitToBinHexDigit(input[1], ref hexDig))
            {
                return false;
            }
            tmp |= hexDig;

            // As in the 4-digit version, the output is assigned last, so on failure it keeps its
            // previous value.
            output = tmp;

            return true;
        }


        static bool asciiHexDigitToBinHexDigit( byte input, ref byte output )
        {
            if( input >= '0' && input <= '9' )
            {
                output = Convert.ToByte(input - '0');
            }
            else if ( input >= 'A' && input <= 'F')
            {
                output = Convert.ToByte(input - 'A' + 0x0A);
            }
            else if ( input >= 'a' && input <= 'f')
            {
                output = Convert.ToByte( input - 'a' + 0x0A );
            }
            else 
            {
                return false;
            }

            return true;
        }
    }
}
