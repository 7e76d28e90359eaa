using VelbeFen.Communication;
using System;
using System.Collections.Generic;
using System.Linq;
using TivaCUpdater.Updater;
using static TivaCUpdater.Updater.Data.HwSpec;

namespace TivaCUpdater.Communication
{
    /// <summary>
    /// Updater-specific object access on top of CommController. Each operation has two overloads:
    /// the short one forwards the NodeId property, the long one takes the node explicitly. Every
    /// method returns the transport result code, and data arrives only through out parameters.
    /// </summary>
    public class UpdaterCommController : CommController
    {
        /// <summary>
        /// Default timeout passed to SdoRead and SdoWrite. The password, raw EEPROM and
        /// restore-defaults calls pass DEFAULT_SDO_TIMEOUT (100) instead, so they fail much sooner
        /// on a slow device.
        /// </summary>
        private const int DEF_UPD_SDO_TIMEOUT = 2000;
        /// <summary>
        /// Command words written to the device. The device must recognise each value exactly, so
        /// never change them on this side alone.
        /// </summary>
        private const uint RESTORE_DEF_PARAMS_CMD = 0x64616F6C;
        private const uint ERASE_FW_FLASH_SEGMENTS = 0xFFFFFFFF;
        private const uint MASS_ERASE_FLASH_MEMORY = 0x1636CD94;
        private const uint MASS_ERASE_EEPROM_MEMORY = 0xA8142129;

        /// <summary>
        /// Only matches a status of exactly 1. The status doc comments treat any nonzero value as
        /// unlocked.
        /// </summary>
        public const uint PW_STATUS_UNLOCKED = 1;

        /// <summary>
        /// Null until assigned. The short overloads pass it through unchanged, and ResetDevice
        /// rejects null.
        /// </summary>
        public int? NodeId
        { get; set; }

        public UpdaterCommController(CommModel commModel) : base(commModel)
        {
            // Starts unassigned, so a caller must set NodeId or use the overloads that take a node
            // ID.
            NodeId = null;
        }

        /// <summary>
        /// Read device type register
        /// </summary>
        /// <param name="devType">Headword from the device type register</param>
        /// <returns>Result code (NOT VALUE!) 0 on OK</returns>
        public CommRetCode ReadDeviceType(out uint devType)
        {
            return ReadDeviceType(NodeId, out devType);
        }

        /// <summary>
        /// Read device type register
        /// </summary>
        /// <param name="nodeId">Node ID, 0 - all devices, 1-127 specific node</param>
        /// <param name="devType">Headword from the device type register</param>
        /// <returns>Result code (NOT VALUE!) 0 on OK</returns>
        public CommRetCode ReadDeviceType(int? nodeId, out uint devType)
        {
            return SdoRead(nodeId, ObjIdx.DevType, 0, out devType, DEF_UPD_SDO_TIMEOUT);
        }

        /// <summary>
        /// Restore all default parameters on ACCS
        /// </summary>
        /// <returns>Result code (NOT VALUE!) 0 on OK</returns>
        public CommRetCode RestoreAllDefParams()
        {
            return RestoreAllDefParams(NodeId);
        }

        /// <summary>
        /// Restore all default parameters on ACCS
        /// </summary>
        /// <param name="nodeId">Node ID, 0 - all devices, 1-127 specific node</param>
        /// <returns>Result code (NOT VALUE!) 0 on OK</returns>
        public CommRetCode RestoreAllDefParams(int? nodeId)
        {
            // Sub-index 1 of the restore object, with the short default timeout.
            return SdoWrite(nodeId, ObjIdx.RestoreDefParams, 1, RESTORE_DEF_PARAMS_CMD, DEFAULT_SDO_TIMEOUT);
        }

        /// <summary>
        /// Read whole identify object
        /// </summary>
        /// <param name="idObj">Identify object</param>
        /// <returns>Result code (NOT VALUE!) 0 on OK</returns>
        public CommRetCode ReadIdentityObject(out TivaCUpdater.Updater.Model.IdentityObject idObj)
        {
            return ReadIdentityObject(NodeId, out idObj);
        }

        /// <summary>
        /// Read whole identify object
        /// </summary>
        /// <param name="nodeId">Node ID 0 - all devices, 1-127 specific node</param>
        /// <param name="idObj">Identify object</param>
        /// <returns>Result code (NOT VALUE!) 0 on OK</returns>
        public CommRetCode ReadIdentityObject(int? nodeId, out TivaCUpdater.Updater.Model.IdentityObject idObj)
        {
            // On any failed read, idObj stays this default-constructed object, never null. A
            // failure can only be told apart by the return code.
            idObj = new TivaCUpdater.Updater.Model.IdentityObject();

            CommRetCode code;

            // Vendor ID
            uint vendorId;
            // Sub-indices 1 to 4 are read in order. The first failure returns at once and discards
            // the values already read.
            code = SdoRead(nodeId, ObjIdx.IdObj, 1, out vendorId, DEF_UPD_SDO_TIMEOUT);
            if (code != CommRetCode.OK)
                return code;

            // Product Code
            uint prodCode;
            code = SdoRead(nodeId, ObjIdx.IdObj, 2, out prodCode, DEF_UPD_SDO_TIMEOUT);
            if (code != CommRetCode.OK)
                return code;

            // Revision
            uint revision;
            code = SdoRead(nodeId, ObjIdx.IdObj, 3, out revision, DEF_UPD_SDO_TIMEOUT);
            if (code != CommRetCode.OK)
                return code;

            // Serial
            uint serialNo;
            code = SdoRead(nodeId, ObjIdx.IdObj, 4, out serialNo, DEF_UPD_SDO_TIMEOUT);
            if (code != CommRetCode.OK)
                return code;

            idObj = new TivaCUpdater.Updater.Model.IdentityObject(vendorId, prodCode, revision, serialNo);
            return CommRetCode.OK;
        }

        /// <summary>
        /// Write directly into EEPROM (Bootloader only)
        /// </summary>
        /// <param name="addr">Address in EEPROM</param>
        /// <param name="data">Data to write</param>
        /// <returns>Result code (NOT VALUE!) 0 on OK</returns>
        public CommRetCode WriteEeprom(ushort addr, ushort data)
        {
            return WriteEeprom(NodeId, addr, data);
        }

