/*
 * Drives firmware updates on a device node through UpdaterCommController. It reads the device's
 * identity, mode, descriptors, shared memory and EEPROM variable map into a cached UpdaterInfo,
 * checks them, and can then erase, program and sign firmware or run a few maintenance commands.
 * Each public operation logs its steps, turns communication results (CommRetCode) into
 * UpdaterRetCode values, and returns at the first failure. ProgramFirmware uses the memory map
 * that ReadUpdaterInfo stores to pick out the vector and firmware-descriptor blocks, so that read
 * has to have run for the selected node. Programming sends data in chunks of at most 1024 bytes,
 * each with an XOR checksum, and reports progress through OnUpdateProgress.
 */
using System;

using Serilog;

using TivaCUpdater.Model;
using TivaCUpdater.FirmwareBinary;
using TivaCUpdater.Utils;
using TivaCUpdater.Updater.Model;
using TivaCUpdater.Updater.Data;
using FirmwareDescriptor = TivaCUpdater.Updater.Model.FirmwareDescriptor;
using UpdateAgentDescriptor = TivaCUpdater.Updater.Model.UpdateAgentDescriptor;
using TivaCUpdater.Communication;

namespace TivaCUpdater.Updater
{
    /// <summary>
    /// Methods run synchronously and share one comm controller and one UpdaterInfo cache, which
    /// several of them invalidate and refill, so what UpdaterInfo holds reflects the latest
    /// operation that reached each step.
    /// </summary>
    public class UpdaterController
    {
        /// <summary>
        /// SelectNode sets the NodeId on this controller. BootUpdateAgent instead passes its node
        /// ID straight to ResetDevice.
        /// </summary>
        private readonly UpdaterCommController _updCommCtrl;


        /// <summary>
        /// Raised by programFwBlock after each chunk is programmed, with an integer percentage of
        /// bytes written out of the whole image. It is invoked synchronously on the thread running
        /// ProgramFirmware and is skipped when there are no subscribers.
        /// </summary>
        public event EventHandler<UpdateProgressEventArgs> OnUpdateProgress;


        /// <summary>
        /// Replaced by a new instance in SelectNode, so anyone holding an earlier reference keeps
        /// the previous node's data.
        /// </summary>
        public UpdaterInfo UpdaterInfo { get; private set; }


        /// <summary>
        /// The comm controller is built from the main model's communication model and kept for the
        /// lifetime of this object, while UpdaterInfo starts empty.
        /// </summary>
        public UpdaterController(MainModel mainModel)
        {
            _updCommCtrl = new UpdaterCommController(mainModel.CommModel);
            this.UpdaterInfo = new UpdaterInfo();
        }

        public void SelectNode(int nodeId)
        {
            Log.Information("UpdaterController> Select node " + nodeId);
            // Replacing the whole UpdaterInfo, rather than invalidating parts of it, drops every
            // cached value of the previous node. That includes the memory map that ProgramFirmware
            // depends on.
            this.UpdaterInfo = new UpdaterInfo();
            _updCommCtrl.NodeId = nodeId;
        }


