using System;
using System.Collections.Generic;
using TivaCUpdater.Utils;

namespace TivaCUpdater.FirmwareBinary
{
	/// <summary>
	/// Turns Intel HEX text, extended with an init-vector record and encryption start/end records,
	/// into contiguous firmware blocks.
	/// </summary>
	public static class EnhancedIntelHexDataParser
	{
		#region Enumerations

		public enum RetCode
		{
			OK,
			GEN_ERR,
			MALFORMED_HEX_BIN,
			INVALID_CHECKSUM,
			INVALID_EOF_RECORD_TYPE,
			INVALID_EXT_ADDR,
			INVALID_DATA_SIZE,
			INVALID_ENCR_INIT_VECTOR,
			INVALID_SOE_RECORD_TYPE,
			INVALID_EOE_RECORD_TYPE,
		}

		public enum RecordType
		{
			DATA = 0,
			EOF = 1,
			EXTSEGADDR = 2,
			STARTSEGADDR = 3,
			EXTADDR = 4,
			/// <summary>
			/// Record types 0x80 to 0x82 are additions beyond standard Intel HEX.
			/// </summary>
			ENCR_IV = 0x80,
			ENCR_START = 0x81,
			ENCR_END = 0x82
		}

		#endregion

		#region Structs

		struct HexLine
		{
			public char startChar;
			public byte byteCount;
			public UInt16 addrL;
			public RecordType recType;
			public List<byte> data;
			public byte checksum;
		}

		#endregion

		#region Constants

		const Char START_CHAR = ':';

		#endregion

		#region Public functions

		public static RetCode ParseData(List<byte> fileData, out List<FirmwareBlock> fwBlockList, out UInt32 encrInitVector)
		{
			fwBlockList = new List<FirmwareBlock>();
			encrInitVector = 0;
			bool isEncrypted = false;

			// get all hex lines
			RetCode retCode = getHexLines(fileData, out List<HexLine> fileBinLines);
			if (retCode != RetCode.OK)
				return retCode;

			// prepare firmware locations
			FirmwareBlock fwBlock = new FirmwareBlock();
			UInt32 nextLoc = 0;
			UInt16 extAddr = 0;

			foreach (var fileLine in fileBinLines)
			{
				switch (fileLine.recType)
				{
					// data record. store blocks of linear data as chunks
					case RecordType.DATA:
					{
						// Full address = upper 16 bits from the last EXTADDR record plus the
						// 16-bit line address. For example, extAddr 0x0001 and addrL 0x2000 give
						// 0x00012000.
						UInt32 currentLoc = (UInt32)(extAddr << 16) + fileLine.addrL;

						// check if data continues the current firmware block
						if (currentLoc == nextLoc && fwBlock.IsEncrypted == isEncrypted)
						{
							// and add data to block
							for (int i = 0; i < fileLine.byteCount; i++)
								fwBlock.Data.Add(fileLine.data[i]);
						}
						else
						{
							// save firmware block and start a new one
							if (fwBlock.FirmwareBlockSize != 0)
								addFirmwareBlockToList(fwBlock, ref fwBlockList);

							// A new block starts on an address gap or a change of encryption
							// state, so one block never mixes encrypted and plain data.
							fwBlock = new FirmwareBlock(currentLoc, fileLine.data, isEncrypted);
						}

						// set next location for when we can assume data is continuous
						nextLoc = (UInt32)(extAddr << 16) + fileLine.addrL + fileLine.byteCount;

						break;
					}
					// end of file
					case RecordType.EOF:
						// always the last line; the last firmware block is saved after the loop
						break;

					// extended address. defines upper 16 address bits in a 32-bit address.
					case RecordType.EXTADDR:
						// Big-endian. getHexLines guarantees exactly 2 data bytes.
						extAddr = (UInt16)((fileLine.data[0] << 8) + fileLine.data[1]);
						break;

					// initialization vector
					case RecordType.ENCR_IV:
						// Little-endian, unlike EXTADDR. For example, bytes 78 56 34 12 give
						// 0x12345678. The 4-byte length is guaranteed by getHexLines.
						encrInitVector = (UInt32)((fileLine.data[3] << 24) + (fileLine.data[2] << 16) + (fileLine.data[1] << 8) + fileLine.data[0]);
						break;

					// encryption start
					case RecordType.ENCR_START:
						isEncrypted = true;
						break;

					// encryption end
					case RecordType.ENCR_END:
						isEncrypted = false;
						break;

					// ignored record types. extended segment address and start segment address.
					case RecordType.EXTSEGADDR:
					case RecordType.STARTSEGADDR:
						break;
				}
			}

			// save the last firmware block, whether or not an EOF record ends the data
			if (fwBlock.FirmwareBlockSize != 0)
				addFirmwareBlockToList(fwBlock, ref fwBlockList);

			return RetCode.OK;
		}

		#endregion

		#region Private functions