        /// <summary>
        /// Write directly into EEPROM (Bootloader only)
        /// </summary>
        /// <param name="nodeId">Node ID 0 - all devices, 1-127 specific node</param>
        /// <param name="addr">Address in EEPROM</param>
        /// <param name="data">Data to write</param>
        /// <returns>Result code (NOT VALUE!) 0 on OK</returns>
        public CommRetCode WriteEeprom(int? nodeId, ushort addr, ushort data)
        {
            // The address goes to sub-index 2 before the data goes to sub-index 1. Swapping the
            // two would write the data with whatever address the device last held. If the address
            // write fails, no data is sent.
            CommRetCode code = SdoWrite(nodeId, ObjIdx.EepromRawAcc, 2, addr, DEFAULT_SDO_TIMEOUT);
            if (code != CommRetCode.OK)
                return code;

            return SdoWrite(nodeId, ObjIdx.EepromRawAcc, 1, data, DEFAULT_SDO_TIMEOUT);
        }

        /// <summary>
        /// Read password challenge from device
        /// </summary>
        /// <param name="challenge">Password challenge</param>
        /// <returns>Result code (NOT VALUE!) 0 on OK</returns>
        public CommRetCode ReadPasswordChallenge(out uint challenge)
        {
            return ReadPasswordChallenge(NodeId, out challenge);
        }

        /// <summary>
        /// Read password challenge from device
        /// </summary>
        /// <param name="nodeId">Node ID 0 - all devices, 1-127 specific node</param>
        /// <param name="challenge">Password challenge</param>
        /// <returns>Result code (NOT VALUE!) 0 on OK</returns>
        public CommRetCode ReadPasswordChallenge(int? nodeId, out uint challenge)
        {
            // Challenge and response share the password object and sub-index 1. Reading returns
            // the challenge, and writing submits the response.
            return SdoRead(nodeId, ObjIdx.Password, 1, out challenge, DEFAULT_SDO_TIMEOUT);
        }

        /// <summary>
        /// Write password response to device
        /// </summary>
        /// <param name="response">Response to current challenge</param>
        /// <returns>Result code (NOT VALUE!) 0 on OK</returns>
        public CommRetCode WritePasswordResponse(uint response)
        {
            return WritePasswordResponse(NodeId, response);
        }

        /// <summary>
        /// Write password response to device
        /// </summary>
        /// <param name="nodeId">Node ID 0 - all devices, 1-127 specific node</param>
        /// <param name="response">Response to current challenge</param>
        /// <returns>Result code (NOT VALUE!) 0 on OK</returns>
        public CommRetCode WritePasswordResponse(int? nodeId, uint response)
        {
            // The response must answer the challenge most recently read from the same node.
            return SdoWrite(nodeId, ObjIdx.Password, 1, response, DEFAULT_SDO_TIMEOUT);
        }

        /// <summary>
        /// Read password status
        /// </summary>
        /// <param name="status">Password status - 0: locked, <> 0: unlocked</param>
        /// <returns>Result code (NOT VALUE!) 0 on OK</returns>
        public CommRetCode ReadPasswordStatus(out uint status)
        {
            return ReadPasswordStatus(NodeId, out status);
        }

        /// <summary>
        /// Read password status
        /// </summary>
        /// <param name="nodeId">Node ID 0 - all devices, 1-127 specific node</param>
        /// <param name="status">Password status - 0: locked, <> 0: unlocked</param>
        /// <returns>Result code (NOT VALUE!) 0 on OK</returns>
        public CommRetCode ReadPasswordStatus(int? nodeId, out uint status)
        {
            // Sub-index 2 of the password object holds the lock status, separate from the
            // challenge and response.
            return SdoRead(nodeId, ObjIdx.Password, 2, out status, DEFAULT_SDO_TIMEOUT);
        }

        /// <summary>
        /// Read update agent descriptor
        /// </summary>
        /// <param name="devMode">Update agent or Firmware</param>
        /// <param name="uaDescr">Update agent descriptor</param>
        /// <returns>Result code (NOT VALUE!) 0 on OK</returns>
        public CommRetCode ReadUpdateAgentDescriptor(DeviceMode devMode, out TivaCUpdater.Updater.Model.UpdateAgentDescriptor uaDescr)
        {
            return ReadUpdateAgentDescriptor(NodeId, devMode, out uaDescr);
        }

