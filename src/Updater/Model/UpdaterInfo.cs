/*
 * Turns raw integer words read from a device into typed snapshots and collects them in one state
 * object. SharedMemory, UpdateAgentDescriptor, UaReason and UpdateAgentStatusFlags take
 * already-read values through their constructors and split them into fields or bit flags. The
 * first two also offer validity checks and a ToString that always prints raw hex but adds decoded
 * text only when the block passes its check. UpdaterInfo keeps the latest instance of each
 * snapshot, most next to an availability flag; callers push values with the Update methods and
 * withdraw them with the Invalidate methods. Its Device properties then choose a product code,
 * build variant and serial number from whichever sources are available.
 */
namespace TivaCUpdater.Updater.Model
{
   /*
    * Class SharedMemory
    */

   public class SharedMemory
   {
      /// <summary>
      /// Bit masks that are OR-ed together in the BootFlags word and tested one at a time with
      /// IsBootFlagSet; bits outside these six are kept in BootFlags but ignored when decoding.
      /// </summary>
      public enum ShMemBootFlags : ushort
      {
         StayInUa = 0x0001,
         UseNodeId = 0x0002,
         UseCanBaudrate = 0x0004,
         IgnoreCpuRstInUa = 0x0008,
         FwReqMissing = 0x4000,
         FwReq = 0x8000,
      };

      /// <summary>
      /// Unlike the flag enums, BootReason holds one whole value, so it is matched exactly in
      /// getBootReasonString and not tested bit by bit.
      /// </summary>
      public enum ShMemBootReason : ushort
      {
         NotSpecified = 0,
         ResetCpuReq = 1,
         StayInUaReq = 2,
         FwReq = 3,
         FwReqFailed = 0x8003,
         FwFatalErrors = 0xC000,
         FwFaultIsr = 0xC001,
      };

      public enum ShMemDevFlags : ushort
      {
         UsbConnected = 0x0001,
      };

      /// <summary>
      /// Bit masks OR-ed together in the FwFatalErrors word; several can be set at once.
      /// </summary>
      public enum ShMemFwFatalError : ushort
      {
         InvalidCpu = 0x0001,
         EepromError = 0x0002,
         EepromAlError = 0x0004,
         InvalidFw = 0x0008,
         CoAppError = 0x0010,
      };

      /// <summary>
      /// Compared against ShMemValidMarker; a mismatch makes the whole block count as invalid.
      /// </summary>
      public uint ShMemMarker { get; }
      public uint Reserved0 { get; }
      public ushort UaCanNodeId { get; }
      public ushort UaCanBaudrate { get; }
      public ushort UaBootCounter { get; }
      public ushort FwBootCounter { get; }

      public ushort BootFlags { get; }
      public ushort BootReason { get; }

      public ushort FwFatalErrors { get; }
      public ushort DevFlags { get; }

      public ushort FaultBootCounter { get; }
      public ushort Reserved1 { get; }
      public ushort Reserved2 { get; }

      /// <summary>
      /// Expected XOR of all the other fields taken as 16-bit halves; see isXorChecksumValid.
      /// </summary>
      public ushort XorChecksum { get; }

      private readonly uint ShMemValidMarker = 0xF8F366B4U;
      /// <summary>
      /// Matches the fourteen values taken by the full constructor, from ShMemMarker through
      /// XorChecksum.
      /// </summary>
      public readonly int ShMemItems = 14;

      /// <summary>
      /// All fields are zero, so the marker never matches ShMemValidMarker and IsSharedMemoryValid
      /// returns false for this placeholder.
      /// </summary>
      public SharedMemory()
      {
         this.ShMemMarker = 0;
         this.Reserved0 = 0;
         this.UaCanNodeId = 0;
         this.UaCanBaudrate = 0;
         this.UaBootCounter = 0;
         this.FwBootCounter = 0;
         this.BootFlags = 0;
         this.BootReason = 0;
         this.FwFatalErrors = 0;
         this.DevFlags = 0;
         this.FaultBootCounter = 0;
         this.Reserved1 = 0;
         this.Reserved2 = 0;
         this.XorChecksum = 0;
      }

