/*
 * Defines two immutable records: UpdateAttr groups a device name with FwVersionVariant,
 * ProdCodeAttr and PostUpdateRoutine values, and CalrenorDeviceEntry ties a product code and build
 * variant to a device ID, a configuration mode and one UpdateAttr. Every value is set once in a
 * constructor and read through get-only properties.
 */
namespace TivaCUpdater.Updater.Data
{
   /*
    * Class UpdateAttr
    */

   public class UpdateAttr
   {
      public string DeviceName { get; }
      public FwVersionVariant VersionVariant { get; }
      public ProdCodeAttr ProdCodeAttr { get; }
      public PostUpdateRoutine PostUpdateRoutine { get; }

      /// <summary>
      /// Stores the four arguments as given, with no checks, so a null argument shows up unchanged
      /// in the matching property.
      /// </summary>
      public UpdateAttr(string deviceName, FwVersionVariant versionVariant, ProdCodeAttr prodCodeAttr, PostUpdateRoutine postUpdateRoutine)
      {
         this.DeviceName = deviceName;
         this.VersionVariant = versionVariant;
         this.ProdCodeAttr = prodCodeAttr;
         this.PostUpdateRoutine = postUpdateRoutine;
      }
   }

   /*
    * Class CalrenorDeviceEntry
    */

   public class CalrenorDeviceEntry
   {
      public uint ProductCode { get; }
      public ushort BuildVariant { get; }
      public ushort CalrenorDeviceId { get; }
      public ushort CalrenorConfigMode { get; }
      public UpdateAttr UpdateAttr { get; }

      /// <summary>
      /// One entry pairs a product code and build variant with the CalrenorDeviceId, CalrenorConfigMode and
      /// update attributes; all values are fixed at construction.
      /// </summary>
      public CalrenorDeviceEntry(uint productCode, ushort buildVariant, ushort calrenorDeviceId, ushort calrenorConfigMode, UpdateAttr updateAttr)
      {
         this.ProductCode = productCode;
         this.BuildVariant = buildVariant;
         this.CalrenorDeviceId = calrenorDeviceId;
         this.CalrenorConfigMode = calrenorConfigMode;
         this.UpdateAttr = updateAttr;
      }
   }
}
