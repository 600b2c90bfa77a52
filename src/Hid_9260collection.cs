using System;
using System.Collections.Generic;

namespace FlashBurner
{
    /// <summary>
    /// The HID devices of vendor 0x0451 present in the system, each as a Hid_9260device.
    /// </summary>
    public class Hid_9260collection
    {
        private List<Hid_9260device> _TUSB9260devices = new List<Hid_9260device>();

        public List<Hid_9260device> TUSB9260devices
        {
            get { return _TUSB9260devices; }
        }

        //コンストラクタ
        public Hid_9260collection(DeviceAccess.ParentLevel Level)
        {
            Guid HidGuid = Guid.Empty;
            HidAccess.HidD_GetHidGuid(ref HidGuid);
            DeviceCollection HidDevices = new DeviceCollection(HidGuid, Level);

            foreach (Device Dev in HidDevices.Devices)
            {
                // Hid_9260device's constructor sends commands, so other vendors' devices are only
                // opened to read their attributes.
                if (new HidInstance(Dev).Attributes.VendorID == 0x0451)
                {
                    _TUSB9260devices.Add(new Hid_9260device(Dev));
                }
            }
        }
    }
}
