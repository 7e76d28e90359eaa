/*
 * Overall updater status codes, grouped under the same category bases as NodeStatus: 0x000
 * success, 0x100 error, 0x200 update failed and 0x400 fatal. The category markers here carry no
 * Description, unlike the other entries. Success codes follow the steps of an update from Init (1)
 * to UpdateSuccessful (9).
 */
using System;
using System.ComponentModel;

namespace TivaCUpdater.Model.Enum
{
    public enum Status
    {
        #region Success Codes
        SuccessCategory = 0x000,
        [Description("Initialize Updater")] Init = 0x001,
        [Description("USB Device Connected")] DeviceConnected = 0x002,
        [Description("Identifying Firmware")] IdentifyingFirmware = 0x003,
        /// <summary>
        /// Numbered differently from NodeStatus, where ReadyForUpdate is 0x001, so values must be
        /// mapped by name.
        /// </summary>
        [Description("Ready for Update")] ReadyForUpdate = 0x004,
        [Description("Wait for Backup")] WaitForBackup = 0x005,
        [Description("Wait extra Time for Backup")] WaitForExtraTimeForBackup = 0x006,
        [Description("Updating")] Updating = 0x007,
        [Description("Finalizing Update")] FinalizingUpdate = 0x008,
        [Description("Update Successful")] UpdateSuccessful = 0x009,
        #endregion

        #region Error Codes
        ErrorCategory = 0x100,
        [Description("No compatible Firmware available")] NoFirmware = 0x101,
        #endregion

        #region Update failed Category
        /// <summary>
        /// Codes 513 to 521 match their NodeStatus counterparts in both value and text, but there
        /// is no load-defaults failure (522) here.
        /// </summary>
        UpdateFailedCategory = 0x200,
        [Description("Update failed: couldn't get Device Mode")] UpdateFailed_DevModeError = 513,
        [Description("Update failed: Device not in Update Agent")] UpdateFailed_DevNotInUa = 514,
        [Description("Update failed: invalid FW Version")] UpdateFailed_InvalidFwVersion = 515,
        [Description("Update failed: couldn't erase Flash Memory")] UpdateFailed_EraseError = 516,
        [Description("Update failed: couldn't program Firmware")] UpdateFailed_ProgramError = 517,
        [Description("Update failed: couldn't read Updater Info")] UpdateFailed_UpdaterInfoError = 518,
        [Description("Update failed: couldn't sign Firmware")] UpdateFailed_SignFwError = 519,
        [Description("Update failed: couldn't clear Reset Cause Flags")] UpdateFailed_ClrRstCauseFlagsError = 520,
        [Description("Update failed: couldn't read Info Flags")] UpdateFailed_InfoFlagsError = 521,
        #endregion

        #region Fatal Error Codes
        FatalErrorCategory = 0x400,
        /// <summary>
        /// 0x401 here means too many USB devices, while the same number in NodeStatus is DataError.
        /// </summary>
        [Description("Found too many USB Devices!")] TooManyUsbDevices = 0x401,
        [Description("Couldn't find any supported USB Devices!")] NoUsbDevices = 0x402,
        [Description("Found too many Nodes!")] TooManyNodes = 0x403,
        [Description("Couldn't find any supported Nodes!")] NoNodes = 0x404,
        [Description("Duplicate Node IDs!")] DuplicateNodeIds = 0x405,
        [Description("Node is not supported!")] NodeNotSupported = 0x406,
        [Description("Incompatible Nodes detected!")] IncompatibleNodes = 0x407,
        [Description("Node not in Update Agent!")] NodeNotInUa = 0x408,
        [Description("Lost USB Connection!")] ConnectionLost = 0x409,
        #endregion
    }
}