      public SharedMemory(uint shMemMarker, uint reserved0, ushort uaCanNodeId, ushort uaCanBaudrate, ushort uaBootCounter, ushort fwBootCounter, ushort bootFlags, ushort bootReason, ushort fwFatalErrors, ushort devFlags, ushort faultBootCounter, ushort reserved1, ushort reserved2, ushort xorChecksum)
      {
         this.ShMemMarker = shMemMarker;
         this.Reserved0 = reserved0;
         this.UaCanNodeId = uaCanNodeId;
         this.UaCanBaudrate = uaCanBaudrate;
         this.UaBootCounter = uaBootCounter;
         this.FwBootCounter = fwBootCounter;
         this.BootFlags = bootFlags;
         this.BootReason = bootReason;
         this.FwFatalErrors = fwFatalErrors;
         this.DevFlags = devFlags;
         this.FaultBootCounter = faultBootCounter;
         this.Reserved1 = reserved1;
         this.Reserved2 = reserved2;
         this.XorChecksum = xorChecksum;
      }

      /// <summary>
      /// Needs an exact match, so a combined or unlisted value such as 0x8001 falls through to
      /// "unknown".
      /// </summary>
      private string getBootReasonString(ShMemBootReason br)
      {
         switch (br)
         {
            case ShMemBootReason.NotSpecified:
               return "not specified";

            case ShMemBootReason.ResetCpuReq:
               return "reset CPU request";

            case ShMemBootReason.StayInUaReq:
               return "stay in UA request";

            case ShMemBootReason.FwReq:
               return "boot FW request";

            case ShMemBootReason.FwReqFailed:
               return "boot FW request failed!";

            case ShMemBootReason.FwFatalErrors:
               return "FW fatal errors!";

            case ShMemBootReason.FwFaultIsr:
               return "FW fault interrupt!";

            default:
               return "unknown";
         }
      }

      private bool isMarkerValid()
      {
         return this.ShMemMarker == this.ShMemValidMarker;
      }

      /// <summary>
      /// Returns true only if every bit of the given mask is set; for the single-bit values of
      /// ShMemBootFlags this is a plain bit test.
      /// </summary>
      public bool IsBootFlagSet(ShMemBootFlags flag)
      {
         return (this.BootFlags & (ushort)flag) == (ushort)flag;
      }

      public bool IsShMemFwFatalErrorFlagSet(ShMemFwFatalError flag)
      {
         return (this.FwFatalErrors & (ushort)flag) == (ushort)flag;
      }

      public bool IsDevFlagSet(ShMemDevFlags flag)
      {
         return (this.DevFlags & (ushort)flag) == (ushort)flag;
      }

      /// <summary>
      /// Each 32-bit field is split into its low and high 16-bit halves and every 16-bit field is
      /// XOR-ed in once; XorChecksum itself is left out. Because shift binds tighter than &amp;,
      /// the high half is (value &gt;&gt; 16) &amp; 0xFFFF. Example: with a valid marker and every
      /// other field zero, the result is 0xF8F3 ^ 0x66B4 = 0x9E47, so XorChecksum must be 0x9E47.
      /// </summary>
      private bool isXorChecksumValid()
      {
         ushort xor =
             (ushort)(0
                 ^ (ushort)(this.ShMemMarker & 0xFFFF)
                 ^ (ushort)(this.ShMemMarker >> 16 & 0xFFFF)
                 ^ (ushort)(this.Reserved0 & 0xFFFF)
                 ^ (ushort)(this.Reserved0 >> 16 & 0xFFFF)
                 ^ this.UaCanNodeId
                 ^ this.UaCanBaudrate
                 ^ this.UaBootCounter
                 ^ this.FwBootCounter
                 ^ this.BootFlags
                 ^ this.BootReason
                 ^ this.FwFatalErrors
                 ^ this.DevFlags
                 ^ this.FaultBootCounter
                 ^ this.Reserved1
                 ^ this.Reserved2);

         return xor == this.XorChecksum;
      }

      /// <summary>
      /// The marker is checked first, so with a wrong marker the checksum is never computed.
      /// </summary>
      public bool IsSharedMemoryValid()
      {
         return this.isMarkerValid() && this.isXorChecksumValid();
      }