        /////////////////////////////////////////////////////////////////////////////////////
        // Read updater info methods
        /////////////////////////////////////////////////////////////////////////////////////
        public UpdaterRetCode ReadUpdaterInfo()
        {
            // Reads the full device picture in a fixed order: device ID, chip ID and memory map,
            // device type and identity object, mode, UA descriptor, FW descriptor, shared memory,
            // EEPROM map, then UA status and reason (update agent only) and reset cause flags.
            // Each item is stored in UpdaterInfo as soon as it is read, so a failure returns with
            // earlier items updated and later ones still invalid.
            Log.Information("UpdaterController> Read updater info");
            // The memory map, mode, descriptors, shared memory and EEPROM are invalidated up
            // front, so none of them keeps stale values from an earlier read if this call stops
            // partway through.
            this.UpdaterInfo.InvalidateMemMap();
            this.UpdaterInfo.InvalidateDeviceMode();
            this.UpdaterInfo.InvalidateUaDescriptor();
            this.UpdaterInfo.InvalidateFwDescriptor();
            this.UpdaterInfo.InvalidateShMem();
            this.UpdaterInfo.InvalidateEeprom();

            //Read the device ID
            CommRetCode commRetCode = _updCommCtrl.ReadDeviceId(out DeviceId devId);
            // The specific CommRetCode reaches only the log; the caller gets the generic COMM_ERR,
            // as with every other read failure in this method.
            if (commRetCode != CommRetCode.OK)
            {
                Log.Error("UpdaterController> Couldn't read device ID (" + EnumUtils.GetEnumDescription(commRetCode) + ")");
                return UpdaterRetCode.COMM_ERR;
            }
            // The device ID is logged and used only to derive the chip ID; it is not stored in
            // UpdaterInfo.
            Log.Information("UpdaterController> " + devId.ToString());

            //Read the device type and the identity object
            HwSpec.ChipId chipId = HwSpec.GetChipId(devId);
            Log.Information("UpdaterController> Chip ID: " + chipId);

            // The memory map is chosen from the chip ID, so an unsupported chip returns
            // UNKNOWN_CHIP_ID before any map is set.
            if (!HwSpec.IsSupportedChipId(chipId))
            {
                Log.Error("UpdaterController> Chip ID isn't supported");
                return UpdaterRetCode.UNKNOWN_CHIP_ID;
            }

            //Update the memory map
            this.UpdaterInfo.UpdateMemMap(chipId);
            Log.Information("UpdaterController> " + this.UpdaterInfo.MemMap.ToString());

            //Get the device type
            UpdaterRetCode retCode = getDeviceType(out uint devType);
            // getDeviceType yields only OK or COMM_ERR, and that value is passed straight back to
            // the caller.
            if (retCode != UpdaterRetCode.OK)
            {
                Log.Error("UpdaterController> Couldn't get device type");
                return retCode;
            }
            Log.Information("UpdaterController> Device type: " + IntConverter.HexUInt32String(devType));

            //Get the identity object
            retCode = getIdentityObject(out IdentityObject idObj);
            if (retCode != UpdaterRetCode.OK)
            {
                Log.Error("UpdaterController> Couldn't get identity object");
                return retCode;
            }
            Log.Information("UpdaterController> " + idObj.ToString());
            this.UpdaterInfo.UpdateIdentityObject(idObj);

            //Get the device mode
            retCode = getDeviceMode(devType, idObj, out DeviceMode devMode);
            if (retCode != UpdaterRetCode.OK)
            {
                Log.Error("UpdaterController> Couldn't get device mode");
                return retCode;
            }
            Log.Information("UpdaterController> Device mode: " + devMode);
            // This mode is handed to each of the descriptor, shared-memory and EEPROM reads that
            // follow.
            this.UpdaterInfo.UpdateDeviceMode(devMode);

            //UA descriptor
            commRetCode = _updCommCtrl.ReadUpdateAgentDescriptor(devMode, out UpdateAgentDescriptor uaDescr);
            if (commRetCode != CommRetCode.OK)
            {
                Log.Error("UpdaterController> Couldn't read the UA descriptor (" + EnumUtils.GetEnumDescription(commRetCode) + ")");
                return UpdaterRetCode.COMM_ERR;
            }
            Log.Information("UpdaterController> " + uaDescr.ToString());
            this.UpdaterInfo.UpdateUaDescriptor(uaDescr);

            // The descriptor is stored before it is checked, so UpdaterInfo still holds an invalid
            // or unsupported UA descriptor for inspection when this method returns an error.
            if (!this.UpdaterInfo.UaDescr.IsUaDescrValid())
            {
                Log.Error("UpdaterController> Invalid UA descriptor");
                return UpdaterRetCode.INVALID_UA_DESCR;
            }
            if (!this.UpdaterInfo.UaDescr.IsUaVersSupported())
            {
                Log.Error("UpdaterController> UA version (" + IntConverter.HexUInt32String(this.UpdaterInfo.UaDescr.UaVersion) + ") not supported!");
                return UpdaterRetCode.UA_VERS_NOT_SUPPORTED;
            }
            // The UA size reported by the device has to equal the size in the chip's memory map
            // exactly; any difference returns UA_SIZE_MISMATCH.
            if (this.UpdaterInfo.UaDescr.UaSize != this.UpdaterInfo.MemMap.UaSize)
            {
                Log.Error("UpdaterController> UA size (" + IntConverter.HexUInt32String(this.UpdaterInfo.UaDescr.UaSize) + ") doesn't match with the memory map (" + IntConverter.HexUInt32String(this.UpdaterInfo.MemMap.UaSize) + ")");
                return UpdaterRetCode.UA_SIZE_MISMATCH;
            }

            //FW descriptor
            commRetCode = _updCommCtrl.ReadFirmwareDescriptor(devMode, out FirmwareDescriptor fwDescr);
            if (commRetCode != CommRetCode.OK)
            {
                Log.Error("UpdaterController> Couldn't read the FW descriptor! (" + EnumUtils.GetEnumDescription(commRetCode) + ")");
                return UpdaterRetCode.COMM_ERR;
            }
            Log.Information("UpdaterController> " + fwDescr.ToString());
            this.UpdaterInfo.UpdateFwDescriptor(fwDescr);

            // An empty FW descriptor only produces a warning, and the method goes on without the
            // validity, version, address and size checks below.
            if (fwDescr.IsFwDescrEmpty())
            {
                Log.Warning("UpdaterController> FW descriptor is empty");
            }
            else
            {
                if (!this.UpdaterInfo.FwDescr.IsFwDescrValid())
                {
                    Log.Error("UpdaterController> Invalid FW descriptor");
                    return UpdaterRetCode.INVALID_FW_DESCR;
                }
                // An unsupported descriptor version returns the same INVALID_FW_DESCR code as an
                // invalid descriptor; only the log tells the two apart.
                if (!this.UpdaterInfo.FwDescr.IsFwDescrVersSupported())
                {
                    Log.Error("UpdaterController> FW descriptor version (" + IntConverter.HexUInt32String(this.UpdaterInfo.FwDescr.FwDescrVers) + ") not supported");
                    return UpdaterRetCode.INVALID_FW_DESCR;
                }
                // The start address has to match the memory map exactly, while the size only has
                // to fit. A FwSize equal to the map's FwSize passes, and one byte more returns
                // FW_SIZE_DOESNT_FIT.
                if (this.UpdaterInfo.FwDescr.FwStartAddr != this.UpdaterInfo.MemMap.FwStartAddr)
                {
                    Log.Error("UpdaterController> FW start address (" + IntConverter.HexUInt32String(this.UpdaterInfo.FwDescr.FwStartAddr) + ") doesn't match with the memory map (" + IntConverter.HexUInt32String(this.UpdaterInfo.MemMap.FwStartAddr) + ")");
                    return UpdaterRetCode.FW_START_ADDR_MISMATCH;
                }
                if (this.UpdaterInfo.FwDescr.FwSize > this.UpdaterInfo.MemMap.FwSize)
                {
                    Log.Error("UpdaterController> FW size (" + IntConverter.HexUInt32String(this.UpdaterInfo.FwDescr.FwSize) + ") doesn't fit into the memory (" + IntConverter.HexUInt32String(this.UpdaterInfo.MemMap.FwSize) + ")");
                    return UpdaterRetCode.FW_SIZE_DOESNT_FIT;
                }
            }

            //UA shared memory
            commRetCode = _updCommCtrl.ReadSharedMemory(devMode, out SharedMemory shMem);
            if (commRetCode != CommRetCode.OK)
            {
                Log.Error("UpdaterController> Couldn't read the shared memory (" + EnumUtils.GetEnumDescription(commRetCode) + ")");
                return UpdaterRetCode.COMM_ERR;
            }
            Log.Information("UpdaterController> " + shMem.ToString());
            this.UpdaterInfo.UpdateShMem(shMem);

            //EEPROM variable map
            commRetCode = _updCommCtrl.ReadEepromVarMap(devMode, out Eeprom eepromVarMap);
            if (commRetCode != CommRetCode.OK)
            {
                Log.Error("UpdaterController> Couldn't read the EEPROM var map (" + EnumUtils.GetEnumDescription(commRetCode) + ")");
                return UpdaterRetCode.COMM_ERR;
            }
            Log.Information("UpdaterController> " + eepromVarMap.ToString());
            Log.Information("UpdaterController> " + eepromVarMap.GetInfo());
            // The EEPROM map's build and configuration fields are then combined with the FW
            // descriptor's product code into a device name. That name is only logged, not stored,
            // and the lookup also runs when the FW descriptor was empty.
            this.UpdaterInfo.UpdateEeprom(eepromVarMap);

            //TivaCCommAdv device name
            Log.Information("UpdaterController> Device name: " + CalrenorDevices.GetDeviceName(fwDescr.ProductCode,
                                                                                          eepromVarMap.BuildVariant,
                                                                                          eepromVarMap.CalrenorDeviceId,
                                                                                          eepromVarMap.CalrenorConfigMode));

            //Get the UA reason and status flags
            if (devMode == DeviceMode.UpdateAgent)
            {
                // Status flags and UA reason are read only in update-agent mode. In Firmware mode,
                // UpdaterInfo's copies of both are left as they were.
                commRetCode = _updCommCtrl.ReadUpdateAgentStatusFlags(out uint uaStatusFlags);
                if (commRetCode != CommRetCode.OK)
                {
                    Log.Error("UpdaterController> Couldn't read the UA status flags (" + EnumUtils.GetEnumDescription(commRetCode) + ")");
                    return UpdaterRetCode.COMM_ERR;
                }
                UpdateAgentStatusFlags uaStatus = new UpdateAgentStatusFlags(uaStatusFlags);
                Log.Information("UpdaterController> " + uaStatus.ToString());
                this.UpdaterInfo.UpdateUaStatusFlags(uaStatus);

                // The reason read is the one step here whose failure does not stop the method.
                commRetCode = _updCommCtrl.ReadUaReason(out ushort uaReason);
                if (commRetCode != CommRetCode.OK)
                {
                    Log.Warning("UpdaterController> Couldn't read UA reason (probably not supported)");
                    // Storing UaReason(0) replaces any reason cached by an earlier read.
                    // ReadInfoFlags instead keeps the old reason when the same read fails.
                    this.UpdaterInfo.UpdateUaReason(new UaReason(0));
                }
                else
                {
                    UaReason ua = new UaReason(uaReason);
                    Log.Information("UpdaterController> " + ua.ToString());
                    this.UpdaterInfo.UpdateUaReason(ua);
                }
            }

            //Get the reset cause flags
            commRetCode = _updCommCtrl.ReadResetCauseFlags(out uint rstCauseFlags);
            if (commRetCode != CommRetCode.OK)
            {
                Log.Error("UpdaterController> Couldn't read the reset cause flags (" + EnumUtils.GetEnumDescription(commRetCode) + ")");
                return UpdaterRetCode.COMM_ERR;
            }
            // Reset cause flags are read in both modes and are the last step, so an OK return
            // means every item above was read and every check passed.
            ResetCauseFlags rstFlags = new ResetCauseFlags(rstCauseFlags);
            Log.Information("UpdaterController> " + rstFlags.ToString());
            this.UpdaterInfo.UpdateResetCauseFlags(rstFlags);
                
            return UpdaterRetCode.OK;
        }