        /// <summary>
        /// Read update agent descriptor
        /// </summary>
        /// <param name="nodeId">Node ID 0 - all devices, 1-127 specific node</param>
        /// <param name="devMode">Update agent or Firmware</param>
        /// <param name="uaDescr">Update agent descriptor</param>
        /// <returns>Result code (NOT VALUE!) 0 on OK</returns>
        public CommRetCode ReadUpdateAgentDescriptor(int? nodeId, DeviceMode devMode, out TivaCUpdater.Updater.Model.UpdateAgentDescriptor uaDescr)
        {
            // On failure or an unknown mode, uaDescr stays this default object.
            uaDescr = new TivaCUpdater.Updater.Model.UpdateAgentDescriptor();

            CommRetCode code;
            ObjIdx sdoIdx;
            // Both modes fill exactly eight 32-bit entries, whichever object they come from.
            uint[] arrUl = new uint[TivaCUpdater.Updater.Model.UpdateAgentDescriptor.UaDescrU32Items];

            if (devMode == DeviceMode.UpdateAgent)
            {
                sdoIdx = ObjIdx.UaDescr_ua;

                // SubIndex 0 (Longest SubIndex): Number of entries
                byte numOfEntries;
                code = SdoRead(nodeId, sdoIdx, 0, out numOfEntries, DEF_UPD_SDO_TIMEOUT);
                if (code != CommRetCode.OK)
                    return code;

                // Any count other than 8 is treated as an unexpected layout, and nothing else is
                // read.
                if (numOfEntries != TivaCUpdater.Updater.Model.UpdateAgentDescriptor.UaDescrU32Items)
                    return CommRetCode.APP_ERR;

                for (int i = 0; i < TivaCUpdater.Updater.Model.UpdateAgentDescriptor.UaDescrU32Items; ++i)
                {
                    code = SdoRead(nodeId, sdoIdx, i + 1, out arrUl[i], DEF_UPD_SDO_TIMEOUT);
                    if (code != CommRetCode.OK)
                        return code;
                }
            }
            else if (devMode == DeviceMode.Firmware)
            {
                sdoIdx = ObjIdx.UaDescr_fw;

                // SubIndex 0 (Longest SubIndex): Number of entries
                byte numOfEntries;
                code = SdoRead(nodeId, sdoIdx, 0, out numOfEntries, DEF_UPD_SDO_TIMEOUT);
                if (code != CommRetCode.OK)
                    return code;

                // In firmware mode the object exposes only an index/value pair, so exactly 2
                // entries are expected.
                if (numOfEntries != 2)
                    return CommRetCode.APP_ERR;

                // First: write sub index 1 to 0
                code = SdoWrite(nodeId, sdoIdx, 1, (ushort)0, DEF_UPD_SDO_TIMEOUT);
                if (code != CommRetCode.OK)
                    return code;

                // Read struct content (8 entries)
                for (int i = 0; i < TivaCUpdater.Updater.Model.UpdateAgentDescriptor.UaDescrU32Items; ++i)
                {
                    // Sub-index 2 is read eight times, and each result is stored as the next
                    // entry. This only works if the device advances the index after every read.
                    code = SdoRead(nodeId, sdoIdx, 2, out arrUl[i], DEF_UPD_SDO_TIMEOUT);
                    if (code != CommRetCode.OK)
                        return code;
                }

                // Finally: write sub index 1 to 0
                code = SdoWrite(nodeId, sdoIdx, 1, (ushort)0, DEF_UPD_SDO_TIMEOUT);
                if (code != CommRetCode.OK)
                    return code;
            }
            else
            {
                // Only UpdateAgent and Firmware are handled. Any other mode performs no bus
                // access.
                return CommRetCode.INVALID_PARAM;
            }

            uaDescr = new TivaCUpdater.Updater.Model.UpdateAgentDescriptor(arrUl);
            return CommRetCode.OK;
        }

        /// <summary>
        /// Read firmware descriptor
        /// </summary>
        /// <param name="devMode">Update agent or Firmware</param>
        /// <param name="fwDescr">Firmware descriptor</param>
        /// <returns>Result code (NOT VALUE!) 0 on OK</returns>
        public CommRetCode ReadFirmwareDescriptor(DeviceMode devMode, out TivaCUpdater.Updater.Model.FirmwareDescriptor fwDescr)
        {
            return ReadFirmwareDescriptor(NodeId, devMode, out fwDescr);
        }

        /// <summary>
        /// Read firmware descriptor
        /// </summary>
        /// <param name="nodeId">Node ID 0 - all devices, 1-127 specific node</param>
        /// <param name="devMode">Update agent or Firmware</param>
        /// <param name="fwDescr">Firmware descriptor</param>
        /// <returns>Result code (NOT VALUE!) 0 on OK</returns>
        public CommRetCode ReadFirmwareDescriptor(int? nodeId, DeviceMode devMode, out TivaCUpdater.Updater.Model.FirmwareDescriptor fwDescr)
        {
            // On failure or an unknown mode, fwDescr stays this default object.
            fwDescr = new TivaCUpdater.Updater.Model.FirmwareDescriptor();

            CommRetCode code;
            ObjIdx sdoIdx;
            // The firmware descriptor has twelve 32-bit entries in both modes.
            uint[] arrUl = new uint[TivaCUpdater.Updater.Model.FirmwareDescriptor.FwDescrU32Items];

            if (devMode == DeviceMode.UpdateAgent)
            {
                sdoIdx = ObjIdx.FwDescr_ua;

                // SubIndex 0 (Longest SubIndex): Number of entries
                byte numOfEntries;
                code = SdoRead(nodeId, sdoIdx, 0, out numOfEntries, DEF_UPD_SDO_TIMEOUT);
                if (code != CommRetCode.OK)
                    return code;

                // Any count other than 12 is rejected before any entry is read.
                if (numOfEntries != TivaCUpdater.Updater.Model.FirmwareDescriptor.FwDescrU32Items)
                    return CommRetCode.APP_ERR;

                for (int i = 0; i < TivaCUpdater.Updater.Model.FirmwareDescriptor.FwDescrU32Items; ++i)
                {
                    code = SdoRead(nodeId, sdoIdx, i + 1, out arrUl[i], DEF_UPD_SDO_TIMEOUT);
                    if (code != CommRetCode.OK)
                        return code;
                }
            }
            else if (devMode == DeviceMode.Firmware)
            {
                sdoIdx = ObjIdx.FwDescr_fw;

                // SubIndex 0 (Longest SubIndex): Number of entries
                byte numOfEntries;
                code = SdoRead(nodeId, sdoIdx, 0, out numOfEntries, DEF_UPD_SDO_TIMEOUT);
                if (code != CommRetCode.OK)
                    return code;

                // Same index/value pair layout as the firmware-mode update agent descriptor.
                if (numOfEntries != 2)
                    return CommRetCode.APP_ERR;

                // First: write sub index 1 to 0
                code = SdoWrite(nodeId, sdoIdx, 1, (ushort)0, DEF_UPD_SDO_TIMEOUT);
                if (code != CommRetCode.OK)
                    return code;

                // Read struct content (12 entries)
                for (int i = 0; i < TivaCUpdater.Updater.Model.FirmwareDescriptor.FwDescrU32Items; ++i)
                {
                    // Twelve successive reads of sub-index 2, again relying on the device
                    // advancing the index after each one.
                    code = SdoRead(nodeId, sdoIdx, 2, out arrUl[i], DEF_UPD_SDO_TIMEOUT);
                    if (code != CommRetCode.OK)
                        return code;
                }

                // Finally: write sub index 1 to 0
                code = SdoWrite(nodeId, sdoIdx, 1, (ushort)0, DEF_UPD_SDO_TIMEOUT);
                if (code != CommRetCode.OK)
                    return code;
            }
            else
            {
                return CommRetCode.INVALID_PARAM;
            }

            fwDescr = new TivaCUpdater.Updater.Model.FirmwareDescriptor(arrUl);
            return CommRetCode.OK;
        }

