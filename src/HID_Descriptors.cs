using System;
using System.Collections.Generic;

namespace FlashBurner
{
    /// <summary>
    /// HID interface with its class descriptor and the interrupt endpoints that carry the 9-byte
    /// reports Hid_9260device sends and reads, each followed by its companion.
    /// </summary>
    class HID_Descriptors
    {
        #region <定義>
        //Interface Descriptor: HID Interface
        private Byte _bLength = 0x09;
        private Byte _bDescriptorType = BaseDescriptors.USB_DT_INTERFACE;
        private Byte _bInterfaceNumber = BaseDescriptors.HID_INTERFACE_NUM;
        private Byte _bAlternateSetting = 0x00;
        private Byte _bNumEndpoints = 0x02;
        private Byte _bInterfaceClass = 0x03;
        private Byte _bInterfaceSubClass = 0x00;
        private Byte _bInterfaceProtocol = 0x00;
        private Byte _iInterface = 0x00;

        // HID Descriptor
        private Byte _bLength_2 = 0x09;
        private Byte _bDescriptorType_2 = BaseDescriptors.USB_DT_HID;
        private Byte[] _bcdHID = new byte[] { 0x11, 0x01 };
        private Byte _bCountryCode = 0x00;
        private Byte _bNumDescriptors = 0x01;
        private Byte _bReportDescriptorType = BaseDescriptors.USB_DT_REPORT;
        /// <summary>
        /// 25 bytes: a vendor-defined application collection with one 9-byte input and one 9-byte
        /// output report.
        /// </summary>
        private Byte[] _wDescriptorLength = new byte[] { 0x19, 0x00 };

        // Endpoint Descriptor (Interrupt IN)
        private Byte _bLength_3 = 0x07;
        private Byte _bDescriptorType_3 = BaseDescriptors.USB_DT_ENDPOINT;
        private Byte _bEndpointAddress = 0x81;
        private Byte _bmAttributes = 0x03;
        private Byte[] _wMaxPacketSize = new byte[] { 0x09, 0x00 };
        private Byte _bInterval = 0x08;

        // Endpoint Companion (Interrupt IN)
        private Byte _bLength_4 = 0x06;
        private Byte _bDescriptorType_4 = BaseDescriptors.USB_DT_SUPERSPEED_ENDPT_COMPANION;
        private Byte _bMaxBurst = 0x00;
        private Byte _bmAttributes_2 = 0x00;
        private Byte[] _wBytesPerInterval = new byte[] { 0x09, 0x00 };

        // Endpoint Descriptor (Interrupt OUT)
        private Byte _bLength_5 = 0x07;
        private Byte _bDescriptorType_5 = BaseDescriptors.USB_DT_ENDPOINT;
        private Byte _bEndpointAddress_2 = 0x01;
        private Byte _bmAttributes_3 = 0x03;
        private Byte[] _wMaxPacketSize_2 = new byte[] { 0x09, 0x00 };
        private Byte _bInterval_2 = 0x08;

        // Endpoint Companion (Interrupt OUT)
        private Byte _bLength_6 = 0x06;
        private Byte _bDescriptorType_6 = BaseDescriptors.USB_DT_SUPERSPEED_ENDPT_COMPANION;
        private Byte _bMaxBurst_2 = 0x00;
        private Byte _bmAttributes_4 = 0x00;
        private Byte[] _wBytesPerInterval_2 = new byte[] { 0x09, 0x00 };
        #endregion

        #region <ソフトウェアで使う：アクセサ等>

        //配列にしてまとめて返す
        public List<byte> GetDescriptors()
        {
            List<byte> tmpByteArray = new List<byte>();
            tmpByteArray.Add(_bLength);
            tmpByteArray.Add(_bDescriptorType);
            tmpByteArray.Add(_bInterfaceNumber);
            tmpByteArray.Add(_bAlternateSetting);
            tmpByteArray.Add(_bNumEndpoints);
            tmpByteArray.Add(_bInterfaceClass);
            tmpByteArray.Add(_bInterfaceSubClass);
            tmpByteArray.Add(_bInterfaceProtocol);
            tmpByteArray.Add(_iInterface);
            tmpByteArray.Add(_bLength_2);
            tmpByteArray.Add(_bDescriptorType_2);
            tmpByteArray.AddRange(_bcdHID);
            tmpByteArray.Add(_bCountryCode);
            tmpByteArray.Add(_bNumDescriptors);
            tmpByteArray.Add(_bReportDescriptorType);
            tmpByteArray.AddRange(_wDescriptorLength);
            tmpByteArray.Add(_bLength_3);
            tmpByteArray.Add(_bDescriptorType_3);
            tmpByteArray.Add(_bEndpointAddress);
            tmpByteArray.Add(_bmAttributes);
            tmpByteArray.AddRange(_wMaxPacketSize);
            tmpByteArray.Add(_bInterval);
            tmpByteArray.Add(_bLength_4);
            tmpByteArray.Add(_bDescriptorType_4);
            tmpByteArray.Add(_bMaxBurst);
            tmpByteArray.Add(_bmAttributes_2);
            tmpByteArray.AddRange(_wBytesPerInterval);
            tmpByteArray.Add(_bLength_5);
            tmpByteArray.Add(_bDescriptorType_5);
            tmpByteArray.Add(_bEndpointAddress_2);
            tmpByteArray.Add(_bmAttributes_3);
            tmpByteArray.AddRange(_wMaxPacketSize_2);
            tmpByteArray.Add(_bInterval_2);
            tmpByteArray.Add(_bLength_6);
            tmpByteArray.Add(_bDescriptorType_6);
            tmpByteArray.Add(_bMaxBurst_2);
            tmpByteArray.Add(_bmAttributes_4);
            tmpByteArray.AddRange(_wBytesPerInterval_2);
            return tmpByteArray;
        }
        #endregion
    }
}
