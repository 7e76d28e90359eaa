using System;

namespace TivaCUpdater.Updater.Model
{
    /// <summary>
    /// Packs the reset options into the 16-bit boot flag word sent with a reset. Each option sets
    /// one bit, and any combination is allowed.
    /// </summary>
    public class ResetDeviceFlags
    {
        public UInt16 BootFlags { get; }

        public ResetDeviceFlags(bool stayInUagent, bool forceUaNodeId, bool forceUaBaudrate, bool ignoreInUa)
        {
            // Example: stayInUagent and ignoreInUa together give 0x0009.
            this.BootFlags = 0;
            if (stayInUagent) this.BootFlags |= (UInt16)BootFlag.StayInUa;
            if (forceUaNodeId) this.BootFlags |= (UInt16)BootFlag.ForceUaNodeId;
            if (forceUaBaudrate) this.BootFlags |= (UInt16)BootFlag.ForceUaCanBaudrate;
            if (ignoreInUa) this.BootFlags |= (UInt16)BootFlag.IgnoreInUa;
        }

        public enum BootFlag : UInt16
        {
            StayInUa = 0x0001, // Used from FwUpdater only: Check if UA. If so, stay there, otherwise run application.
            ForceUaNodeId = 0x0002,  // Used from FwUpdater only: Set UA Node Id to user configurable Node Id (only volatile setting).
            ForceUaCanBaudrate = 0x0004,  // Used from FwUpdater only: Set UA CAN bus baudrate to user configurable Node Id (only volatile setting)
            IgnoreInUa = 0x0008,  // Used from FwUpdater only: Ignore FwUpdater bootpin and any InUa status, jump to current active image
        }
    }
}
