/*
 * Drives a firmware update of every node the model lists, from first connection to final reset,
 * and keeps the shared MainModel status and progress current for the window. InitConnection opens
 * the base connection and reads each node's updater info. It boots any node not yet in
 * update-agent mode and checks compatibility. It then picks the newest local firmware that fits
 * and replaces _fwData with it. UpdateDevices relies on that _fwData. It programs the nodes one by
 * one, resets them, runs any post-update routine and resets them again if needed. Both methods
 * report results only through StatusModel.CurrentStatus and the per-node CurrentStatus, never
 * through return values.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Serilog;
using TivaCUpdater.Communication;
using TivaCUpdater.FirmwareBinary;
using TivaCUpdater.Help;
using TivaCUpdater.Logger;
using TivaCUpdater.Model;
using TivaCUpdater.Model.Enum;
using TivaCUpdater.Settings;
using TivaCUpdater.Updater;
using TivaCUpdater.Updater.Data;
using TivaCUpdater.Updater.Model;
using static TivaCUpdater.Updater.Model.SharedMemory;
using FirmwareDescriptor = TivaCUpdater.Updater.Model.FirmwareDescriptor;
using UpdateAgentDescriptor = TivaCUpdater.Updater.Model.UpdateAgentDescriptor;

namespace TivaCUpdater.Controller
{
    /// <summary>
    /// All device calls go through the single _updCtrl, so every step first selects a node with
    /// SelectNode before issuing commands for it.
    /// </summary>
    public class MainController
    {
        /// <summary>
        /// Shared with the window. Status, progress and node data written here are what the user
        /// sees, and most steps read CurrentStatus back to decide whether to continue.
        /// </summary>
        private readonly MainModel _mainModel;
        private readonly UpdaterController _updCtrl;
        /// <summary>
        /// Replaced through the out argument of GetLatestCompatibleFirmware on every selection
        /// attempt, whatever the result. UpdateDevices, CheckHelpFiles and OpenReadme read whatever
        /// was stored last.
        /// </summary>
        private FirmwareData _fwData;
        /// <summary>
        /// Read only for ApplicationSettings.SkipPostUpdateRoutine in UpdateDevices.
        /// </summary>
        private SettingsController _settingsController;

        public MainController(MainModel mainModel, CommController commController, ConnController connController)
        {
            CommController = commController;
            ConnController = connController;

            _mainModel = mainModel;
            _updCtrl = new UpdaterController(_mainModel);
            // Progress events raised while a node is programmed are written straight into
            // StatusModel.UpdateProgress, so the bar moves during updateDevice without this class
            // polling.
            _updCtrl.OnUpdateProgress += updCtrl_OnUpdateProgress;
            _fwData = new FirmwareData();
            _settingsController = new SettingsController();
        }

        /// <summary>Gets the communication controller</summary>
        public CommController CommController { get; }
        public ConnController ConnController { get; }

        #region Public Methods

        /// <summary>
        /// Initializes the connection to the HW
        /// </summary>
        public void InitConnection()
        {
            // The finally block sets progress back to 0 on every exit path: early returns on
            // errors, the ReadyForUpdate case and exceptions.
            try
            {
                Log.Information("MainController> Init");
                // Status must be Init here so that any error status left from an earlier attempt
                // does not trip the ErrorCategory checks below.
                _mainModel.StatusModel.CurrentStatus = Status.Init;
                _mainModel.StatusModel.UpdateProgress = 0;

                //close and open the base connection
                ConnController.InitBaseConnection();
                // InitBaseConnection reports failure only through the status. Any status at or
                // above ErrorCategory stops initialisation here.
                if (_mainModel.StatusModel.CurrentStatus >= Status.ErrorCategory)
                    return;

                //scan all nodes to verify UA mode
                ConnController.GetConnectedNodes();
                // GetConnectedNodes fills _mainModel.Nodes and, like InitBaseConnection, signals
                // failure only through the status.
                if (_mainModel.StatusModel.CurrentStatus >= Status.ErrorCategory)
                    return;
                // Progress plan: 0–20 connection, 20–40 first scan, 50–60 booting into update
                // agent, 70–90 second scan, 90–100 compatibility check.
                _mainModel.StatusModel.UpdateProgress = 20;
                var nodesToPutInUa = new List<NodeModel>();
                foreach (var node in _mainModel.Nodes)
                {
                    //update node data
                    _updCtrl.SelectNode(node.NodeID);
                    // One unreadable node stops the whole initialisation with NodeNotSupported,
                    // and the remaining nodes are not read.
                    if (_updCtrl.ReadUpdaterInfo() != UpdaterRetCode.OK)
                    {
                        _mainModel.StatusModel.CurrentStatus = Status.NodeNotSupported;
                        return;
                    }
                    // Copies descriptors, serial number, mode and the USB flag into the node
                    // before its mode is judged, so the UI shows the node even if it is not in
                    // update agent.
                    syncSingleNodeData(node, _updCtrl.UpdaterInfo);

                    // Nodes already in update agent are left alone. Only the others are collected
                    // and booted below.
                    node.InUa = _updCtrl.UpdaterInfo.DeviceMode == DeviceMode.UpdateAgent;
                    if(!node.InUa)
                        nodesToPutInUa.Add(node);

                    // Integer division, computed only inside the loop, so an empty node list never
                    // divides by zero. With 3 nodes each step adds 6, reaching 38, and the next
                    // line then sets 50 regardless.
                    var singleNodeProgress = 20 / _mainModel.Nodes.Count;
                    _mainModel.StatusModel.UpdateProgress += singleNodeProgress;
                }
                _mainModel.StatusModel.UpdateProgress = 50;
                //Set all nodes into UA
                if(nodesToPutInUa.Count > 0)
                {
                    // Booting drops the node's connection, so GetConnectedNodes is called again
                    // afterwards to rebuild the node list before it is read.
                    putNodesIntoUpdateAgent(nodesToPutInUa);
                    _mainModel.StatusModel.UpdateProgress = 60;

                    //scan all nodes and check for UA mode
                    ConnController.GetConnectedNodes();
                    if (_mainModel.StatusModel.CurrentStatus >= Status.ErrorCategory)
                        return;
                    _mainModel.StatusModel.UpdateProgress = 70;
                    // Second pass. Here a node still outside update agent is a hard failure
                    // (NodeNotInUa) instead of a candidate for booting.
                    foreach (var node in _mainModel.Nodes)
                    {
                        _updCtrl.SelectNode(node.NodeID);
                        if (_updCtrl.ReadUpdaterInfo() != UpdaterRetCode.OK)
                        {
                            _mainModel.StatusModel.CurrentStatus = Status.NodeNotSupported;
                            return;
                        }
                        syncSingleNodeData(node, _updCtrl.UpdaterInfo);

                        node.InUa = _updCtrl.UpdaterInfo.DeviceMode == DeviceMode.UpdateAgent;
                        if (!node.InUa)
                        {
                            _mainModel.StatusModel.CurrentStatus = Status.NodeNotInUa;
                            return;
                        }
                        // Same spread as the first pass. With 3 nodes progress goes 70, 76, 82, 88
                        // before being set to 90.
                        var singleNodeProgress = 20 / _mainModel.Nodes.Count;
                        _mainModel.StatusModel.UpdateProgress += singleNodeProgress;
                    }
                }
                _mainModel.StatusModel.UpdateProgress = 90;
                // CheckNodeCompatibility reports through the status. Firmware selection runs only
                // if it leaves DeviceConnected.
                ConnController.CheckNodeCompatibility();
                _mainModel.StatusModel.UpdateProgress = 100;

                //check node for possible updates
                if (_mainModel.StatusModel.CurrentStatus != Status.DeviceConnected)
                    return;
                //get the latest firmware from the local FW repository
                if (!selectLatestCompatibleFirmware(_updCtrl.UpdaterInfo.DeviceProductCode, _updCtrl.UpdaterInfo.DeviceBuildVariant))
                {
                    // Firmware selection failed because no file matched or verification failed.
                    // The nodes stay connected, but the status prevents reaching ReadyForUpdate.
                    _mainModel.StatusModel.CurrentStatus = Status.NoFirmware;
                    return;
                }
                // Only this path leaves _fwData holding verified firmware for UpdateDevices.
                _mainModel.StatusModel.CurrentStatus = Status.ReadyForUpdate;
            }
            finally
            {
                _mainModel.StatusModel.UpdateProgress = 0;
            }
        }

        /// <summary>
        /// Each listed node is booted one at a time: boot command, a 3 s pause, then the base
        /// connection is reopened before the next boot is sent.
        /// </summary>
        private void putNodesIntoUpdateAgent(List<NodeModel> nodesToPutInUa)
        {
            Log.Information("MainController> Put all devices into UA mode");
            // Raised for the whole loop so the drop caused by each reboot is treated as expected.
            // It is lowered only after the last node has reconnected.
            _mainModel.CommModel.ExpectedConnectionLoss = true;
            foreach (var node in nodesToPutInUa)
            {
                _updCtrl.BootUpdateAgent(node.NodeID);
                Thread.Sleep(3000);
                ConnController.InitBaseConnection();
            }
            _mainModel.CommModel.ExpectedConnectionLoss = false;
        }

        /// <summary>
        /// The product code and build variant come from the updater info last read in
        /// InitConnection. The firmware is accepted only if it is found for the memory map and then
        /// passes VerifyFirmware against that same map.
        /// </summary>
        private bool selectLatestCompatibleFirmware(uint productCode, ushort buildVariant)
        {
            Log.Information("MainController> Select latest compatible firmware");
            // The binary descriptor is cleared first, so a failed search or verification leaves no
            // descriptor from an earlier firmware in UpdaterInfo.
            _updCtrl.UpdaterInfo.InvalidateBinFwDescriptor();
            FirmwareRetCode r = FirmwareController.GetLatestCompatibleFirmware(productCode, buildVariant, _updCtrl.UpdaterInfo.MemMap, out _fwData);
            if (r != FirmwareRetCode.OK)
                return false;
            r = FirmwareController.VerifyFirmware(_fwData, _updCtrl.UpdaterInfo.MemMap);
            if (r != FirmwareRetCode.OK)
                return false;
            // These two steps run only after both checks pass. The file descriptor shown in the UI
            // and used later by the post-update routine lookup then always describes verified
            // firmware.
            _updCtrl.UpdaterInfo.UpdateBinFwDescriptor(_fwData.FirmwareDescr);
            syncFileFWDescriptorDataToUI(_mainModel.FileFirmwareDescriptor, _fwData.FirmwareDescr);
            return true;
        }

        /// <summary>
        /// Update all nodes with a compatible firmware
        /// </summary>
        public void UpdateDevices(bool autostart)
        {
            Log.Information("MainController> Update devices");

#region Early Exit for Autostart Mode
            // In autostart mode every node is compared with the selected firmware by version and
            // build timestamp. Only when every node matches is the whole update skipped. If one
            // node differs, every node is still processed below.
            if (autostart)
            {
                Log.Information("MainController> Autostart requested");
                //Verify that there is no device with identical firmware, because this would result in errors, further below
                bool isThereASuitableUpdateCandidate = false;
                foreach (var node in _mainModel.Nodes)
                {
                    // Both fields must match for "identical". Same version with a different
                    // timestamp counts as differing and marks the node ReadyForUpdate.
                    if (node.DeviceFirmwareDescriptor.FWVersion == _fwData.FirmwareDescr.FwVersion && node.DeviceFirmwareDescriptor.FWTimeStamp == _fwData.FirmwareDescr.BuildTimestamp)
                    {
                        Log.Information($"MainController> Node {node.NodeID}: firmware identical");
                        node.CurrentStatus = NodeStatus.Autostart_IdenticalFirmware;
                    }
                    else
                    {
                        Log.Information($"MainController> Node {node.NodeID}: firmware differing");
                        node.CurrentStatus = NodeStatus.ReadyForUpdate;
                        isThereASuitableUpdateCandidate = true;
                    }
                }
                if (!isThereASuitableUpdateCandidate)
                {
                    Log.Warning($"MainController> Autostart aborted because the firmware binary is identical to the device firmware");
                    return;
                }
            }
#endregion
            // A single NMT broadcast puts all nodes into pre-operational state before any node is
            // programmed.
            putAllDevicesIntoNmtPreop();
            _mainModel.StatusModel.CurrentStatus = Status.Updating;

            //Update all nodes
            var updateErrorOccured = false;
            // This starting value is never reported. It is overwritten whenever updateErrorOccured
            // is set, and it is only read in that case.
            var lastUpdateError = Status.UpdateFailedCategory;
            foreach (var node in _mainModel.Nodes)
            {
                // Progress is reset per node because the progress events from _updCtrl start again
                // from the beginning for each device.
                _mainModel.StatusModel.UpdatingDevice = node;
                _mainModel.StatusModel.UpdateProgress = 0;
                updateDevice(node);
                if (node.CurrentStatus != NodeStatus.UpdateSuccessful)
                {
                        updateErrorOccured = true;
                        // The enum cast maps by numeric value: Status holds the update-failed codes
                        // of NodeStatus under the same numbers. Only the last failing node's code
                        // is reported, and the loop still goes on to update the remaining nodes.
                        lastUpdateError = (Status)node.CurrentStatus;
                }
            }
            //Determine overall status
            if (updateErrorOccured)
            {
                // Post-update processing and the resets are skipped entirely when any node failed,
                // so the nodes stay as updateDevice left them.
                _mainModel.StatusModel.CurrentStatus = lastUpdateError;
                return;
            }

            //After all updates processed, execute post-update processing
            _mainModel.StatusModel.CurrentStatus = Status.FinalizingUpdate;
            _mainModel.StatusModel.UpdateProgress = 0;
            // The list is copied so resetAllDevices iterates a snapshot of the nodes, not the live
            // collection. A 3 s pause follows each reset, or the whole batch when one USB node is
            // known.
            resetAllDevices(new List<NodeModel>(_mainModel.Nodes), 3000);
            _mainModel.StatusModel.UpdateProgress = 25;
            foreach (var node in _mainModel.Nodes)
            {
                _updCtrl.SelectNode(node.NodeID);
                // After the reset each node is read again. One unreadable node ends with
                // NodeNotSupported, and no post-update routine runs.
                if (_updCtrl.ReadUpdaterInfo() != UpdaterRetCode.OK)
                {
                    _mainModel.StatusModel.CurrentStatus = Status.NodeNotSupported;
                    return;
                }
                syncSingleNodeData(node, _updCtrl.UpdaterInfo);
                node.InUa = _updCtrl.UpdaterInfo.DeviceMode == DeviceMode.UpdateAgent;
                // Adds 10 per node from 25, so 3 or more nodes briefly pass 50 (3 nodes: 55)
                // before the next line sets 50.
                _mainModel.StatusModel.UpdateProgress += 10;
            }
            _mainModel.StatusModel.UpdateProgress = 50;

            //Restore all default param binaries
            var aResetAllDevicesIsRequired = false;
            // When this setting is on, no routine runs, aResetAllDevicesIsRequired stays false and
            // the second reset is skipped.
            if (_settingsController.ApplicationSettings.SkipPostUpdateRoutine)
                Log.Information($"MainController> Skip Post-Update Routine (ApplicationSettings)");
            else
            {
                foreach (var node in _mainModel.Nodes)
                {
                    // The routine depends on the file firmware's product code and build variant
                    // plus each node's device id and config mode, so nodes in one run can get
                    // different routines, or none.
                    PostUpdateRoutine pur = CalrenorDevices.GetPostUpdateRoutine(_mainModel.FileFirmwareDescriptor.ProductCode, _mainModel.FileFirmwareDescriptor.BuildVariant, node.CalrenorDeviceId, node.CalrenorConfigMode);
                    switch (pur)
                    {
                        case PostUpdateRoutine.RestoreAllDefParams:
                            restoreAllDefParams(node);
                            // A failed routine only sets the node's status to
                            // UpdateFailed_LoadDefaultsError. The flag is still set, and the
                            // overall status below still ends as UpdateSuccessful.
                            aResetAllDevicesIsRequired = true;
                            break;
                        case PostUpdateRoutine.EraseEepromMarker:
                            eraseEepromMarker(node);
                            aResetAllDevicesIsRequired = true;
                            break;
                    }
                    _mainModel.StatusModel.UpdateProgress += 5;
                }
            }
            _mainModel.StatusModel.UpdateProgress = 70;

            //if params restored, reset all devices
            if (aResetAllDevicesIsRequired)
            {
                // A longer 5 s delay is used than after the first reset, then every node is read
                // again so the UI shows its state after the routine.
                resetAllDevices(new List<NodeModel>(_mainModel.Nodes), 5000);
                _mainModel.StatusModel.UpdateProgress = 80;
                foreach (var node in _mainModel.Nodes)
                {
                    _updCtrl.SelectNode(node.NodeID);
                    if (_updCtrl.ReadUpdaterInfo() != UpdaterRetCode.OK)
                    {
                        _mainModel.StatusModel.CurrentStatus = Status.NodeNotSupported;
                        return;
                    }

                    syncSingleNodeData(node, _updCtrl.UpdaterInfo);
                    node.InUa = _updCtrl.UpdaterInfo.DeviceMode == DeviceMode.UpdateAgent;
                    _mainModel.StatusModel.UpdateProgress += 5;
                }
            }
            _mainModel.StatusModel.UpdateProgress = 100;
            _mainModel.StatusModel.CurrentStatus = Status.UpdateSuccessful;
        }

        /// <summary>
        /// Runs the per-node steps in a fixed order: mode check, version check, erase, program,
        /// read back, sign, read back, clear reset causes, read info flags. The first failing step
        /// sets a matching UpdateFailed_* node status and stops. Only completing all steps gives
        /// UpdateSuccessful, which UpdateDevices checks.
        /// </summary>
        private void updateDevice(NodeModel node)
        {
            Log.Information("MainController> Start update procedure");
            node.CurrentStatus = NodeStatus.Updating;
            _mainModel.StatusModel.StartingUpdate = true;

            _updCtrl.SelectNode(node.NodeID);

            //Verify UA mode
            DeviceMode devMode;
            var r = _updCtrl.GetDeviceMode(out devMode);
            // The mode is written to the node before the result is checked, so the UI shows the
            // last reported mode even when the query failed.
            syncSingleNodeDeviceMode(node, devMode);
            if (r != UpdaterRetCode.OK)
            {
                node.CurrentStatus = NodeStatus.UpdateFailed_DevModeError;
                return;
            }
            if (devMode != DeviceMode.UpdateAgent)
            {
                node.CurrentStatus = NodeStatus.UpdateFailed_DevNotInUa;
                return;
            }

            //Verify firmware version
            r = _updCtrl.PreUpdateFwVersionCheck(_fwData);
            if (r != UpdaterRetCode.OK)
            {
                node.CurrentStatus = NodeStatus.UpdateFailed_InvalidFwVersion;
                return;
            }

            //Erase FLASH
            r = _updCtrl.EraseFirmware();
            if (r != UpdaterRetCode.OK)
            {
                node.CurrentStatus = NodeStatus.UpdateFailed_EraseError;
                return;
            }

            //Download firmware
            r = _updCtrl.ProgramFirmware(_fwData);
            if (r != UpdaterRetCode.OK)
            {
                node.CurrentStatus = NodeStatus.UpdateFailed_ProgramError;
                return;
            }

            //Update UI
            r = _updCtrl.ReadUpdaterInfo();
            // Node data is synced before r is checked, so whatever was read is shown even when the
            // read reports an error.
            syncSingleNodeData(node, _updCtrl.UpdaterInfo);
            if (r != UpdaterRetCode.OK)
            {
                node.CurrentStatus = NodeStatus.UpdateFailed_UpdaterInfoError;
                return;
            }

            //Sign firmware
            r = _updCtrl.SignFirmware();
            if (r != UpdaterRetCode.OK)
            {
                node.CurrentStatus = NodeStatus.UpdateFailed_SignFwError;
                return;
            }

            //Update UI
            r = _updCtrl.ReadUpdaterInfo();
            syncSingleNodeData(node, _updCtrl.UpdaterInfo);
            if (r != UpdaterRetCode.OK)
            {
                node.CurrentStatus = NodeStatus.UpdateFailed_UpdaterInfoError;
                return;
            }
            //Clear reset cause flags
            r = _updCtrl.ClearResetCauseFlags();
            if (r != UpdaterRetCode.OK)
            {
                node.CurrentStatus = NodeStatus.UpdateFailed_ClrRstCauseFlagsError;
                return;
            }

            r = _updCtrl.ReadInfoFlags();
            if (r != UpdaterRetCode.OK)
            {
                node.CurrentStatus = NodeStatus.UpdateFailed_InfoFlagsError;
                return;
            }

            _mainModel.StatusModel.StartingUpdate = false;
            Thread.Sleep(1);
            node.CurrentStatus = NodeStatus.UpdateSuccessful;
            Log.Information("MainController> Successfully updated device");
        }

        /// <summary>
        /// Selects the node, then restores its default parameters. The result is recorded only in
        /// the node status, and the caller does not read it.
        /// </summary>
        private void restoreAllDefParams(NodeModel node)
        {
            //Select node by setting the node index
            _updCtrl.SelectNode(node.NodeID);

            //restore all default params
            var r = _updCtrl.RestoreAllDefParams();
            if (r != UpdaterRetCode.OK)
            {
                node.CurrentStatus = NodeStatus.UpdateFailed_LoadDefaultsError;
                return;
            }
            node.CurrentStatus = NodeStatus.UpdateSuccessful_LoadDefaultsSuccessful;
        }

        /// <summary>
        /// Same pattern as restoreAllDefParams, with the same two result statuses, but erases the
        /// EEPROM marker instead.
        /// </summary>
        private void eraseEepromMarker(NodeModel node)
        {
            //Select node by setting the node index
            _updCtrl.SelectNode(node.NodeID);

            //erase the EEPROM marker
            var r = _updCtrl.EraseEepromMarker();
            if(r != UpdaterRetCode.OK)
            {
                node.CurrentStatus = NodeStatus.UpdateFailed_LoadDefaultsError;
                return;
            }
            node.CurrentStatus = NodeStatus.UpdateSuccessful_LoadDefaultsSuccessful;
        }

        /// <summary>
        /// The second argument is false here and true for the per-node resets in resetAllDevices.
        /// Its meaning is defined by CommController.SendNmt.
        /// </summary>
        private void putAllDevicesIntoNmtPreop()
        {
            Log.Information("MainController> Put all devices into NMT PREOP");
            //Enter PREOP state
            CommController.SendNmt(NmtCommand.ENTER_PREOP_STATE, false);       
        }

        /// <summary>
        /// When exactly one node reports a USB connection, the other nodes are reset first and that
        /// node last, followed by a single delay. Example: nodes 1, 2, 3 with node 2 on USB: reset
        /// 1, reset 3, reset 2, sleep. With zero or several USB nodes, each node is reset in list
        /// order with a delay after each. Afterwards the base connection is reopened.
        /// </summary>
        private void resetAllDevices(List<NodeModel> nodes, int delay)
        {
            Log.Information("MainController> Reset all devices");
            _mainModel.CommModel.ExpectedConnectionLoss = true;
            var usbNodes = new List<int>();
            foreach (var node in nodes)
            {
                // UsbConnected comes from the shared-memory flag copied in syncSingleNodeData, so
                // it reflects the last read of that node.
                if (node.UsbConnected)
                    usbNodes.Add(node.NodeID);
            }
            if(usbNodes.Count == 1)
            {
                //Reset nodes that are not connected via USB-Bridge first
                Log.Information("MainController> Node ID of USB device: " + usbNodes[0]);
                foreach (var node in nodes)
                {
                    if (node.NodeID != usbNodes[0])
                    {
                        CommController.SendNmt(node.NodeID, NmtCommand.RESET_NODE, true);
                    }
                }
                //Reset node connected via USB-Bridge as last
                CommController.SendNmt(usbNodes[0], NmtCommand.RESET_NODE, true);
                Thread.Sleep(delay);
            }else
            {
                Log.Information("MainController> Couldn't determine the node ID of the USB device");
                //We dont know the node ID of the USB device...
                foreach (var node in nodes)
                {
                    CommController.SendNmt(node.NodeID, NmtCommand.RESET_NODE, true);
                    Thread.Sleep(delay);
                }
            }
            // Reopened once after all resets. ExpectedConnectionLoss stays true until then, so
            // drops during the resets count as expected.
            ConnController.InitBaseConnection();

            _mainModel.CommModel.ExpectedConnectionLoss = false;

        }

        /// <summary>
        /// This function is called by the window when it is closed.
        /// </summary>
        public void Exit()
        {
            //Reset devices that are still in UA mode
            var putDevicesInNm = false;
            // Nodes are reset only if at least one is still in update agent, and then all nodes
            // are reset with no delay. Logging is closed in every case.
            foreach (var node in _mainModel.Nodes)
            {
                if (node.InUa)
                {
                    putDevicesInNm = true;
                    break;
                }
            }
            if (putDevicesInNm)
                resetAllDevices(new List<NodeModel>(_mainModel.Nodes), 0);

            LogManager.CloseLogging();
        }
        #endregion Public Methods

        private void syncSingleNodeDeviceMode(NodeModel node, DeviceMode devMode)
        {
            node.DeviceMode = devMode;
        }

        /// <summary>
        /// Copies one UpdaterInfo snapshot into the node: device descriptor, update-agent
        /// descriptor, EEPROM device id and config mode, serial number, mode and the USB flag.
        /// InitConnection, UpdateDevices, the post-update routine lookup and resetAllDevices all
        /// read these copies.
        /// </summary>
        private void syncSingleNodeData(NodeModel node, UpdaterInfo updaterInfo)
        {
            //Sync Data from device to GUI
            syncFWDescriptorDataToUI(node, updaterInfo.FwDescr);
            syncUADescriptorDataToUI(node, updaterInfo.UaDescr);
            node.CalrenorDeviceId = updaterInfo.Eeprom.CalrenorDeviceId;
            node.CalrenorConfigMode = updaterInfo.Eeprom.CalrenorConfigMode;
            node.SerialNumber = updaterInfo.DeviceSerialNumber;
            node.DeviceMode = updaterInfo.DeviceMode;
            node.UsbConnected = updaterInfo.ShMem.IsDevFlagSet(ShMemDevFlags.UsbConnected);
        }

        /// <summary>
        /// Field-by-field copy from the device's descriptor into the node. The timestamp and
        /// version copied here are what the autostart check compares.
        /// </summary>
        private void syncFWDescriptorDataToUI(NodeModel node, FirmwareDescriptor fwDescr)
        {
            node.DeviceFirmwareDescriptor.Marker = fwDescr.FwDescrMarker;
            node.DeviceFirmwareDescriptor.DescrVersion = fwDescr.FwDescrVers;
            node.DeviceFirmwareDescriptor.FWVersion = fwDescr.FwVersion;
            node.DeviceFirmwareDescriptor.ProductCode = fwDescr.ProductCode;
            node.DeviceFirmwareDescriptor.FWStartAddress = fwDescr.FwStartAddr;
            node.DeviceFirmwareDescriptor.FWSize = fwDescr.FwSize;
            node.DeviceFirmwareDescriptor.HWFeatures = fwDescr.HwFeatures;
            node.DeviceFirmwareDescriptor.FWTimeStamp = fwDescr.BuildTimestamp;
            node.DeviceFirmwareDescriptor.BuildVariant = fwDescr.BuildVariant;
            node.DeviceFirmwareDescriptor.CRC = fwDescr.UaSignCrc;
        }
        private void syncUADescriptorDataToUI(NodeModel node, UpdateAgentDescriptor uaDescr)
        {
            node.UpdateAgentDescriptor.Marker = uaDescr.UaDescrMarker;
            node.UpdateAgentDescriptor.DescrVersion = uaDescr.UaDescrVers;
            node.UpdateAgentDescriptor.UAVersion = uaDescr.UaVersion;
            node.UpdateAgentDescriptor.UASize = uaDescr.UaSize;
            node.UpdateAgentDescriptor.UAFeatures = uaDescr.UaFeatures;
            node.UpdateAgentDescriptor.UATimeStamp = uaDescr.BuildTimestamp;
            node.UpdateAgentDescriptor.UABuildVar = uaDescr.BuildVariant;
        }

        /// <summary>
        /// Fills the model's file descriptor from the selected binary. Its ProductCode and
        /// BuildVariant later select the post-update routine.
        /// </summary>
        private void syncFileFWDescriptorDataToUI(FileFirmwareDescriptor fileFwDescr, FirmwareDescriptor firmwareDescr)
        {
            fileFwDescr.Marker = firmwareDescr.FwDescrMarker;
            fileFwDescr.DescrVersion = firmwareDescr.FwDescrVers;
            fileFwDescr.FWVersion = firmwareDescr.FwVersion;
            fileFwDescr.ProductCode = firmwareDescr.ProductCode;
            fileFwDescr.FWStartAddress = firmwareDescr.FwStartAddr;
            fileFwDescr.FWSize = firmwareDescr.FwSize;
            fileFwDescr.HWFeatures = firmwareDescr.HwFeatures;
            fileFwDescr.FWTimeStamp = firmwareDescr.BuildTimestamp;
            fileFwDescr.BuildVariant = firmwareDescr.BuildVariant;
            fileFwDescr.CRC = firmwareDescr.UaSignCrc;
        }

        /// <summary>
        /// Progress from _updCtrl is both printed to the console and written to the shared model.
        /// </summary>
        private void updCtrl_OnUpdateProgress(object sender, Updater.UpdateProgressEventArgs e)
        {
            System.Console.WriteLine($"{e.Context}: {e.Progress}%");
            _mainModel.StatusModel.UpdateProgress = e.Progress;
        }

        public void CheckHelpFiles()
        {
            _mainModel.StatusModel.IsHelpFileAvailable = HelpManager.IsDocumentationAvailable();
            // The null check guards the ReadmeFilePath access. The readme counts as available only
            // when firmware data exists and its readme file is found.
            _mainModel.StatusModel.IsReadmeAvailable = (_fwData != null) && HelpManager.IsReadmeFileAvailable(_fwData.ReadmeFilePath);
            _mainModel.StatusModel.IsFirmwareDirectoryAvailable = HelpManager.IsFirmwareFolderAvailable();
            _mainModel.StatusModel.IsLogDirectoryAvailable = HelpManager.IsLogfileDirectoryAvailable();

            // The count of available help entries ranges from 0 to 4, one for each of the four
            // flags set above.
            _mainModel.StatusModel.HelpWindowEntries = 0;
            if (_mainModel.StatusModel.IsHelpFileAvailable)
                _mainModel.StatusModel.HelpWindowEntries++;
            if (_mainModel.StatusModel.IsReadmeAvailable)
                _mainModel.StatusModel.HelpWindowEntries++;
            if (_mainModel.StatusModel.IsFirmwareDirectoryAvailable)
                _mainModel.StatusModel.HelpWindowEntries++;
            if (_mainModel.StatusModel.IsLogDirectoryAvailable)
                _mainModel.StatusModel.HelpWindowEntries++;
        }

        public void OpenHelp()
        {
            HelpManager.OpenDocumentation();
        }

        public void OpenReadme()
        {
            HelpManager.OpenReadmeFile(_fwData.ReadmeFilePath);
        }

        public void OpenFirmwareDir()
        {
            HelpManager.OpenFirmwareFolder();
        }

        public void OpenLogDir()
        {
            HelpManager.OpenLogfileFolder();
        }
    }
}
