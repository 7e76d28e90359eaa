using Serilog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using TivaCUpdater.Updater.Model;

namespace TivaCUpdater.FirmwareBinary
{
	/// <summary>
	/// Picks and checks firmware images (*.behx) from the firmware folder beside the executable.
	/// </summary>
	public static class FirmwareController
	{
		/// <summary>
		/// Get latest .behx firmware binaries in the firmware directory compatible with the input parameters
		/// (products code, build variant). This device information may optionally be undefined/unspecified.
		/// In this case the latest available file will be returned if possible. Note that the behavior differs
		/// depending in what parameter is undefined. Product code is only optional when a single .behx file is
		/// located in the directory. Build variant refers to different variants of the same device, for example
		/// they may include enhanced features. Undefined and unspecified build variants may only be returned
		/// if they are the only single file available.
		/// Firmware is compatible if:
		/// - ProductCode in FW Descriptor matches device's ProductCode
		/// - BuildVariant in FW Descriptor matches device's BuildVariant
		/// - Of the compatible firmware binaries the one with highest FW version is returned.
		/// </summary>
		/// <param name="productCode">product identification number, may be left UNDEFINED by the device.</param>
		/// <param name="buildVariant">specific features ID, may be left UNDEFINED by the device.</param>
		/// <param name="memMap">flash memory map of the device</param>
		/// <param name="latestFwData">latest firmware binary data.</param>
		/// <returns>result with returned data</returns>
		public static FirmwareRetCode GetLatestCompatibleFirmware(UInt32 productCode, ushort buildVariant, FlashMemMap memMap, out FirmwareData latestFwData)
		{
			latestFwData = null;

			Log.Information("FirmwareController> Get latest compatible firmware binary: ProductCode=" + Utils.IntConverter.HexUInt32String(productCode) + ", BuildVariant=" + Utils.IntConverter.HexUInt16String(buildVariant));

			// create firmware directory if it doesn't exist
			string fwDir = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), FwDirectory);
			if (!Directory.Exists(fwDir))
				Directory.CreateDirectory(fwDir);

			List<FirmwareData> compatibleFirmware = new List<FirmwareData>();
			// The search includes subfolders. Every .behx file counts toward the single-file rule
			// below, even files that later fail to parse.
			string[] firmwareFiles = Directory.GetFiles(fwDir, FwSearchPattern, SearchOption.AllDirectories);

			// NOTE: an undefined device may only be updated if a single firmware binary is available
			bool productCodeUndefined = (productCode == FirmwareData.UNDEFINED_PRODUCT_CODE);
			// An undefined product code is allowed only with at most one file. With zero files,
			// the search continues and ends in FILE_NOT_FOUND.
			if (productCodeUndefined)
			{
				Log.Warning("FirmwareController> Product code is undefined");
				if(firmwareFiles.Length > 1)
				{
					Log.Error("FirmwareController> An undefined device may only be updated if only a single firmware binary is available");
					return FirmwareRetCode.UPDATE_NOT_PERMITTED;
				}
			}

			// Both 0 (unspecified) and 0xFFFF (undefined) count here and are held to the same
			// single-file rule.
			bool buildVariantUndefined = (buildVariant == FirmwareData.UNDEFINED_BUILD_VARIANT || buildVariant == FirmwareData.UNSPECIFIED_BUILD_VARIANT);
			if(buildVariantUndefined)
			{
				Log.Warning("FirmwareController> Build variant is undefined/unspecified");
				if (firmwareFiles.Length > 1)
				{
					Log.Error("FirmwareController> An undefined device may only be updated if only a single firmware binary is available");
					return FirmwareRetCode.UPDATE_NOT_PERMITTED;
				}
			}

			// parse algorithm with modular checks on fail
			foreach (var firmwareFile in firmwareFiles)
			{
				Log.Information("FirmwareController> Parse firmware binary: " + Path.GetFileName(firmwareFile));
				FirmwareParser.FwParserRetCode fpRetCode = FirmwareParser.ParseFile(firmwareFile, out FirmwareData firmwareData);
				if (fpRetCode != FirmwareParser.FwParserRetCode.OK)
				{
					Log.Error("FirmwareController> " + Utils.EnumUtils.GetEnumDescription(fpRetCode));
					continue;
				}

				// The descriptor is read using the device's memory map, so an image with a
				// different layout fails here and is skipped.
				fpRetCode = FirmwareParser.ExtractFirmwareDescriptor(firmwareData.FirmwareBlockList, memMap, out FirmwareDescriptor firmwareDesc);
				if (fpRetCode != FirmwareParser.FwParserRetCode.OK)
				{
					Log.Error("FirmwareController> " + Utils.EnumUtils.GetEnumDescription(fpRetCode));
					continue;
				}

				if (productCode == firmwareDesc.ProductCode || productCodeUndefined)
				{
					// When either value is undefined, the build variant isn't compared and the
					// only file is accepted, logged as unverifiable.
					if(productCodeUndefined || buildVariantUndefined)
					{
						firmwareData.FirmwareDescr = firmwareDesc;
						compatibleFirmware.Add(firmwareData);

						Log.Warning("FirmwareController> Firmware binary compatibility can't be verified: FwVersion=" + Utils.StringHelper.GetFwVersionString(firmwareData.FirmwareDescr.FwVersion, Updater.Data.CalrenorDevices.GetVersionVariant(productCode, buildVariant)) +
								 ", BuildTimestamp=" + Utils.StringHelper.GetTimestampString(firmwareData.FirmwareDescr.BuildTimestamp));
					}
					else if (buildVariant == firmwareDesc.BuildVariant)
					{
						firmwareData.FirmwareDescr = firmwareDesc;
						compatibleFirmware.Add(firmwareData);

						Log.Information("FirmwareController> Firmware binary is compatible: FwVersion=" + Utils.StringHelper.GetFwVersionString(firmwareData.FirmwareDescr.FwVersion, Updater.Data.CalrenorDevices.GetVersionVariant(productCode, buildVariant)) +
								 ", BuildTimestamp=" + Utils.StringHelper.GetTimestampString(firmwareData.FirmwareDescr.BuildTimestamp));
					}
					else
					{
						Log.Information("FirmwareController> Firmware binary isn't compatible b/c of the BuildVariant");
					}
				}
				else
				{
					Log.Information("FirmwareController> Firmware binary isn't compatible b/c of the ProductCode");
				}
			}

