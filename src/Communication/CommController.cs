/*
 * Turns calls on a CANopen connection, held by a CommModel, into CommRetCode results, so callers
 * get a status code rather than an exception. Every typed or generic SDO read overload ends in the
 * read method that takes a name, and every write overload ends in the matching write method. These
 * core methods check the connection, then the node ID, and then call SdoUl or SdoDl. NMT and raw
 * CAN sends follow the same pattern. The connection is looked up on each call, so it may be set up
 * or dropped between calls. Details of the latest SDO abort are kept in one shared field that
 * callers read and clear through LastSdoAbort.
 */
using VelbeFen.Communication;
using TivaCUpdater.Updater.Data;
using System;

namespace TivaCUpdater.Communication
{
    public class CommController
    {
        /// <summary>
        /// Node IDs accepted by SDO reads and writes; anything outside 1..127 gives INVALID_NODE_ID
        /// before the bus is touched.
        /// </summary>
        protected const int NODE_ID_MIN = 1;
        protected const int NODE_ID_MAX = 127;
        /// <summary>
        /// Default timeout passed unchanged to SdoUl and SdoDl; its unit is whatever those calls
        /// expect.
        /// </summary>
        protected const int DEFAULT_SDO_TIMEOUT = 100;
        /// <summary>
        /// Target ID used by the SendNmt overload that takes no node ID.
        /// </summary>
        protected const int NMT_BROADCAST_NODE_ID = 0;
        private CommModel _commModel;
        /// <summary>
        /// Holds the code and text taken from an SdoAbortException, so callers can inspect why the
        /// device refused a transfer.
        /// </summary>
        public struct SdoAbort
        {
            public uint Code;
            public string Description;

            /// <summary>
            /// Returns true only when Code equals this single abort code. Any other code gives
            /// false, including the 0 left behind after LastSdoAbort is read.
            /// </summary>
            public bool IsInvalidDeviceState()
            {
                return ( Code == 0x08000022u );
            }

            public SdoAbort(uint code, string description)
            {
                Code = code;
                Description = description;
            }
        }
        /// <summary>
        /// Holds only the most recent abort, so a later abort overwrites an earlier one. Before any
        /// abort is stored it is the default struct: Code 0 and a null Description.
        /// </summary>
        private SdoAbort _lastSdoAbort;

        public SdoAbort LastSdoAbort 
        {
            // Reading also clears the field, so a second read right after gives Code 0 and an
            // empty Description. Read it once, straight after a call returns SDO_ABORT, before
            // another call can overwrite it.
            get
            {
                SdoAbort sdoAbort = new SdoAbort( _lastSdoAbort.Code, _lastSdoAbort.Description );
                _lastSdoAbort = new SdoAbort( 0, string.Empty );
                return sdoAbort;
            }
        }


        public CommController(CommModel commModel)
        {
            _commModel = commModel;
        }


        /// <summary>
        /// Reads the object's index and subindex and stores the result in sdoObj. The value is
        /// converted only on OK, so after any failure sdoObj keeps its previous value.
        /// </summary>
        public CommRetCode SdoRead<T>(int? nodeId, SDOObject<T> sdoObj, int timeout = DEFAULT_SDO_TIMEOUT) where T : struct
        {
            int value;
            CommRetCode ret = SdoRead(nodeId, sdoObj.Index, sdoObj.SubIndex, sdoObj.Name, out value, timeout);
            if( ret == CommRetCode.OK )
            {
                Utils.ObjValueConverter.ConvertIntToObjValue<T>(value, sdoObj);
            }
            return ret;
        }


