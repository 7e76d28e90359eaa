/*
 * Immutable holder for four 32-bit identity values: vendor, product code, revision and serial
 * number. They are set once by the constructor and rendered in hexadecimal by ToString for
 * logging.
 */
using System;

using TivaCUpdater.Utils;

namespace TivaCUpdater.Updater.Model
{
    public class IdentityObject
    {
        public UInt32 VendorId { get; }
        public UInt32 ProductCode { get; }
        public UInt32 RevisionNr { get; }
        public UInt32 SerialNr { get; }

        /// <summary>
        /// Chains to the main constructor, so every field starts at zero.
        /// </summary>
        public IdentityObject()
            : this(0, 0, 0, 0)
        {
        }

        public IdentityObject(UInt32 vendorId, UInt32 productCode, UInt32 revisionNr, UInt32 serialNr)
        {
            this.VendorId = vendorId;
            this.ProductCode = productCode;
            this.RevisionNr = revisionNr;
            this.SerialNr = serialNr;
        }
        public override string ToString()
        {
            return "Identity object: " +
                "VendorId=" + IntConverter.HexUInt32String(VendorId) + ", " +
                "ProductCode=" + IntConverter.HexUInt32String(ProductCode) + ", " +
                "RevisionNr=" + IntConverter.HexUInt32String(RevisionNr) + ", " +
                "SerialNr=" + IntConverter.HexUInt32String(SerialNr);
        }
    }

}