        /// <summary>
        /// Read shared memory
        /// </summary>
        /// <param name="devMode">Update agent or Firmware</param>
        /// <param name="shMem">Shared memory</param>
        /// <returns>Result code (NOT VALUE!) 0 on OK</returns>
        public CommRetCode ReadSharedMemory(DeviceMode devMode, out TivaCUpdater.Updater.Model.SharedMemory shMem)
        {
            return ReadSharedMemory(NodeId, devMode, out shMem);
        }

        /// <summary>
        /// Read shared memory
        /// </summary>
        /// <param name="nodeId">Node ID 0 - all devices, 1-127 specific node</param>
        /// <param name="devMode">Update agent or Firmware</param>
        /// <param name="shMem">Shared memory</param>
        /// <returns>Result code (NOT VALUE!) 0 on OK</returns>
        public CommRetCode ReadSharedMemory(int? nodeId, DeviceMode devMode, out TivaCUpdater.Updater.Model.SharedMemory shMem)
        {
            // On failure or an unknown mode, shMem stays this default object.
            shMem = new TivaCUpdater.Updater.Model.SharedMemory();

            CommRetCode code;

            if (devMode == DeviceMode.UpdateAgent)
            {
                // SubIndex 0 (Longest SubIndex): Number of entries
                byte numOfEntries;
                code = SdoRead(nodeId, ObjIdx.ShMem_ua, 0, out numOfEntries, DEF_UPD_SDO_TIMEOUT);
                if (code != CommRetCode.OK)
                    return code;

                // 14 entries: shMemMarker (sub 1), reserved0 (sub 2) and twelve 16-bit values (subs
                // 3 to 14).
                if (numOfEntries != shMem.ShMemItems)
                    return CommRetCode.APP_ERR;

                uint shMemMarker;
                code = SdoRead(nodeId, ObjIdx.ShMem_ua, 1, out shMemMarker, DEF_UPD_SDO_TIMEOUT);
                if (code != CommRetCode.OK)
                    return code;

                uint reserved0;
                code = SdoRead(nodeId, ObjIdx.ShMem_ua, 2, out reserved0, DEF_UPD_SDO_TIMEOUT);
                if (code != CommRetCode.OK)
                    return code;

                ushort[] arrUs = new ushort[12];
                for (int i = 0; i < 12; ++i)
                {
                    // Offset by 3 because sub-indices 1 and 2 hold the two 32-bit fields.
                    code = SdoRead(nodeId, ObjIdx.ShMem_ua, i + 3, out arrUs[i], DEF_UPD_SDO_TIMEOUT);
                    if (code != CommRetCode.OK)
                        return code;
                }

                shMem = new TivaCUpdater.Updater.Model.SharedMemory(shMemMarker, reserved0,
                   arrUs[0], arrUs[1], arrUs[2], arrUs[3], arrUs[4], arrUs[5],
                   arrUs[6], arrUs[7], arrUs[8], arrUs[9], arrUs[10], arrUs[11]);
            }
            else if (devMode == DeviceMode.Firmware)
            {
                // SubIndex 0 (Longest SubIndex): Number of entries
                byte numOfEntries;
                code = SdoRead(nodeId, ObjIdx.ShMem_fw, 0, out numOfEntries, DEF_UPD_SDO_TIMEOUT);
                if (code != CommRetCode.OK)
                    return code;

                // This check accepts more than two entries, unlike the other firmware-mode
                // readers. Sub-indices 3 and 4 are written by WriteSharedMemoryUaNodeId and
                // WriteSharedMemoryUaBaudrate.
                if (numOfEntries < 2)
                    return CommRetCode.APP_ERR;

                // First: write sub index 1 to 0
                code = SdoWrite(nodeId, ObjIdx.ShMem_fw, 1, (ushort)0, DEF_UPD_SDO_TIMEOUT);
                if (code != CommRetCode.OK)
                    return code;

                // Read struct content (2 32-Bit + 12 16-Bit = 16 word16 entries)
                ushort[] arrUs = new ushort[16];
                for (int i = 0; i < 16; ++i)
                {
                    code = SdoRead(nodeId, ObjIdx.ShMem_fw, 2, out arrUs[i], DEF_UPD_SDO_TIMEOUT);
                    if (code != CommRetCode.OK)
                        return code;
                }

                // Finally: write sub index 1 to 0
                code = SdoWrite(nodeId, ObjIdx.ShMem_fw, 1, (ushort)0, DEF_UPD_SDO_TIMEOUT);
                if (code != CommRetCode.OK)
                    return code;

                // The low word comes first. For example, arrUs[0] = 0x1234 and arrUs[1] = 0x0001
                // give shMemMarker = 0x00011234.
                uint shMemMarker = (uint)arrUs[1] << 16 | arrUs[0];
                uint reserved0 = (uint)arrUs[3] << 16 | arrUs[2];
                shMem = new TivaCUpdater.Updater.Model.SharedMemory(shMemMarker, reserved0,
                    arrUs[4], arrUs[5], arrUs[6], arrUs[7], arrUs[8], arrUs[9],
                    arrUs[10], arrUs[11], arrUs[12], arrUs[13], arrUs[14], arrUs[15]);
            }
            else
            {
                return CommRetCode.INVALID_PARAM;
            }

            return CommRetCode.OK;
        }

        /// <summary>
        /// Write shared memory: new node id
        /// </summary>
        /// <param name="uaNodeId">New node ID</param>
        /// <returns>Result code (NOT VALUE!) 0 on OK</returns>
        public CommRetCode WriteSharedMemoryUaNodeId(ushort uaNodeId)
        {
            return WriteSharedMemoryUaNodeId(NodeId, uaNodeId);
        }

        /// <summary>
        /// Write shared memory: new node id
        /// </summary>
        /// <param name="nodeId">Node ID 0 - all devices, 1-127 specific node</param>
        /// <param name="uaNodeId">New node ID</param>
        /// <returns>Result code (NOT VALUE!) 0 on OK</returns>
        public CommRetCode WriteSharedMemoryUaNodeId(int? nodeId, ushort uaNodeId)
        {
            // Always targets the firmware-mode shared memory object at sub-index 3, whatever mode
            // was used for reading. There is no update agent variant.
            return SdoWrite(nodeId, ObjIdx.ShMem_fw, 3, uaNodeId, DEF_UPD_SDO_TIMEOUT);
        }

