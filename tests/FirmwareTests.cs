/*
 * Checks how the program picks a firmware image from firmware/ and how its enhanced Intel HEX
 * parser turns text into address blocks. select repeats the program's two steps, taking the newest
 * compatible image and verifying it against the flash map of the chip used here, and returns the
 * first code that is not OK. The parser tests feed ASCII bytes straight to
 * EnhancedIntelHexDataParser. The file tests go through FirmwareParser, which also checks the file
 * extension.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TivaCUpdater.FirmwareBinary;
using TivaCUpdater.Updater.Data;
using TivaCUpdater.Updater.Model;
using Xunit;
using static TivaCUpdater.Tests.Setup;
using HexRetCode = TivaCUpdater.FirmwareBinary.EnhancedIntelHexDataParser.RetCode;

namespace TivaCUpdater.Tests
{
    /// <summary>
    /// Selection of the image from firmware/ and parsing of the enhanced Intel HEX.
    /// </summary>
    public class FirmwareTests
    {
        /// <summary>
        /// Flash layout of CID_123GH6PM, used by every test for selection and verification.
        /// </summary>
        private static readonly FlashMemMap memMap = HwSpec.GetFlashMemMap(HwSpec.ChipId.CID_123GH6PM);

        public FirmwareTests()
        {
            Reset();
        }

        // As the program selects: the newest compatible image, then verified.
        private static FirmwareRetCode select(uint productCode, ushort buildVariant, out FirmwareData fwData)
        {
            FirmwareRetCode ret = FirmwareController.GetLatestCompatibleFirmware(productCode, buildVariant, memMap, out fwData);
            // Verification runs only after a successful selection, so a failed selection's code is
            // returned unchanged.
            return ret != FirmwareRetCode.OK ? ret : FirmwareController.VerifyFirmware(fwData, memMap);
        }

        [Fact]
        public void Selection_TakesTheNewestCompatibleVersionThenTheNewestBuild()
        {
            // a is older; b and c share version 1.05 and differ only in timestamp; d is newer but
            // of build variant 2 and e newer but of another product code, so c must win.
            Image("a.behx", 0x0103);
            Image("b.behx", 0x0105, Timestamp102);
            Image("c.behx", 0x0105, Timestamp105);
            Image("d.behx", 0x0107, buildVariant: 2);
            Image("e.behx", 0x0109, productCode: 0x0CAD);

            Assert.Equal(FirmwareRetCode.OK, select(BccDrive, 1, out FirmwareData fwData));
            Assert.Equal("c.behx", Path.GetFileName(fwData.FilePath));
            Assert.True(fwData.Verified);
            // No image of variant 3 gives FILE_NOT_FOUND, while product code 0xFFFFFFFF and
            // variant 0 give UPDATE_NOT_PERMITTED instead of being reported as missing.
            Assert.Equal(FirmwareRetCode.FILE_NOT_FOUND, select(BccDrive, 3, out _));
            Assert.Equal(FirmwareRetCode.UPDATE_NOT_PERMITTED, select(0xFFFFFFFF, 1, out _));
            Assert.Equal(FirmwareRetCode.UPDATE_NOT_PERMITTED, select(BccDrive, 0, out _));

            // One block that holds both the vector table and the descriptor
            byte[] gap = new byte[FwDescrAddr - FwStart - Vectors().Length];
            // gap is 0x5A80 − 0x5800 − 0x26C = 0x14 bytes, so the descriptor lands at FwDescrAddr
            // inside the single block; version 0x0106 beats c's 0x0105, so f is picked only if the
            // descriptor is found there.
            File.WriteAllText(Path.Combine(Folder("firmware"), "f.behx"), Hex((FwStart, Vectors().Concat(gap).Concat(Descriptor(0x0106, Timestamp105)).ToArray())));
            Assert.Equal(FirmwareRetCode.OK, select(BccDrive, 1, out fwData));
            Assert.Equal("f.behx", Path.GetFileName(fwData.FilePath));
        }

        [Fact]
        public void NoImageOfTheNodesProductAndVariant_IsNoValidFirmware()
        {
            // Each image differs from node 5 in one field, build variant or product code, so
            // neither is compatible.
            Bus(Node(5, 0x0102, usb: true));
            Image("other-variant.behx", 0x0105, buildVariant: 2);
            Image("other-product.behx", 0x0105, productCode: 0x0CAD);
            Bench bench = new Bench();

            bench.MainController.InitConnection();

            Assert.Equal("No compatible Firmware available", bench.ViewModel.StatusText);
            Assert.Equal("No valid Firmware found", bench.ViewModel.FirmwareStatus);
            Assert.False(bench.ViewModel.ReadyToUpdate);
        }

        [Theory]
        [InlineData("no vector table", FirmwareRetCode.FW_VECTORS_NOT_FOUND)]
        [InlineData("no descriptor", FirmwareRetCode.FILE_NOT_FOUND)]
        [InlineData("signed", FirmwareRetCode.INVALID_FW_DESCR)]
        public void IncompleteOrSignedImage_IsRefused(string image, FirmwareRetCode expected)
        {
            (uint, byte[]) descriptor = (FwDescrAddr, Descriptor(0x0105, Timestamp105, crc: image == "signed" ? 0x12345678u : 0xFFFFFFFF));
            (uint, byte[]) vectors = (FwStart, Vectors());
            // Without a descriptor the image counts as no file at all, while a missing vector
            // table has its own code.
            string hex = image == "no vector table" ? Hex(descriptor) : image == "no descriptor" ? Hex(vectors) : Hex(vectors, descriptor);
            File.WriteAllText(Path.Combine(Folder("firmware"), "image.behx"), hex);

            Assert.Equal(expected, select(BccDrive, 1, out _));
        }

        public static IEnumerable<object[]> MalformedHex()
        {
            string data = Record(0, 0, 1, 2, 3, 4);
            string iv = Record(0, 0x80, 0x78, 0x56, 0x34, 0x12);
            // The valid record with its last two hex digits, the checksum, replaced by 00.
            yield return new object[] { data.Substring(0, data.Length - 2) + "00", HexRetCode.INVALID_CHECKSUM };
            // Each case breaks one rule: an EOF record carrying a byte, an extended address record
            // with one byte, a 33-byte data record, a second init vector record, a 0x81 record
            // carrying a byte, and a line without its leading colon.
            yield return new object[] { Record(0, 1, 0), HexRetCode.INVALID_EOF_RECORD_TYPE };
            yield return new object[] { Record(0, 4, 1), HexRetCode.INVALID_EXT_ADDR };
            yield return new object[] { Record(0, 0, new byte[33]), HexRetCode.INVALID_DATA_SIZE };
            yield return new object[] { iv + "\r\n" + iv, HexRetCode.INVALID_ENCR_INIT_VECTOR };
            yield return new object[] { Record(0, 0x81, 0), HexRetCode.INVALID_SOE_RECORD_TYPE };
            yield return new object[] { "01000000FF", HexRetCode.MALFORMED_HEX_BIN };
        }

        [Theory]
        [MemberData(nameof(MalformedHex))]
        public void MalformedHex_IsRefused(string hex, HexRetCode expected)
        {
            // An EOF record is appended, so each case differs from a valid file only in its first
            // line.
            Assert.Equal(expected, EnhancedIntelHexDataParser.ParseData(Bytes(hex + "\r\n" + Record(0, 1) + "\r\n"), out _, out _));
        }

        [Fact]
        public void Hex_IsSplitIntoBlocksAtGapsAndEncryptionPaddedToFourBytes()
        {
            // The type 4 record 00 01 puts the data at 0x10000 and up; type 0x80 carries the init
            // vector, and the records between 0x81 and 0x82 come out encrypted.
            string hex = string.Join("\r\n", Record(0, 4, 0x00, 0x01), Record(0, 0x80, 0x78, 0x56, 0x34, 0x12),
                Record(0x0000, 0, 1, 2, 3, 4, 5, 6), Record(0x0006, 0, 7, 8), Record(0x0010, 0, 9),
                Record(0, 0x81), Record(0x0011, 0, 10, 11, 12, 13), Record(0, 0x82), Record(0x0015, 0, 14, 15, 16, 17), Record(0, 1));

            Assert.Equal(HexRetCode.OK, EnhancedIntelHexDataParser.ParseData(Bytes(hex), out List<FirmwareBlock> blocks, out uint initVector));

            // The record bytes 78 56 34 12 read as a little-endian word give 0x12345678.
            Assert.Equal(0x12345678u, initVector);
            // Records at 0x0000 with six bytes and 0x0006 with two are contiguous and merge into
            // one 8-byte block; 0x0010 follows a gap; 0x10011 and 0x10015 follow without a gap but
            // still start new blocks where encryption begins and ends.
            Assert.Equal(new uint[] { 0x10000, 0x10010, 0x10011, 0x10015 }, blocks.Select(b => b.StartAddr));
            Assert.Equal(new bool[] { false, false, true, false }, blocks.Select(b => b.IsEncrypted));
            Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 }, blocks[0].Data);
            // The lone byte at 0x10010 is padded with zeros to four bytes, though its block is not
            // encrypted.
            Assert.Equal(new byte[] { 9, 0, 0, 0 }, blocks[1].Data);

            // The last block of data that ends without an EOF record and newline
            Assert.Equal(HexRetCode.OK, EnhancedIntelHexDataParser.ParseData(Bytes(Record(0, 0, 1, 2, 3, 4) + "\r\n" + Record(0x10, 0, 5)), out blocks, out _));
            // The four bytes at 0 end at 4, so the record at 0x10 opens a second block.
            Assert.Equal(new uint[] { 0, 0x10 }, blocks.Select(b => b.StartAddr));
        }

        [Fact]
        public void ImageFile_NeedsTheBehxExtension()
        {
            string hexFile = Path.Combine(Folder("firmware"), "image.hex");
            File.WriteAllText(hexFile, Hex((FwStart, Vectors())));
            string badFile = Path.Combine(Folder("firmware"), "bad.behx");
            File.WriteAllText(badFile, Record(0, 1, 0) + "\r\n");

            // A valid image named .hex is INVALID_FILE; the broken .behx reaches the parser and
            // its EOF error comes back in FirmwareParser's codes; the upper-case BCC.BEHX is
            // accepted.
            Assert.Equal(FirmwareParser.FwParserRetCode.INVALID_FILE, FirmwareParser.ParseFile(hexFile, out _));
            Assert.Equal(FirmwareParser.FwParserRetCode.INVALID_EOF_RECORD_TYPE, FirmwareParser.ParseFile(badFile, out _));
            Assert.Equal(FirmwareParser.FwParserRetCode.OK, FirmwareParser.ParseFile(Image("BCC.BEHX", 0x0105), out FirmwareData fwData));
            // Vectors, descriptor and code are separated by gaps in the image, so they parse into
            // three blocks.
            Assert.Equal(3, fwData.FirmwareBlockList.Count);
        }
    }
}
