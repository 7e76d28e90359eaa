/*
 * View model for one device node, created by MainViewModel's chained collection for each
 * NodeModel. It turns the node's status and firmware descriptor into display text and state flags.
 * The constructor chains each model property to every view model property computed from it, so a
 * single model change refreshes all dependent text. Values that cannot be shown appear as "n/a".
 */
using System;
using WpfHelper;

using System.Security.AccessControl;

using Serilog;
using TivaCUpdater.Controller;
using TivaCUpdater.Model;
using TivaCUpdater.Model.Enum;
using TivaCUpdater.Updater.Data;

using TivaCUpdater.Utils;

namespace TivaCUpdater.ViewModel
{
    public class NodeViewModel : ObservableObject
    {
        private MainModel mainModel;
        private NodeModel nodeModel;

        public NodeViewModel(MainModel mainModel, NodeModel node) : base(false)
        {
            this.mainModel = mainModel;
            nodeModel = node;

            // Every status-derived property must be chained to CurrentStatus here, or it will not
            // refresh when the node's status changes.
            AddChainedProperty(nodeModel, "CurrentStatus", "CurrentNodeStatus");

            AddChainedProperty(nodeModel, "CurrentStatus", "UpdateStatus");
            AddChainedProperty(nodeModel, "CurrentStatus", "UpdatePending");
            AddChainedProperty(nodeModel, "CurrentStatus", "UpdateFailed");
            AddChainedProperty(nodeModel, "CurrentStatus", "UpdateSuccessful");

            // DeviceName reads product code, build variant, device id and config mode, so it is
            // chained to each of them. DeviceFWVersion below uses the same four plus FWVersion.
            AddChainedProperty(nodeModel.DeviceFirmwareDescriptor, "ProductCode", "DeviceName");
            AddChainedProperty(nodeModel.DeviceFirmwareDescriptor, "BuildVariant", "DeviceName");
            AddChainedProperty(nodeModel, "CalrenorDeviceId", "DeviceName");
            AddChainedProperty(nodeModel, "CalrenorConfigMode", "DeviceName");
                
            AddChainedProperty(nodeModel, "SerialNumber", "SerialNumber");
            AddChainedProperty(nodeModel, "DeviceMode", "DeviceMode");
            AddChainedProperty(nodeModel.DeviceFirmwareDescriptor, "FWVersion", "DeviceFWVersion");
            AddChainedProperty(nodeModel.DeviceFirmwareDescriptor, "ProductCode", "DeviceFWVersion");
            AddChainedProperty(nodeModel.DeviceFirmwareDescriptor, "BuildVariant", "DeviceFWVersion");
            AddChainedProperty(nodeModel, "CalrenorDeviceId", "DeviceFWVersion");
            AddChainedProperty(nodeModel, "CalrenorConfigMode", "DeviceFWVersion");


            // These two chains read the node's own descriptor, not the firmware file's descriptor
            // that MainViewModel uses for the same names.
            AddChainedProperty(nodeModel.DeviceFirmwareDescriptor, "BuildVariant", "BuildVariant");
            AddChainedProperty(nodeModel.DeviceFirmwareDescriptor, "FWTimeStamp", "BuildTimeStamp");
        }


        /** GUI **/
        public Model.Enum.Theme SelectedTheme
        {
            get
            {
                return mainModel.StatusModel.SelectedTheme;
            }
        }

        public NodeStatus CurrentNodeStatus
        {
            get
            {
                return nodeModel.CurrentStatus;
            }
        }


        public bool UpdateSuccessful
        {
            get
            {
                // Identical firmware found at autostart also counts as success, so a node that
                // needed no update is shown as successful.
                return (CurrentNodeStatus == NodeStatus.UpdateSuccessful) ||
                       (CurrentNodeStatus == NodeStatus.UpdateSuccessful_LoadDefaultsSuccessful) ||
                       (CurrentNodeStatus == NodeStatus.Autostart_IdenticalFirmware);
            }
        }

