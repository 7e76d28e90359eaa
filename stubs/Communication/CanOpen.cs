// Stand-in for the CANopen part of the maker's CANopen/USB library: SDO, NMT and raw CAN frames
// go to the nodes of the simulated bus (SimulatedBus.xml). A node that is not on the bus, or a
// call while not connected, answers like a silent bus. Only the members that the program calls.
using System;
using System.Collections.Generic;

namespace VelbeFen.Communication
{
    public enum CanTransportProtocolType
    {
        CanOverHid,
    }

    public enum NmtCommands
    {
        START_REMOTE_NODE = 1,
        STOP_REMOTE_NODE = 2,
        ENTER_PREOP_STATE = 128,
        RESET_NODE = 129,
        RESET_COMMUNICATION = 130,
        MNF_BOOT_UA = 192,
    }

    public class ExceptionEventArgs : EventArgs
    {
    }

    public class CanPacket
    {
        public int CobId { get; set; }
        public byte[] Data { get; set; }
    }

    public class ReceivedCanPacket
    {
        public CanPacket CanPacket { get; set; }
    }

    public class AsyncCanRxEventArgs : EventArgs
    {
        public ReceivedCanPacket CanPacket { get; set; }
    }

    public class SdoAbortException : Exception
    {
        public uint SdoAbortErrorCode { get; }
        public string SdoAbortDescription { get; }

        public SdoAbortException(uint code, string description)
            : base("SDO abort 0x" + code.ToString("X8") + ": " + description)
        {
            SdoAbortErrorCode = code;
            SdoAbortDescription = description;
        }
    }

    public class CanOpenTimeoutException : Exception
    {
        public CanOpenTimeoutException(string message) : base(message)
        {
        }
    }

    public class CanOpen
    {
        public event EventHandler ConnectionLost;
        // Declared for the program's handler; the simulated bus has no receive errors.
        public event EventHandler<ExceptionEventArgs> RxError { add { } remove { } }
        public event EventHandler<AsyncCanRxEventArgs> AsyncCanRx;

        private bool _connected;
        private bool _onNodeBus;

        public CanOpen(CanTransportProtocolType protocol)
        {
        }

        public void Connect(CommUsbHidSettings settings, int timeout)
        {
            int adapter = SimulatedBus.AdapterIndex(settings.Path);
            if (adapter < 0)
                throw new InvalidOperationException("No USB adapter at '" + settings.Path + "'");
            // The nodes are behind the first adapter.
            _onNodeBus = adapter == 0;
            _connected = true;
            SimulatedBus.OpenConnections.Add(this);
        }

        public void Stop()
        {
            _connected = false;
            SimulatedBus.OpenConnections.Remove(this);
        }

        // The adapter's USB link went down with the node that carries it.
        internal void LinkLost()
        {
            Stop();
            ConnectionLost?.Invoke(this, EventArgs.Empty);
        }

        private List<SimulatedNode> nodes(int nodeId)
        {
            List<SimulatedNode> found = new List<SimulatedNode>();
            if (_connected && _onNodeBus)
            {
                foreach (SimulatedNode node in SimulatedBus.Nodes)
                {
                    if (nodeId == 0 || node.NodeId == nodeId)
                        found.Add(node);
                }
            }
            return found;
        }

        private SimulatedNode sdoServer(int nodeId)
        {
            List<SimulatedNode> found = nodes(nodeId);
            if (nodeId == 0 || found.Count == 0)
                throw new CanOpenTimeoutException("SDO timeout: node " + nodeId + " doesn't answer");
            return found[0];
        }

        public int SdoUl(int nodeId, int index, int subIndex, int timeout)
        {
            return (int)sdoServer(nodeId).Read(index, subIndex);
        }

        public void SdoDl(int nodeId, int index, int subIndex, int length, int value, int timeout)
        {
            sdoServer(nodeId).Write(index, subIndex, (uint)value & (0xFFFFFFFFu >> (32 - 8 * length)));
        }

        /// <summary>
        /// Sends an SDO upload request without waiting; every node with that ID answers on AsyncCanRx.
        /// </summary>
        public void UnattendedSdoUl(int nodeId, int index, int subIndex)
        {
            foreach (SimulatedNode node in nodes(nodeId))
            {
                byte[] data = { 0x43, (byte)index, (byte)(index >> 8), (byte)subIndex, 0, 0, 0, 0 };
                uint value;
                try
                {
                    value = node.Read(index, subIndex);
                }
                catch (SdoAbortException ex)
                {
                    data[0] = 0x80;
                    value = ex.SdoAbortErrorCode;
                }
                BitConverter.GetBytes(value).CopyTo(data, 4);
                AsyncCanRx?.Invoke(this, new AsyncCanRxEventArgs { CanPacket = new ReceivedCanPacket { CanPacket = new CanPacket { CobId = 0x580 + node.NodeId, Data = data } } });
            }
        }

        public void SendNmt(int nodeId, NmtCommands command)
        {
            foreach (SimulatedNode node in nodes(nodeId))
                node.Nmt(command);
        }

        /// <summary>
        /// A frame to 0x600 + node ID that is an expedited SDO download is served like SdoDl; the
        /// answer is not awaited. Other frames reach no simulated node.
        /// </summary>
        public void SendCan(int cobId, byte[] data, int length)
        {
            if (cobId <= 0x600 || cobId > 0x67F || length != 8 || (data[0] & 0xE3) != 0x23)
                return;
            foreach (SimulatedNode node in nodes(cobId - 0x600))
            {
                try
                {
                    // Bits 2-3 of the command byte count the unused data bytes.
                    node.Write(data[1] | data[2] << 8, data[3], BitConverter.ToUInt32(data, 4) & (0xFFFFFFFFu >> (8 * ((data[0] >> 2) & 3))));
                }
                catch (SdoAbortException)
                {
                }
            }
        }
    }
}
