// Stand-in for the USB-HID part of the maker's CANopen/USB library: the adapters are those of
// the simulated bus (SimulatedBus.xml). Only the members that the program calls.
using System.Collections.Generic;

namespace VelbeFen.Communication
{
    public class HidDevice
    {
        public string Name { get; set; }
        public string Path { get; set; }
        public int VendorId { get; set; }
        public int ProductId { get; set; }
    }

    public class CommUsbHidSettings
    {
        public string Path { get; }

        public CommUsbHidSettings(string path)
        {
            Path = path;
        }
    }

    public static class CommUsbHid
    {
        public static List<HidDevice> FindCALRENORDevices(bool _)
        {
            List<HidDevice> devices = new List<HidDevice>();
            for (int i = 0; i < SimulatedBus.UsbAdapters; i++)
            {
                devices.Add(new HidDevice { Name = "USB-CAN adapter (simulated)", Path = SimulatedBus.AdapterPath(i), VendorId = 0x1A1, ProductId = 0xCA11 });
            }
            return devices;
        }
    }
}