      /// <summary>
      /// Raw hex of every field is always printed so invalid blocks can still be inspected, while
      /// decoded annotations appear only when both marker and checksum are valid; the marker note
      /// alone is printed either way.
      /// </summary>
      public override string ToString()
      {
         string strRet = "Shared memory:";

         bool isValid = this.IsSharedMemoryValid();

         strRet += " ShMemMarker=" + Utils.IntConverter.HexUInt32String(this.ShMemMarker);
         if (this.isMarkerValid()) strRet += " (valid marker)";
         else strRet += " (invalid marker)";

         strRet += ", Reserved0=" + Utils.IntConverter.HexUInt32String(this.Reserved0);
         strRet += ", UaCanNodeId=" + Utils.IntConverter.HexUInt16String(this.UaCanNodeId);

         // A temporary node ID is noted only when the UseNodeId boot flag is set as well.
         if (isValid)
         {
            if (this.IsBootFlagSet(ShMemBootFlags.UseNodeId))
            {
               strRet += " (temporary CAN node ID)";
            }
         }

         strRet += ", UaCanBaudrate=" + Utils.IntConverter.HexUInt16String(this.UaCanBaudrate);
         if (isValid)
         {
            if (this.IsBootFlagSet(ShMemBootFlags.UseCanBaudrate))
            {
               strRet += " (temporary CAN baudrate)";
            }
         }

         strRet += ", UaBootCounter=" + Utils.IntConverter.HexUInt16String(this.UaBootCounter);
         if (isValid)
         {
            strRet += " (" + this.UaBootCounter.ToString() + ")";
         }

         strRet += ", FwBootCounter=" + Utils.IntConverter.HexUInt16String(this.FwBootCounter);
         if (isValid)
         {
            strRet += " (" + this.FwBootCounter.ToString() + ")";
         }

         strRet += ", BootFlags=" + Utils.IntConverter.HexUInt16String(this.BootFlags);
         if (isValid)
         {
            // Known flag names are joined with ", " in bit order; unlisted bits add no text, and
            // if no known bit is set the parenthesis is left out entirely.
            string bootFlags = string.Empty;
            if (this.IsBootFlagSet(ShMemBootFlags.StayInUa))
            {
               bootFlags = "stay in UA";
            }
            if (this.IsBootFlagSet(ShMemBootFlags.UseNodeId))
            {
               if (!string.IsNullOrEmpty(bootFlags)) bootFlags += ", ";
               bootFlags += "use node ID";
            }
            if (this.IsBootFlagSet(ShMemBootFlags.UseCanBaudrate))
            {
               if (!string.IsNullOrEmpty(bootFlags)) bootFlags += ", ";
               bootFlags += "use baudrate";
            }
            if (this.IsBootFlagSet(ShMemBootFlags.IgnoreCpuRstInUa))
            {
               if (!string.IsNullOrEmpty(bootFlags)) bootFlags += ", ";
               bootFlags += "ignore CPU reset in UA";
            }
            if (this.IsBootFlagSet(ShMemBootFlags.FwReqMissing))
            {
               if (!string.IsNullOrEmpty(bootFlags)) bootFlags += ", ";
               bootFlags += "FW req missing";
            }
            if (this.IsBootFlagSet(ShMemBootFlags.FwReq))
            {
               if (!string.IsNullOrEmpty(bootFlags)) bootFlags += ", ";
               bootFlags += "FW req";
            }

            if (!string.IsNullOrEmpty(bootFlags))
            {
               strRet += " (" + bootFlags + ")";
            }
         }

         strRet += ", BootReason=" + Utils.IntConverter.HexUInt16String(this.BootReason);
         if (isValid)
         {
            // The raw ushort is cast to the enum, so values that match no member print as
            // "unknown".
            strRet += " (" + this.getBootReasonString((ShMemBootReason)this.BootReason) + ")";
         }

         strRet += ", FwFatalErorrs=" + Utils.IntConverter.HexUInt16String(this.FwFatalErrors);
         if (isValid)
         {
            string fwFatalErrors = string.Empty;
            if (this.IsShMemFwFatalErrorFlagSet(ShMemFwFatalError.InvalidCpu))
            {
               fwFatalErrors = "invalid CPU";
            }
            if (this.IsShMemFwFatalErrorFlagSet(ShMemFwFatalError.EepromError))
            {
               if (!string.IsNullOrEmpty(fwFatalErrors)) fwFatalErrors += ", ";
               fwFatalErrors += "EEPROM error";
            }
            if (this.IsShMemFwFatalErrorFlagSet(ShMemFwFatalError.EepromAlError))
            {
               if (!string.IsNullOrEmpty(fwFatalErrors)) fwFatalErrors += ", ";
               fwFatalErrors += "EEPROM AL error";
            }
            if (this.IsShMemFwFatalErrorFlagSet(ShMemFwFatalError.InvalidFw))
            {
               if (!string.IsNullOrEmpty(fwFatalErrors)) fwFatalErrors += ", ";
               fwFatalErrors += "invalid FW";
            }
            if (this.IsShMemFwFatalErrorFlagSet(ShMemFwFatalError.CoAppError))
            {
               if (!string.IsNullOrEmpty(fwFatalErrors)) fwFatalErrors += ", ";
               fwFatalErrors += "CANopen app error";
            }
            // Separates an empty word ("none") from one whose set bits match no known error, such
            // as 0x0020 ("unknown").
            if (string.IsNullOrEmpty(fwFatalErrors))
            {
               if (this.FwFatalErrors == 0)
               {
                  fwFatalErrors = "none";
               }
               else
               {
                  fwFatalErrors = "unknown";
               }
            }

            strRet += " (" + fwFatalErrors + ")";
         }

         strRet += ", DevFlags=" + Utils.IntConverter.HexUInt16String(this.DevFlags);
         if (isValid)
         {
            string devFlags = string.Empty;

            if (this.IsDevFlagSet(ShMemDevFlags.UsbConnected))
            {
               devFlags = "USB connected";
            }

            if (!string.IsNullOrEmpty(devFlags))
            {
               strRet += " (" + devFlags + ")";
            }
         }

         strRet += ", FaultBootCounter=" + Utils.IntConverter.HexUInt16String(this.FaultBootCounter);
         if (isValid)
         {
            strRet += " (" + this.FaultBootCounter.ToString() + ")";
         }

         strRet += ", Reserved1=" + Utils.IntConverter.HexUInt16String(this.Reserved1);
         strRet += ", Reserved2=" + Utils.IntConverter.HexUInt16String(this.Reserved2);
         strRet += ", XorChecksum=" + Utils.IntConverter.HexUInt16String(this.XorChecksum);
         // Only a valid checksum is noted; an invalid block gets no checksum note here, only the
         // marker note above tells it apart.
         if (isValid)
         {
            strRet += " (valid checksum)";
         }

         return strRet;
      }
   }