        public CommRetCode SdoRead(int? nodeId, int index, int subindex, out int value, int timeout = DEFAULT_SDO_TIMEOUT)
        {
            return SdoRead(nodeId, index, subindex, string.Empty, out value, timeout);
        }
        public CommRetCode SdoRead(int? nodeId, HwSpec.ObjIdx index, int subindex,                       out int value, int timeout = DEFAULT_SDO_TIMEOUT)
        {
            return SdoRead(  nodeId, (int)index,         subindex, string.Empty, out value, timeout);
        }
        /// <summary>
        /// The narrowing overloads read a full int and cast it, which in an unchecked context keeps
        /// only the low bits. For example, 0x1FF read as byte gives 0xFF, and -1 read as uint gives
        /// 0xFFFFFFFF. On failure the core sets 0, so these return 0.
        /// </summary>
        public CommRetCode SdoRead(int? nodeId, HwSpec.ObjIdx index, int subindex,                       out uint value,  int timeout = DEFAULT_SDO_TIMEOUT)
        {
            CommRetCode ret = SdoRead(     nodeId, (int)index,         subindex, string.Empty, out int valueInt, timeout);
            value = (uint)valueInt;
            return ret;
        }
        public CommRetCode SdoRead(int? nodeId, HwSpec.ObjIdx index, int subindex,                       out short value, int timeout = DEFAULT_SDO_TIMEOUT)
        {
            CommRetCode ret = SdoRead(     nodeId, (int)index,         subindex, string.Empty, out int valueInt, timeout);
            value = (short)valueInt;
            return ret;
        }
        public CommRetCode SdoRead(int? nodeId, HwSpec.ObjIdx index, int subindex,                       out ushort value, int timeout = DEFAULT_SDO_TIMEOUT)
        {
            CommRetCode ret = SdoRead(     nodeId, (int)index,         subindex, string.Empty, out int valueInt, timeout);
            value = (ushort)valueInt;
            return ret;
        }
        public CommRetCode SdoRead(int? nodeId, HwSpec.ObjIdx index, int subindex,                       out sbyte value, int timeout = DEFAULT_SDO_TIMEOUT)
        {
            CommRetCode ret = SdoRead(     nodeId, (int)index,         subindex, string.Empty, out int valueInt, timeout);
            value = (sbyte)valueInt;
            return ret;
        }
        public CommRetCode SdoRead(int? nodeId, HwSpec.ObjIdx index, int subindex,                       out byte value, int timeout = DEFAULT_SDO_TIMEOUT)
        {
            CommRetCode ret = SdoRead(     nodeId, (int)index,         subindex, string.Empty, out int valueInt, timeout);
            value = (byte)valueInt;
            return ret;
        }

        /// <summary>
        /// Core read used by every overload. value is set to 0 first, so the out parameter is
        /// assigned on every early return. The checks run in this order: connection, missing node
        /// ID, node ID range.
        /// </summary>
        public CommRetCode SdoRead(int? nodeId, int index, int subindex, string name, out int value, int timeout = DEFAULT_SDO_TIMEOUT)
        {
            // Logged before any check, so failed attempts also appear on the console.
            Console.WriteLine("SDO Read: object = 0x" + index.ToString("X4") + "." + subindex.ToString() + (name != string.Empty ? ", name = " + name : string.Empty));
            string errMsg = "Read SDO object 0x" + index.ToString("X4") + "." + subindex.ToString() + " failed";

            value = 0;

            if( _commModel.CanOpen == null )
            {
                Serilog.Log.Error("CommController> " + errMsg + ": not connected");
                return CommRetCode.NOT_CONNECTED;
            }

            if( nodeId == null )
            {
                Serilog.Log.Error("CommController> " + errMsg + ": node ID not assigned");
                return CommRetCode.INVALID_NODE_ID;
            }

            if( nodeId < NODE_ID_MIN || nodeId > NODE_ID_MAX )
            {
                Serilog.Log.Error("CommController> " + errMsg + ": invalid node ID " + nodeId.ToString());
                return CommRetCode.INVALID_NODE_ID;
            }

            try
            {
                // SdoUl does the actual read and its int result is returned as-is; any narrowing
                // is left to the typed overloads.
                value = _commModel.CanOpen.SdoUl( (int)nodeId, index, subindex, timeout );
                Console.WriteLine("          value = " + value.ToString() + "/0x" + value.ToString("X"));
                return CommRetCode.OK;
            }
            catch(SdoAbortException ex)
            {
                Serilog.Log.Error("CommController> " + errMsg + ": SdoAbortException");
                Serilog.Log.Error("CommController> " + ex.Message);
                _lastSdoAbort = new SdoAbort( ex.SdoAbortErrorCode, ex.SdoAbortDescription );
                return CommRetCode.SDO_ABORT;
            }
            catch(CanOpenTimeoutException ex)
            {
                Serilog.Log.Error("CommController> " + errMsg + ": CanOpenTimeoutException");
                Serilog.Log.Error("CommController> " + ex.Message);
                return CommRetCode.SDO_TIMEOUT;
            }
            catch( Exception ex )
            {
                Serilog.Log.Error("CommController> " + errMsg + ": Exception");
                Serilog.Log.Error("CommController> " + ex.Message);
                return CommRetCode.GEN_ERR;
            }
        }