        /// <summary>
        /// Refreshes device type, identity object and mode, the UA status flags and reason in
        /// update-agent mode, and the reset cause flags. It does not touch the memory map,
        /// descriptors, shared memory or EEPROM, and it does not re-check the chip ID.
        /// </summary>
        public UpdaterRetCode ReadInfoFlags()
        {
            Log.Information("UpdaterController> Read info flags");

            // Identity object and device mode are invalidated first, so a failure leaves them
            // invalid while every other cached item keeps its earlier value.
            this.UpdaterInfo.InvalidateDeviceMode();
            this.UpdaterInfo.InvalidateIdentityObject();
            this.UpdaterInfo.InvalidateDeviceMode();

            //Get the device type
            UpdaterRetCode retCode = getDeviceType(out uint devType);
            if (retCode != UpdaterRetCode.OK)
            {
                Log.Error("UpdaterController> Couldn't get device type");
                return retCode;
            }
            Log.Information("UpdaterController> Device type: " + IntConverter.HexUInt32String(devType));

            //Get the identity object
            retCode = getIdentityObject(out IdentityObject idObj);
            if (retCode != UpdaterRetCode.OK)
            {
                Log.Error("UpdaterController> Couldn't get identity object");
                return retCode;
            }
            Log.Information("UpdaterController> " + idObj.ToString());
            this.UpdaterInfo.UpdateIdentityObject(idObj);

            //Get the device mode
            retCode = getDeviceMode(devType, idObj, out DeviceMode devMode);
            if (retCode != UpdaterRetCode.OK)
            {
                Log.Error("UpdaterController> Couldn't get device mode");
                return retCode;
            }
            Log.Information("UpdaterController> Device mode: " + devMode);
            this.UpdaterInfo.UpdateDeviceMode(devMode);

            //Get the UA reason and status flags
            CommRetCode commRetCode;
            // Same update-agent-only branch as in ReadUpdaterInfo; a status-flag read failure
            // still returns COMM_ERR.
            if (devMode == DeviceMode.UpdateAgent)
            {
                commRetCode = _updCommCtrl.ReadUpdateAgentStatusFlags(out uint uaStatusFlags);
                if (commRetCode != CommRetCode.OK)
                {
                    Log.Error("UpdaterController> Couldn't read the UA status flags (" + EnumUtils.GetEnumDescription(commRetCode) + ")");
                    return UpdaterRetCode.COMM_ERR;
                }
                UpdateAgentStatusFlags uaStatus = new UpdateAgentStatusFlags(uaStatusFlags);
                Log.Information("UpdaterController> " + uaStatus.ToString());
                this.UpdaterInfo.UpdateUaStatusFlags(uaStatus);

                commRetCode = _updCommCtrl.ReadUaReason(out ushort uaReason);
                if (commRetCode != CommRetCode.OK)
                {
                    // Unlike ReadUpdaterInfo, a failed reason read here leaves the previously
                    // cached reason in UpdaterInfo unchanged.
                    Log.Warning("UpdaterController> Couldn't read UA reason");
                }
                else
                {
                    UaReason ua = new UaReason(uaReason);
                    Log.Information("UpdaterController> " + ua.ToString());
                    this.UpdaterInfo.UpdateUaReason(ua);
                }
            }

            //Get the reset cause flags
            commRetCode = _updCommCtrl.ReadResetCauseFlags(out uint rstCauseFlags);
            if (commRetCode != CommRetCode.OK)
            {
                Log.Error("UpdaterController> Couldn't read the reset cause flags (" + EnumUtils.GetEnumDescription(commRetCode) + ")");
                return UpdaterRetCode.COMM_ERR;
            }
            ResetCauseFlags rstFlags = new ResetCauseFlags(rstCauseFlags);
            Log.Information("UpdaterController> " + rstFlags.ToString());
            this.UpdaterInfo.UpdateResetCauseFlags(rstFlags);

            return UpdaterRetCode.OK;
        }

