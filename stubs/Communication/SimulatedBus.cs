// Stand-in for the hardware behind the maker's CANopen/USB library: the USB adapters and the CAN
// bus of nodes behind the first one, read from a bus file (SimulatedBus.xml beside the
// executable, or the file given to Load). The state lives for the process, so what the program
// writes to a node persists across reconnects.
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace VelbeFen.Communication
{
    /// <summary>
    /// The bus file (numbers in decimal).
    /// </summary>
    [XmlRoot("SimulatedBus")]
    public class SimulatedBusFile
    {
        public int UsbAdapters { get; set; } = 1;

        [XmlArrayItem("Node")]
        public List<SimulatedNodeFile> Nodes { get; set; } = new List<SimulatedNodeFile>();
    }

    public class SimulatedNodeFile
    {
        public int NodeId { get; set; }
        public uint VendorId { get; set; } = 0x1A1;
        public uint ProductCode { get; set; }
        public ushort BuildVariant { get; set; }
        /// <summary>EEPROM words of the device table lookup.</summary>
        public ushort DeviceId { get; set; }
        public ushort ConfigMode { get; set; }
        public uint SerialNumber { get; set; }
        /// <summary>CANopen device type while the firmware runs.</summary>
        public uint DeviceType { get; set; } = 0x00020192;
        public string Chip { get; set; } = "TM4C123GH6PM";
        /// <summary>Installed firmware; none: the node starts in its update agent with erased firmware flash.</summary>
        public ushort? FwVersion { get; set; }
        public uint FwTimestamp { get; set; } = 0xFFFFFFFF;
        /// <summary>The node whose USB link the adapter is.</summary>
        public bool UsbConnected { get; set; }
        public ushort? MinFwVersion { get; set; }
        public ushort? MaxFwVersion { get; set; }
    }

    public static class SimulatedBus
    {
        private static SimulatedBusFile _file;
        private static List<SimulatedNode> _nodes;

        internal static List<CanOpen> OpenConnections { get; } = new List<CanOpen>();

        /// <summary>
        /// Loads a bus file; a file that can't be read gives a bus without adapters.
        /// </summary>
        public static void Load(string path)
        {
            _nodes = new List<SimulatedNode>();
            try
            {
                using (StreamReader reader = new StreamReader(path))
                {
                    _file = (SimulatedBusFile)new XmlSerializer(typeof(SimulatedBusFile)).Deserialize(reader);
                }
                foreach (SimulatedNodeFile node in _file.Nodes)
                    _nodes.Add(new SimulatedNode(node));
            }
            catch
            {
                _file = new SimulatedBusFile { UsbAdapters = 0 };
                _nodes.Clear();
            }
            foreach (CanOpen connection in OpenConnections.ToArray())
                connection.Stop();
        }

        private static void loadDefault()
        {
            if (_file == null)
                Load(Path.Combine(Path.GetDirectoryName(typeof(SimulatedBus).Assembly.Location), "SimulatedBus.xml"));
        }

        internal static int UsbAdapters
        {
            get { loadDefault(); return _file.UsbAdapters; }
        }

        internal static List<SimulatedNode> Nodes
        {
            get { loadDefault(); return _nodes; }
        }

        internal static string AdapterPath(int index)
        {
            return "sim-usb-hid-" + index;
        }

        internal static int AdapterIndex(string path)
        {
            for (int i = 0; i < UsbAdapters; i++)
            {
                if (AdapterPath(i) == path)
                    return i;
            }
            return -1;
        }

        /// <summary>
        /// The node that carries the adapter's USB link was reset: every open connection drops.
        /// The adapter is found again right after.
        /// </summary>
        internal static void DropLink()
        {
            foreach (CanOpen connection in OpenConnections.ToArray())
                connection.LinkLost();
        }
    }
}