        public bool UpdatePending
        {
            get
            {
                // Only ReadyForUpdate counts as pending. Any later state, including Updating,
                // makes this false.
                return CurrentNodeStatus == NodeStatus.ReadyForUpdate;
            }
        }      

        public bool UpdateFailed
        {
            get
            {
                // This is a bitmask test: the node has failed when its status contains every bit
                // of UpdateFailedCategory.
                return (CurrentNodeStatus & NodeStatus.UpdateFailedCategory) == NodeStatus.UpdateFailedCategory;
            }
        }

        public string DeviceName
        {
            get
            {
                // "n/a" is returned when no node model is set.
                string str = "n/a";
                if (nodeModel != null)
                {
                    str = CalrenorDevices.GetDeviceName(nodeModel.DeviceFirmwareDescriptor.ProductCode, 
                                                    nodeModel.DeviceFirmwareDescriptor.BuildVariant,
                                                    nodeModel.CalrenorDeviceId,
                                                    nodeModel.CalrenorConfigMode);
                }
                return str;
            }
        }

        public string NodeID
        {
            get
            {
                string str = "n/a";
                if (nodeModel != null)
                {
                    str = nodeModel.NodeID.ToString();
                }

                return str;
            }
        }

        public string SerialNumber
        {
            get
            {
                string str = "n/a";
                // Both 0 and 0xFFFFFFFF are treated as no serial number and shown as "n/a".
                if (nodeModel != null && nodeModel.SerialNumber != 0 && nodeModel.SerialNumber != 0xFFFFFFFF)
                {
                    str = nodeModel.SerialNumber.ToString();
                }

                return str;
            }
        }

        public string DeviceMode
        {
            get
            {
                string str = "n/a";
                if (nodeModel != null)
                {
                    // Shows the mode's Description attribute, falling back to the member name.
                    str = EnumUtils.GetEnumDescription(nodeModel.DeviceMode);
                }

                return str;
            }
        }

        public string DeviceFWVersion
        {
            get
            {
                string str = "n/a";
                if (nodeModel != null)
                {
                    // The version format is chosen from the same four inputs as DeviceName, so the
                    // two texts stay consistent for a given device.
                    FwVersionVariant versionVariant = CalrenorDevices.GetVersionVariant(nodeModel.DeviceFirmwareDescriptor.ProductCode,
                                                                                  nodeModel.DeviceFirmwareDescriptor.BuildVariant,
                                                                                  nodeModel.CalrenorDeviceId,
                                                                                  nodeModel.CalrenorConfigMode);
                    str = StringHelper.GetFwVersionString(nodeModel.DeviceFirmwareDescriptor.FWVersion, versionVariant);
                }

                return str;
            }
        }


        public String BuildVariant
        {
            get
            {
                // Unlike the text properties above, this has no "n/a" fallback and reads the
                // descriptor directly.
                return StringHelper.GetBuildVariantString(nodeModel.DeviceFirmwareDescriptor.BuildVariant);
            }
        }


        public String BuildTimeStamp
        {
            get
            {
                return StringHelper.GetTimestampString(nodeModel.DeviceFirmwareDescriptor.FWTimeStamp);
            }
        }

        public string UpdateStatus
        {
            get
            {
                string str;
                // The two success states include the version currently held in the node's
                // descriptor, and the second adds a line about loaded defaults. Every other
                // status, including Autostart_IdenticalFirmware and all failures, shows its enum
                // description.
                if (CurrentNodeStatus == NodeStatus.UpdateSuccessful)
                {
                    str = "Successfully updated to " + DeviceFWVersion;
                }
                else if (CurrentNodeStatus == NodeStatus.UpdateSuccessful_LoadDefaultsSuccessful)
                {
                    str = "Successfully updated to " + DeviceFWVersion + Environment.NewLine +
                          "Successfully loaded defaults";
                }
                else
                {
                    str = EnumUtils.GetEnumDescription(CurrentNodeStatus);
                }
                return str;
            }
        }
    }
}
