using System;
using System.Collections.Generic;

namespace FlashBurner
{
    /// <summary>
    /// UAS alternate setting of the mass-storage interface: four bulk endpoints (command out,
    /// status in, data in, data out), each followed by its companion and pipe usage descriptor.
    /// </summary>
    class UAS_Descriptors
    {
        #region <定義>
        //Interface Descriptor: UAS Interface (alternate setting 1)
        private Byte _bLength = 0x09;
        private Byte _bDescriptorType = BaseDescriptors.USB_DT_INTERFACE;
        private Byte _bInterfaceNumber = BaseDescriptors.UMS_INTERFACE_NUM;
        private Byte _bAlternateSetting = 0x01;
        private Byte _bNumEndpoints = 0x04;
        private Byte _bInterfaceClass = 0x08;
        private Byte _bInterfaceSubClass = 0x06;
        private Byte _bInterfaceProtocol = BaseDescriptors.UAS_INTERFACE_PROTCOL_CODE;
        private Byte _iInterface = 0x00;

        // Endpoint Descriptor (Command OUT)
        private Byte _bLength_2 = 0x07;
        private Byte _bDescriptorType_2 = BaseDescriptors.USB_DT_ENDPOINT;
        private Byte _bEndpointAddress = 0x02;
        private Byte _bmAttributes = 0x02;
        private Byte[] _wMaxPacketSize = new byte[] { 0x00, 0x04 };
        private Byte _bInterval = 0x00;

        // Endpoint Companion (Command OUT): the command pipe has no streams
        private Byte _bLength_3 = 0x06;
        private Byte _bDescriptorType_3 = BaseDescriptors.USB_DT_SUPERSPEED_ENDPT_COMPANION;
        private Byte _bMaxBurst = 0x00;
        private Byte _bmAttributes_2 = 0x00;
        private Byte[] _wBytesPerInterval = new byte[] { 0x00, 0x00 };

        // Pipe Usage (Command pipe)
        private Byte _bLength_4 = 0x04;
        private Byte _bDescriptorType_4 = BaseDescriptors.USB_DT_PIPE_USAGE;
        private Byte _bPipeID = 0x01;
        private Byte _Reserved = 0x00;

        // Endpoint Descriptor (Status IN)
        private Byte _bLength_5 = 0x07;
        private Byte _bDescriptorType_5 = BaseDescriptors.USB_DT_ENDPOINT;
        private Byte _bEndpointAddress_2 = 0x82;
        private Byte _bmAttributes_3 = 0x02;
        private Byte[] _wMaxPacketSize_2 = new byte[] { 0x00, 0x04 };
        private Byte _bInterval_2 = 0x00;

        // Endpoint Companion (Status IN)
        private Byte _bLength_6 = 0x06;
        private Byte _bDescriptorType_6 = BaseDescriptors.USB_DT_SUPERSPEED_ENDPT_COMPANION;
        private Byte _bMaxBurst_2 = BaseDescriptors.MAX_BURST_SIZE;
        private Byte _bmAttributes_4 = BaseDescriptors.MAX_STREAMS;
        private Byte[] _wBytesPerInterval_2 = new byte[] { 0x00, 0x00 };

        // Pipe Usage (Status pipe)
        private Byte _bLength_7 = 0x04;
        private Byte _bDescriptorType_7 = BaseDescriptors.USB_DT_PIPE_USAGE;
        private Byte _bPipeID_2 = 0x02;
        private Byte _Reserved_2 = 0x00;

        // Endpoint Descriptor (Data IN): the BOT Bulk-In endpoint
        private Byte _bLength_8 = 0x07;
        private Byte _bDescriptorType_8 = BaseDescriptors.USB_DT_ENDPOINT;
        private Byte _bEndpointAddress_3 = 0x83;
        private Byte _bmAttributes_5 = 0x02;
        private Byte[] _wMaxPacketSize_3 = new byte[] { 0x00, 0x04 };
        private Byte _bInterval_3 = 0x00;

        // Endpoint Companion (Data IN)
        private Byte _bLength_9 = 0x06;
        private Byte _bDescriptorType_9 = BaseDescriptors.USB_DT_SUPERSPEED_ENDPT_COMPANION;
        private Byte _bMaxBurst_3 = BaseDescriptors.MAX_BURST_SIZE;
        private Byte _bmAttributes_6 = BaseDescriptors.MAX_STREAMS;
        private Byte[] _wBytesPerInterval_3 = new byte[] { 0x00, 0x00 };