        /// <summary>
        /// Erases the firmware flash segments with a single command. programFwBlock reports
        /// FLASH_NOT_ERASED when programming is aborted with an invalid device state, which ties
        /// that failure to this step.
        /// </summary>
        public UpdaterRetCode EraseFirmware()
        {
            Log.Information("UpdaterController> Erase FW");

            //Erase the FW flash segment
            CommRetCode commRetCode = _updCommCtrl.EraseFirmwareFlashSegments();
            if (commRetCode != CommRetCode.OK)
            {
                Log.Error("UpdaterController> Couldn't erase FW flash segments (" + EnumUtils.GetEnumDescription(commRetCode) + ")");
                return UpdaterRetCode.ERASE_FW_FLASH_FAILED;
            }
            Log.Information("UpdaterController> Successfully erased FW flash segments");

            return UpdaterRetCode.OK;
        }



        /////////////////////////////////////////////////////////////////////////////////////
        // UA Commands
        /////////////////////////////////////////////////////////////////////////////////////
        public UpdaterRetCode GetDeviceMode(out DeviceMode devMode)
        {
            // Set to Unknown first so the out value is defined on every early return.
            devMode = DeviceMode.Unknown;

            Log.Information("UpdaterController> Get device mode");

            // Same sequence as the start of ReadInfoFlags, but it stops after the mode and returns
            // it to the caller.
            this.UpdaterInfo.InvalidateIdentityObject();
            this.UpdaterInfo.InvalidateDeviceMode();

            //Get the device type
            UpdaterRetCode retCode = getDeviceType(out uint devType);
            if (retCode != UpdaterRetCode.OK)
            {
                Log.Error("UpdaterController> Couldn't get device type");
                return retCode;
            }
            Log.Information("UpdaterController> Device type: " + IntConverter.HexUInt32String(devType));

            //Get the identity object
            retCode = getIdentityObject(out IdentityObject idObj);
            if (retCode != UpdaterRetCode.OK)
            {
                Log.Error("UpdaterController> Couldn't get identity object");
                return retCode;
            }
            Log.Information("UpdaterController> " + idObj.ToString());
            this.UpdaterInfo.UpdateIdentityObject(idObj);

            //Get the device mode
            retCode = getDeviceMode(devType, idObj, out devMode);
            if (retCode != UpdaterRetCode.OK)
            {
                Log.Error("UpdaterController> Couldn't get device mode");
                return retCode;
            }
            Log.Information("UpdaterController> Device mode: " + devMode);
            this.UpdaterInfo.UpdateDeviceMode(devMode);

            return UpdaterRetCode.OK;
        }

        /////////////////////////////////////////////////////////////////////////////////////
        // Private methods
        /////////////////////////////////////////////////////////////////////////////////////
        private UpdaterRetCode getDeviceType(out uint devType)
        {
            //Get the device type
            CommRetCode commRetCode = _updCommCtrl.ReadDeviceType(out devType);
            // Collapses every non-OK CommRetCode, including aborts and timeouts, to COMM_ERR.
            // Callers add their own log message.
            if (commRetCode != CommRetCode.OK)
            {
                return UpdaterRetCode.COMM_ERR;
            }
            else
            {
                return UpdaterRetCode.OK;
            }
        }

        /// <summary>
        /// Same mapping as getDeviceType: any communication failure becomes COMM_ERR and idObj is
        /// left as the comm call set it.
        /// </summary>
        private UpdaterRetCode getIdentityObject(out IdentityObject idObj)
        {
            //Get the identity object
            CommRetCode commRetCode = _updCommCtrl.ReadIdentityObject(out idObj);
            if (commRetCode != CommRetCode.OK)
            {
                return UpdaterRetCode.COMM_ERR;
            }
            else
            {
                return UpdaterRetCode.OK;
            }
        }

        /// <summary>
        /// Decides the mode locally from the device type and identity object already read, with no
        /// device traffic. Anything HwSpec does not recognise as the update agent becomes Firmware,
        /// and OK is returned in both cases, so DeviceMode.Unknown is never produced here.
        /// </summary>
        private UpdaterRetCode getDeviceMode(uint devType, IdentityObject idObj, out DeviceMode devMode)
        {
            if (HwSpec.IsUpdateAgent(devType, idObj))
            {
                devMode = DeviceMode.UpdateAgent;
            }
            else
            {
                devMode = DeviceMode.Firmware;
            }

            return UpdaterRetCode.OK;
        }


