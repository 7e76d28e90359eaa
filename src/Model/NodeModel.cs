/*
 * Tracks one node: its fixed ID, its two descriptors, flags for update-agent mode and USB, and
 * bindable identity and status values. Only SerialNumber, CalrenorDeviceId, CalrenorConfigMode,
 * DeviceMode and CurrentStatus raise change notifications. NodeID, InUa, UsbConnected and the
 * descriptor references change without notifying.
 */
using TivaCUpdater.Model.Enum;
using TivaCUpdater.Updater;
using TivaCUpdater.Updater.Data;
using WpfHelper;


namespace TivaCUpdater.Model
{
    public class NodeModel : ObservableObject
    {
        /// <summary>
        /// Starts with fresh descriptors, so before SetDescriptors is called the firmware
        /// descriptor reports all-ones values and the update-agent descriptor reports zeros.
        /// </summary>
        public NodeModel(int nodeID)
            :base(false)
        {
            this.NodeID = nodeID;
            this.UpdateAgentDescriptor = new UpdateAgentDescriptor();
            this.DeviceFirmwareDescriptor = new FirmwareDescriptor();
            // 0xFFFF equals the CalrenorDevices wildcards. Until real values are set, lookups match
            // only rows whose device ID and config mode are the wildcard.
            this.CalrenorDeviceId = CalrenorDevices.CalrenorDeviceIdAny;
            this.CalrenorConfigMode = CalrenorDevices.CalrenorConfigModeAny;
            this.InUa = false;  //Assume initially the device is not in UpdateAgentMode
            this.UsbConnected = false;
        }
        /// <summary>
        /// Replaces both references with the caller's objects as given, null included, and raises
        /// no notification.
        /// </summary>
        public void SetDescriptors(UpdateAgentDescriptor updateAgentDescriptor, FirmwareDescriptor deviceFirmwareDescriptor)
        {
            this.UpdateAgentDescriptor = updateAgentDescriptor;
            this.DeviceFirmwareDescriptor = deviceFirmwareDescriptor;
        }
        /// <summary>
        /// Set only in the constructor.
        /// </summary>
        public int NodeID { get; }
        public UpdateAgentDescriptor UpdateAgentDescriptor { get; private set; }
        public FirmwareDescriptor DeviceFirmwareDescriptor { get; private set; }
        public bool InUa { get; set; }
        public bool UsbConnected { get; set; }
        private uint serialNumber;
        public uint SerialNumber
        {
            get { return serialNumber; }
            set
            {
                serialNumber = value;
                RaisePropertyChangedEvent("SerialNumber");
            }
        }

        private ushort calrenorDeviceId;
        public ushort CalrenorDeviceId
        {
            get { return calrenorDeviceId; }
            set
            {
                calrenorDeviceId = value;
                RaisePropertyChangedEvent("CalrenorDeviceId");
            }
        }
        private ushort calrenorConfigMode;
        public ushort CalrenorConfigMode
        {
            get { return calrenorConfigMode; }
            set
            {
                calrenorConfigMode = value;
                RaisePropertyChangedEvent("CalrenorConfigMode");
            }
        }

        /// <summary>
        /// deviceMode starts at its enum's default value, while currentStatus below starts at
        /// ReadyForUpdate instead of its default.
        /// </summary>
        private DeviceMode deviceMode;
        public DeviceMode DeviceMode
        {
            get { return deviceMode; }
            set
            {
                deviceMode = value;
                RaisePropertyChangedEvent("DeviceMode");
            }
        }
        private NodeStatus currentStatus = NodeStatus.ReadyForUpdate;
        public NodeStatus CurrentStatus
        {
            get { return currentStatus; }
            set
            {
                currentStatus = value;
                RaisePropertyChangedEvent("CurrentStatus");
            }
        }
    }
}