   /*
    * Class UaReason
    */

   public class UaReason
   {
      /// <summary>
      /// Each property mirrors one of the low eight bits of the reason word passed to the
      /// constructor.
      /// </summary>
      public bool StayInUa { get; }
      public bool FwReqFailed { get; }
      public bool InvalidFwVectors { get; }
      public bool InvalidFwDescr { get; }
      public bool InvalidFwVers { get; }
      public bool SignFwCrcFailed { get; }
      public bool InvalidFwCrc { get; }
      public bool MaxBootFaults { get; }

      public UaReason() : this(0)
      {
      }

      /// <summary>
      /// Bit 0 maps to StayInUa up to bit 7 for MaxBootFaults; higher bits are dropped. Example:
      /// 0x0003 sets StayInUa and FwReqFailed only.
      /// </summary>
      public UaReason(ushort reason)
      {
         this.StayInUa = ((reason & 0x0001) != 0);
         this.FwReqFailed = ((reason & 0x0002) != 0);
         this.InvalidFwVectors = ((reason & 0x0004) != 0);
         this.InvalidFwDescr = ((reason & 0x0008) != 0);
         this.InvalidFwVers = ((reason & 0x0010) != 0);
         this.SignFwCrcFailed = ((reason & 0x0020) != 0);
         this.InvalidFwCrc = ((reason & 0x0040) != 0);
         this.MaxBootFaults = ((reason & 0x0080) != 0);
      }

      public override string ToString()
      {
         return "UA reason: StayInUa=" + this.StayInUa.ToString()
                     + ", FwReqFailed=" + this.FwReqFailed.ToString()
                     + ", InvalidFwVectors=" + this.InvalidFwVectors.ToString()
                     + ", InvalidFwDescr=" + this.InvalidFwDescr.ToString()
                     + ", InvalidFwVers=" + this.InvalidFwVers.ToString()
                     + ", SignFwCrcFailed=" + this.SignFwCrcFailed.ToString()
                     + ", InvalidFwCrc=" + this.InvalidFwCrc.ToString()
                     + ", MaxBootFaults=" + this.MaxBootFaults.ToString();
      }
   }

   /*
    * Class UpdateAgentDescriptor
    */

   public class UpdateAgentDescriptor
   {
      /// <summary>
      /// Bit masks combined in UaFeatures and tested with IsUaFeatureSupported.
      /// </summary>
      public enum UaFeatureFlag : uint
      {
         StreamCipherEncryption = 0x00000001,
         ConfigurableNodeId = 0x00000002,
         ConfigurableCanBaudrate = 0x00000004,
         FwVersionCheck = 0x00000008,
      };

      public uint UaDescrMarker { get; }
      public uint UaDescrVers { get; }
      public uint UaVersion { get; }
      public uint UaSize { get; }
      public uint UaFeatures { get; }
      public uint BuildTimestamp { get; }
      public ushort BuildVariant { get; }
      public ushort Reserved0 { get; }
      public ushort Reserved1 { get; }
      public ushort Reserved2 { get; }