        /// <summary>
        /// Write shared memory: new UA baudrate
        /// </summary>
        /// <param name="uaBaudrate">New baudrate</param>
        /// <returns>Result code (NOT VALUE!) 0 on OK</returns>
        public CommRetCode WriteSharedMemoryUaBaudrate(ushort uaBaudrate)
        {
            return WriteSharedMemoryUaBaudrate(NodeId, uaBaudrate);
        }

        /// <summary>
        /// Write shared memory: new UA baudrate
        /// </summary>
        /// <param name="nodeId">Node ID 0 - all devices, 1-127 specific node</param>
        /// <param name="uaBaudrate">New baudrate</param>
        /// <returns>Result code (NOT VALUE!) 0 on OK</returns>
        public CommRetCode WriteSharedMemoryUaBaudrate(int? nodeId, ushort uaBaudrate)
        {
            // Sub-index 4 of the same firmware-mode object. The new baudrate is passed as a raw
            // 16-bit value.
            return SdoWrite(nodeId, ObjIdx.ShMem_fw, 4, uaBaudrate, DEF_UPD_SDO_TIMEOUT);
        }

        /// <summary>
        /// Read eeprom variable map
        /// </summary>
        /// <param name="devMode">Update agent or Firmware</param>
        /// <param name="eeprom">EEPROM struct</param>
        /// <returns>Result code (NOT VALUE!) 0 on OK</returns>
        public CommRetCode ReadEepromVarMap(DeviceMode devMode, out TivaCUpdater.Updater.Model.Eeprom eeprom)
        {
            return ReadEepromVarMap(NodeId, devMode, out eeprom);
        }

        /// <summary>
        /// Read eeprom variable map
        /// </summary>
        /// <param name="nodeId">Node ID 0 - all devices, 1-127 specific node</param>
        /// <param name="devMode">Update agent or Firmware</param>
        /// <param name="eeprom">EEPROM struct</param>
        /// <returns>Result code (NOT VALUE!) 0 on OK</returns>
        public CommRetCode ReadEepromVarMap(int? nodeId, DeviceMode devMode, out TivaCUpdater.Updater.Model.Eeprom eeprom)
        {
            // On failure, eeprom stays this fresh object, which may already hold some values set
            // before the error.
            eeprom = new TivaCUpdater.Updater.Model.Eeprom();

            CommRetCode code;

            if (devMode == DeviceMode.UpdateAgent)
            {
                // SubIndex 0 (Longest SubIndex): Number of entries
                byte numOfEntries;
                code = SdoRead(nodeId, ObjIdx.Eeprom_ua, 0, out numOfEntries, DEF_UPD_SDO_TIMEOUT);
                if (code != CommRetCode.OK)
                    return code;

                // The device must report 64 entries. The loop count, however, comes from
                // eeprom.Values.Count, not from this number.
                if (numOfEntries != eeprom.EepromItems)
                    return CommRetCode.APP_ERR;

                // The loop bound is the model's value count, so sub-indices 1 to Values.Count are
                // read.
                for (int i = 0; i < eeprom.Values.Count; ++i)
                {
                    ushort val;
                    code = SdoRead(nodeId, ObjIdx.Eeprom_ua, i + 1, out val, DEF_UPD_SDO_TIMEOUT);
                    if (code != CommRetCode.OK)
                        return code;

                    // A false result from SetValue aborts the whole read with APP_ERR.
                    if (!eeprom.SetValue(val, i))
                        return CommRetCode.APP_ERR;
                }
            }
            else if (devMode == DeviceMode.Firmware)
            {
                // SubIndex 0 (Longest SubIndex): Number of entries
                byte numOfEntries;
                code = SdoRead(nodeId, ObjIdx.Eeprom_fw, 0, out numOfEntries, DEF_UPD_SDO_TIMEOUT);
                if (code != CommRetCode.OK)
                    return code;

                if (numOfEntries != 2)
                    return CommRetCode.APP_ERR;

                // First: write sub index 1 to 0
                code = SdoWrite(nodeId, ObjIdx.Eeprom_fw, 1, (ushort)0, DEF_UPD_SDO_TIMEOUT);
                if (code != CommRetCode.OK)
                    return code;

                // Successive reads of sub-index 2 fill the map in order, relying on the device
                // advancing the index after each read.
                for (int i = 0; i < eeprom.Values.Count; ++i)
                {
                    ushort val;
                    code = SdoRead(nodeId, ObjIdx.Eeprom_fw, 2, out val, DEF_UPD_SDO_TIMEOUT);
                    if (code != CommRetCode.OK)
                        return code;

                    if (!eeprom.SetValue(val, i))
                        return CommRetCode.APP_ERR;
                }

                // Finally: write sub index 1 to 0
                code = SdoWrite(nodeId, ObjIdx.Eeprom_fw, 1, (ushort)0, DEF_UPD_SDO_TIMEOUT);
                if (code != CommRetCode.OK)
                    return code;
            }
            else
            {
                return CommRetCode.INVALID_PARAM;
            }

            return CommRetCode.OK;
        }

        /// <summary>
        /// Read device id
        /// </summary>
        /// <param name="devId">Device ID</param>
        /// <returns>Result code (NOT VALUE!) 0 on OK</returns>
        public CommRetCode ReadDeviceId(out TivaCUpdater.Updater.Model.DeviceId devId)
        {
            return ReadDeviceId(NodeId, out devId);
        }

