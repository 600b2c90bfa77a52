using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.InteropServices;

namespace FlashBurner
{
    /// <summary>
    /// The present device interfaces of one interface class, one Device each.
    /// </summary>
    public class DeviceCollection
    {
        private List<Device> _devices = new List<Device>();

        public List<Device> Devices
        {
            get { return _devices; }
        }

        public DeviceCollection(Guid InterfaceClassGuid, DeviceAccess.ParentLevel Level)
        {
            IntPtr DeviceInfoSet = DeviceAccess.SetupDiGetClassDevs(ref InterfaceClassGuid, IntPtr.Zero, IntPtr.Zero,
                DeviceAccess.DIGCF_PRESENT | DeviceAccess.DIGCF_DEVICEINTERFACE);

            if (DeviceInfoSet == (IntPtr)FilesAccess.INVALID_HANDLE_VALUE)
            {
                return;
            }

            DeviceAccess.SP_DEVICE_INTERFACE_DATA InterfaceData = new DeviceAccess.SP_DEVICE_INTERFACE_DATA();
            InterfaceData.cbSize = Marshal.SizeOf(InterfaceData);

            for (int MemberIndex = 0; DeviceAccess.SetupDiEnumDeviceInterfaces(DeviceInfoSet, IntPtr.Zero, ref InterfaceClassGuid, MemberIndex, ref InterfaceData); MemberIndex++)
            {
                DeviceAccess.SP_DEVICE_INTERFACE_DETAIL_DATA DetailData = new DeviceAccess.SP_DEVICE_INTERFACE_DETAIL_DATA();
                DetailData.cbSize = (IntPtr.Size == 8) ? 8 : 4 + Marshal.SystemDefaultCharSize;
                DeviceAccess.SP_DEVINFO_DATA DevInfoData = new DeviceAccess.SP_DEVINFO_DATA();
                DevInfoData.cbSize = Marshal.SizeOf(DevInfoData);

                if (DeviceAccess.SetupDiGetDeviceInterfaceDetail(DeviceInfoSet, ref InterfaceData, ref DetailData, Marshal.SizeOf(DetailData), IntPtr.Zero, ref DevInfoData))
                {
                    Device Dev = new Device();
                    Dev._path = DetailData.DevicePath;
                    Dev._friendlyPath = GetDeviceID(DevInfoData.DevInst);

                    // Parent is one step up the device tree and Grandparent two.
                    int ParentInst = DevInfoData.DevInst;
                    for (int Step = 0; Step <= (int)Level; Step++)
                    {
                        DeviceAccess.CM_Get_Parent(out ParentInst, ParentInst, 0);
                    }
                    Dev._parentPath = GetDeviceID(ParentInst);
                    Dev._index = MemberIndex;

                    _devices.Add(Dev);
                }
            }

            DeviceAccess.SetupDiDestroyDeviceInfoList(DeviceInfoSet);
        }

        /// <summary>
        /// The device instance ID of a device node, or "" when it can't be read.
        /// </summary>
        private static string GetDeviceID(int DevInst)
        {
            StringBuilder DeviceID = new StringBuilder(DeviceAccess.MAX_DEVICE_ID_LEN);
            if (DeviceAccess.CM_Get_Device_ID(DevInst, DeviceID, DeviceID.Capacity, 0) != DeviceAccess.CR_SUCCESS)
            {
                return "";
            }
            return DeviceID.ToString();
        }
    }
}
