using System;
using System.Collections.Generic;
using TivaCUpdater.Updater.Model;

namespace TivaCUpdater.FirmwareBinary
{
	/// <summary>
	/// One parsed .behx file. GetLatestCompatibleFirmware replaces FirmwareDescr after extracting
	/// the descriptor, and VerifyFirmware sets Verified and ReadmeFilePath.
	/// </summary>
	public class FirmwareData
	{
		/// <summary>
		/// File path to .behx file
		/// </summary>
		public string				FilePath	{ get; }
		
		/// <summary>
		/// File data as 8-bit unsigned integer
		/// </summary>
		public List<byte>			FileData	{ get; }

		/// <summary>
		/// Firmware Blocks sections where the fw binary data is split by in .behx file
		/// </summary>
		public List<FirmwareBlock>	FirmwareBlockList { get; }

		/// <summary>
		/// Encryption initialization vector.
		/// </summary>
		public UInt32				EncrInitVector	{ get; }

		/// <summary>
		/// Firmware descriptors containing all relevant firmware data
		/// </summary>
		public FirmwareDescriptor	FirmwareDescr	{ get; set; }

		/// <summary>
		/// Boolean value if file was verified as .behx containing a valid firmware binary
		/// </summary>
		public bool					Verified		{ get; set; }

		/// <summary>
		/// Readme or Changelog file provided along with .behx firmware
		/// </summary>
		public string				ReadmeFilePath	{ get; set; }

		/// <summary>
		/// Sentinel values: all-ones means an undefined product code or build variant, and 0 means
		/// an unspecified build variant. GetLatestCompatibleFirmware treats both variant sentinels
		/// as undefined.
		/// </summary>
		public const UInt32	UNDEFINED_PRODUCT_CODE = UInt32.MaxValue;
		public const UInt16 UNDEFINED_BUILD_VARIANT = UInt16.MaxValue;
		public const UInt16 UNSPECIFIED_BUILD_VARIANT = 0;


		/// <summary>
		/// Empty path, data and block list, init vector 0, and a default descriptor.
		/// </summary>
		public FirmwareData() : this(string.Empty, new List<byte>(), new List<FirmwareBlock>(), 0)
		{	}

		public FirmwareData(string filePath, List<byte> fileData, List<FirmwareBlock> firmwareBlockList, UInt32 encrInitVector)
		{
			FilePath = filePath;
			FileData = fileData;
			FirmwareBlockList = firmwareBlockList;
			EncrInitVector = encrInitVector;
			FirmwareDescr = new FirmwareDescriptor();
			Verified = false;
			ReadmeFilePath = string.Empty;
		}

		/// <summary>
		/// True for any variant except the two sentinels; for example, 1 is valid.
		/// </summary>
		public static bool IsValidBuildVariant(ushort buildVariant)
		{
			return (buildVariant != UNSPECIFIED_BUILD_VARIANT && buildVariant != UNDEFINED_BUILD_VARIANT);
		}
	}
}