		private static RetCode getHexLines(List<byte> fileData, out List<HexLine> hexLines)
		{
			hexLines = new List<HexLine>();
			try
			{
				int offset = 0;
				// Only one init-vector record is allowed per file.
				bool initVectorFlag = false;
				while (offset < fileData.Count)
				{
					// initialize Hex line struct
					HexLine line = new HexLine();
					line.data = new List<byte>();

					// get next hex line
					if (!getHexLine(fileData, ref offset, ref line))
						return RetCode.MALFORMED_HEX_BIN;

					// verify checksum
					if (!verifyChecksum(ref line))
						return RetCode.INVALID_CHECKSUM;

					// check end of file consistency
					if (line.recType == RecordType.EOF)
					{
						if (line.byteCount != 0 || line.addrL != 0)
							return RetCode.INVALID_EOF_RECORD_TYPE;
					}
					// check extended address consistency
					else if (line.recType == RecordType.EXTADDR)
					{
						if (line.byteCount != 2 || line.addrL != 0)
							return RetCode.INVALID_EXT_ADDR;
					}
					// check data consistency
					else if (line.recType == RecordType.DATA)
					{
						// Data records must carry 1 to 32 bytes.
						if (line.byteCount == 0 || line.byteCount > 32)
							return RetCode.INVALID_DATA_SIZE;
					}
					// check initialization vector consistency
					else if (line.recType == RecordType.ENCR_IV)
					{
						if (line.byteCount != 4 || line.addrL != 0 || initVectorFlag)
							return RetCode.INVALID_ENCR_INIT_VECTOR;
						else
							initVectorFlag = true;
					}
					// check start-of-encryption consistency
					else if (line.recType == RecordType.ENCR_START)
					{
						if (line.byteCount != 0 || line.addrL != 0)
							return RetCode.INVALID_SOE_RECORD_TYPE;
					}
					// check end-of-encryption consistency
					else if (line.recType == RecordType.ENCR_END)
					{
						if (line.byteCount != 0 || line.addrL != 0)
							return RetCode.INVALID_EOE_RECORD_TYPE;
					}
					hexLines.Add(line);

					// done after end of file
					if (line.recType == RecordType.EOF)
						break;
				}
			}
			catch (Exception)
			{
				// Any exception maps to GEN_ERR, including reading past the end of a truncated
				// line. This also covers input ending in newlines without an EOF record, where the
				// newline skip runs off the end.
				return RetCode.GEN_ERR;
			}

			return RetCode.OK;
		}

		private static void addFirmwareBlockToList(FirmwareBlock firmwareBlock, ref List<FirmwareBlock> firmwareBlockList)
		{
			// ENCRYPT: encrypted data must have a 4-byte alignment on write-operations
			// pad the block with zeros up to a 4-byte boundary
			UInt32 remainder = firmwareBlock.FirmwareBlockSize % 4;
			if (remainder != 0)
			{
				for(; remainder < 4; remainder++)
					firmwareBlock.Data.Add(0);
			}

			firmwareBlockList.Add(firmwareBlock);
		}

		private static bool getHexLine(List<byte> fileData, ref int offset, ref HexLine line)
		{
			// skip return and newline
			while (fileData[offset] == '\n' || fileData[offset] == '\r')
				offset++;

			// Layout is ':' then 2 chars of count, 4 of address, 2 of type, 2 per data byte and 2
			// of checksum, read at offsets 1, 3, 7 and 9. A 16-byte record spans 9 + 32 + 2 = 43
			// chars.
			line.startChar = (char)fileData[offset];
			if (line.startChar != START_CHAR)
				return false;

			// get byte count
			byte[] hexChars = new byte[4];
			fileData.CopyTo(offset + 1, hexChars, 0, 2);
			if (!AsciiToHexConverter.Convert2AsciiBytesToByte(hexChars, ref line.byteCount))
				return false;

			// get address
			fileData.CopyTo(offset + 3, hexChars, 0, 4);
			if (!AsciiToHexConverter.Convert4AsciiBytesToUInt16(hexChars, ref line.addrL))
				return false;

			// get record type
			byte recType = 0;
			fileData.CopyTo(offset + 7, hexChars, 0, 2);
			if (!AsciiToHexConverter.Convert2AsciiBytesToByte(hexChars, ref recType))
				return false;
			line.recType = (RecordType)recType;

			// get data
			byte data;
			for (int i = 0; i < line.byteCount; i++)
			{
				data = 0;
				fileData.CopyTo(offset + 9 + 2 * i, hexChars, 0, 2);
				if (!AsciiToHexConverter.Convert2AsciiBytesToByte(hexChars, ref data))
					return false;
				line.data.Add(data);
			}

			// get checksum
			fileData.CopyTo(offset + 9 + 2 * line.byteCount, hexChars, 0, 2);
			if (!AsciiToHexConverter.Convert2AsciiBytesToByte(hexChars, ref line.checksum))
				return false;

			offset += 9 + 2 * line.byteCount + 2;

			return true;
		}

		private static bool verifyChecksum(ref HexLine line)
		{
			// The checksum is the two's complement of the low byte of the sum of all fields. For
			// example, 02 00 00 04 00 01 sums to 7, giving 0xF9. UInt16 wraparound does not change
			// the low byte.
			UInt16 sum = line.byteCount;
			sum += (UInt16)(line.addrL & 0xFF);
			sum += (UInt16)(line.addrL >> 8);
			sum += (UInt16)line.recType;
			for (int i = 0; i < line.byteCount; i++)
				sum += line.data[i];

			sum = (UInt16)((0x100 - sum) & 0xFF);

			return sum == line.checksum;
		}

		#endregion
	}
}