      /// <summary>
      /// Counts the ten decoded properties, while UaDescrU32Items counts the eight raw 32-bit words
      /// they come from, since the last two words each hold two 16-bit values.
      /// </summary>
      public readonly int UaDescrItems = 10;
      public static readonly int UaDescrU32Items = 8;
      private const uint UaDescrValidMarker = 0xCA8E083D;
      /// <summary>
      /// Upper 16 bits are the major and lower 16 bits the minor number, as ToString prints them;
      /// with minimum equal to maximum only format 1.0 is accepted.
      /// </summary>
      private const uint UaDescrVersMin = 0x00010000; // 1.0
      private const uint UaDescrVersMax = 0x00010000; // 1.0
      /// <summary>
      /// Inclusive bounds for UaVersion checked by isUaVersSupported.
      /// </summary>
      private const uint UaVersMin = 0x02010000;
      private const uint UaVersMax = 0x0204FFFF;

      /// <summary>
      /// Eight zero words give a placeholder whose marker fails IsUaDescrValid.
      /// </summary>
      public UpdateAgentDescriptor() : this(new uint[UpdateAgentDescriptor.UaDescrU32Items])
      {
      }

      /// <summary>
      /// Any array whose length is not exactly eight throws an ApplicationException before a field
      /// is set. Word 6 and word 7 are split with the low half first, e.g. descrVal[6] = 0x00020005
      /// gives BuildVariant 5 and Reserved0 2.
      /// </summary>
      public UpdateAgentDescriptor(uint[] descrVal)
      {
         if (descrVal.Length != UpdateAgentDescriptor.UaDescrU32Items)
         {
            throw new System.ApplicationException("UpdateAgentDescriptor: Invalid Descriptor Length!");
         }

         this.UaDescrMarker = descrVal[0];
         this.UaDescrVers = descrVal[1];
         this.UaVersion = descrVal[2];
         this.UaSize = descrVal[3];
         this.UaFeatures = descrVal[4];
         this.BuildTimestamp = descrVal[5];
         this.BuildVariant = (ushort)(descrVal[6]);
         this.Reserved0 = (ushort)(descrVal[6] >> 16);
         this.Reserved1 = (ushort)(descrVal[7]);
         this.Reserved2 = (ushort)(descrVal[7] >> 16);
      }

      public bool IsUaDescrValid()
      {
         return (this.UaDescrMarker == UaDescrValidMarker);
      }

      /// <summary>
      /// Both the descriptor format version and the update agent version must lie in their ranges;
      /// the marker is not checked here, so callers check IsUaDescrValid separately.
      /// </summary>
      public bool IsUaVersSupported()
      {
         if (!this.isUaDescrVersSupported())
         {
            return false;
         }

         if (!this.isUaVersSupported())
         {
            return false;
         }

         return true;
      }

      private bool isUaDescrVersSupported()
      {
         if (this.UaDescrVers < UaDescrVersMin || this.UaDescrVers > UaDescrVersMax)
         {
            return false;
         }

         return true;
      }

      private bool isUaVersSupported()
      {
         if (this.UaVersion < UaVersMin || this.UaVersion > UaVersMax)
         {
            return false;
         }

         return true;
      }

      /// <summary>
      /// Requires every bit of the mask to be set in UaFeatures.
      /// </summary>
      public bool IsUaFeatureSupported(UaFeatureFlag flag)
      {
         return ((this.UaFeatures & (uint)flag) == (uint)flag);
      }