        /// <summary>
        /// The conversion runs before any check, so it happens even when the call then fails as not
        /// connected. sdoObj.Size becomes the length, which the core accepts only as 1, 2 or 4.
        /// </summary>
        public CommRetCode SdoWrite<T>(int? nodeId, SDOObject<T> sdoObj, int timeout = DEFAULT_SDO_TIMEOUT) where T : struct
        {
            int value = Utils.ObjValueConverter.ConvertObjValueToInt<T>( sdoObj );
            return SdoWrite( nodeId, sdoObj.Index, sdoObj.SubIndex, sdoObj.Size, sdoObj.Name, value, timeout );
        }


        public CommRetCode SdoWrite(int? nodeId, int index, int subindex, int length,                   int value, int timeout = DEFAULT_SDO_TIMEOUT)
        {
            return SdoWrite(nodeId, index, subindex, length, string.Empty,               value, timeout );
        }
        public CommRetCode SdoWrite(int? nodeId, HwSpec.ObjIdx index, int subindex,                     int value,  int timeout = DEFAULT_SDO_TIMEOUT)
        {
            // The length is chosen from the value's type: 4 for int and uint, 2 for short and
            // ushort, 1 for sbyte and byte.
            return SdoWrite(nodeId, (int)index,        subindex, 4,        string.Empty,               value, timeout );
        }
        public CommRetCode SdoWrite(int? nodeId, HwSpec.ObjIdx index, int subindex,                    uint value,  int timeout = DEFAULT_SDO_TIMEOUT)
        {
            // Casting uint to int keeps the bit pattern, for example 0xFFFFFFFF becomes -1, and
            // length 4 sends all four bytes.
            return SdoWrite(nodeId, (int)index,        subindex, 4,        string.Empty,     (int)   value, timeout );
        }
        public CommRetCode SdoWrite(int? nodeId, HwSpec.ObjIdx index, int subindex,                    short value,  int timeout = DEFAULT_SDO_TIMEOUT)
        {
            // A short is sign-extended, so -1 becomes int -1 (0xFFFFFFFF). The length of 2 tells
            // SdoDl how many of those bytes to send.
            return SdoWrite(nodeId, (int)index,        subindex, 2,        string.Empty,     (int)   value, timeout );
        }
        public CommRetCode SdoWrite(int? nodeId, HwSpec.ObjIdx index, int subindex,                   ushort value,  int timeout = DEFAULT_SDO_TIMEOUT)
        {
            return SdoWrite(nodeId, (int)index,        subindex, 2,        string.Empty,     (int)   value, timeout );
        }
        public CommRetCode SdoWrite(int? nodeId, HwSpec.ObjIdx index, int subindex,                    sbyte value,  int timeout = DEFAULT_SDO_TIMEOUT)
        {
            return SdoWrite(nodeId, (int)index,        subindex, 1,        string.Empty,     (int)   value, timeout );
        }
        public CommRetCode SdoWrite(int? nodeId, HwSpec.ObjIdx index, int subindex,                    byte value,  int timeout = DEFAULT_SDO_TIMEOUT)
        {
            return SdoWrite(nodeId, (int)index,        subindex, 1,        string.Empty,     (int)   value, timeout );
        }