        /// <summary>
        /// Checks the binary's FW version against limits from the device's EEPROM map. Both reads
        /// use DeviceMode.UpdateAgent regardless of the cached mode, and UpdaterInfo is not
        /// updated. When the UA descriptor lacks the FwVersionCheck feature, OK is returned without
        /// any comparison.
        /// </summary>
        public UpdaterRetCode PreUpdateFwVersionCheck(FirmwareData binFwData)
        {
            Log.Information("UpdaterController> Pre-Update FW version check");

            //Make sure the UA supports FW version check
            DeviceMode devMode = DeviceMode.UpdateAgent;
            CommRetCode commRetCode = _updCommCtrl.ReadUpdateAgentDescriptor(devMode, out UpdateAgentDescriptor uaDescr);
            if (commRetCode != CommRetCode.OK)
            {
                Log.Error("UpdaterController> Couldn't read the UA descriptor (" + EnumUtils.GetEnumDescription(commRetCode) + ")");
                return UpdaterRetCode.COMM_ERR;
            }
            if (!uaDescr.IsUaFeatureSupported(UpdateAgentDescriptor.UaFeatureFlag.FwVersionCheck))
            {
                //UA doesn't support FW version check - skip this step
                return UpdaterRetCode.OK;
            }

            //Read the EEPROM var map
            commRetCode = _updCommCtrl.ReadEepromVarMap(devMode, out Eeprom eepromVarMap);
            if (commRetCode != CommRetCode.OK)
            {
                Log.Error("UpdaterController> Couldn't read the EEPROM var map (" + EnumUtils.GetEnumDescription(commRetCode) + ")");
                return UpdaterRetCode.COMM_ERR;
            }

            //Make sure binary FW version is compatible
            ushort minFwVers = eepromVarMap.MinFwVers == ushort.MaxValue ? (ushort)0 : eepromVarMap.MinFwVers;
            // A MinFwVers of 0xFFFF means no lower bound (0), and a MaxFwVers of 0 below means no
            // upper bound (0xFFFF); both limits are inclusive. For example, FwVersion 0x0105 with
            // MinFwVers 0x0100 and MaxFwVers 0 gives the range 0x0100..0xFFFF and passes. With
            // MinFwVers 0x0200, the same image returns FW_VERS_TOO_OLD.
            if (binFwData.FirmwareDescr.FwVersion < minFwVers)
            {
                Log.Error("UpdaterController> Binary FW version too old (FwVersion=" + IntConverter.HexUInt16String(binFwData.FirmwareDescr.FwVersion) + ", MinFwVers=" + IntConverter.HexUInt16String(minFwVers) + ")");
                return UpdaterRetCode.FW_VERS_TOO_OLD;
            }

            ushort maxFwVers = eepromVarMap.MaxFwVers == 0 ? ushort.MaxValue : eepromVarMap.MaxFwVers;
            // With MaxFwVers 0x0104, a 0x0105 image returns FW_VERS_TOO_NEW, while a MaxFwVers of
            // 0x0105 lets it pass.
            if (binFwData.FirmwareDescr.FwVersion > maxFwVers)
            {
                Log.Error("UpdaterController> Binary FW version too new (FwVersion=" + IntConverter.HexUInt16String(binFwData.FirmwareDescr.FwVersion) + ", MaxFwVers=" + IntConverter.HexUInt16String(maxFwVers) + ")");
                return UpdaterRetCode.FW_VERS_TOO_NEW;
            }

            return UpdaterRetCode.OK;
        }

