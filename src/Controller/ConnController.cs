/*
 * Finds the single attached USB HID adapter, opens a CANopen connection over it, and narrows the
 * nodes on the bus down to the ones a firmware update should target. The expected call order is
 * InitBaseConnection, then GetConnectedNodes, then CheckNodeCompatibility. Each step checks the
 * shared MainModel status afterwards and stops once it is at or above the error threshold. Node
 * discovery sends an SDO read to every node ID without waiting, then collects replies in
 * respondingNodeIds. Those replies arrive on the receive thread through onAsyncCanRx, so every
 * access to that list is locked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VelbeFen.Communication;
using Serilog;
using TivaCUpdater.FirmwareBinary;
using TivaCUpdater.Model;
using TivaCUpdater.Model.Enum;
using TivaCUpdater.Updater.Data;
using TivaCUpdater.Utils;
using System.Threading;

namespace TivaCUpdater.Controller
{
    public class ConnController
    {
        // usb controller min and max node ids
        private const int NODE_ID_MIN = 1;
        /// <summary>
        /// Together with NODE_ID_MIN this covers every ID that the 7-bit mask in onAsyncCanRx can
        /// yield, except 0.
        /// </summary>
        private const int NODE_ID_MAX = 127;
        /// <summary>
        /// Timeout passed to each blocking SdoUl call in the filtering stage of
        /// searchSupportedNodes.
        /// </summary>
        public const int DEFAULT_SDO_TIMEOUT = 100;
        // status values from here on denote a failure
        private const int STATUS_ERROR_MIN = (int)Status.FatalErrorCategory;
        /// <summary>
        /// Compared with sub-index 1 of the identity object read from each node; a mismatch drops
        /// the node.
        /// </summary>
        private const uint VENDOR_ID = CalrenorDevices.CalrenorVendorId;

        private readonly MainModel mainModel;

        /// <summary>
        /// Set only when searchUsbDevices finds exactly one device, and read for its Path by
        /// ConnectUsbDevice.
        /// </summary>
        private HidDevice targetDevice;

        /// <summary>
        /// Written by onAsyncCanRx on the receive thread and cleared by searchSupportedNodes and
        /// DisconnectUsbDevice. All access locks the list instance itself.
        /// </summary>
        private readonly List<int> respondingNodeIds;
        /// <summary>
        /// Pairs a responding node ID with the product code used for filtering. For an update
        /// agent, that code is the one read from its firmware descriptor.
        /// </summary>
        public struct SupportedNode
        {
            public int NodeId { get; }
            public uint ProductCode { get; }

            public SupportedNode(int nodeId, uint productCode)
            {
                NodeId = nodeId;
                ProductCode = productCode;
            }
        }

        public ConnController(MainModel mainModel)
        {
            this.mainModel = mainModel;
            respondingNodeIds = new List<int>();
        }

        /// <summary>
        /// searchUsbDevices writes the status only on failure, so an error status left over from an
        /// earlier step also keeps the connection from being opened.
        /// </summary>
        public void InitBaseConnection()
        {
            Log.Information("ConnController> Init base connection");
            searchUsbDevices();
            if ((int)mainModel.StatusModel.CurrentStatus >= STATUS_ERROR_MIN)
            {
                return;
            }
            ConnectUsbDevice();
        }

        /// <summary>
        /// On any error status, Nodes is left as it was; otherwise it is rebuilt from scratch with
        /// one NodeModel per target ID.
        /// </summary>
        public void GetConnectedNodes()
        {
            Log.Information("ConnController> Get connected nodes");
            searchSupportedNodes();
            if ((int)mainModel.StatusModel.CurrentStatus >= STATUS_ERROR_MIN)
            {
                return;
            }
            mainModel.Nodes.Clear();
            foreach (int nodeId in mainModel.CommModel.TargetNodeIds)
            {
                NodeModel node = new NodeModel(nodeId);
                mainModel.Nodes.Add(node);
            }
        }

        /// <summary>
        /// Nodes pass when at most one distinct defined product code and at most one distinct
        /// defined build variant remain. For example, codes {A, A, 0xFFFFFFFF} collapse to {A} and
        /// pass, while {A, B} fail. An empty Nodes list sets NoNodes instead.
        /// </summary>
        public void CheckNodeCompatibility()
        {
            Log.Information("ConnController> Check node compatibility");
            if (mainModel.Nodes.Count == 0)
            {
                mainModel.StatusModel.CurrentStatus = Status.NoNodes;
                return;
            }
            List<uint> productCodes = new List<uint>();
            foreach (NodeModel node in mainModel.Nodes)
            {
                UInt32 productCode = node.DeviceFirmwareDescriptor.ProductCode;
                if (productCode == UInt32.MaxValue)
                {
                    Log.Warning("ConnController> Node " + node.NodeID + " has an undefined product code, which is compatible by default");
                }
                else if (!productCodes.Contains(productCode))
                {
                    productCodes.Add(productCode);
                }
            }
            // The status is set to DeviceConnected only after both the product code check and the
            // build variant check pass.
            if (productCodes.Count > 1)
            {
                string s = "ConnController> Product codes are incompatible:";
                foreach (uint productCode in productCodes)
                {
                    s += $" ProductCode={productCode.HexUInt32String()}";
                }
                Log.Error(s);
                mainModel.StatusModel.CurrentStatus = Status.IncompatibleNodes;
                return;
            }
            List<ushort> buildVariants = new List<ushort>();
            foreach (NodeModel node in mainModel.Nodes)
            {
                UInt16 buildVariant = node.DeviceFirmwareDescriptor.BuildVariant;
                if (buildVariant == FirmwareData.UNDEFINED_BUILD_VARIANT || buildVariant == FirmwareData.UNSPECIFIED_BUILD_VARIANT)
                {
                    Log.Warning("ConnController> Node " + node.NodeID + " has an undefined/unspecified build variant, which is compatible by default");
                }
                else if (!buildVariants.Contains(buildVariant))
                {
                    buildVariants.Add(buildVariant);
                }
            }
            if (buildVariants.Count > 1)
            {
                string s = "ConnController> Build variants are incompatible:";
                foreach (ushort buildVariant in buildVariants)
                {
                    s += $" BuildVariant={buildVariant.HexUInt16String()}";
                }
                Log.Error(s);
                mainModel.StatusModel.CurrentStatus = Status.IncompatibleNodes;
                return;
            }
            Log.Information("ConnController> Nodes are compatible");
            mainModel.StatusModel.CurrentStatus = Status.DeviceConnected;
        }

        // search for candidates
        private void searchUsbDevices()
        {
            Log.Information("ConnController> Search USB devices");
            // Exactly one device must be found; zero or several set a status and leave
            // targetDevice unchanged.
            HidDevice[] usbDevices = CommUsbHid.FindCALRENORDevices(false).ToArray();
            var numOfDevs = usbDevices.Length;
            if (numOfDevs > 1)
            {
                Log.Information($"ConnController> Found too many USB devices ({numOfDevs})");
                mainModel.StatusModel.CurrentStatus = Status.TooManyUsbDevices;
                return;
            }
            else if (numOfDevs < 1)
            {
                Log.Information($"ConnController> Couldn't find any USB devices");
                mainModel.StatusModel.CurrentStatus = Status.NoUsbDevices;
                return;
            }
            targetDevice = usbDevices[0];
            Log.Information($"ConnController> Found USB device: Name={targetDevice.Name}, Path={targetDevice.Path}, VendorId={((uint)targetDevice.VendorId).HexUInt32String()}, ProductId={((uint)targetDevice.ProductId).HexUInt32String()}");
        }

        public void ConnectUsbDevice()
        {
            // Stops any previous CanOpen instance and clears stale replies before a new instance
            // replaces it.
            DisconnectUsbDevice();
            try
            {
                Log.Information("ConnController> Connect USB device");
                CommUsbHidSettings usbCommSettings = new CommUsbHidSettings(targetDevice.Path);
                mainModel.CommModel.CanOpen = new CanOpen(CanTransportProtocolType.CanOverHid);
                // Handlers are attached before Connect so events raised while or right after
                // connecting reach this controller.
                mainModel.CommModel.CanOpen.ConnectionLost += OnConnectionLost;
                mainModel.CommModel.CanOpen.RxError += onRxError;
                mainModel.CommModel.CanOpen.AsyncCanRx += onAsyncCanRx;
                mainModel.CommModel.CanOpen.Connect(usbCommSettings, 1000);
                Log.Information($"ConnController> USB device successfully connected");
            }
            catch (Exception ex)
            {
                // After a failure, CommModel.CanOpen still holds the new instance and the status
                // is not changed; only the log records the error.
                Log.Error($"ConnController> Connection failed: {ex.Message}");
                return;
            }
        }
        private void searchSupportedNodes()
        {
            Log.Information("ConnController> Search supported nodes");
            // Replies from an earlier scan would otherwise be counted as nodes on the bus now.
            lock (this.respondingNodeIds) this.respondingNodeIds.Clear();
            // Reset first so that every early return below leaves an empty target list.
            mainModel.CommModel.TargetNodeIds = new List<int>();
            Log.Information($"ConnController> Scan nodes {NODE_ID_MIN} .. {NODE_ID_MAX}");
            for (int nodeId = NODE_ID_MIN; nodeId <= NODE_ID_MAX; nodeId++)
            {
                try
                {   // to response, we need a node ID to SDO
                    // Only sends the request; replies are gathered asynchronously by onAsyncCanRx.
                    // An exception for one ID is written to the console and the scan moves on to
                    // the next ID.
                    this.mainModel.CommModel.CanOpen.UnattendedSdoUl(nodeId, (int)HwSpec.ObjIdx.DevType, 0x0);
                }
                catch (Exception ex)
                {
                System.Console.WriteLine("Searching for Nodes Exception " + ex.Message);
                }
            }
            // wait for responses
            Thread.Sleep(2000);
            // Late replies are still added on the receive thread, so the scan goes on with a copy.
            List<int> respondingNodeIds;
            lock (this.respondingNodeIds) respondingNodeIds = new List<int>(this.respondingNodeIds);
            respondingNodeIds.Sort();
            string s = "Responding nodes:";
            foreach (int nodeId in respondingNodeIds)
            {
                s += " " + nodeId;
            }
            Log.Information("ConnController> " + s);
            // Each reply adds one entry, so two devices sharing an ID show up twice. For example,
            // replies 5, 5, 9 give Count 3 but Distinct 2.
            var hasDuplicates = respondingNodeIds.Count != respondingNodeIds.Distinct().ToList().Count;
            if (hasDuplicates)
            {   // user must ensure to connect only unique nodes
                Log.Error("ConnController> Duplicate node IDs");
                mainModel.StatusModel.CurrentStatus = Status.DuplicateNodeIds;
                return;
            }
            else if (respondingNodeIds.Count == 0)
            {   // more than 0 nodes must respond
                Log.Error("ConnController> Couldn't find any nodes");
                mainModel.StatusModel.CurrentStatus = Status.NoNodes;
                return;
            }
            Log.Information("ConnController> Filter supported nodes");
            var nodes = new List<SupportedNode>();
            foreach (var nodeId in respondingNodeIds)
            {
                try
                {
                    // Blocking reads per node; an exception here skips only this node and the loop
                    // goes on.
                    uint vendorId = (uint)this.mainModel.CommModel.CanOpen.SdoUl(nodeId, (int)HwSpec.ObjIdx.IdObj, 1, DEFAULT_SDO_TIMEOUT);
                    if (vendorId != VENDOR_ID)
                    {
                        Log.Information($"ConnController> Node {nodeId}: unsupported VendorId {vendorId.HexUInt32String()}");
                        continue;
                    }
                    uint productCode = (uint)this.mainModel.CommModel.CanOpen.SdoUl(nodeId, (int)HwSpec.ObjIdx.IdObj, 2, DEFAULT_SDO_TIMEOUT);
                    if(CalrenorDevices.IsTm4cUpdateAgentProductCode(productCode))
                    {   // If the product code of the device is the one of the update agent, we retrieve the product code from the sub-index 4 of the firmware descriptor.
                        productCode = (uint)this.mainModel.CommModel.CanOpen.SdoUl(nodeId, (int)HwSpec.ObjIdx.FwDescr_ua, 4, DEFAULT_SDO_TIMEOUT);
                    }
                    // The check uses the substituted descriptor code when the node runs the update
                    // agent.
                    if (!CalrenorDevices.IsSupportedProductCode(productCode))
                    {
                        Log.Information($"ConnController> Node {nodeId}: unsupported ProductCode {productCode.HexUInt32String()}");
                        continue;
                    }
                    nodes.Add(new SupportedNode(nodeId, productCode));
                }
                catch (Exception ex)
                {
                    Log.Error($"ConnController> Node {nodeId}: {ex.Message}");
                }
               
            }
            if (nodes.Count == 0)
            {
                Log.Warning("ConnController> Supported nodes: none");
            }
            else
            {
                var supportedNodesText = string.Empty;
                foreach (var node in nodes)
                {
                    supportedNodesText = $"{supportedNodesText} {node.NodeId}";
                }
                Log.Information($"ConnController> Supported nodes:{supportedNodesText}");
            }
            Log.Information("ConnController> Filter regarded product codes");
            // Collects the distinct product codes among the supported nodes, in node order.
            var productCodes = new List<uint>();
            foreach (var node in nodes)
            {
                if (!productCodes.Contains(node.ProductCode))
                {
                    productCodes.Add(node.ProductCode);
                }
            }
            // if more than 1 different product code is found, try to ignore those which says IgnoreWhenConflictingProductCodes
            if (productCodes.Count > 1)
            {
                var removeProductCodes = new List<uint>();
                foreach (var productCode in productCodes)
                {
                    // For example, with codes {A, B} where only B carries this attribute, only A
                    // is kept. If every code carries it, all are removed and the scan ends with
                    // NoNodes.
                    if (CalrenorDevices.GetCalrenorProdCodeAttr(productCode) == ProdCodeAttr.IgnoreWhenConflictingProductCodes)
                    {
                        Log.Information($"ConnController> Ignore ProductCode {productCode.HexUInt32String()}");
                        removeProductCodes.Add(productCode);
                    }
                }
                // Removal happens in a second loop because removing from productCodes while
                // enumerating it would throw.
                foreach (var productCode in removeProductCodes)
                {
                    productCodes.Remove(productCode);
                }
            }
            // ensure that only node IDs of supported product codes get processed
            if (productCodes.Count == 0)
            {
                Log.Warning("ConnController> Regarded product codes: none");
            }
            else
            {
                var regardedProductCodesText = string.Empty;
                foreach (var productCode in productCodes)
                {
                    regardedProductCodesText = $"{regardedProductCodesText} {productCode.HexUInt32String()}";
                }
                Log.Information($"ConnController> Regarded product codes:{regardedProductCodesText}");
            }
            // Nodes whose product code was removed above are dropped here.
            var nodeIds = new List<int>();
            foreach (var node in nodes)
            {
                if (productCodes.Contains(node.ProductCode))
                {
                    nodeIds.Add(node.NodeId);
                }
                else
                {
                    Log.Information($"ConnController> Ignore node {node.NodeId} (ProductCode {node.ProductCode.HexUInt32String()})");
                }
            }
            if (nodeIds.Count == 0)
            {
                Log.Warning("ConnController> Regarded nodes: none");
                mainModel.StatusModel.CurrentStatus = Status.NoNodes;
                return;
            }
            else if (nodeIds.Count > mainModel.CommModel.MaximumNodes)
            {   // only up to n nodes are supported for a firmware update
                Log.Error($"ConnController> Too many nodes: {nodeIds.Count}");
                mainModel.StatusModel.CurrentStatus = Status.TooManyNodes;
                return;
            }
            var regardedNodesText = string.Empty;
            foreach (var nodeId in nodeIds)
            {
                regardedNodesText = $"{regardedNodesText} {nodeId}";
            }
            Log.Information($"ConnController> Regarded nodes:{regardedNodesText}");
            // Assigned only on success. The IDs are ascending because respondingNodeIds was sorted
            // and nodes keeps that order.
            mainModel.CommModel.TargetNodeIds = nodeIds;
        }

        /// <summary>
        /// Always tears down the connection first. ExpectedConnectionLoss only decides whether the
        /// loss is reported as an error status.
        /// </summary>
        public void OnConnectionLost(object sender, EventArgs e)
        {
            this.DisconnectUsbDevice();
            if (mainModel.CommModel.ExpectedConnectionLoss)
            {
                Log.Information("ConnController> Expected connection loss");
                return;
            }
            Log.Error("ConnController> Connection loss");
            mainModel.StatusModel.CurrentStatus = Status.ConnectionLost;
        }

        public event EventHandler ConnLost;
        /// <summary>
        /// The null-conditional call makes raising the event with no subscribers a no-op.
        /// </summary>
        protected virtual void OnConnLost(EventArgs e)
        {
            this.ConnLost?.Invoke(this, e);
        }

        private void onRxError(object sender, ExceptionEventArgs e)
        {
            System.Console.WriteLine("Rx Error");
        }

        /// <summary>
        /// Runs on the receive thread and needs at least 4 data bytes: byte 1 and byte 2 hold the
        /// object index (low byte first) and byte 3 the sub-index.
        /// </summary>
        private void onAsyncCanRx(object sender, AsyncCanRxEventArgs e)
        {
            var can = e.CanPacket.CanPacket;
            var data = can.Data;      // get CAN data
            if (data == null || data.Length < 4)
            {
                return;
            }

            // check if response was a SDO read on 0x100
            byte[] index = { data[1], data[2]}; // eg. index 0x1000, low byte before high byte
            int objectIndex = 0;
            try{
            // On a little-endian host, bytes {0x00, 0x10} give 0x1000.
            objectIndex = BitConverter.ToInt16(index, 0);
            }
            catch (Exception ex)
            {
                System.Console.WriteLine(ex);
            }
            int subindex = data[3];
            if (objectIndex == (int)HwSpec.ObjIdx.DevType && subindex == 0)
            {   // get node ID from response
                // on the default node ID it's +0x700, for LSS/changed node id it's +0x580-0x5F0, actually there are no restrictions on COB-ID, but we ignore it here, because it would be way crazy
                // see: CANopen Application Layer and Communications Profile CiA Draft Standard 301 (CAN in Automation e.V.) - Version 4.02
                int nodeId = can.CobId & 0x7F;
                lock (respondingNodeIds) respondingNodeIds.Add(nodeId);
            }
        }

        /// <summary>
        /// Called before every connect and on connection loss. In the finally block CanOpen is set
        /// to null even if Stop throws, so the next ConnectUsbDevice starts from a fresh instance.
        /// Only the ConnectionLost handler is detached here.
        /// </summary>
        public void DisconnectUsbDevice()
        {
            lock (respondingNodeIds) respondingNodeIds.Clear();
            if (this.mainModel.CommModel.CanOpen != null)
            {
                Log.Information("ConnController> Disconnect USB device");
                try
                {
                    this.mainModel.CommModel.CanOpen.Stop();
                    this.mainModel.CommModel.CanOpen.ConnectionLost -= OnConnectionLost;
                    Log.Information($"ConnController> Disconnected USB device");
                }
                catch (Exception ex)
                {
                    Log.Warning($"ConnController> Disconnection failed: {ex.Message}");
                }
                finally
                {
                    this.mainModel.CommModel.CanOpen = null;
                }
            }
        }
    }
}
