/*
 * Builds the program's object graph for the tests and prepares what the program reads: the
 * simulated bus, the folders beside the program and firmware images in Intel HEX. Bench wires the
 * models, the three controllers and the main view model in dependency order. Its Run executes a
 * command under a counting synchronization context and blocks until that command's asynchronous
 * work reports completion. Setup writes a bus description for SimulatedBus.Load and composes
 * images from a vector table, a descriptor and code at fixed flash addresses. The bus and the
 * folders are shared by every test, so the assembly attribute turns off parallel runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Input;
using System.Xml.Serialization;
using TivaCUpdater.Communication;
using TivaCUpdater.Controller;
using TivaCUpdater.Model;
using TivaCUpdater.Model.Enum;
using TivaCUpdater.ViewModel;
using VelbeFen.Communication;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TivaCUpdater.Tests
{
    /// <summary>
    /// The program's classes, created the way the start creates them.
    /// </summary>
    internal class Bench
    {
        public readonly StatusModel StatusModel;
        public readonly CommModel CommModel;
        public readonly FileFirmwareDescriptor FileFirmwareDescriptor;
        public readonly MainModel MainModel;
        public readonly CommController CommController;
        public readonly ConnController ConnController;
        public readonly MainController MainController;
        public readonly MainViewModel ViewModel;

        /// <summary>
        /// autoStart only sets StatusModel.AutoStart, and it is set before MainModel is built from
        /// that model; each constructor takes objects made on earlier lines, so moving one up would
        /// pass it null.
        /// </summary>
        public Bench(bool autoStart = false)
        {
            StatusModel = new StatusModel();
            StatusModel.AutoStart = autoStart;
            CommModel = new CommModel();
            FileFirmwareDescriptor = new FileFirmwareDescriptor();
            MainModel = new MainModel(StatusModel, CommModel, FileFirmwareDescriptor);
            CommController = new CommController(CommModel);
            ConnController = new ConnController(MainModel);
            MainController = new MainController(MainModel, CommController, ConnController);
            ViewModel = new MainViewModel(MainModel, MainController);
        }

        public Status Status => StatusModel.CurrentStatus;

        /// <summary>
        /// A snapshot copy: a list already taken doesn't see later changes to NodeViewModels, so
        /// take it again after each action.
        /// </summary>
        public List<NodeViewModel> Nodes => ViewModel.NodeViewModels.ToList();

        /// <summary>
        /// Executes a command and waits until its asynchronous work has ended.
        /// </summary>
        public static void Run(ICommand command)
        {
            // Async void methods capture SynchronizationContext.Current when they start and call
            // its OperationStarted and OperationCompleted, so this context counts what the command
            // starts; the command must start at least one such operation, or Done stays unset and
            // the assertion fails after 120 seconds.
            CompletionContext context = new CompletionContext();
            SynchronizationContext previous = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(context);
            try
            {
                command.Execute(null);
            }
            finally
            {
                // Restored at once, so the test thread doesn't keep the counting context;
                // operations already started still report to the context they captured.
                SynchronizationContext.SetSynchronizationContext(previous);
            }
            Assert.True(context.Done.Wait(TimeSpan.FromSeconds(120)), "command didn't end");
        }

        /// <summary>
        /// Overrides neither Post nor Send, so the base class queues posted continuations to the
        /// thread pool and runs Send inline; the class adds only the pending count.
        /// </summary>
        private class CompletionContext : SynchronizationContext
        {
            private int _pending;
            public readonly ManualResetEventSlim Done = new ManualResetEventSlim(false);

            public override void OperationStarted()
            {
                Interlocked.Increment(ref _pending);
            }

            public override void OperationCompleted()
            {
                // Reaching zero sets Done for good: the event is never reset, so an operation that
                // starts after that point is not waited for.
                if (Interlocked.Decrement(ref _pending) == 0)
                    Done.Set();
            }
        }
    }

    /// <summary>
    /// The folders beside the program, the simulated bus and the firmware images of a test.
    /// </summary>
    internal static class Setup
    {
        public const uint BccDrive = 0x0CAB;
        /// <summary>
        /// Packed fields: minute in bits 0–5, hour from bit 6, day from bit 11, month from bit 16
        /// and year from bit 20; the tests expect them shown as day.month.year hour:minute. The two
        /// stamps differ, so two images of one version can be ordered by build.
        /// </summary>
        public const uint Timestamp102 = (2026u << 20) | (3u << 16) | (2u << 11) | (14u << 6) | 20u;
        public const uint Timestamp105 = (2026u << 20) | (11u << 16) | (20u << 11) | (10u << 6) | 30u;
        /// <summary>
        /// The 0x26C-byte vector table ends at 0x5A6C, before FwDescrAddr; the 48-byte descriptor
        /// ends at 0x5AB0, before CodeAddr, where the 200 code bytes start.
        /// </summary>
        public const uint FwStart = 0x5800;
        public const uint FwDescrAddr = 0x5A80;
        public const uint CodeAddr = 0x5B00;

        public static string Folder(string name)
        {
            // Paths are built from the folder of the assembly that holds MainController.
            return Path.Combine(Path.GetDirectoryName(typeof(MainController).Assembly.Location), name);
        }

        /// <summary>
        /// Empties firmware/, doc/ and settings/ beside the program.
        /// </summary>
        public static void Reset()
        {
            // Deletes recursively, then recreates only firmware/; doc/ and settings/ stay absent
            // until a test makes them, and other folders such as log/ are left as they are.
            foreach (string name in new[] { "firmware", "doc", "settings" })
            {
                if (Directory.Exists(Folder(name)))
                    Directory.Delete(Folder(name), true);
            }
            Directory.CreateDirectory(Folder("firmware"));
        }

        public static SimulatedNodeFile Node(int nodeId, ushort? fwVersion = null, bool usb = false, uint productCode = BccDrive, ushort buildVariant = 1, uint timestamp = Timestamp102)
        {
            // The serial number is 21050000 plus the node ID, so node 6 reports 21050006.
            return new SimulatedNodeFile
            {
                NodeId = nodeId, ProductCode = productCode, BuildVariant = buildVariant, DeviceId = 1, ConfigMode = 0,
                SerialNumber = (uint)(21050000 + nodeId), FwVersion = fwVersion, FwTimestamp = timestamp, UsbConnected = usb,
            };
        }

        public static void Bus(int usbAdapters, params SimulatedNodeFile[] nodes)
        {
            // A single fixed file name is overwritten on every call, which holds up only because
            // tests run one at a time.
            string path = Path.Combine(Path.GetTempPath(), "TivaCUpdater.Tests.bus.xml");
            using (StreamWriter writer = new StreamWriter(path))
            {
                new XmlSerializer(typeof(SimulatedBusFile)).Serialize(writer, new SimulatedBusFile { UsbAdapters = usbAdapters, Nodes = nodes.ToList() });
            }
            SimulatedBus.Load(path);
        }

        public static void Bus(params SimulatedNodeFile[] nodes)
        {
            Bus(1, nodes);
        }

        public static byte[] Words(params uint[] words)
        {
            // Each word becomes four bytes in BitConverter's host byte order, little-endian on
            // common .NET hosts, so Words(0x12345678) yields 78 56 34 12.
            return words.SelectMany(BitConverter.GetBytes).ToArray();
        }

        public static byte[] Vectors()
        {
            // 0x26C / 4 = 155 words, 620 bytes; entry 0 is a fixed value and entry i is 0x5B01 +
            // 4·i, so entry 1 is 0x5B05.
            return Words(Enumerable.Range(0, 0x26C / 4).Select(i => i == 0 ? 0x20008000u : 0x5B01u + 4 * (uint)i).ToArray());
        }

        public static byte[] Descriptor(ushort version, uint timestamp, uint productCode = BccDrive, ushort buildVariant = 1, uint crc = 0xFFFFFFFF)
        {
            // Twelve words, 48 bytes: version in the third, product code in the fourth, timestamp
            // in the eighth, build variant in the ninth and crc last, where the default 0xFFFFFFFF
            // is the value the selection tests accept.
            return Words(0x581ACA58, 0x00010000, version, productCode, FwStart, 0x3A800, 0, timestamp, buildVariant, 0, 0, crc);
        }

        public static byte[] Code()
        {
            // 200 bytes of (i·7 + 3) cut to a byte, so the bytes vary and a shifted copy fails the
            // flash comparison.
            return Enumerable.Range(0, 200).Select(i => (byte)(i * 7 + 3)).ToArray();
        }

        /// <summary>
        /// One Intel HEX record with its checksum.
        /// </summary>
        public static string Record(int address, int type, params byte[] data)
        {
            // Byte count, address high byte, address low byte and type come before the data; the
            // address is cut to 16 bits, and a count above 255 would wrap.
            byte[] bytes = new byte[] { (byte)data.Length, (byte)(address >> 8), (byte)address, (byte)type }.Concat(data).ToArray();
            // Subtraction binds tighter than &, so this is (0x100 − sum) & 0xFF, the two's
            // complement of the byte sum: Record(0, 1) has bytes 00 00 00 01, sum 1, checksum FF,
            // giving :00000001FF.
            byte checksum = (byte)(0x100 - bytes.Sum(b => b) & 0xFF);
            return ":" + Convert.ToHexString(bytes) + checksum.ToString("X2");
        }

        /// <summary>
        /// An image of the given blocks (address, bytes) as Intel HEX.
        /// </summary>
        public static string Hex(params (uint Address, byte[] Data)[] blocks)
        {
            StringBuilder hex = new StringBuilder();
            // A type 4 record with 00 00 sets the upper address half to zero, so the data records
            // carry the full addresses used here, all of which fit in 16 bits.
            hex.AppendLine(Record(0, 4, 0, 0));
            foreach ((uint address, byte[] data) in blocks)
            {
                // Chunks of at most 16 bytes at consecutive addresses, so each block stays
                // contiguous for the parser.
                for (int i = 0; i < data.Length; i += 16)
                    hex.AppendLine(Record((int)address + i, 0, data.Skip(i).Take(16).ToArray()));
            }
            hex.AppendLine(Record(0, 1));
            return hex.ToString();
        }

        /// <summary>
        /// Writes an image of vector table, descriptor and code into firmware/.
        /// </summary>
        public static string Image(string name, ushort version, uint timestamp = Timestamp105, uint productCode = BccDrive, ushort buildVariant = 1)
        {
            string path = Path.Combine(Folder("firmware"), name);
            File.WriteAllText(path, Hex((FwStart, Vectors()), (FwDescrAddr, Descriptor(version, timestamp, productCode, buildVariant)), (CodeAddr, Code())));
            return path;
        }

        public static List<byte> Bytes(string hex)
        {
            // ASCII bytes of the text, the form that EnhancedIntelHexDataParser.ParseData takes.
            return Encoding.ASCII.GetBytes(hex).ToList();
        }
    }
}
