/*
 * Defines the observable model for talking to a device: CommModel holds several SDOObject entries
 * that name an object index, sub-index and byte size, plus the CAN connection, the list of target
 * node IDs and a flag for an expected connection loss. Each entry is registered with
 * AddChainedProperty under the same name it raises in its own change events.
 */
using System;
using System.Collections.Generic;
using WpfHelper;
using VelbeFen.Communication;
using TivaCUpdater.Updater.Data;

namespace TivaCUpdater.Communication
{
    public class CommModel : ObservableObject
    {
        /// <summary>
        /// Fixed at 4 and has no setter.
        /// </summary>
        public int MaximumNodes
        { get; } = 4;

        public CommModel() : base(false)
        {
            SerialNumber = new SDOObject<uint>("SerialNumber", (int)HwSpec.ObjIdx.IdObj, 4, 4);
            AddChainedProperty(SerialNumber, "SerialNumber");

            DeviceName = new SDOObject<ushort>("DeviceName", 0x1008, 0);
            AddChainedProperty(DeviceName, "DeviceName");

            // The UA descriptor is read as a pair: a 2-byte index at sub-index 1 and a 4-byte
            // value at sub-index 2.
            UADescrIndex = new SDOObject<ushort>("UADescrIndex", (int)HwSpec.ObjIdx.UaDescr_fw, 1, 2);
            AddChainedProperty(UADescrIndex, "UADescrIndex");
            UADescrValue = new SDOObject<uint>("UADescrValue", (int)HwSpec.ObjIdx.UaDescr_fw, 2, 4);
            AddChainedProperty(UADescrValue, "UADescrValue");

            // Same index/value pair layout for the firmware descriptor.
            FWDescrIndex = new SDOObject<ushort>("FWDescrIndex", (int)HwSpec.ObjIdx.FwDescr_fw, 1, 2);
            AddChainedProperty(FWDescrIndex, "FWDescrIndex");
            FWDescrValue = new SDOObject<uint>("FWDescrValue", (int)HwSpec.ObjIdx.FwDescr_fw, 2, 4);
            AddChainedProperty(FWDescrValue, "FWDescrValue");

            // CanOpen starts null and TargetNodeIds starts empty; both can be replaced through
            // their public setters.
            CanOpen = null;
            TargetNodeIds = new List<int>();
            ExpectedConnectionLoss = false;
        }

        public SDOObject<uint> SerialNumber { get; private set; }

        public SDOObject<ushort> DeviceName { get; private set; }

        public SDOObject<ushort> UADescrIndex { get; private set; }

        public SDOObject<uint> UADescrValue { get; private set; }

        public SDOObject<ushort> FWDescrIndex { get; private set; }

        public SDOObject<uint> FWDescrValue { get; private set; }

        public CanOpen CanOpen { get; set; }

        public List<int> TargetNodeIds { get; set; }

        public bool ExpectedConnectionLoss { get; set; }
    }

    public class SDOObject<T> : ObservableObject where T : struct
    {
        T _value;

        public T Value
        {
            get { return _value; }
            // Raises the event on every set, even when the value is unchanged.
            set
            {
                _value = value;
                // Uses Name as the property name, so it matches the name given to
                // AddChainedProperty in CommModel.
                RaisePropertyChangedEvent(Name);
            }
        }

        public int Index { get; private set; }

        public int SubIndex { get; private set; }

        public string Name { get; private set; }

        public int Size { get; private set; }

        /// <summary>
        /// Size is 0 when omitted, as for DeviceName.
        /// </summary>
        public SDOObject(string name, int index, int subindex, int size = 0) : base(false)
        {
            Name = name;
            Index = index;
            SubIndex = subindex;
            Size = size;
        }
    }
}
