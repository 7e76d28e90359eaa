/*
 * Checks the connection steps against the simulated bus. Adapter search needs exactly one USB
 * adapter. A node scan fails on duplicate IDs, on too many nodes or when no node is supported.
 * Nodes of another product code or build variant block the update. The comm controller refuses bad
 * calls with distinct return codes. xUnit makes a new instance for each test, so Reset runs before
 * each one.
 */
using System.Linq;
using TivaCUpdater.Communication;
using VelbeFen.Communication;
using Xunit;
using static TivaCUpdater.Tests.Setup;

namespace TivaCUpdater.Tests
{
    /// <summary>
    /// Adapter search, node scan and node compatibility; the comm layer's checks.
    /// </summary>
    public class ConnectionTests
    {
        public ConnectionTests()
        {
            Reset();
        }

        [Theory]
        [InlineData(0, "Couldn't find any supported USB Devices!")]
        [InlineData(2, "Found too many USB Devices!")]
        public void AdapterSearch_NeedsExactlyOneAdapter(int adapters, string statusText)
        {
            // The only node is on USB, so the adapter count alone decides the outcome.
            Bus(adapters, Node(5, usb: true));
            Bench bench = new Bench();

            bench.MainController.InitConnection();

            Assert.Equal(statusText, bench.ViewModel.StatusText);
            Assert.True(bench.ViewModel.IsInFatalErrorState);
            Assert.Null(bench.CommModel.CanOpen);
        }

        [Theory]
        [InlineData("two nodes with ID 5", "Duplicate Node IDs!")]
        [InlineData("five nodes", "Found too many Nodes!")]
        [InlineData("other vendor", "Couldn't find any supported Nodes!")]
        public void FailedNodeScan_IsReportedAndStopsTheConnection(string bus, string statusText)
        {
            switch (bus)
            {
                case "two nodes with ID 5":
                    Bus(Node(5, usb: true), Node(5));
                    break;
                case "five nodes":
                    Bus(Node(1, usb: true), Node(2), Node(3), Node(4), Node(5));
                    break;
                default:
                    // Only the vendor ID differs from a supported node; Node leaves it at the
                    // simulation's default, which the comm layer test reads as 0x1A1.
                    SimulatedNodeFile node = Node(5, usb: true);
                    node.VendorId = 0x2A2;
                    Bus(node);
                    break;
            }
            // A matching image is present, so a missing image is not what the status reports.
            Image("bcc-drive-v1.05.behx", 0x0105);
            Bench bench = new Bench();

            bench.MainController.InitConnection();

            Assert.Equal(statusText, bench.ViewModel.StatusText);
            Assert.Empty(bench.Nodes);
        }

        [Fact]
        public void NodeScan_KeepsTheSupportedNodesOfTheRegardedProductCode()
        {
            SimulatedNodeFile otherVendor = Node(7, 0x0102);
            otherVendor.VendorId = 0x2A2;
            // 0x34 (USB Bridge) is ignored beside another product code; 0x9999 is no device of the table.
            Bus(Node(5, 0x0102, usb: true), Node(6, 0x0102, productCode: 0x34), otherVendor, Node(8, 0x0102, productCode: 0x9999));
            Bench bench = new Bench();

            // Runs only the connection and scan steps, without firmware selection, so the kept
            // nodes can be checked on their own.
            bench.ConnController.InitBaseConnection();
            bench.ConnController.GetConnectedNodes();

            // Nodes 6, 7 and 8 are dropped from the model's node list and from the comm model's
            // target IDs alike.
            Assert.Equal(new[] { 5 }, bench.MainModel.Nodes.Select(n => n.NodeID));
            Assert.Equal(new[] { 5 }, bench.CommModel.TargetNodeIds);
        }

        [Theory]
        [InlineData(0x0CAD, 1)]
        [InlineData(BccDrive, 2)]
        public void NodesOfOtherProductCodesOrBuildVariants_AreIncompatible(uint productCode, int buildVariant)
        {
            // The USB node 5 matches; node 6 differs by product code 0x0CAD in one case and by
            // build variant 2 in the other.
            Bus(Node(5, 0x0102, usb: true), Node(6, 0x0102, productCode: productCode, buildVariant: (ushort)buildVariant));
            Image("bcc-drive-v1.05.behx", 0x0105);
            Bench bench = new Bench();

            bench.MainController.InitConnection();

            Assert.Equal("Incompatible Nodes detected!", bench.ViewModel.StatusText);
            // One incompatible node blocks the update, although node 5 on its own would match.
            Assert.False(bench.ViewModel.ReadyToUpdate);
        }

        [Fact]
        public void CommLayer_RefusesCallsWithoutConnection()
        {
            Bench bench = new Bench();

            // Without a connection even a null node ID gives NOT_CONNECTED, while with one it
            // gives INVALID_NODE_ID, so the connection check comes first.
            Assert.Equal(CommRetCode.NOT_CONNECTED, bench.CommController.SdoRead(null, 0x1000, 0, out int _));
            Assert.Equal(CommRetCode.NOT_CONNECTED, bench.CommController.SdoWrite(5, 0x1011, 1, 3, 0));
            Assert.Equal(CommRetCode.NOT_CONNECTED, bench.CommController.SendNmt(NmtCommand.RESET_NODE, false));
            Assert.Equal(CommRetCode.NOT_CONNECTED, bench.CommController.SendRawCan(0x605, new byte[8], 8));
        }

        [Fact]
        public void CommLayer_ChecksNodeIdsLengthsAndFramesAndReportsAborts()
        {
            Bus(Node(5, 0x0102, usb: true));
            Bench bench = new Bench();
            bench.ConnController.InitBaseConnection();
            CommController comm = bench.CommController;

            // Node IDs null, 0 and 128 are refused; node 5 is accepted below.
            Assert.Equal(CommRetCode.INVALID_NODE_ID, comm.SdoRead(null, 0x1000, 0, out int _));
            Assert.Equal(CommRetCode.INVALID_NODE_ID, comm.SdoRead(0, 0x1000, 0, out int _));
            Assert.Equal(CommRetCode.INVALID_NODE_ID, comm.SdoWrite(128, 0x1011, 1, 4, 0));
            // A data size of 3 is refused, and so are raw frames given length 7 with an 8-byte
            // array and 9 bytes, beyond the 8 of a CAN frame.
            Assert.Equal(CommRetCode.INVALID_PARAM, comm.SdoWrite(5, 0x1011, 1, 3, 0));
            Assert.Equal(CommRetCode.INVALID_PARAM, comm.SendRawCan(0x605, new byte[8], 7));
            Assert.Equal(CommRetCode.INVALID_PARAM, comm.SendRawCan(0x605, new byte[9], 9));
            // Node 9 is not on the bus, so the read gets no answer and reports a timeout.
            Assert.Equal(CommRetCode.SDO_TIMEOUT, comm.SdoRead(9, 0x1000, 0, out int _));

            Assert.Equal(CommRetCode.OK, comm.SdoRead(5, 0x1018, 1, out int vendorId));
            Assert.Equal(0x1A1, vendorId);
            // The simulated node aborts a read of 0x6000; the abort code outlives the next
            // successful read, and reading LastSdoAbort returns it once and then 0.
            Assert.Equal(CommRetCode.SDO_ABORT, comm.SdoRead(5, 0x6000, 0, out int _));
            Assert.Equal(CommRetCode.OK, comm.SdoRead(5, 0x1000, 0, out int _));
            Assert.Equal(0x06020000u, comm.LastSdoAbort.Code);
            Assert.Equal(0u, comm.LastSdoAbort.Code);
        }
    }
}