        /// <summary>
        /// Read device id
        /// </summary>
        /// <param name="nodeId">Node ID 0 - all devices, 1-127 specific node</param>
        /// <param name="devId">Device ID</param>
        /// <returns>Result code (NOT VALUE!) 0 on OK</returns>
        public CommRetCode ReadDeviceId(int? nodeId, out TivaCUpdater.Updater.Model.DeviceId devId)
        {
            // Unlike the other readers, failure leaves devId null rather than a default object.
            devId = null;

            CommRetCode code;
            uint deviceIdLo;
            code = SdoRead(nodeId, ObjIdx.DevId, 1, out deviceIdLo, DEF_UPD_SDO_TIMEOUT);
            if (code != CommRetCode.OK)
                return code;

            uint deviceIdHi;
            code = SdoRead(nodeId, ObjIdx.DevId, 2, out deviceIdHi, DEF_UPD_SDO_TIMEOUT);
            if (code != CommRetCode.OK)
                return code;

            // Sub-index 1 supplies the low half and sub-index 2 the high half.
            devId = new TivaCUpdater.Updater.Model.DeviceId(deviceIdLo, deviceIdHi);
            return code;
        }

        /// <summary>
        /// Read device firmware flash
        /// </summary>
        /// <param name="addr">Address of read start, must be 32-Bit-Word aligned</param>
        /// <param name="byteLen">Number of bytes, must be multiple of 4</param>
        /// <param name="data">List of data, empty if fails</param>
        /// <param name="offset">Offset percent for progress indicator</param>
        /// <param name="totSize">Total size for progress indicator</param>
        /// <returns>Result code (NOT VALUE!) 0 on OK</returns>
        public CommRetCode ReadFirmwareFlash(uint addr, int byteLen, out List<byte> data, int offset, int totSize)
        {
            return ReadFirmwareFlash(NodeId, addr, byteLen, out data, offset, totSize);
        }

        /// <summary>
        /// Read device firmware flash
        /// </summary>
        /// <param name="nodeId">Node ID 0 - all devices, 1-127 specific node</param>
        /// <param name="addr">Address of read start, must be 32-Bit-Word aligned</param>
        /// <param name="byteLen">Number of bytes, must be multiple of 4</param>
        /// <param name="data">List of data, empty if fails</param>
        /// <returns>Result code (NOT VALUE!) 0 on OK</returns>
        public CommRetCode ReadFirmwareFlash(int? nodeId, uint addr, int byteLen, out List<byte> data, int offset, int totSize)
        {
            data = new List<byte>();

            // Sets the start address. Each following read of ReadFwFlash returns the next 32-bit
            // word.
            CommRetCode code = SdoWrite(nodeId, ObjIdx.InitRdFwFlash, 0, addr, DEF_UPD_SDO_TIMEOUT);
            if (code != CommRetCode.OK)
                return code;
            // Steps by whole words, so a byteLen that is not a multiple of 4 rounds up. For
            // example, byteLen 6 reads 2 words and returns 8 bytes.
            for (int i = 0; i < byteLen; i += 4)
            {
                var val = 0u;
                code = SdoRead(nodeId, ObjIdx.ReadFwFlash, 0, out val, DEF_UPD_SDO_TIMEOUT);
                if (code != CommRetCode.OK)
                    break;

                // Bytes are unpacked least significant first. For example, 0x44332211 yields 0x11,
                // 0x22, 0x33, 0x44.
                data.Add((byte)(val & 0xFF));
                data.Add((byte)((val >> 8) & 0xFF));
                data.Add((byte)((val >> 16) & 0xFF));
                data.Add((byte)((val >> 24) & 0xFF));
            }

            // If error, don't return incomplete list!
            if (code != CommRetCode.OK)
                data = new List<byte>();

            return code;
        }


        /// <summary>
        /// All three erase variants write to the same object. Only the command word selects what is
        /// erased.
        /// </summary>
        private CommRetCode eraseMemory(int? nodeId, uint cmd)
        {
            return SdoWrite(nodeId, ObjIdx.EraseMem, 0, cmd, DEF_UPD_SDO_TIMEOUT);
        }

        /// <summary>
        /// Erases flash memory except Bootloader area
        /// </summary>
        /// <returns>Result code (NOT VALUE!) 0 on OK</returns>
        public CommRetCode EraseFirmwareFlashSegments()
        {
            return EraseFirmwareFlashSegments(NodeId);
        }

        /// <summary>
        /// Erases flash memory except Bootloader area
        /// </summary>
        /// <param name="nodeId">Node ID 0 - all devices, 1-127 specific node</param>
        /// <returns>Result code (NOT VALUE!) 0 on OK</returns>
        public CommRetCode EraseFirmwareFlashSegments(int? nodeId)
        {
            // Per the doc comment, the bootloader area is kept. The mass erase variants below do
            // not make that claim.
            return eraseMemory(nodeId, ERASE_FW_FLASH_SEGMENTS);
        }

        /// <summary>
        /// Erases total flash memory
        /// </summary>
        /// <returns>Result code (NOT VALUE!) 0 on OK</returns>
        public CommRetCode MassEraseFlashMemory()
        {
            return MassEraseFlashMemory(NodeId);
        }

        /// <summary>
        /// Erases total flash memory
        /// </summary>
        /// <param name="nodeId">Node ID 0 - all devices, 1-127 specific node</param>
        /// <returns>Result code (NOT VALUE!) 0 on OK</returns>
        public CommRetCode MassEraseFlashMemory(int? nodeId)
        {
            return eraseMemory(nodeId, MASS_ERASE_FLASH_MEMORY);
        }

        /// <summary>
        /// Erases total EEPROM
        /// </summary>
        /// <returns>Result code (NOT VALUE!) 0 on OK</returns>
        public CommRetCode MassEraseEepromMemory()
        {
            return MassEraseEepromMemory(NodeId);
        }

        /// <summary>
        /// Erases total EEPROM
        /// </summary>
        /// <param name="nodeId">Node ID 0 - all devices, 1-127 specific node</param>
        /// <returns>Result code (NOT VALUE!) 0 on OK</returns>
        public CommRetCode MassEraseEepromMemory(int? nodeId)
        {
            return eraseMemory(nodeId, MASS_ERASE_EEPROM_MEMORY);
        }

        /// <summary>
        /// Initialize firmware download
        /// </summary>
        /// <param name="startAddr">Memory offset to begin with</param>
        /// <returns>Result code (NOT VALUE!) 0 on OK</returns>
        public CommRetCode InitFirmwareBuffer(uint startAddr)
        {
            return InitFirmwareBuffer(NodeId, startAddr);
        }

