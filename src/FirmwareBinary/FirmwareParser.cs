/*
 * Loads a firmware file from disk and turns it into FirmwareData through
 * EnhancedIntelHexDataParser, mapping that parser's result codes onto its own. It also checks
 * parsed blocks against a flash memory map and pulls out the firmware descriptor. ParseFile
 * produces the block list that IsFirmwareInValidRange and ExtractFirmwareDescriptor take.
 * ValidateFirmwareDescriptor then checks the descriptor's marker, version and start address.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Collections.Generic;
using TivaCUpdater.Updater.Model;
using TivaCUpdater.Utils;

namespace TivaCUpdater.FirmwareBinary
{
    public static class FirmwareParser
    {
        /// <summary>
        /// The file's extension is lowercased before comparison, so this constant must stay
        /// lowercase for any file to match.
        /// </summary>
        private const String FileExtension = ".behx";
        /// <summary>
        /// The descriptor is read as 12 32-bit words, that is 48 bytes starting at FwDescrAddr.
        /// </summary>
        private const int FwDescrWordCount = 12;

        /// <summary>
        /// FwParserRetCode
        /// </summary>
        public enum FwParserRetCode
        {
            /// <summary>
            /// As the first member, OK has the value 0, so a default FwParserRetCode is OK.
            /// </summary>
            [Description("OK")]
            OK,

            // generic error
            [Description("Generic error")]
            GEN_ERR,

            // hex file path is invalid
            [Description("Invalid file")]
            INVALID_FILE,

            // read err
            [Description("Read file error")]
            READ_ERR,

            // corrupted hex file stream
            [Description("Malformed HEX binary")]
            MALFORMED_HEX_BIN,

            // wrong checksum
            [Description("Invalid checksum")]
            INVALID_CHECKSUM,

            // eof marker not found
            [Description("Invalid EOF record type")]
            INVALID_EOF_RECORD_TYPE,

            // directive to convert the base addr of L16 seg
            [Description("Invalid extended address")]
            INVALID_EXT_ADDR,

            // wrong number of data sizes in L16 segs
            [Description("Invalid data size")]
            INVALID_DATA_SIZE,

            // encryption init vector record is corrupted
            [Description("Invalid encryption init vector")]
            INVALID_ENCR_INIT_VECTOR,

            // start-of-encryption record is corrupted
            [Description("Invalid start-of-encryption record type")]
            INVALID_SOE_RECORD_TYPE,

            // end-of-encryption record is corrupted
            [Description("Invalid end-of-encryption record type")]
            INVALID_EOE_RECORD_TYPE,

            // firmware descriptor not found
            [Description("Firmware descriptor not found")]
            FW_DESCR_NOT_FOUND,

            // firmware descriptor: invalid marker
            [Description("Invalid firmware descriptor marker")]
            INVALID_FW_DESCR_MARKER,
            
            // firmware descriptor: incompatible firmware descriptor version
            [Description("Firmware descriptor version not supported")]
            FW_DESCR_VERS_NOT_SUPPORTED,

            // firmware start address not at flash begin
            [Description("Invalid firmware start address")]
            INVALID_FW_START_ADDR, 


        }

        /// <summary>
        /// ParseFile reads a hex file from given path and parses the data into a FirmwareData object.
        /// </summary>
        /// <param name="filePath">path to hex file</param>
        /// <param name="firmwareData">parsed hex data as FirmwareData object</param>
        /// <returns>return code</returns>
        public static FwParserRetCode ParseFile(String filePath, out FirmwareData firmwareData)
        {
            // Assigned up front so every early return hands back an empty FirmwareData rather than
            // an unassigned out value.
            firmwareData = new FirmwareData();
            String extension = Path.GetExtension(filePath).ToLower();
            if (!File.Exists(filePath) || extension != FileExtension)
            {
                return FwParserRetCode.INVALID_FILE; // doesn't exist, or has a wrong extension
            }
            List<byte> fileContent = new List<byte>();
            using (var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
            {
                using (var reader = new BinaryReader(stream))
                {
                    try
                    {
                       
                        // The whole file is read into memory in one call before any parsing
                        // starts.
                        fileContent.AddRange(reader.ReadBytes((int)stream.Length));
                       
                    }
                    catch (Exception)
                    {
                        return FwParserRetCode.READ_ERR; // error occurred
                    }
                }
            }
            // Only RetCode.OK yields populated FirmwareData. Each listed error maps to the code of
            // the same name, and any other value becomes GEN_ERR.
            EnhancedIntelHexDataParser.RetCode hexParserRetCode = EnhancedIntelHexDataParser.ParseData(fileContent, out List<FirmwareBlock> dataSections, out uint encrInitVector);
            switch (hexParserRetCode)
            {
                case EnhancedIntelHexDataParser.RetCode.MALFORMED_HEX_BIN: 
                    return FwParserRetCode.MALFORMED_HEX_BIN;
                case EnhancedIntelHexDataParser.RetCode.INVALID_CHECKSUM:
                    return FwParserRetCode.INVALID_CHECKSUM;
                case EnhancedIntelHexDataParser.RetCode.INVALID_EOF_RECORD_TYPE:
                    return FwParserRetCode.INVALID_EOF_RECORD_TYPE;
                case EnhancedIntelHexDataParser.RetCode.INVALID_EXT_ADDR:
                    return FwParserRetCode.INVALID_EXT_ADDR;
                case EnhancedIntelHexDataParser.RetCode.INVALID_DATA_SIZE:
                    return FwParserRetCode.INVALID_DATA_SIZE;
                case EnhancedIntelHexDataParser.RetCode.INVALID_ENCR_INIT_VECTOR:
                    return FwParserRetCode.INVALID_ENCR_INIT_VECTOR;
                case EnhancedIntelHexDataParser.RetCode.INVALID_SOE_RECORD_TYPE:
                    return FwParserRetCode.INVALID_SOE_RECORD_TYPE;
                case EnhancedIntelHexDataParser.RetCode.INVALID_EOE_RECORD_TYPE:
                    return FwParserRetCode.INVALID_EOE_RECORD_TYPE;
                case EnhancedIntelHexDataParser.RetCode.OK:
                    firmwareData = new FirmwareData(filePath, fileContent, dataSections, encrInitVector);
                    return FwParserRetCode.OK;
                default:
                    return FwParserRetCode.GEN_ERR;
            }
        }

        /// <summary>
        /// Every block must lie inside [FwStartAddr, FwStartAddr + FwSize). For example, with start
        /// 0x4000 and size 0x1000, a block at 0x4F00 with 0x100 bytes passes and one with 0x101
        /// bytes fails. An empty list returns true.
        /// </summary>
        public static bool IsFirmwareInValidRange(List<FirmwareBlock> fwBlockList, FlashMemMap memMap)
        {
            foreach (FirmwareBlock block in fwBlockList)
            {
                if(block.StartAddr < memMap.FwStartAddr)
                {
                    return false;
                }
                if (block.StartAddr + block.FirmwareBlockSize > (memMap.FwStartAddr + memMap.FwSize))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Picks the first block that wholly contains the descriptor range and yields a valid
        /// marker. A candidate with an invalid marker does not stop the search; later blocks are
        /// still tried.
        /// </summary>
        public static FwParserRetCode ExtractFirmwareDescriptor(List<FirmwareBlock> fwBlockList, FlashMemMap memMap, out FirmwareDescriptor fwDescr)
        {
            foreach (FirmwareBlock block in fwBlockList)
            {
                // search for the firmware descriptor within the current firmware block
                if (memMap.FwDescrAddr >= block.StartAddr && 
                    (memMap.FwDescrAddr + memMap.FwDescrSize) <= (block.StartAddr + block.FirmwareBlockSize))
                {
                    // Offset of the descriptor within this block; word i starts at idx + 4 * i.
                    ushort idx = (ushort)(memMap.FwDescrAddr - block.StartAddr);
                    // revert byte order
                    uint[] fwDescrArray = new uint[FwDescrWordCount];
                    for(int i = 0; i < FwDescrWordCount; i++)
                    {
                        // The four bytes of each word are passed highest address first.
                        fwDescrArray[i] = IntConverter.Conv4BytesToUInt32(block.Data[idx + i * 4 + 3], block.Data[idx + i * 4 + 2], block.Data[idx + i * 4 + 1],
                          block.Data[idx + i * 4]);
                    }         
                    FirmwareDescriptor descrCandidate = new FirmwareDescriptor(fwDescrArray);
                    if (descrCandidate.IsFwDescrValid())
                    {
                        fwDescr = descrCandidate;
                        return FwParserRetCode.OK;
                    }
                }
            }
            // When no block qualifies, the out value is a default descriptor alongside
            // FW_DESCR_NOT_FOUND.
            fwDescr = new FirmwareDescriptor();
            return FwParserRetCode.FW_DESCR_NOT_FOUND;
        }

        /// <summary>
        /// Checks run in a fixed order, and the first failing check decides the code: marker, then
        /// version, then start address against the memory map.
        /// </summary>
        public static FwParserRetCode ValidateFirmwareDescriptor(FirmwareDescriptor fwDescr, FlashMemMap memMap)
        {
            if (!fwDescr.IsFwDescrValid())
            {
                return FwParserRetCode.INVALID_FW_DESCR_MARKER;
            }
            else if (!fwDescr.IsFwDescrVersSupported())
            {
                return FwParserRetCode.FW_DESCR_VERS_NOT_SUPPORTED;
            }
            else if (fwDescr.FwStartAddr != memMap.FwStartAddr)
            {
                return FwParserRetCode.INVALID_FW_START_ADDR;
            }
            else
            {
                return FwParserRetCode.OK;
            }
        }

        public static bool IsUaSignCrcAssigned(FirmwareDescriptor fwDescr)
        {
            return fwDescr.IsUaSignCrcAssigned();
        }
    }
}
