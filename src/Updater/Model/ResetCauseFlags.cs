/*
 * Splits a 32-bit reset-cause word into eight read-only booleans, one per mask in ResetCauseMask,
 * and prints them on a single line.
 */
using System;

namespace TivaCUpdater.Updater.Model
{
    public class ResetCauseFlags
    {
        public bool Ext { get; }
        public bool Por { get; }
        public bool Bor { get; }
        public bool Wdt0 { get; }
        public bool Sw { get; }
        public bool Wdt1 { get; }
        public bool Hssr { get; }
        public bool Moscf { get; }

        public ResetCauseFlags()
            : this(0)
        {
        }

        /// <summary>
        /// Each flag is tested on its own, so several can be true at once. For example, flags =
        /// 0x1003 sets Ext, Por and Hssr. Bits not covered by any mask are ignored, and the default
        /// constructor passes 0, so all flags are false.
        /// </summary>
        public ResetCauseFlags(uint flags)
        {
            Ext = ((flags & (uint)ResetCauseMask.ExtMask) != 0);       //    0x0000001
            Por = ((flags & (uint)ResetCauseMask.PorMask) != 0);       //    0x0000002
            Bor = ((flags & (uint)ResetCauseMask.BorMask) != 0);       //    0x0000004
            Wdt0 = ((flags & (uint)ResetCauseMask.Wdt0Mask) != 0);     //  = 0x0000008
            Sw = ((flags & (uint)ResetCauseMask.SwMask) != 0);         //  = 0x0000010
            Wdt1 = ((flags & (uint)ResetCauseMask.Wdt1Mask) != 0);     //  = 0x0000020
            Hssr = ((flags & (uint)ResetCauseMask.HssrMask) != 0);     //  = 0x0001000
            Moscf = ((flags & (uint)ResetCauseMask.MoscfMask) != 0);   //  = 0x0010000
        }

        public override string ToString()
        {
            // bool.ToString yields "True" or "False", so the text reads like "EXT=True, POR=False,
            // ...".
            return "Reset cause flags: " +
                "EXT=" + Ext.ToString() + ", " +
                "POR=" + Por.ToString() + ", " +
                "BOR=" + Bor.ToString() + ", " +
                "WDT0=" + Wdt0.ToString() + ", " +
                "SW=" + Sw.ToString() + ", " +
                "WDT1=" + Wdt1.ToString() + ", " +
                "HSSR=" + Hssr.ToString() + ", " +
                "MOSCF=" + Moscf.ToString();
        }

        /// <summary>
        /// Each mask is a single bit. The values jump from 0x20 to 0x1000 and then 0x10000,
        /// matching the bits the constructor tests.
        /// </summary>
        public enum ResetCauseMask : UInt32
        {
            ExtMask = 0x00000001,
            PorMask = 0x00000002,
            BorMask = 0x00000004,
            Wdt0Mask = 0x00000008,
            SwMask = 0x00000010,
            Wdt1Mask = 0x00000020,
            HssrMask = 0x00001000,
            MoscfMask = 0x00010000,
        }
    }
}