        /// <summary>
        /// Programs a verified image. It rejects null or unverified data and sends the encryption
        /// IV, then programs in three phases: every block outside the vector and descriptor ranges,
        /// then the vector block, then the descriptor block. Blocks are sorted using
        /// UpdaterInfo.MemMap, so this relies on ReadUpdaterInfo having set the memory map for the
        /// selected node.
        /// </summary>
        public UpdaterRetCode ProgramFirmware(FirmwareData fwData)
        {
            Log.Information("UpdaterController> Program FW");
            if (fwData == null)
            {
                Log.Error("UpdaterController> " + EnumUtils.GetEnumDescription(UpdaterRetCode.INVALID_FILE));
                return UpdaterRetCode.INVALID_FILE;
            }
            if (!fwData.Verified)
            {
                Log.Error("UpdaterController> " + EnumUtils.GetEnumDescription(UpdaterRetCode.FW_NOT_VERIFIED));
                return UpdaterRetCode.FW_NOT_VERIFIED;
            }

            UpdaterRetCode retCode;
            //Calculate the size of the Firmware
            int totSize = 0;
            // totSize counts every block, including vectors and descriptor, so progress reaches
            // 100 only on the descriptor's last chunk. For example, blocks of 0x3000, 0x400 and
            // 0x100 bytes give a totSize of 13568.
            foreach (FirmwareBlock fwBlock in fwData.FirmwareBlockList)
            {
                totSize += (int)fwBlock.FirmwareBlockSize;
            }
            int currSize = 0;

            //Program the encryption initialization vector
            CommRetCode commRetCode = _updCommCtrl.InitFirmwareBufferEncryption(fwData.EncrInitVector);
            // The IV is sent once before any block is written; after that, each block's own
            // IsEncrypted flag goes with its dwords.
            if (commRetCode != CommRetCode.OK)
            {
                Log.Error("UpdaterController> " + EnumUtils.GetEnumDescription(UpdaterRetCode.INIT_FW_BUF_ENCR_FAILED) + " (" + EnumUtils.GetEnumDescription(commRetCode) + ")");
                return UpdaterRetCode.INIT_FW_BUF_ENCR_FAILED;
            }

            //Divide Firmware Blocks between Program Vectors, Program Descriptor And Program Data Blocks
            FirmwareBlock fwBlockVectors = new FirmwareBlock();
            // Both placeholders start as empty blocks. If no block in the list covers the vector
            // or descriptor range, the Contains checks after the loop run against these
            // placeholders and decide whether FW_VECTORS_NOT_FOUND or FW_DESCR_NOT_FOUND is
            // returned.
            FirmwareBlock fwBlockDescriptor = new FirmwareBlock();

            // Each block goes to exactly one of three places, tested in order: vector range first,
            // then descriptor range, otherwise it is programmed at once. A block covering both
            // ranges counts only as the vector block, and if several blocks cover the same range,
            // the last one in the list is kept.
            foreach (FirmwareBlock fwBlock in fwData.FirmwareBlockList)
            {
                // Get vectors
                if (fwBlock.Contains(this.UpdaterInfo.MemMap.FwVectorsAddr, this.UpdaterInfo.MemMap.FwVectorsSize))
                {
                    // Held back so the vectors are written only after every plain block has
                    // succeeded.
                    fwBlockVectors = fwBlock;
                    continue;
                }
                // Get descriptor
                if (fwBlock.Contains(this.UpdaterInfo.MemMap.FwDescrAddr, this.UpdaterInfo.MemMap.FwDescrSize))
                {
                    fwBlockDescriptor = fwBlock;
                    continue;
                }
                else
                // Programm FW block
                {
                    Log.Information("UpdaterController> Program FW block: StartAddr=" + IntConverter.HexUInt32String(fwBlock.StartAddr) + 
                                    ", Size=" + IntConverter.HexUInt32String(fwBlock.FirmwareBlockSize) +
                                    ", Encr=" + fwBlock.IsEncrypted);
                    // A failing block ends the whole update immediately. No erase or rollback is
                    // attempted, and neither the vectors nor the descriptor get written.
                    retCode = programFwBlock(fwBlock, ref currSize, totSize);
                    if (retCode != UpdaterRetCode.OK)
                    {
                        Log.Error("UpdaterController> " + EnumUtils.GetEnumDescription(retCode));
                        return retCode;
                    }
                }
            }
            // Programm vectors
            Log.Information("UpdaterController> Program FW vectors: StartAddr=" + IntConverter.HexUInt32String(fwBlockVectors.StartAddr) +
                                                              ", Size=" + IntConverter.HexUInt32String(fwBlockVectors.FirmwareBlockSize) +
                                                              ", Encr=" + fwBlockVectors.IsEncrypted);

            // Checked again because the placeholder may still be the empty block created before
            // the loop.
            if (!fwBlockVectors.Contains(this.UpdaterInfo.MemMap.FwVectorsAddr, this.UpdaterInfo.MemMap.FwVectorsSize))
            {
                Log.Error("UpdaterController> " + EnumUtils.GetEnumDescription(UpdaterRetCode.FW_VECTORS_NOT_FOUND));
                return UpdaterRetCode.FW_VECTORS_NOT_FOUND;
            }
            // currSize is passed on by ref, so the vector and descriptor chunks continue the same
            // progress count as the plain blocks.
            retCode = programFwBlock(fwBlockVectors, ref currSize, totSize);
            if (retCode != UpdaterRetCode.OK)
            {
                Log.Error("UpdaterController> " + EnumUtils.GetEnumDescription(retCode));
                return retCode;
            }
            // Programm descriptr
            Log.Information("UpdaterController> Program FW descriptor: StartAddr=" + IntConverter.HexUInt32String(fwBlockDescriptor.StartAddr) +
                                                                     ", Size=" + IntConverter.HexUInt32String(fwBlockDescriptor.FirmwareBlockSize) +
                                                                     ", Encr=" + fwBlockDescriptor.IsEncrypted);

            // The descriptor is programmed last of all, so it is written only after every other
            // block and the vectors have succeeded.
            if (!fwBlockDescriptor.Contains(this.UpdaterInfo.MemMap.FwDescrAddr, this.UpdaterInfo.MemMap.FwDescrSize))
            {
                Log.Error("UpdaterController> " + EnumUtils.GetEnumDescription(UpdaterRetCode.FW_DESCR_NOT_FOUND));
                return UpdaterRetCode.FW_DESCR_NOT_FOUND;
            }
            retCode = programFwBlock(fwBlockDescriptor, ref currSize, totSize);
            if (retCode != UpdaterRetCode.OK)
            {
                Log.Error("UpdaterController> " + EnumUtils.GetEnumDescription(retCode));
                return retCode;
            }

            Log.Information("UpdaterController> FW successfully programmed");
            return UpdaterRetCode.OK;
        }
        /// <summary>
        /// Sends one block in chunks of at most 1024 bytes. For each chunk it points the device
        /// buffer at StartAddr plus the offset, confirms the write index is 0, streams the chunk as
        /// little-endian dwords, then asks the device to program it with an XOR checksum of those
        /// dwords. For example, a 2500-byte block at 0x4000 goes out as chunks at 0x4000 (1024
        /// bytes), 0x4400 (1024) and 0x4800 (452).
        /// </summary>
        private UpdaterRetCode programFwBlock(FirmwareBlock fwBlock, ref int currSize, int totSize)
        {
            UInt32 fwBlockOffset = 0;
            // A zero-size block skips the loop entirely and returns OK without touching the device
            // or the progress count.
            while (fwBlockOffset < fwBlock.FirmwareBlockSize)
            {
                // Init fw buffer
                CommRetCode commRetCode = _updCommCtrl.InitFirmwareBuffer(fwBlock.StartAddr + fwBlockOffset);
                // Each step maps SDO abort and SDO timeout to its own codes and any other failure
                // to a generic code, so the caller can tell which step failed and how.
                if (commRetCode == CommRetCode.SDO_ABORT)
                {
                    return UpdaterRetCode.INIT_FW_BUF_SDO_ABORT;
                }
                if (commRetCode == CommRetCode.SDO_TIMEOUT)
                {
                    return UpdaterRetCode.INIT_FW_BUF_TIMEOUT;
                }
                if (commRetCode != CommRetCode.OK)
                {
                    return UpdaterRetCode.INIT_FW_BUF_FAILED;
                }

                // Check fw buffer write index is zero
                commRetCode = _updCommCtrl.ReadFirmwareBufferWriteIndex(out uint wrIdx);
                if (commRetCode == CommRetCode.SDO_ABORT)
                {
                    return UpdaterRetCode.READ_FW_BUF_WR_IDX_SDO_ABORT;
                }
                if (commRetCode == CommRetCode.SDO_TIMEOUT)
                {
                    return UpdaterRetCode.READ_FW_BUF_WR_IDX_TIMEOUT;
                }
                if (commRetCode != CommRetCode.OK)
                {
                    return UpdaterRetCode.READ_FW_BUF_WR_IDX_FAILED;
                }
                // A non-zero write index right after init means the buffer did not start empty, so
                // the chunk is not sent.
                if (wrIdx != 0) {
                    return UpdaterRetCode.INVALID_FW_BUF_WR_IDX;
                }

                // Write fw buffer
                int txLen = (int)(fwBlock.FirmwareBlockSize - fwBlockOffset);
                // 1024 bytes is 256 dwords; the last chunk takes whatever remains of the block.
                if (txLen > 1024)
                {
                    txLen = 1024;
                }
                // Bytes are packed little-endian: 0x11, 0x22, 0x33, 0x44 become the dword
                // 0x44332211. Each step reads four bytes from Data.
                for (int i = 0; i < txLen; i = i + 4)
                {
                    UInt32 dword = (UInt32)(fwBlock.Data[(int)fwBlockOffset + i + 0] << 0 |
                                            fwBlock.Data[(int)fwBlockOffset + i + 1] << 8 |
                                            fwBlock.Data[(int)fwBlockOffset + i + 2] << 16 |
                                            fwBlock.Data[(int)fwBlockOffset + i + 3] << 24);
                    // Every dword carries the block's IsEncrypted flag.
                    commRetCode = _updCommCtrl.WriteFirmwareBufferDword(dword, fwBlock.IsEncrypted);
                    if (commRetCode == CommRetCode.SDO_ABORT)
                    {
                        return UpdaterRetCode.WRITE_FW_BUF_SDO_ABORT;
                    }
                    if (commRetCode == CommRetCode.SDO_TIMEOUT)
                    {
                        return UpdaterRetCode.WRITE_FW_BUF_TIMEOUT;
                    }
                    if (commRetCode != CommRetCode.OK)
                    {
                        return UpdaterRetCode.WRITE_FW_BUF_FAILED;
                    }
                }

                // Calculate XOR checksum
                UInt32 xorChecksum = 0;
                // The checksum is recomputed from Data with the same packing and XORs every dword
                // of the chunk. For two dwords 0x44332211 and 0x00000001 the result is 0x44332210.
                for (int i = 0; i < txLen; i = i + 4)
                {
                    UInt32 dword = (UInt32)(fwBlock.Data[(int)fwBlockOffset + i + 0] << 0 |
                                            fwBlock.Data[(int)fwBlockOffset + i + 1] << 8 |
                                            fwBlock.Data[(int)fwBlockOffset + i + 2] << 16 |
                                            fwBlock.Data[(int)fwBlockOffset + i + 3] << 24);
                    xorChecksum ^= dword;
                }
                // Program the firmware buffer
                commRetCode = _updCommCtrl.ProgramFirmwareBuffer(xorChecksum);
                if (commRetCode != CommRetCode.OK)
                {
                    if (commRetCode == CommRetCode.SDO_ABORT)
                    {
                        // An abort at this step that reports an invalid device state is returned
                        // as FLASH_NOT_ERASED; any other abort gives FLASH_FW_BUF_SDO_ABORT.
                        if (_updCommCtrl.LastSdoAbort.IsInvalidDeviceState())
                        {
                            return UpdaterRetCode.FLASH_NOT_ERASED;
                        }
                        else
                        {
                            return UpdaterRetCode.FLASH_FW_BUF_SDO_ABORT;
                        }
                    }
                    if (commRetCode == CommRetCode.SDO_TIMEOUT)
                    {
                        return UpdaterRetCode.FLASH_FW_BUF_TIMEOUT;
                    }

                    return UpdaterRetCode.FLASH_FW_BUF_FAILED;
                }

                // Increment Firmware Block Offset
                fwBlockOffset += (UInt32)txLen;

                currSize += txLen;
                // Progress is an integer percentage of the whole image: 1024 of 13568 bytes gives
                // 7, and the final chunk gives 100. totSize is positive whenever this runs,
                // because a chunk exists only when some block has a non-zero size.
                int progress = 100 * currSize / totSize;
                OnUpdateProgress?.Invoke(this, new UpdateProgressEventArgs("Program Firmware", progress));
            }

            return UpdaterRetCode.OK;
        }