        /// <summary>
        /// Core write used by every overload. It checks the same things as the read path, in the
        /// same order, and then checks the length last.
        /// </summary>
        public CommRetCode SdoWrite(int? nodeId, int index, int subindex, int length, string name, int value, int timeout = DEFAULT_SDO_TIMEOUT)
        {
            Console.WriteLine("SDO Write: object = 0x" + index.ToString("X04") + "." + subindex.ToString() + ", length = " + length.ToString() + ", value = " + value.ToString() + "/0x" + value.ToString("X") + (name != string.Empty ? ", name = " + name : string.Empty));
            // The error text is formatted with the length before that length is validated, so
            // HexString also receives lengths that are rejected below.
            string errMsg = "Write SDO object 0x" + index.ToString("X4") + "." + subindex.ToString() + "=" + Utils.IntConverter.HexString(value, length) + " failed";

            if( _commModel.CanOpen == null )
            {
                Serilog.Log.Error("CommController> " + errMsg + ": not connected");
                return CommRetCode.NOT_CONNECTED;
            }

            if( nodeId == null )
            {
                Serilog.Log.Error("CommController> " + errMsg + ": node ID not assigned");
                return CommRetCode.INVALID_NODE_ID;
            }

            if( nodeId < NODE_ID_MIN || nodeId > NODE_ID_MAX )
            {
                Serilog.Log.Error("CommController> " + errMsg + ": invalid node ID " + nodeId.ToString());
                return CommRetCode.INVALID_NODE_ID;
            }

            // Only 1, 2 or 4 bytes are accepted; any other length returns INVALID_PARAM without
            // touching the bus.
            if( length != 1 && length != 2 && length != 4 )
            {
                Serilog.Log.Error("CommController> " + errMsg + ": invalid length " + length.ToString());
                return CommRetCode.INVALID_PARAM;
            }

            try
            {
                _commModel.CanOpen.SdoDl( ( int )nodeId, index, subindex, length, value, timeout );
                return CommRetCode.OK;
            }
            catch( SdoAbortException ex )
            {
                Serilog.Log.Error("CommController> " + errMsg + ": SdoAbortException");
                Serilog.Log.Error("CommController> " + ex.Message);
                _lastSdoAbort = new SdoAbort( ex.SdoAbortErrorCode, ex.SdoAbortDescription );
                return CommRetCode.SDO_ABORT;
            }
            catch( CanOpenTimeoutException ex )
            {
                Serilog.Log.Error("CommController> " + errMsg + ": CanOpenTimeoutException");
                Serilog.Log.Error("CommController> " + ex.Message);
                return CommRetCode.SDO_TIMEOUT;
            }
            catch( Exception ex )
            {
                Serilog.Log.Error("CommController> " + errMsg + ": Exception");
                Serilog.Log.Error("CommController> " + ex.Message);
                return CommRetCode.GEN_ERR;
            }
        }

        /// <summary>
        /// Sends with node ID 0.
        /// </summary>
        public CommRetCode SendNmt(NmtCommand nmtCmd, bool ignoreExceptions)
        {
            return SendNmt( NMT_BROADCAST_NODE_ID, nmtCmd, ignoreExceptions );
        }