      /// <summary>
      /// Decoded text depends only on the marker; version fields outside their supported ranges are
      /// still decoded but get a "not supported" note.
      /// </summary>
      public override string ToString()
      {
         string strRet = "Update agent descriptor:";

         bool isValid = this.IsUaDescrValid();

         strRet += " UaDescrMarker=" + Utils.IntConverter.HexUInt32String(this.UaDescrMarker);
         if (isValid)
            strRet += " (valid marker)";
         else
            strRet += " (invalid marker)";

         strRet += ", UaDescrVers=" + Utils.IntConverter.HexUInt32String(this.UaDescrVers);
         if (isValid)
         {
            // Example: UaDescrVers 0x00010000 prints as "v1.0".
            strRet += " (v" + (this.UaDescrVers >> 16).ToString() + "."
                    + (this.UaDescrVers & 0xFFFF).ToString();
            if (!this.isUaDescrVersSupported())
               strRet += "; not supported";
            strRet += ")";
         }

         strRet += ", UaVersion=" + Utils.IntConverter.HexUInt32String(this.UaVersion);
         if (isValid)
         {
            strRet += " (" + Utils.StringHelper.GetUaVersionString(this.UaVersion);
            if (!this.isUaVersSupported())
               strRet += "; not supported!";
            strRet += ")";
         }

         strRet += ", UaSize=" + Utils.IntConverter.HexUInt32String(this.UaSize);
         if (isValid)
         {
            // Integer division truncates toward zero, e.g. 20480 bytes show as "20kB" and 1500
            // bytes as "1kB".
            strRet += " (" + (this.UaSize / 1024).ToString() + "kB)";
         }

         strRet += ", UaFeatures=" + Utils.IntConverter.HexUInt32String(this.UaFeatures);
         if (isValid)
         {
            // Short feature tags are joined with ", " in bit order and omitted when no known
            // feature bit is set.
            string devFeatures = string.Empty;

            if (this.IsUaFeatureSupported(UaFeatureFlag.StreamCipherEncryption))
            {
               devFeatures += "encr";
            }
            if (this.IsUaFeatureSupported(UaFeatureFlag.ConfigurableNodeId))
            {
               if (!string.IsNullOrEmpty(devFeatures)) devFeatures += ", ";
               devFeatures += "cfg-nid";
            }
            if (this.IsUaFeatureSupported(UaFeatureFlag.ConfigurableCanBaudrate))
            {
               if (!string.IsNullOrEmpty(devFeatures)) devFeatures += ", ";
               devFeatures += "cfg-br";
            }
            if (this.IsUaFeatureSupported(UaFeatureFlag.FwVersionCheck))
            {
               if (!string.IsNullOrEmpty(devFeatures)) devFeatures += ", ";
               devFeatures += "fw-v-chk";
            }

            if (!string.IsNullOrEmpty(devFeatures))
            {
               strRet += " (" + devFeatures + ")";
            }
         }

         strRet += ", BuildTimestamp=" + Utils.IntConverter.HexUInt32String(this.BuildTimestamp);
         if (isValid)
         {
            strRet += " (" + Utils.StringHelper.GetTimestampString(this.BuildTimestamp) + ")";
         }

         strRet += ", BuildVariant=" + Utils.IntConverter.HexUInt16String(this.BuildVariant);
         if (isValid)
         {
            strRet += " (" + Utils.StringHelper.GetBuildVariantString(this.BuildVariant) + ")";
         }

         strRet += ", Reserved0=" + Utils.IntConverter.HexUInt16String(this.Reserved0);
         strRet += ", Reserved1=" + Utils.IntConverter.HexUInt16String(this.Reserved1);
         strRet += ", Reserved2=" + Utils.IntConverter.HexUInt16String(this.Reserved2);

         return strRet;
      }
   }

   /*
    * Class UpdateAgentStatusFlags
    */

   public class UpdateAgentStatusFlags
   {
      /// <summary>
      /// Decodes a 32-bit status word: bits 0 and 1 describe the update agent, bits 8 to 11 the
      /// firmware checks and bit 16 the shared memory; other bits are ignored.
      /// </summary>
      public bool UaDescrValid { get; }
      public bool StayInUagent { get; }
      public bool FwVectValid { get; }
      public bool FwDescrValid { get; }
      public bool FwCrcValid { get; }
      public bool FwVersValid { get; }
      public bool ShMemValid { get; }

      private const uint UaDescrValidMask = 0x00000001;
      private const uint StayInUaMask = 0x00000002;

      private const uint FwVectValidMask = 0x00000100;
      private const uint FwDescrValidMask = 0x00000200;
      private const uint FwCrcValidMask = 0x00000400;
      private const uint FwVersValidMask = 0x00000800;

      private const uint ShMemValidMask = 0x00010000;

      public UpdateAgentStatusFlags() : this(0)
      {
      }

      /// <summary>
      /// Example: 0x00010301 sets UaDescrValid, FwVectValid, FwDescrValid and ShMemValid, leaving
      /// the rest false.
      /// </summary>
      public UpdateAgentStatusFlags(uint flags)
      {
         this.UaDescrValid = (flags & UaDescrValidMask) != 0;
         this.StayInUagent = (flags & StayInUaMask) != 0;
         this.FwVectValid = (flags & FwVectValidMask) != 0;
         this.FwDescrValid = (flags & FwDescrValidMask) != 0;
         this.FwCrcValid = (flags & FwCrcValidMask) != 0;
         this.FwVersValid = (flags & FwVersValidMask) != 0;
         this.ShMemValid = (flags & ShMemValidMask) != 0;
      }

