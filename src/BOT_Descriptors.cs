/*
 * Holds a fixed set of USB descriptor bytes for a bulk-only mass-storage interface with one bulk
 * IN and one bulk OUT endpoint, each followed by a SuperSpeed endpoint companion, and offers them
 * in two forms. The read-only string properties show each field in hex for a GUI property view,
 * grouped by their Category attribute in numbered order. GetDescriptors packs the same fields into
 * one byte list in wire order. No member writes the fields, so both forms always show the values
 * from the field initializers.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace FlashBurner
{
    class BOT_Descriptors
    {
        #region <定義>
        //Interface Descriptor: BOT Interface
        private Byte _bLength = 0x09;
        /// <summary>
        /// Descriptor type 0x04 marks an interface descriptor in the USB layout; the bLength of 9
        /// above is its size and must match the nine fields GetDescriptors emits first.
        /// </summary>
        private Byte _bDescriptorType = 0x04;
        private Byte _bInterfaceNumber = 0x00;
        private Byte _bAlternateSetting = 0x00;
        /// <summary>
        /// Two endpoint blocks follow in GetDescriptors, IN then OUT; changing this count without
        /// adding or removing a block would leave the descriptor set inconsistent.
        /// </summary>
        private Byte _bNumEndpoints = 0x02;
        /// <summary>
        /// Class 0x08, subclass 0x06 and protocol 0x50 are the USB mass-storage class, SCSI
        /// transparent command set and bulk-only transport codes.
        /// </summary>
        private Byte _bInterfaceClass = 0x08;
        private Byte _bInterfaceSubClass = 0x06;
        private Byte _bInterfaceProtocol = 0x50;
        private Byte _iInterface = 0x00;

        // Endpoint Descriptorr (IN)
        private Byte _bLength_2 = 0x07;
        private Byte _bDescriptorType_2 = 0x05;
        /// <summary>
        /// Bit 7 set marks an IN endpoint and the low bits give endpoint number 3; the OUT
        /// descriptor's 0x03 reuses the same number for the other direction.
        /// </summary>
        private Byte _bEndpointAddress = 0x83;
        /// <summary>
        /// Attribute value 0x02 selects bulk transfer; the OUT endpoint uses the same value.
        /// </summary>
        private Byte _bmAttributes = 0x02;
        /// <summary>
        /// USB multi-byte fields are little-endian, so {0x00, 0x04} reads as 0x0400 = 1024 bytes;
        /// the bytes are emitted in this array order.
        /// </summary>
        private Byte[] _wMaxPacketSize = new byte[] { 0x00, 0x04 };
        private Byte _bInterval = 0x00;

        // Endpoint Companion (IN)
        private Byte _bLength_3 = 0x06;
        /// <summary>
        /// Type 0x30 is the SuperSpeed endpoint companion, which must come directly after the
        /// endpoint it describes, as GetDescriptors places it.
        /// </summary>
        private Byte _bDescriptorType_3 = 0x30;
        /// <summary>
        /// bMaxBurst counts the packets after the first in a burst, so 0x0F allows 16 packets of
        /// 1024 bytes each.
        /// </summary>
        private Byte _bMaxBurst = 0x0F;
        private Byte _bmAttributes_2 = 0x00;
        /// <summary>
        /// Bytes per interval applies only to periodic endpoints, so it stays zero for these bulk
        /// endpoints.
        /// </summary>
        private Byte[] _wBytesPerInterval = new byte[] { 0x00, 0x00 };

        // Endpoint Descriptor (OUT)
        private Byte _bLength_4 = 0x07;
        private Byte _bDescriptorType_4 = 0x05;
        /// <summary>
        /// Same endpoint number 3 with bit 7 clear, so this is the OUT direction; its companion
        /// below mirrors the IN companion.
        /// </summary>
        private Byte _bEndpointAddress_2 = 0x03;
        private Byte _bmAttributes_3 = 0x02;
        private Byte[] _wMaxPacketSize_2 = new byte[] { 0x00, 0x04 };
        private Byte _bInterval_2 = 0x00;

        // Endpoint Companion (OUT)
        private Byte _bLength_5 = 0x06;
        private Byte _bDescriptorType_5 = 0x30;
        private Byte _bMaxBurst_2 = 0x0F;
        private Byte _bmAttributes_4 = 0x00;
        private Byte[] _wBytesPerInterval_2 = new byte[] { 0x00, 0x00 };
        #endregion

        #region <カテゴリー分類とGUIで表示するテキスト>
        /// <summary>
        /// The number prefixes in the Category strings keep the groups in descriptor order in the
        /// property view. The names in later groups differ, such as EndpointLength and
        /// OutEndpointLength, because each property name must be unique within the class.
        /// </summary>
        [Category("01. Interface (BOT)")]
        public string bLength { get { return (_bLength.ToString("X2")); } }
        [Category("01. Interface (BOT)")]
        public string bDescriptorType { get { return (_bDescriptorType.ToString("X2")); } }
        [Category("01. Interface (BOT)")]
        public string bInterfaceNumber { get { return (_bInterfaceNumber.ToString("X2")); } }
        [Category("01. Interface (BOT)")]
        public string bAlternateSetting { get { return (_bAlternateSetting.ToString("X2")); } }
        [Category("01. Interface (BOT)")]
        public string bNumEndpoints { get { return (_bNumEndpoints.ToString("X2")); } }
        [Category("01. Interface (BOT)")]
        public string bInterfaceClass { get { return (_bInterfaceClass.ToString("X2")); } }
        [Category("01. Interface (BOT)")]
        public string bInterfaceSubClass { get { return (_bInterfaceSubClass.ToString("X2")); } }
        [Category("01. Interface (BOT)")]
        public string bInterfaceProtocol { get { return (_bInterfaceProtocol.ToString("X2")); } }
        [Category("01. Interface (BOT)")]
        public string iInterface { get { return (_iInterface.ToString("X2")); } }

        [Category("02. Endpoint Descriptor: BOT Bulk-In")]
        public string EndpointLength { get { return (_bLength_2.ToString("X2")); } }
        [Category("02. Endpoint Descriptor: BOT Bulk-In")]
        public string EndpointDescriptorType { get { return (_bDescriptorType_2.ToString("X2")); } }
        [Category("02. Endpoint Descriptor: BOT Bulk-In")]
        public string bEndpointAddress { get { return (_bEndpointAddress.ToString("X2")); } }
        [Category("02. Endpoint Descriptor: BOT Bulk-In")]
        public string bmAttributes { get { return (_bmAttributes.ToString("X2")); } }
        /// <summary>
        /// Two-byte fields go through the shared helper, because ToString("X2") formats a single
        /// byte only.
        /// </summary>
        [Category("02. Endpoint Descriptor: BOT Bulk-In")]
        public string wMaxPacketSize { get { return (BaseDescriptors.MultipleBytesToString(_wMaxPacketSize)); } }
        [Category("02. Endpoint Descriptor: BOT Bulk-In")]
        public string bInterval { get { return (_bInterval.ToString("X2")); } }

        [Category("03. Endpoint Companion: BOT Bulk-In")]
        public string CompanionLength { get { return (_bLength_3.ToString("X2")); } }
        [Category("03. Endpoint Companion: BOT Bulk-In")]
        public string CompanionDescriptorType { get { return (_bDescriptorType_3.ToString("X2")); } }
        [Category("03. Endpoint Companion: BOT Bulk-In")]
        public string bMaxBurst { get { return (_bMaxBurst.ToString("X2")); } }
        [Category("03. Endpoint Companion: BOT Bulk-In")]
        public string CompanionAttributes { get { return (_bmAttributes_2.ToString("X2")); } }
        [Category("03. Endpoint Companion: BOT Bulk-In")]
        public string wBytesPerInterval { get { return (BaseDescriptors.MultipleBytesToString(_wBytesPerInterval)); } }

        [Category("04. Endpoint Descriptor: BOT Bulk-Out")]
        public string OutEndpointLength { get { return (_bLength_4.ToString("X2")); } }
        [Category("04. Endpoint Descriptor: BOT Bulk-Out")]
        public string OutEndpointDescriptorType { get { return (_bDescriptorType_4.ToString("X2")); } }
        [Category("04. Endpoint Descriptor: BOT Bulk-Out")]
        public string OutEndpointAddress { get { return (_bEndpointAddress_2.ToString("X2")); } }
        [Category("04. Endpoint Descriptor: BOT Bulk-Out")]
        public string OutEndpointAttributes { get { return (_bmAttributes_3.ToString("X2")); } }
        [Category("04. Endpoint Descriptor: BOT Bulk-Out")]
        public string OutMaxPacketSize { get { return (BaseDescriptors.MultipleBytesToString(_wMaxPacketSize_2)); } }
        [Category("04. Endpoint Descriptor: BOT Bulk-Out")]
        public string OutInterval { get { return (_bInterval_2.ToString("X2")); } }

        [Category("05. Endpoint Companion: BOT Bulk-Out")]
        public string OutCompanionLength { get { return (_bLength_5.ToString("X2")); } }
        [Category("05. Endpoint Companion: BOT Bulk-Out")]
        public string OutCompanionDescriptorType { get { return (_bDescriptorType_5.ToString("X2")); } }
        [Category("05. Endpoint Companion: BOT Bulk-Out")]
        public string OutMaxBurst { get { return (_bMaxBurst_2.ToString("X2")); } }
        [Category("05. Endpoint Companion: BOT Bulk-Out")]
        public string OutCompanionAttributes { get { return (_bmAttributes_4.ToString("X2")); } }
        [Category("05. Endpoint Companion: BOT Bulk-Out")]
        public string OutBytesPerInterval { get { return (BaseDescriptors.MultipleBytesToString(_wBytesPerInterval_2)); } }
        #endregion

        #region <ソフトウェアで使う：アクセサ等>

        //配列にしてまとめて返す
        public List<byte> GetDescriptors()
        {
            // A new list is built on every call, so callers can change the result without touching
            // the fields. The total is 9 + 7 + 6 + 7 + 6 = 35 bytes, and each block's size matches
            // its bLength value.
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
            // AddRange appends the two bytes in stored order, low byte first, matching the
            // little-endian wire format.
            tmpByteArray.AddRange(_wMaxPacketSize);
            tmpByteArray.Add(_bInterval);
            // The companion goes right after its endpoint descriptor; moving it would break the
            // endpoint–companion pairing a USB 3 host expects.
            tmpByteArray.Add(_bLength_3);
            tmpByteArray.Add(_bDescriptorType_3);
            tmpByteArray.Add(_bMaxBurst);
            tmpByteArray.Add(_bmAttributes_2);
            tmpByteArray.AddRange(_wBytesPerInterval);
            // The OUT block repeats the IN layout: the endpoint descriptor, then its companion.
            tmpByteArray.Add(_bLength_4);
            tmpByteArray.Add(_bDescriptorType_4);
            tmpByteArray.Add(_bEndpointAddress_2);
            tmpByteArray.Add(_bmAttributes_3);
            tmpByteArray.AddRange(_wMaxPacketSize_2);
            tmpByteArray.Add(_bInterval_2);
            tmpByteArray.Add(_bLength_5);
            tmpByteArray.Add(_bDescriptorType_5);
            tmpByteArray.Add(_bMaxBurst_2);
            tmpByteArray.Add(_bmAttributes_4);
            tmpByteArray.AddRange(_wBytesPerInterval_2);
            return tmpByteArray;
        }
        #endregion
    }
}