        /// <summary>
        /// Unlike the SDO methods, nodeId is not range-checked here, so 0 and any other int is
        /// passed to SendNmt.
        /// </summary>
        public CommRetCode SendNmt(int nodeId, NmtCommand nmtCmd, bool ignoreExceptions)
        {
            string errMsg = "Send NMT (" + nodeId.ToString() + " " + nmtCmd.ToString() + ")";
            Console.WriteLine( errMsg );

            // A missing connection returns NOT_CONNECTED even when ignoreExceptions is true; that
            // flag only affects the catch blocks.
            if( _commModel.CanOpen == null )
            {
                Serilog.Log.Error("CommController> " + errMsg + " failed: not connected");
                return CommRetCode.NOT_CONNECTED;
            }

            try
            {
                // Converts through byte, so the library command received is whichever NmtCommands
                // member has the same numeric value as nmtCmd.
                _commModel.CanOpen.SendNmt( nodeId, (NmtCommands)(byte)nmtCmd );
                return CommRetCode.OK;
            }
            catch( SdoAbortException ex )
            {
                // With ignoreExceptions, every caught exception returns OK without logging and
                // without updating _lastSdoAbort.
                if( ignoreExceptions ) { return CommRetCode.OK; }
                Serilog.Log.Error("CommController> " + errMsg + " failed: SdoAbortException");
                Serilog.Log.Error("CommController> " + ex.Message);
                _lastSdoAbort = new SdoAbort( ex.SdoAbortErrorCode, ex.SdoAbortDescription );
                return CommRetCode.SDO_ABORT;
            }
            catch( CanOpenTimeoutException ex )
            {
                if( ignoreExceptions ) { return CommRetCode.OK; }
                Serilog.Log.Error("CommController> " + errMsg + " failed: CanOpenTimeoutException");
                Serilog.Log.Error("CommController> " + ex.Message);
                return CommRetCode.SDO_TIMEOUT;
            }
            catch( Exception ex )
            {
                if( ignoreExceptions ) { return CommRetCode.OK; }
                Serilog.Log.Error("CommController> " + errMsg + " failed: Exception");
                Serilog.Log.Error("CommController> " + ex.Message);
                return CommRetCode.GEN_ERR;
            }
        }

        /// <summary>
        /// Sends one raw CAN frame. cobId is passed through unchecked, but data must be non-null,
        /// exactly dataLength bytes long, and 0 to 8 bytes.
        /// </summary>
        public CommRetCode SendRawCan(int cobId, byte[] data, int dataLength)
        {
            string errMsg = "Send raw CAN message (" + cobId.ToString("X3");
            // The loop stops at null data or at the shorter of dataLength and data.Length, so
            // building the log text cannot throw before validation runs.
            for( int i = 0; data != null && i < dataLength && i < data.Length; ++i ) { errMsg = errMsg + " 0x" + data[i].ToString("X02"); }
            errMsg = errMsg + ")";
            Console.WriteLine( errMsg );

            if( _commModel.CanOpen == null )
            {
                Serilog.Log.Error("CommController> " + errMsg + " failed: not connected");
                return CommRetCode.NOT_CONNECTED;
            }

            // A length mismatch is rejected first. For example, 3 bytes with dataLength 3 pass
            // both checks, while 9 bytes with dataLength 9 pass this check and fail the range
            // check below.
            if( data == null || data.Length != dataLength )
            {
                Serilog.Log.Error("CommController> " + errMsg + " failed: invalid paramter");
                return CommRetCode.INVALID_PARAM;
            }

            if( dataLength < 0 || dataLength > 8 )
            {
                Serilog.Log.Error("CommController> " + errMsg + " failed: invalid length " + dataLength.ToString());
                return CommRetCode.INVALID_PARAM;
            }

            try
            {
                _commModel.CanOpen.SendCan( cobId, data, dataLength );
                return CommRetCode.OK;
            }
            catch( SdoAbortException ex )
            {
                // These catches map exceptions the same way as the SDO methods, including storing
                // an abort in _lastSdoAbort.
                Serilog.Log.Error("CommController> " + errMsg + " failed: SdoAbortException");
                Serilog.Log.Error("CommController> " + ex.Message);
                _lastSdoAbort = new SdoAbort( ex.SdoAbortErrorCode, ex.SdoAbortDescription );
                return CommRetCode.SDO_ABORT;
            }
            catch( CanOpenTimeoutException ex )
            {
                Serilog.Log.Error("CommController> " + errMsg + " failed: CanOpenTimeoutException");
                Serilog.Log.Error("CommController> " + ex.Message);
                return CommRetCode.SDO_TIMEOUT;
            }
            catch( Exception ex )
            {
                Serilog.Log.Error("CommController> " + errMsg + " failed: Exception");
                Serilog.Log.Error("CommController> " + ex.Message);
                return CommRetCode.GEN_ERR;
            }
        }
    }
}
