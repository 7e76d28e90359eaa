/*
 * Status codes for a single node, grouped by category bases: 0x000 for success, 0x100 for errors,
 * 0x200 for failed updates and 0x400 for fatal errors. Each code sits just above its base, so
 * masking with 0xF00 recovers the category, for example 0x403 & 0xF00 = 0x400. Each Description
 * holds the text to show for that status.
 */
using System;
using System.ComponentModel;

namespace TivaCUpdater.Model.Enum
{
    public enum NodeStatus
    {
        /// <summary>
        /// SuccessCategory shares value 0 with the enum default, so an unset NodeStatus reads as
        /// this category marker.
        /// </summary>
        [Description("Success Category")] SuccessCategory = 0x000,
        [Description("Ready for update")] ReadyForUpdate = 0x001,
        [Description("Firmware up-to-date")] Autostart_IdenticalFirmware = 0x002,
        [Description("Updating..")] Updating = 0x003,
        [Description("Update successful")] UpdateSuccessful = 0x004,
        [Description("Update & Load Defaults successful")] UpdateSuccessful_LoadDefaultsSuccessful = 0x005,

        [Description("Error Category")] ErrorCategory = 0x100,
        [Description("Update failed Category")] UpdateFailedCategory = 0x200,
        /// <summary>
        /// Written in decimal but still in the 0x200 range: 513 is 0x201 and 522 is 0x20A.
        /// </summary>
        [Description("Update failed: couldn't get Device Mode")] UpdateFailed_DevModeError = 513,
        [Description("Update failed: Device not in Update Agent")] UpdateFailed_DevNotInUa = 514,
        [Description("Update failed: invalid FW Version")] UpdateFailed_InvalidFwVersion = 515,
        [Description("Update failed: couldn't erase Flash Memory")] UpdateFailed_EraseError = 516,
        [Description("Update failed: couldn't program Firmware")] UpdateFailed_ProgramError = 517,
        [Description("Update failed: couldn't read Updater Info")] UpdateFailed_UpdaterInfoError = 518,
        [Description("Update failed: couldn't sign Firmware")] UpdateFailed_SignFwError = 519,
        [Description("Update failed: couldn't clear Reset Cause Flags")] UpdateFailed_ClrRstCauseFlagsError = 520,
        [Description("Update failed: couldn't read Info Flags")] UpdateFailed_InfoFlagsError = 521,
        [Description("Update failed: couldn't load defaults")] UpdateFailed_LoadDefaultsError = 522,

        // fatal errors
        [Description("Fatal Error Category")] FatalErrorCategory = 0x400,
        /// <summary>
        /// These fatal codes reuse low numbers also used in Status, where they mean different
        /// things, so the two enums cannot be converted by number in this range.
        /// </summary>
        [Description("Couldn't read Data")] DataError = 0x401,
        [Description("Incompatible Nodes")] IncompatibleNodes = 0x402,
        [Description("Device not in Update Agent")] DeviceNotInUa = 0x403,
        [Description("Lost Connection to USB Device")] ConnectionLost = 0x404,
    }
}
