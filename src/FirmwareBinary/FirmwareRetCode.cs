/*
 * Lists the result codes for locating and checking a firmware binary: 0 means OK and 1 to 7 each
 * name a specific failure through the message in its Description attribute.
 */
using System.ComponentModel;

namespace TivaCUpdater.FirmwareBinary
{
    public enum FirmwareRetCode
    {
        #region Return Messages
        [Description("OK")] OK = 0,
        [Description("Generic error")] GEN_ERR = 1,
        [Description("Firmware binary not found")] FILE_NOT_FOUND = 2,
        [Description("Firmware vectors not found")] FW_VECTORS_NOT_FOUND = 3,
        [Description("Firmware descriptor not found")] FW_DESCR_NOT_FOUND = 4,
        [Description("Invalid firmware range")] INVALID_FW_RANGE = 5,
        [Description("Invalid firmware descriptor")] INVALID_FW_DESCR = 6,
        [Description("Update not permitted")] UPDATE_NOT_PERMITTED = 7,
        #endregion
    }
}