			// search for latest firmware
			foreach (var firmwareData in compatibleFirmware)
			{
				// Highest FwVersion wins, and ties go to the later BuildTimestamp. A full tie
				// keeps the file that GetFiles returned first.
				if (latestFwData == null)
				{
					latestFwData = firmwareData;
				}	
				else if (latestFwData.FirmwareDescr.FwVersion < firmwareData.FirmwareDescr.FwVersion)
				{
					latestFwData = firmwareData;
				}	
				else if (latestFwData.FirmwareDescr.FwVersion == firmwareData.FirmwareDescr.FwVersion && latestFwData.FirmwareDescr.BuildTimestamp < firmwareData.FirmwareDescr.BuildTimestamp)
				{
					latestFwData = firmwareData;
				}
			}

			// no compatible files were found
			if(latestFwData == null)
			{
				Log.Error("FirmwareController> Couldn't find a compatible firmware binary");
				return FirmwareRetCode.FILE_NOT_FOUND;
			}
			else
			{
				Log.Information("FirmwareController> Latest firmware binary: " + Path.GetFileName(latestFwData.FilePath));
				return FirmwareRetCode.OK;
			}
		}

		public static FirmwareRetCode VerifyFirmware(FirmwareData fwData, FlashMemMap memMap)
		{
			Log.Information("FirmwareController> Verify firmware binary " + Path.GetFileName(fwData.FilePath));

			// Cleared first so that every early return leaves the image unverified.
			fwData.Verified = false;
			bool fwVectorsFound = false;
			bool fwDescrFound = false;

			// FW vector table and descriptor must be specified in firmware binary
			for (int i = 0; i < fwData.FirmwareBlockList.Count && (!fwVectorsFound || !fwDescrFound); i++)
			{
				if (fwData.FirmwareBlockList[i].Contains(memMap.FwVectorsAddr, memMap.FwVectorsSize))
					fwVectorsFound = true;
				if (fwData.FirmwareBlockList[i].Contains(memMap.FwDescrAddr, memMap.FwDescrSize))
					fwDescrFound = true;
			}

			// vector table wasn't provided by behx file. error
			if (!fwVectorsFound)
			{
				Log.Error("FirmwareController> " + Utils.EnumUtils.GetEnumDescription(FirmwareRetCode.FW_VECTORS_NOT_FOUND));
				return FirmwareRetCode.FW_VECTORS_NOT_FOUND;
			}
				
			// descriptor wasn't provided by behx file. error
			if (!fwDescrFound)
			{
				Log.Error("FirmwareController> " + Utils.EnumUtils.GetEnumDescription(FirmwareRetCode.FW_DESCR_NOT_FOUND));
				return FirmwareRetCode.FW_DESCR_NOT_FOUND;
			}

			// fw range check
			if (!FirmwareParser.IsFirmwareInValidRange(fwData.FirmwareBlockList, memMap))
			{
				Log.Error("FirmwareController> " + Utils.EnumUtils.GetEnumDescription(FirmwareRetCode.INVALID_FW_RANGE));
				return FirmwareRetCode.INVALID_FW_RANGE;
			}
				
			// validate firmware descriptor
			FirmwareParser.FwParserRetCode fpRetCode = FirmwareParser.ValidateFirmwareDescriptor(fwData.FirmwareDescr, memMap);
			if (fpRetCode != FirmwareParser.FwParserRetCode.OK)
			{
				Log.Error("FirmwareController> " + Utils.EnumUtils.GetEnumDescription(fpRetCode));
				return FirmwareRetCode.INVALID_FW_DESCR;
			}

			// firmware CRC must not be signed yet
			if(FirmwareParser.IsUaSignCrcAssigned(fwData.FirmwareDescr))
			{
				Log.Error("FirmwareController> " + Utils.EnumUtils.GetEnumDescription(FirmwareRetCode.INVALID_FW_DESCR) + " (firmware CRC is already signed)");
				return FirmwareRetCode.INVALID_FW_DESCR;
			}	

			Log.Information("FirmwareController> " + fwData.FirmwareDescr.ToString());

			// mark as verified
			fwData.Verified = true;
			Log.Information("FirmwareController> Firmware successfully verified");

			// find readme or changelog next to the firmware binary
			string fwDirectory = Path.GetDirectoryName(fwData.FilePath);
			string readmeFile = Path.Combine(fwDirectory, Help.HelpManager.ReadmeFile);
			if (File.Exists(readmeFile))
			{
				fwData.ReadmeFilePath = readmeFile;
				Log.Information("FirmwareController> '" + Help.HelpManager.ReadmeFile + "' is available");
			}
			else
			{
				readmeFile = Path.Combine(fwDirectory, Help.HelpManager.ReadmeFileAlternate);
				if (File.Exists(readmeFile))
				{
					fwData.ReadmeFilePath = readmeFile;
					Log.Information("FirmwareController> '" + Help.HelpManager.ReadmeFileAlternate + "' is available");
				}
			}
				
			return FirmwareRetCode.OK;
		}

		private const string FwDirectory = "firmware";
		private const string FwSearchPattern = "*.behx";
	}
}