        /// <summary>
        /// Initialize firmware download
        /// </summary>
        /// <param name="nodeId">Node ID 0 - all devices, 1-127 specific node</param>
        /// <param name="startAddr">Memory offset to begin with</param>
        /// <returns>Result code (NOT VALUE!) 0 on OK</returns>
        public CommRetCode InitFirmwareBuffer(int? nodeId, uint startAddr)
        {
            // Start address for the following WriteFirmwareBufferDword calls. Per the doc comment,
            // the device advances the write position after each dword.
            return SdoWrite(nodeId, ObjIdx.InitFwBuf, 0, startAddr, DEF_UPD_SDO_TIMEOUT);
        }

        /// <summary>
        /// Initialize encrypted firmware download
        /// </summary>
        /// <param name="initVector">Init vector (first IV for encryption of firmware block, must match IV of signature of firmware block)</param>
        /// <returns>Result code (NOT VALUE!) 0 on OK</returns>
        public CommRetCode InitFirmwareBufferEncryption(uint initVector)
        {
            return InitFirmwareBufferEncryption(NodeId, initVector);
        }

        /// <summary>
        /// Initialize encrypted firmware download
        /// </summary>
        /// <param name="nodeId">Node ID 0 - all devices, 1-127 specific node</param>
        /// <param name="initVector">Init vector (first IV for encryption of firmware block, must match IV of signature of firmware block)</param>
        /// <returns>Result code (NOT VALUE!) 0 on OK</returns>
        public CommRetCode InitFirmwareBufferEncryption(int? nodeId, uint initVector)
        {
            // The IV must match the one used when the firmware block was signed, as the parameter
            // doc states.
            return SdoWrite(nodeId, ObjIdx.InitFwBufEncr, 0, initVector, DEF_UPD_SDO_TIMEOUT);
        }

        /// <summary>
        /// Read firmware buffer write index
        /// </summary>
        /// <param name="wrIndex">Index in firmware buffer (write position)</param>
        /// <returns>Result code (NOT VALUE!) 0 on OK</returns>
        public CommRetCode ReadFirmwareBufferWriteIndex(out uint wrIndex)
        {
            return ReadFirmwareBufferWriteIndex(NodeId, out wrIndex);
        }

        /// <summary>
        /// Read firmware buffer write index
        /// </summary>
        /// <param name="nodeId">Node ID 0 - all devices, 1-127 specific node</param>
        /// <param name="wrIndex">Index in firmware buffer (write position)</param>
        /// <returns>Result code (NOT VALUE!) 0 on OK</returns>
        public CommRetCode ReadFirmwareBufferWriteIndex(int? nodeId, out uint wrIndex)
        {
            return SdoRead(nodeId, ObjIdx.ReadFwBufWrIdx, 0, out wrIndex, DEF_UPD_SDO_TIMEOUT);
        }

        /// <summary>
        /// Write dword into firmware buffer
        /// </summary>
        /// <param name="dataDword">Dword to write (auto-increment)</param>
        /// <param name="encrypted">Signals encrypted data</param>
        /// <returns>Result code (NOT VALUE!) 0 on OK</returns>
        public CommRetCode WriteFirmwareBufferDword(uint dataDword, bool encrypted)
        {
            return WriteFirmwareBufferDword(NodeId, dataDword, encrypted);
        }

        /// <summary>
        /// Write dword into firmware buffer
        /// </summary>
        /// <param name="nodeId">Node ID 0 - all devices, 1-127 specific node</param>
        /// <param name="dataDword">Dword to write (auto-increment)</param>
        /// <param name="encrypted">Signals encrypted data</param>
        /// <returns>Result code (NOT VALUE!) 0 on OK</returns>
        public CommRetCode WriteFirmwareBufferDword(int? nodeId, uint dataDword, bool encrypted)
        {
            // Encrypted and plain data go to separate objects. Both use sub-index 0 and the same
            // timeout.
            ObjIdx idx = encrypted ? ObjIdx.WriteFwBufEncrypted : ObjIdx.WriteFwBuf;
            return SdoWrite(nodeId, idx, 0, dataDword, DEF_UPD_SDO_TIMEOUT);
        }

        /// <summary>
        /// Write checksum of dwords previously transferred to firmware buffer and program them into flash
        /// </summary>
        /// <param name="xorChecksum">XOR of all written data words to firmware buffer</param>
        /// <returns>Result code (NOT VALUE!) 0 on OK</returns>
        public CommRetCode ProgramFirmwareBuffer(uint xorChecksum)
        {
            return ProgramFirmwareBuffer(NodeId, xorChecksum);
        }

        /// <summary>
        /// Write checksum of dwords previously transferred to firmware buffer and program them into flash
        /// </summary>
        /// <param name="nodeId">Node ID 0 - all devices, 1-127 specific node</param>
        /// <param name="xorChecksum">XOR of all written data words to firmware buffer</param>
        /// <returns>Result code (NOT VALUE!) 0 on OK</returns>
        public CommRetCode ProgramFirmwareBuffer(int? nodeId, uint xorChecksum)
        {
            // The checksum is the XOR of every dword written to the buffer before this call. For
            // example, words 0x00000001 and 0x00000003 give 0x00000002.
            return SdoWrite(nodeId, ObjIdx.FlashFwBuf, 0, xorChecksum, DEF_UPD_SDO_TIMEOUT);
        }

        // --------------------------------------------------------------------
        // Check device, read info
        // --------------------------------------------------------------------
        
        /// <summary>
        /// Read update agent status flags
        /// </summary>
        /// <param name="flags">Status flags</param>
        /// <returns>Result code (NOT VALUE!), 0 on OK</returns>
        public CommRetCode ReadUpdateAgentStatusFlags(out uint flags)
        {
            return ReadUpdateAgentStatusFlags(NodeId, out flags);
        }

        /// <summary>
        /// Read update agent status flags
        /// </summary>
        /// <param name="nodeId">Node ID (0: all, 1-127: specific)</param>
        /// <param name="flags">Status flags</param>
        /// <returns>Result code (NOT VALUE!), 0 on OK</returns>
        public CommRetCode ReadUpdateAgentStatusFlags(int? nodeId, out uint flags)
        {
            return SdoRead(nodeId, ObjIdx.UaStatusFlags, 0, out flags, DEF_UPD_SDO_TIMEOUT);
        }