      public override string ToString()
      {
         return "UA status flags: UaDescrValid=" + this.UaDescrValid.ToString()
                     + ", StayInUagent=" + this.StayInUagent.ToString()
                     + ", FwVectValid=" + this.FwVectValid.ToString()
                     + ", FwDescrValid=" + this.FwDescrValid.ToString()
                     + ", FwCrcValid=" + this.FwCrcValid.ToString()
                     + ", FwVersValid=" + this.FwVersValid.ToString()
                     + ", ShMemValid=" + this.ShMemValid.ToString();
      }
   }

   /*
    * Class UpdaterInfo
    */

   public class UpdaterInfo
   {
      /// <summary>
      /// Each Available flag says whether the object beside it holds data read from the device; the
      /// object itself is kept after invalidation, so readers must check the flag and not the
      /// object.
      /// </summary>
      public bool MemMapAvailable { get; private set; }
      public FlashMemMap MemMap { get; private set; }

      public bool UaDescrAvailable { get; private set; }
      public UpdateAgentDescriptor UaDescr { get; private set; }

      public bool FwDescrAvailable { get; private set; }
      public FirmwareDescriptor FwDescr { get; private set; }

      public bool BinFwDescrAvailable { get; private set; }
      public FirmwareDescriptor BinFwDescr { get; private set; }

      public bool ShMemAvailable { get; private set; }
      public SharedMemory ShMem { get; private set; }

      public bool EepromAvailable { get; private set; }
      public Eeprom Eeprom { get; private set; }

      public UpdateAgentStatusFlags UaStatusFlags { get; private set; }

      public ResetCauseFlags ResetCauseFlags { get; private set; }

      public UaReason UaReason { get; private set; }

      public bool IdentityObjectAvailable { get; private set; }
      public IdentityObject IdentityObject { get; private set; }

      public DeviceMode DeviceMode { get; private set; }

      /// <summary>
      /// Every object property starts as a placeholder instance, so properties hold objects from
      /// the start even before anything is read, and all availability flags start false.
      /// </summary>
      public UpdaterInfo()
      {
         this.MemMapAvailable = false;
         this.MemMap = new FlashMemMap();

         this.UaDescrAvailable = false;
         this.UaDescr = new UpdateAgentDescriptor();

         this.FwDescrAvailable = false;
         this.FwDescr = new FirmwareDescriptor();

         this.BinFwDescrAvailable = false;
         this.BinFwDescr = new FirmwareDescriptor();

         this.ShMemAvailable = false;
         this.ShMem = new SharedMemory();

         this.EepromAvailable = false;
         this.Eeprom = new Eeprom();

         this.UaStatusFlags = new UpdateAgentStatusFlags();

         this.ResetCauseFlags = new ResetCauseFlags();

         this.UaReason = new UaReason();

         this.IdentityObjectAvailable = false;
         this.IdentityObject = new IdentityObject();

         this.DeviceMode = DeviceMode.Unknown;
      }

      /// <summary>
      /// Clears only the flag; MemMap keeps its last value.
      /// </summary>
      public void InvalidateMemMap()
      {
         this.MemMapAvailable = false;
      }

      /// <summary>
      /// The map is always replaced with what HwSpec returns for the chip, but it counts as
      /// available only when the chip is not CID_UNKNOWN.
      /// </summary>
      public void UpdateMemMap(Data.HwSpec.ChipId chipId)
      {
         this.MemMapAvailable = (chipId != Data.HwSpec.ChipId.CID_UNKNOWN);
         this.MemMap = Data.HwSpec.GetFlashMemMap(chipId);
      }

      public void InvalidateUaDescriptor()
      {
         this.UaDescrAvailable = false;
      }

      /// <summary>
      /// Sets the flag to true without checking the descriptor's marker; validity is left to
      /// IsUaDescrValid.
      /// </summary>
      public void UpdateUaDescriptor(UpdateAgentDescriptor uaDescr)
      {
         this.UaDescrAvailable = true;
         this.UaDescr = uaDescr;
      }

      public void InvalidateFwDescriptor()
      {
         this.FwDescrAvailable = false;
      }

      public void UpdateFwDescriptor(FirmwareDescriptor fwDescr)
      {
         this.FwDescrAvailable = true;
         this.FwDescr = fwDescr;
      }

      public void InvalidateBinFwDescriptor()
      {
         this.BinFwDescrAvailable = false;
      }

      public void UpdateBinFwDescriptor(FirmwareDescriptor binFwDescr)
      {
         this.BinFwDescrAvailable = true;
         this.BinFwDescr = binFwDescr;
      }

      public void InvalidateShMem()
      {
         this.ShMemAvailable = false;
      }

