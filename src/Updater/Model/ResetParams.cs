/*
 * Immutable set of reset options: a StayInUa choice plus a forced node ID and a forced baud rate,
 * each value paired with its own enable flag.
 */
using System;

namespace TivaCUpdater.Updater.Model
{
    public class ResetParams
    {
        public bool StayInUa { get; }
        public bool ForceUaNodeId { get; }
        public UInt16 ForcedUaNodeId { get; }
        public bool ForceUaBaudrate { get; }
        public UInt16 ForcedUaBaudrate { get; }

        public ResetParams()
            : this(false, false, 0, false, 0)
        {
        }

        /// <summary>
        /// Sets only StayInUa. Both force flags are false and both forced values are 0.
        /// </summary>
        public ResetParams(bool stayInUa)
            : this(stayInUa, false, 0, false, 0)
        {
        }

        public ResetParams(bool stayInUa, bool forceUaNodeId, UInt16 forcedUaNodeId, bool forceUaBaudrate, UInt16 forcedUaBaudrate)
        {
            this.StayInUa = stayInUa;
            this.ForceUaNodeId = forceUaNodeId;
            this.ForcedUaNodeId = forcedUaNodeId;
            this.ForceUaBaudrate = forceUaBaudrate;
            this.ForcedUaBaudrate = forcedUaBaudrate;
        }
    }
}