        /// <summary>
        /// Issues one device command with no local data. Any failure becomes SIGN_FW_ERR, and the
        /// comm code appears only in the log.
        /// </summary>
        public UpdaterRetCode SignFirmware()
        {
            Log.Information("UpdaterController> Sign FW");

            //Sign the FW
            CommRetCode commRetCode = _updCommCtrl.SignFirmware();
            if (commRetCode != CommRetCode.OK)
            {
                Log.Error("UpdaterController> " + EnumUtils.GetEnumDescription(UpdaterRetCode.SIGN_FW_ERR) + " (" + EnumUtils.GetEnumDescription(commRetCode) + ")");
                return UpdaterRetCode.SIGN_FW_ERR;
            }
            Log.Information("UpdaterController> Successfully signed the FW");

            return UpdaterRetCode.OK;
        }

        /// <summary>
        /// One device command. A failure returns CLEAR_RST_CAUSE_FLAGS_ERR, and the cached reset
        /// cause flags in UpdaterInfo are not changed either way.
        /// </summary>
        public UpdaterRetCode ClearResetCauseFlags()
        {
            Log.Information("UpdaterController> Clear reset cause flags");
                
            //Clear the reset cause flags
            CommRetCode commRetCode = _updCommCtrl.ClearResetCauseFlags();
            if (commRetCode != CommRetCode.OK)
            {
                Log.Error("UpdaterController> " + EnumUtils.GetEnumDescription(UpdaterRetCode.CLEAR_RST_CAUSE_FLAGS_ERR) + " (" + EnumUtils.GetEnumDescription(commRetCode) + ")");
                return UpdaterRetCode.CLEAR_RST_CAUSE_FLAGS_ERR;
            }
            Log.Information("UpdaterController> Successfully cleared reset cause flags");

            return UpdaterRetCode.OK;
        }

