/*
 * Declares the updater's result codes and the mode a device reports. Failure codes start at
 * 0x0100, above the 0 to 7 range that the communication and firmware result codes use, so an
 * updater code can be told apart from those by value alone.
 */
using System.ComponentModel;
using System.Security.AccessControl;

namespace TivaCUpdater.Updater
{
    public enum UpdaterRetCode
    {
        #region Return Messages
        [Description("OK")] OK = 0,
        [Description("Generic error")] GEN_ERR = 0x0100,
        [Description("Invalid file")] INVALID_FILE = 0x0101,
        [Description("Communication error")] COMM_ERR = 0x0102,
        [Description("Unknown chip ID")] UNKNOWN_CHIP_ID = 0x0103,
        [Description("Invalid UA descriptor")] INVALID_UA_DESCR = 0x0104,
        [Description("UA version not supported")] UA_VERS_NOT_SUPPORTED = 0x0105,
        [Description("UA size mismatch")] UA_SIZE_MISMATCH = 0x0106,
        [Description("Invalid FW descriptor")] INVALID_FW_DESCR = 0x0107,
        [Description("FW vectors not found")] FW_VECTORS_NOT_FOUND = 0x0108,
        [Description("FW descriptor not found")] FW_DESCR_NOT_FOUND = 0x0109,
        [Description("FW start address mismatch")] FW_START_ADDR_MISMATCH = 0x010A,
        [Description("FW doesn't fit")] FW_SIZE_DOESNT_FIT = 0x010B,
        [Description("FW not verified")] FW_NOT_VERIFIED = 0x010C,
        [Description("Invalid FW version: too old!")] FW_VERS_TOO_OLD = 0x010D,
        [Description("Invalid FW version: too new!")] FW_VERS_TOO_NEW = 0x010E,
        [Description("Erase FW segment failed")] ERASE_FW_FLASH_FAILED = 0x010F,
        /// <summary>
        /// Each firmware-buffer step (init, read write-index, write, flash) has its own failed, SDO
        /// abort and timeout codes, so the cause reported matches the step that broke.
        /// </summary>
        [Description("Init FW buf failed")] INIT_FW_BUF_FAILED = 0x0110,
        [Description("Init FW buf SDO abort")] INIT_FW_BUF_SDO_ABORT = 0x0111,
        [Description("Init FW buf timeout")] INIT_FW_BUF_TIMEOUT = 0x0112,
        [Description("Init FW buf encryption failed")] INIT_FW_BUF_ENCR_FAILED = 0x0113,
        [Description("Read FW buf wr-index failed")] READ_FW_BUF_WR_IDX_FAILED = 0x0114,
        [Description("Read FW buf wr-index SDO abort")] READ_FW_BUF_WR_IDX_SDO_ABORT = 0x0115,
        [Description("Read FW buf wr-index timeout")] READ_FW_BUF_WR_IDX_TIMEOUT = 0x0116,
        [Description("Invalid FW buf wr-index")] INVALID_FW_BUF_WR_IDX = 0x0117,
        [Description("Write FW buf failed")] WRITE_FW_BUF_FAILED = 0x0118,
        [Description("Write FW buf SDO abort")] WRITE_FW_BUF_SDO_ABORT = 0x0119,
        [Description("Write FW buf timeout")] WRITE_FW_BUF_TIMEOUT = 0x011A,
        [Description("Flash FW buf failed")] FLASH_FW_BUF_FAILED = 0x011B,
        [Description("Flash FW buf SDO abort")] FLASH_FW_BUF_SDO_ABORT = 0x011C,
        [Description("Flash FW buf timeout")] FLASH_FW_BUF_TIMEOUT = 0x011D,
        /// <summary>
        /// Codes run on without gaps from 0x0100 to 0x0121, so a new code would take 0x0122.
        /// </summary>
        [Description("Flash not erased")] FLASH_NOT_ERASED = 0x011E,
        [Description("Failed to sign firmware")] SIGN_FW_ERR = 0x011F,
        [Description("Failed to clear reset cause flags")] CLEAR_RST_CAUSE_FLAGS_ERR = 0x0120,
        [Description("Failed to unlock password")] UNLOCK_PW_ERR = 0x0121,
        #endregion
    }

    /// <summary>
    /// Unknown is 0, the enum default, so a mode never set shows as "n/a".
    /// </summary>
    public enum DeviceMode
    {
        [Description("n/a")] Unknown = 0, 
        [Description("UpdateAgent")] UpdateAgent = 1,
        [Description("Firmware")] Firmware = 2,
    }
}