        // Pipe Usage (Data-in pipe)
        private Byte _bLength_10 = 0x04;
        private Byte _bDescriptorType_10 = BaseDescriptors.USB_DT_PIPE_USAGE;
        private Byte _bPipeID_3 = 0x03;
        private Byte _Reserved_3 = 0x00;

        // Endpoint Descriptor (Data OUT): the BOT Bulk-Out endpoint
        private Byte _bLength_11 = 0x07;
        private Byte _bDescriptorType_11 = BaseDescriptors.USB_DT_ENDPOINT;
        private Byte _bEndpointAddress_4 = 0x03;
        private Byte _bmAttributes_7 = 0x02;
        private Byte[] _wMaxPacketSize_4 = new byte[] { 0x00, 0x04 };
        private Byte _bInterval_4 = 0x00;

        // Endpoint Companion (Data OUT)
        private Byte _bLength_12 = 0x06;
        private Byte _bDescriptorType_12 = BaseDescriptors.USB_DT_SUPERSPEED_ENDPT_COMPANION;
        private Byte _bMaxBurst_4 = BaseDescriptors.MAX_BURST_SIZE;
        private Byte _bmAttributes_8 = BaseDescriptors.MAX_STREAMS;
        private Byte[] _wBytesPerInterval_4 = new byte[] { 0x00, 0x00 };

        // Pipe Usage (Data-out pipe)
        private Byte _bLength_13 = 0x04;
        private Byte _bDescriptorType_13 = BaseDescriptors.USB_DT_PIPE_USAGE;
        private Byte _bPipeID_4 = 0x04;
        private Byte _Reserved_4 = 0x00;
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
            tmpByteArray.Add(_bEndpointAddress);
            tmpByteArray.Add(_bmAttributes);
            tmpByteArray.AddRange(_wMaxPacketSize);
            tmpByteArray.Add(_bInterval);
            tmpByteArray.Add(_bLength_3);
            tmpByteArray.Add(_bDescriptorType_3);
            tmpByteArray.Add(_bMaxBurst);
            tmpByteArray.Add(_bmAttributes_2);
            tmpByteArray.AddRange(_wBytesPerInterval);
            tmpByteArray.Add(_bLength_4);
            tmpByteArray.Add(_bDescriptorType_4);
            tmpByteArray.Add(_bPipeID);
            tmpByteArray.Add(_Reserved);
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
            tmpByteArray.Add(_bLength_7);
            tmpByteArray.Add(_bDescriptorType_7);
            tmpByteArray.Add(_bPipeID_2);
            tmpByteArray.Add(_Reserved_2);
            tmpByteArray.Add(_bLength_8);
            tmpByteArray.Add(_bDescriptorType_8);
            tmpByteArray.Add(_bEndpointAddress_3);
            tmpByteArray.Add(_bmAttributes_5);
            tmpByteArray.AddRange(_wMaxPacketSize_3);
            tmpByteArray.Add(_bInterval_3);
            tmpByteArray.Add(_bLength_9);
            tmpByteArray.Add(_bDescriptorType_9);
            tmpByteArray.Add(_bMaxBurst_3);
            tmpByteArray.Add(_bmAttributes_6);
            tmpByteArray.AddRange(_wBytesPerInterval_3);
            tmpByteArray.Add(_bLength_10);
            tmpByteArray.Add(_bDescriptorType_10);
            tmpByteArray.Add(_bPipeID_3);
            tmpByteArray.Add(_Reserved_3);
            tmpByteArray.Add(_bLength_11);
            tmpByteArray.Add(_bDescriptorType_11);
            tmpByteArray.Add(_bEndpointAddress_4);
            tmpByteArray.Add(_bmAttributes_7);
            tmpByteArray.AddRange(_wMaxPacketSize_4);
            tmpByteArray.Add(_bInterval_4);
            tmpByteArray.Add(_bLength_12);
            tmpByteArray.Add(_bDescriptorType_12);
            tmpByteArray.Add(_bMaxBurst_4);
            tmpByteArray.Add(_bmAttributes_8);
            tmpByteArray.AddRange(_wBytesPerInterval_4);
            tmpByteArray.Add(_bLength_13);
            tmpByteArray.Add(_bDescriptorType_13);
            tmpByteArray.Add(_bPipeID_4);
            tmpByteArray.Add(_Reserved_4);
            return tmpByteArray;
        }
        #endregion
    }
}