        /// <summary>
        /// Resets the given node with only the first ResetDeviceFlags option set, the one selected
        /// for booting the update agent. nodeId goes straight to the reset call, does not change
        /// the node chosen by SelectNode, and the cached UpdaterInfo is not invalidated.
        /// </summary>
        public UpdaterRetCode BootUpdateAgent(int nodeId)
        {
            Log.Information("UpdaterController> Boot UA");
                
            //Select the update agent flag
            ResetDeviceFlags rstFlags = new ResetDeviceFlags(true, false, false, false);
            //Send reset with options command
            CommRetCode commRetCode = _updCommCtrl.ResetDevice(nodeId, rstFlags);
            if (commRetCode != CommRetCode.OK)
            {
                Log.Error("UpdaterController> Failed to boot the UA (" + EnumUtils.GetEnumDescription(commRetCode) + ")");
                return UpdaterRetCode.COMM_ERR;
            }
            Log.Information("UpdaterController> Successfully sent command to boot the UA");

            return UpdaterRetCode.OK;
        }

        /// <summary>
        /// One device command. Success means only that the command was accepted, and nothing cached
        /// in UpdaterInfo is refreshed.
        /// </summary>
        public UpdaterRetCode RestoreAllDefParams()
        {
            Log.Information("UpdaterController> Restore all default paramters");

            //Send restore default parameters command
            CommRetCode commRetCode = _updCommCtrl.RestoreAllDefParams();
            if (commRetCode != CommRetCode.OK)
            {
                Log.Error("UpdaterController> Failed to restore all default parameters (" + EnumUtils.GetEnumDescription(commRetCode) + ")");
                return UpdaterRetCode.COMM_ERR;
            }
            Log.Information("UpdaterController> Successfully restored all default parameters");

            return UpdaterRetCode.OK;
        }

        /// <summary>
        /// Writes 0 to EEPROM entry 0x0001, unlocking the password first if needed. When the status
        /// is not unlocked, it reads a challenge, writes a response, and reads the status again,
        /// which then has to be unlocked or UNLOCK_PW_ERR is returned. When the device is already
        /// unlocked, the challenge exchange is skipped.
        /// </summary>
        public UpdaterRetCode EraseEepromMarker()
        {
            Log.Information("UpdaterController> Erase EEPROM marker");

            //Read the password status
            CommRetCode commRetCode = _updCommCtrl.ReadPasswordStatus(out uint pwStatus);
            if (commRetCode != CommRetCode.OK)
            {
                Log.Error("UpdaterController> Failed to read the password status (" + EnumUtils.GetEnumDescription(commRetCode) + ")");
                return UpdaterRetCode.COMM_ERR;
            }

            //If not unlocked - unlock it
            if (pwStatus != UpdaterCommController.PW_STATUS_UNLOCKED)
            {
                //Read the password challenge
                commRetCode = _updCommCtrl.ReadPasswordChallenge(out uint pwChallenge);
                if (commRetCode != CommRetCode.OK)
                {
                    Log.Error("UpdaterController> Failed to read the password challenge (" + EnumUtils.GetEnumDescription(commRetCode) + ")");
                    return UpdaterRetCode.COMM_ERR;
                }

                //Calculate the password response
                uint pwResponse = pwChallenge | 0x11110000u;

                //Write the password response
                commRetCode = _updCommCtrl.WritePasswordResponse(pwResponse);
                // The response is computed locally by OR-ing a fixed mask into the challenge. A
                // challenge of 0x00001234 gives 0x11111234.
                if (commRetCode != CommRetCode.OK)
                {
                    Log.Error("UpdaterController> Failed to write the password response (" + EnumUtils.GetEnumDescription(commRetCode) + ")");
                    return UpdaterRetCode.COMM_ERR;
                }

                //Read the password status and make sure it's unlocked
                commRetCode = _updCommCtrl.ReadPasswordStatus(out pwStatus);
                if (commRetCode != CommRetCode.OK)
                {
                    Log.Error("UpdaterController> Failed to read the password status (" + EnumUtils.GetEnumDescription(commRetCode) + ")");
                    return UpdaterRetCode.COMM_ERR;
                }
                // Only a status equal to PW_STATUS_UNLOCKED after the response counts as success.
                if (pwStatus != UpdaterCommController.PW_STATUS_UNLOCKED)
                {
                    Log.Error("UpdaterController> Password isn't unlocked");
                    return UpdaterRetCode.UNLOCK_PW_ERR;
                }
            }

            //Erase the Tiva C EEPROM marker
            commRetCode = _updCommCtrl.WriteEeprom(0x0001, 0x0000);
            // Reached only with the status unlocked. A failed write reports COMM_ERR, as do all
            // the unlock steps; only a wrong final status gives UNLOCK_PW_ERR.
            if (commRetCode != CommRetCode.OK)
            {
                Log.Error("UpdaterController> Failed to erase the EEPROM marker (" + EnumUtils.GetEnumDescription(commRetCode) + ")");
                return UpdaterRetCode.COMM_ERR;
            }
            Log.Information("UpdaterController> Successfully erased EEPROM marker");

            return UpdaterRetCode.OK;
        }
    }
}