        /// <summary>
        /// Read reset cause flags
        /// </summary>
        /// <param name="flags">Flags</param>
        /// <returns>Result code (NOT VALUE!), 0 on OK</returns>
        public CommRetCode ReadResetCauseFlags(out uint flags)
        {
            return ReadResetCauseFlags(NodeId, out flags);
        }

        /// <summary>
        /// Read reset cause flags
        /// </summary>
        /// <param name="nodeId">Node ID (0: all, 1-127: specific)</param>
        /// <param name="flags">Flags</param>
        /// <returns>Result code (NOT VALUE!), 0 on OK</returns>
        public CommRetCode ReadResetCauseFlags(int? nodeId, out uint flags)
        {
            return SdoRead(nodeId, ObjIdx.ResetCauseFlags, 0, out flags, DEF_UPD_SDO_TIMEOUT);
        }

        /// <summary>
        /// Clear reset cause flags
        /// </summary>
        /// <returns>Result code (NOT VALUE!), 0 on OK</returns>
        public CommRetCode ClearResetCauseFlags()
        {
            return ClearResetCauseFlags(NodeId);
        }

        /// <summary>
        /// Clear reset cause flags
        /// </summary>
        /// <param name="nodeId">Node ID (0: all, 1-127: specific)</param>
        /// <returns>Result code (NOT VALUE!), 0 on OK</returns>
        public CommRetCode ClearResetCauseFlags(int? nodeId)
        {
            // Writing 0 to the flags object clears it. No mask is sent, so all flags are cleared
            // together.
            return SdoWrite(nodeId, ObjIdx.ResetCauseFlags, 0, 0u, DEF_UPD_SDO_TIMEOUT);
        }

        /// <summary>
        /// Read update agent reason for last reset
        /// </summary>
        /// <param name="flags">Reason</param>
        /// <returns>Result code (NOT VALUE!), 0 on OK</returns>
        public CommRetCode ReadUaReason(out ushort flags)
        {
            return ReadUaReason(NodeId, out flags);
        }

        /// <summary>
        /// Read update agent reason for last reset
        /// </summary>
        /// <param name="nodeId">Node ID (0: all, 1-127: specific)</param>
        /// <param name="flags">Reason</param>
        /// <returns>Result code (NOT VALUE!), 0 on OK</returns>
        public CommRetCode ReadUaReason(int? nodeId, out ushort flags)
        {
            return SdoRead(nodeId, ObjIdx.UaReason, 0, out flags, DEF_UPD_SDO_TIMEOUT);
        }

        // --------------------------------------------------------------------
        // Sign firmware
        // --------------------------------------------------------------------

        /// <summary>
        /// Sign firmware in firmware buffer in EEPROM
        /// </summary>
        /// <returns>Result code (NOT VALUE!), 0 on OK</returns>
        public CommRetCode SignFirmware()
        {
            return SignFirmware(NodeId);
        }

        /// <summary>
        /// Sign firmware in firmware buffer in EEPROM
        /// </summary>
        /// <param name="nodeId">Node ID (0: all, 1-127: specific)</param>
        /// <returns>Result code (NOT VALUE!), 0 on OK</returns>
        public CommRetCode SignFirmware(int? nodeId)
        {
            // The written value 0 only triggers signing and carries no data.
            return SdoWrite(nodeId, ObjIdx.SignFw, 0, 0u, DEF_UPD_SDO_TIMEOUT);
        }

        // --------------------------------------------------------------------
        // Reset device
        // --------------------------------------------------------------------

        /// <summary>
        /// Reset device
        /// </summary>
        /// <param name="flags">Boot flags</param>
        /// <returns>Result code (NOT VALUE!) 0 on OK</returns>
        public CommRetCode ResetDevice(TivaCUpdater.Updater.Model.ResetDeviceFlags flags)
        {
            return ResetDevice(NodeId, flags);
        }

        /// <summary>
        /// Reset device
        /// </summary>
        /// <param name="nodeId">Node ID 0 - all devices, 1-127 specific node</param>
        /// <param name="flags">Boot flags</param>
        /// <returns>Result code (NOT VALUE!) 0 on OK</returns>
        public CommRetCode ResetDevice(int? nodeId, TivaCUpdater.Updater.Model.ResetDeviceFlags flags)
        {
            // A missing node ID is logged and rejected here, before anything is sent.
            if (nodeId == null)
            {
                Serilog.Log.Error("UpdaterCommController> ResetDevice failed: node ID not assigned");
                return CommRetCode.INVALID_NODE_ID;
            }

            // Only single nodes 1 to 127 are accepted. The broadcast ID 0, documented for the
            // other methods, is refused here.
            if (nodeId < NODE_ID_MIN || nodeId > NODE_ID_MAX)
            {
                Serilog.Log.Error("UpdaterCommController> ResetDevice failed: invalid node ID " + nodeId.ToString());
                return CommRetCode.INVALID_NODE_ID;
            }

            // CANopen SDO request identifier for the node. For example, node 5 gives 0x605.
            int cid = 0x600 + nodeId.Value;
            int sdoIdx = (int)ObjIdx.ResetDevice;
            int sdoSubIdx = 0;
            ushort sdoVal = flags.BootFlags;

            byte[] arrB = new byte[8];
            // CANopen expedited download frame. 0x2B is the command byte for a 2-byte value, and
            // the index, sub-index and value follow least significant byte first.
            arrB[0] = 0x2B; arrB[1] = (byte)sdoIdx; arrB[2] = (byte)(sdoIdx >> 8);
            arrB[3] = (byte)sdoSubIdx; arrB[4] = (byte)sdoVal; arrB[5] = (byte)(sdoVal >> 8);
            // Unused data bytes of the 8-byte frame are set to zero.
            arrB[6] = 0; arrB[7] = 0;

            // Sent through SendRawCan rather than SdoWrite, so no SDO timeout is passed for this
            // request.
            return SendRawCan(cid, arrB, arrB.Length);
        }
    }
}