      /// <summary>
      /// Marks the block available even if its marker or checksum is wrong; IsSharedMemoryValid
      /// decides that separately.
      /// </summary>
      public void UpdateShMem(SharedMemory shMem)
      {
         this.ShMemAvailable = true;
         this.ShMem = shMem;
      }

      public void InvalidateEeprom()
      {
         this.EepromAvailable = false;
      }

      public void UpdateEeprom(Eeprom eeprom)
      {
         this.EepromAvailable = true;
         this.Eeprom = eeprom;
      }

      /// <summary>
      /// Status flags, reset cause flags and UA reason have no availability flag; each call simply
      /// replaces the previous value.
      /// </summary>
      public void UpdateUaStatusFlags(UpdateAgentStatusFlags uaStatusFlags)
      {
         this.UaStatusFlags = uaStatusFlags;
      }

      public void UpdateResetCauseFlags(ResetCauseFlags resetCauseFlags)
      {
         this.ResetCauseFlags = resetCauseFlags;
      }

      public void UpdateUaReason(UaReason uaReason)
      {
         this.UaReason = uaReason;
      }

      /// <summary>
      /// Unlike the other Invalidate methods, this one replaces the object with a fresh placeholder
      /// instead of changing a flag.
      /// </summary>
      public void InvalidateIdentityObject()
      {
         this.IdentityObject = new IdentityObject();
      }

      public void UpdateIdentityObject(IdentityObject idObj)
      {
         this.IdentityObject = idObj;
      }

      /// <summary>
      /// Resets the mode to Unknown, for which DeviceSerialNumber returns 0.
      /// </summary>
      public void InvalidateDeviceMode()
      {
         this.DeviceMode = DeviceMode.Unknown;
      }

      public void UpdateDeviceMode(DeviceMode devMode)
      {
         this.DeviceMode = devMode;
      }

      /*
       * Quick access to reported values
       */

      public uint DeviceProductCode
      {
         // Returns uint.MaxValue when no firmware descriptor is available, otherwise the
         // descriptor's product code.
         get
         {
            if (!this.FwDescrAvailable)
            {
               return uint.MaxValue;
            }
            else
            {
               return this.FwDescr.ProductCode;
            }
         }
      }

      public ushort DeviceBuildVariant
      {
         // Falls back step by step: the firmware descriptor's build variant if valid, else the
         // EEPROM's if the EEPROM is available and its value is valid, else
         // UNDEFINED_BUILD_VARIANT. Without a firmware descriptor the EEPROM is not consulted at
         // all.
         get
         {
            if (!this.FwDescrAvailable)
            {
               return FirmwareBinary.FirmwareData.UNDEFINED_BUILD_VARIANT;
            }
            else if (FirmwareBinary.FirmwareData.IsValidBuildVariant(this.FwDescr.BuildVariant))
            {
               return this.FwDescr.BuildVariant;
            }
            else if (this.EepromAvailable && FirmwareBinary.FirmwareData.IsValidBuildVariant(this.Eeprom.BuildVariant))
            {
               return this.Eeprom.BuildVariant;
            }

            return FirmwareBinary.FirmwareData.UNDEFINED_BUILD_VARIANT;
         }
      }

      public uint DeviceSerialNumber
      {
         // In firmware mode the identity object's serial number is returned. In update agent mode
         // an available EEPROM is preferred: its SerialNr if valid, else its Guid if valid, else
         // 0; without an EEPROM the identity object is used. Any other mode gives 0. Example:
         // update agent mode, EEPROM SerialNr 0xFFFFFFFF and Guid 0x1234 returns 0x1234.
         get
         {
            switch (this.DeviceMode)
            {
               case DeviceMode.Firmware:
                  return this.IdentityObject.SerialNr;

               case DeviceMode.UpdateAgent:
                  if (!this.EepromAvailable)
                  {
                     return this.IdentityObject.SerialNr;
                  }
                  else
                  {
                     if (this.isValidSerialNumber(this.Eeprom.SerialNr))
                     {
                        return this.Eeprom.SerialNr;
                     }
                     else if (this.isValidSerialNumber(this.Eeprom.Guid))
                     {
                        return this.Eeprom.Guid;
                     }
                  }
                  // Reached only when the EEPROM is available but both its values fail
                  // isValidSerialNumber, so control falls through to return 0.
                  break;
            }

            return 0;
         }
      }

      /// <summary>
      /// Rejects exactly two values, 0 and 0xFFFFFFFF; every other number counts as valid.
      /// </summary>
      private bool isValidSerialNumber(uint serialNumber)
      {
         return (serialNumber != 0 && serialNumber != 0xFFFFFFFF);
      }
   }
}
