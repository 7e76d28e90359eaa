/*
 * Declares the numeric codes of network-management commands and the result codes of communication
 * calls; each result code carries a Description attribute holding its readable message.
 */
using System.ComponentModel;
using System.Security.AccessControl;

namespace TivaCUpdater.Communication
{
    public enum NmtCommand
    {
        START_REMOTE_NODE = 1,
        STOP_REMOTE_NODE = 2,
        ENTER_PREOP_STATE = 128,
        RESET_NODE = 129,
        RESET_COMMUNICATION = 130,
        MNF_BOOT_UA = 192,
    }


    /// <summary>
    /// OK is 0 and each failure has its own value from 1 to 7, so any nonzero result is an error
    /// that its Description names.
    /// </summary>
    public enum CommRetCode
    {
        #region Return Messages
        [Description("OK")] OK = 0,
        [Description("Generic error")] GEN_ERR = 1,
        [Description("Invalid paramter")] INVALID_PARAM = 2,
        [Description("SDO abort")] SDO_ABORT = 3,
        [Description("SDO timeout")] SDO_TIMEOUT = 4,
        [Description("Not connected")] NOT_CONNECTED = 5,
        [Description("Invalid node ID")] INVALID_NODE_ID = 6,
        [Description("Application error")] APP_ERR = 7,
        #endregion
    }
}
