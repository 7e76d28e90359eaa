/*
 * Holds firmware and update-agent descriptor fields as bindable objects: each property setter
 * stores the value and then raises a change notification carrying the property's name.
 * FirmwareDescriptor starts with every field set to all ones, UpdateAgentDescriptor starts with
 * every field at zero, and FileFirmwareDescriptor extends FirmwareDescriptor with two strings.
 * NodeModel creates one of each of the first two per node, and its SetDescriptors replaces them
 * with instances supplied by the caller.
 */
using WpfHelper;


namespace TivaCUpdater.Model
{
    public class FirmwareDescriptor : ObservableObject
    {
        /// <summary>
        /// All-ones start values: a new descriptor's ProductCode is 0xFFFFFFFF, which
        /// CalrenorDevices matches to the last row of its table. Its BuildVariant is 0xFFFF, the
        /// same value as the build-variant wildcard there.
        /// </summary>
        private uint marker                 = 0xFFFFFFFF;
        private uint descrVersion           = 0xFFFFFFFF;
        private ushort fwVersion            = 0xFFFF;
        private uint productCode            = 0xFFFFFFFF;
        private uint fwStartAddress         = 0xFFFFFFFF;
        private uint fwSize                 = 0xFFFFFFFF;
        private uint hwFeatures             = 0xFFFFFFFF;
        private uint fwTimeStamp            = 0xFFFFFFFF;
        private ushort buildVariant         = 0xFFFF;
        private uint crc                    = 0xFFFFFFFF;

        #region property
        /// <summary>
        /// Every setter here notifies even when the new value equals the old one. The name is
        /// passed as a string literal, so renaming a property means changing that literal too.
        /// </summary>
        public uint Marker
        {
            get { return marker; }
            set
            {
                marker = value;
                RaisePropertyChangedEvent("Marker");
            }
        }

        public uint DescrVersion
        {
            get { return descrVersion; }
            set
            {
                descrVersion = value;
                RaisePropertyChangedEvent("DescrVersion");
            }
        }

        public ushort FWVersion
        {
            get { return fwVersion; }
            set
            {
                fwVersion = value;
                RaisePropertyChangedEvent("FWVersion");
            }
        }

        public uint ProductCode
        {
            get { return productCode; }
            set
            {
                productCode = value;
                RaisePropertyChangedEvent("ProductCode");
            }
        }

        public uint FWStartAddress
        {
            get { return fwStartAddress; }
            set
            {
                fwStartAddress = value;
                RaisePropertyChangedEvent("FWStartAddress");
            }
        }

        public uint FWSize
        {
            get { return fwSize; }
            set
            {
                fwSize = value;
                RaisePropertyChangedEvent("FWSize");
            }
        }

        public uint HWFeatures
        {
            get { return hwFeatures; }
            set
            {
                hwFeatures = value;
                RaisePropertyChangedEvent("HWFeatures");
            }
        }

        public uint FWTimeStamp
        {
            get { return fwTimeStamp; }
            set
            {
                fwTimeStamp = value;
                RaisePropertyChangedEvent("FWTimeStamp");
            }
        }

        public ushort BuildVariant
        {
            get { return buildVariant; }
            set
            {
                buildVariant = value;
                RaisePropertyChangedEvent("BuildVariant");
            }
        }

        /// <summary>
        /// CRC is stored as given; nothing in these classes computes or checks it.
        /// </summary>
        public uint CRC
        {
            get { return crc; }
            set
            {
                crc = value;
                RaisePropertyChangedEvent("CRC");
            }
        }
        #endregion property

        /// <summary>
        /// Construct FirmwareDescriptor object with default property contents
        /// </summary>
        public FirmwareDescriptor()
            :base(false)
        {

        }
    }


    /// <summary>
    /// Unlike FirmwareDescriptor, these fields keep their C# defaults, so a new instance reports
    /// zero for every property. UAVersion is a uint, while FWVersion above is a ushort.
    /// </summary>
    public class UpdateAgentDescriptor : ObservableObject
    {
        private uint marker;
        private uint descrVersion;
        private uint uaVersion;
        private uint uaSize;
        private uint uaFeatures;
        private uint uaTimeStamp;
        private ushort uaBuildVar;

        #region property
        public uint Marker
        {
            get { return marker; }
            set
            {
                marker = value;
                RaisePropertyChangedEvent("Marker");
            }
        }

        public uint DescrVersion
        {
            get { return descrVersion; }
            set
            {
                descrVersion = value;
                RaisePropertyChangedEvent("DescrVersion");
            }
        }

        public uint UAVersion
        {
            get { return uaVersion; }
            set
            {
                uaVersion = value;
                RaisePropertyChangedEvent("UAVersion");
            }
        }

        public uint UASize
        {
            get { return uaSize; }
            set
            {
                uaSize = value;
                RaisePropertyChangedEvent("UASize");
            }
        }

        public uint UAFeatures
        {
            get { return uaFeatures; }
            set
            {
                uaFeatures = value;
                RaisePropertyChangedEvent("UAFeatures");
            }
        }

        public uint UATimeStamp
        {
            get { return uaTimeStamp; }
            set
            {
                uaTimeStamp = value;
                RaisePropertyChangedEvent("UATimeStamp");
            }
        }

        public ushort UABuildVar
        {
            get { return uaBuildVar; }
            set
            {
                uaBuildVar = value;
                RaisePropertyChangedEvent("UABuildVar");
            }
        }
        #endregion property

        public UpdateAgentDescriptor()
            : base(false)
        {

        }
    }


    /// <summary>
    /// Declares no constructor of its own, so creating one runs FirmwareDescriptor's constructor
    /// and starts with the same all-ones values. FilePath and FileStream start as null, and
    /// FileStream holds a string.
    /// </summary>
    public class FileFirmwareDescriptor : FirmwareDescriptor
    {
        private string filePath;
        private string fileStream;

        #region property
        public string FilePath
        {
            get { return filePath; }
            set
            {
                filePath = value;
                RaisePropertyChangedEvent("FilePath");
            }
        }

        public string FileStream
        {
            get { return fileStream; }
            set
            {
                fileStream = value;
                RaisePropertyChangedEvent("FileStream");
            }
        }
        #endregion property
    }
}
