/*
 * Holds one USB device's descriptor set as byte fields, shows each field as hex text in a
 * categorized property grid, and packs all of them into one byte list. The constructor builds the
 * string descriptors from text, derives the 16-byte container ID from the serial text, and then
 * sets the interface count and configuration attributes from flags on Program. Multi-byte values
 * are kept low byte first; the getters print them high byte first, and the few setters parse hex
 * text back in that same order. GetDescriptors concatenates every descriptor in a fixed order, and
 * GetDescriptorsSize sums their length bytes, which gives the same count.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;

namespace FlashBurner
{
    /// <summary>
    /// Each group of private fields below is one descriptor, declared in the order GetDescriptors
    /// emits it. The _1 to _7 suffixes keep apart same-named fields of different descriptors.
    /// </summary>
    public class BaseDescriptors
    {
      /* Descriptor types */
      public const byte  USB_DT_DEVICE         = 0x01;
      public const byte  USB_DT_CONFIG         = 0x02;
      public const byte  USB_DT_STRING         = 0x03;
      public const byte  USB_DT_INTERFACE      = 0x04;
      public const byte  USB_DT_ENDPOINT       = 0x05;
      public const byte  USB_DT_DEVICE_QUALIFIER = 0x06;
      public const byte  USB_DT_OTHER_SPEED_CONFIG  = 0x07;
      public const byte  USB_DT_INTERFACE_POWER = 0x08;
      /* these are from a minor usb 2.0 revision (ECN) */
      public const byte  USB_DT_OTG            = 0x09;
      public const byte  USB_DT_DEBUG          = 0x0a;
      public const byte  USB_DT_INTERFACE_ASSOCIATION = 0x0b;
      public const byte  USB_DT_BOS           = 0x0f;
      public const byte  USB_DT_DEVICE_CAPABILITY = 0x10;
      public const byte  USB_DT_HID       = 0x21;
      public const byte  USB_DT_REPORT      = 0x22;
      public const byte  USB_DT_PHYSICAL_DESCRIPTOR = 0x23;
      public const byte  USB_DT_PIPE_USAGE      = 0x24;
      /* Bits 5 and 6 are reserved */
      public const byte  USB_DT_SUPERSPEED_ENDPT_COMPANION  = 0x30;

      public const byte UMS_INTERFACE_NUM = 0;
      public const byte HID_INTERFACE_NUM = 1;
      /// <summary>
      /// Static and writable. SetDescriptorConfigurationOptions overwrites it with 1 or 2 from
      /// Program.HID_Enable, so the most recently constructed instance sets the value that every
      /// other instance and reader sees.
      /// </summary>
      public static byte TOTAL_NUM_INTERFACES = 2;

      public const byte MAX_BURST_SIZE=15;//0x0f as per the USB spec on x50
      public const byte MAX_STREAMS=5; //as per the spec on x50
      public const byte BOT_INTERFACE_PROTCOL_CODE=0x50;
      public const byte UAS_INTERFACE_PROTCOL_CODE = 0x62;

      /// <summary>
      /// Device descriptor, 18 bytes as emitted: 1+1+2+1+1+1+1+2+2+2+1+1+1+1, which matches 0x12.
      /// Two-byte arrays hold the low byte at index 0, so _bcdUSB prints as 0300.
      /// </summary>
      private byte _bLength = 0x12;
      private byte _bDescriptorType = USB_DT_DEVICE;
      private byte[] _bcdUSB = {0x00, 0x03};
      private byte _bDeviceClass;
      private byte _bDeviceSubClass;
      private byte _bDeviceProtocol;
      private byte _bMaxPktSize = 0x09;
      private byte[] _idVendor = {0x51, 0x04};
      /// <summary>
      /// When Program.TUSB9260_Environment is set, the constructor overwrites only index 0. The
      /// array is then {0x60, 0x92} and prints as 9260.
      /// </summary>
      private byte[] _idProduct = {0x61, 0x92}; //9261 //default option
      private byte[] _bcdDevice = {0x00, 0x01};
      /// <summary>
      /// GetDescriptors emits the manufacturer, product and serial strings in this index order,
      /// directly after the language-ID descriptor.
      /// </summary>
      private byte _iManufacturer = 0x01;
      private byte _iProduct = 0x02;
      private byte _iSerialNumber = 0x03;
      private byte _bNumConfigurations = 0x01;

      /// <summary>
      /// Device qualifier, 10 bytes as emitted, matching 0x0a. _reserved and the three class bytes
      /// are never assigned, so they stay 0.
      /// </summary>
      private byte _bLength_1 = 0x0a;
      private byte _bDescriptorType_1 = USB_DT_DEVICE_QUALIFIER;
      private byte[] _bcdUSB_1 = {0x10, 0x02};
      private byte _bDeviceClass_1;
      private byte _bDeviceSubClass_1;
      private byte _bDeviceProtocol_1;
      private byte _bMaxPktSize_1 = 0x40;
      private byte _bNumConfigurations_1 = 0x01;
      private byte _reserved;


      /// <summary>
      /// Language-ID descriptor, 4 bytes. Each string descriptor after it has a length byte of 2
      /// plus its array size, and each array holds two bytes per character.
      /// </summary>
      private byte _bLength_2 = 0x04;
      private byte _bDescriptorType_2 = USB_DT_STRING;
      private byte[] _wLangID = {0x09, 0x04};
      private byte _Manufacturer_bLength;
      private byte _Manufacturer_bDescriptorType = USB_DT_STRING;
      private byte[] _Manufacturer_String;
      private byte _Product_bLength;
      private byte _Product_bDescriptorType = USB_DT_STRING;
      private byte[] _Product_String;
      private byte _Serial_bLength;
      private byte _Serial_bDescriptorType = USB_DT_STRING;
      private byte[] _Serial_String;


      /// <summary>
      /// _wTotalLength of 42 is this 5-byte header plus the 7, 10 and 20 bytes of the three
      /// capabilities that follow, which is also the count in _bNumDeviceCaps. If a capability's
      /// size changes, both values must change with it.
      /// </summary>
      private byte _bLength_3 = 0x05;
      private byte _bDescriptorType_3 = USB_DT_BOS;
      private byte[] _wTotalLength = {42, 0 };
      private byte _bNumDeviceCaps = 3;

      /// <summary>
      /// USB 2.0 extension capability, 7 bytes. The four-byte attribute field is stored low byte
      /// first.
      /// </summary>
      private byte _bLength_4 = 0x07;
      private byte _bDescriptorType_4 = USB_DT_DEVICE_CAPABILITY;
      private byte _bDevCapabilityType = 0x02;
      private byte[] _bmAttributes = {0x02, 0x00, 0x00, 0x00};

      /// <summary>
      /// SuperSpeed capability, 10 bytes as emitted: 1+1+1+1+2+1+1+2. _bmAttributes_2 is never
      /// assigned, so it stays 0.
      /// </summary>
      private byte _bLength_5 = 0x0A;
      private byte _bDescriptorType_5 = USB_DT_DEVICE_CAPABILITY;
      private byte _bDevCapabilityType_2 = 0x03;
      private byte _bmAttributes_2;
      private byte[] _wSpeedsSupported = {0x0E, 0x00};
      private byte _bFunctionalitySupport = 0x01;
      private byte _bU1DevExitLat = 10;
      private byte[] _wU2DevExitLat = {0xff, 0x07}; //2047

       //containerID descriptors
      private byte _bLength_6 = 0x14;
      /// <summary>
      /// Container ID capability, 20 bytes (0x14): a 4-byte header followed by _containerID.
      /// Get_BOT_UUID_From_Serial rewrites _containerID whenever the serial changes.
      /// </summary>
      private byte _bDescriptorType_6 = USB_DT_DEVICE_CAPABILITY;
      private byte _bDevCapabilityType_3 = 0x04;
      private byte _reserved_2 = 0x00;
      private byte[] _containerID = new byte[16];

      private byte _bLength_7 = 0x09;
      private byte _bDescriptorType_7 = 0x02;
      private byte[] _wTotalLength_2 = { 38, 0 };/* Config header + interface descriptors */
      /// <summary>
      /// This takes the static count when the object is built. SetDescriptorConfigurationOptions
      /// sets it again before the constructor returns.
      /// </summary>
      private byte _bNumInterfaces = TOTAL_NUM_INTERFACES;
      private byte _bConfigurationValue = 0x01;
      private byte _iConfiguration;
      /// <summary>
      /// SetDescriptorConfigurationOptions replaces this in the constructor. It ends up 0xE0 only
      /// when both the self-powered and remote-wakeup flags are set.
      /// </summary>
      private byte _bmAttributes_3 = 0xE0;
      private byte _bMaxPower = 0x70;


      /// <summary>
      /// Order matters here. The string arrays must exist before Get_BOT_UUID_From_Serial reads
      /// Serial_String, and the length bytes are taken from the array sizes. With the defaults, the
      /// 15-character manufacturer text becomes 30 bytes with a length of 32, and the 16-character
      /// serial fills 8 container ID bytes, leaving the last 8 zero.
      /// </summary>
      public BaseDescriptors()
      {
          //Defaults to run the 9261, will need to change the PID if desired 9260
          string Manufacturer = "Example Devices";
          string Product = "TUSB9261 Firmware v1";

          // Only the product ID's low byte and the product text change. Both product strings are
          // 20 characters long, so the descriptor sizes are the same in either environment.
          if(Program.TUSB9260_Environment == true)
          {
              Product = "TUSB9260 Firmware v1";
              _idProduct[0] = 0x60;
          }

          // The default serial is all hex digits. Get_BOT_UUID_From_Serial needs this, because it
          // parses the serial text as hex.
          string SerialNumber = "1234123412341234";

          _Manufacturer_String = GetBytesFromStringDescriptor(Manufacturer);
          _Product_String = GetBytesFromStringDescriptor(Product);
          _Serial_String = GetBytesFromStringDescriptor(SerialNumber);
          Get_BOT_UUID_From_Serial();

          // The +2 covers the bLength and bDescriptorType bytes that precede each string's text.
          // For example, 30 text bytes give a length of 32.
          _Manufacturer_bLength = System.Convert.ToByte(_Manufacturer_String.Length + 2 );
          _Product_bLength = System.Convert.ToByte(_Product_String.Length + 2);
          _Serial_bLength = System.Convert.ToByte(_Serial_String.Length + 2);

          // The Program flags are read only at this point. If they change later,
          // SetDescriptorConfigurationOptions has to be called again.
          SetDescriptorConfigurationOptions();
      }


      #region GUI Strings
      // Device Descriptor
      [CategoryAttribute("01. Device Descriptor")]
      public string bLength
      {
          // Every single-byte getter prints two uppercase hex digits using X2. Two-byte and longer
          // fields go through MultipleBytesToString, which prints the high byte first. Properties
          // with no setter cannot be edited through the grid.
          get
          {
              return _bLength.ToString("X2");
          }
      }
      [CategoryAttribute("01. Device Descriptor")]
      public string bDescriptorType
      {
          get
          {
              return _bDescriptorType.ToString("X2");
          }
      }
      [CategoryAttribute("01. Device Descriptor")]
      public string bcdUSB
      {
          get
          {
              return MultipleBytesToString(_bcdUSB);
          }
      }
      [CategoryAttribute("01. Device Descriptor")]
      public string bDeviceClass
      {
          get
          {
              return _bDeviceClass.ToString("X2");
          }
      }
      [CategoryAttribute("01. Device Descriptor")]
      public string bDeviceSubClass
      {
          get
          {
              return _bDeviceSubClass.ToString("X2");
          }
      }
      [CategoryAttribute("01. Device Descriptor")]
      public string bDeviceProtocol
      {
          get
          {
              return _bDeviceProtocol.ToString("X2");
          }
      }
      [CategoryAttribute("01. Device Descriptor")]
      public string bMaxPktSize
      {
          get
          {
              return _bMaxPktSize.ToString("X2");
          }
      }
      /// <summary>
      /// The setter accepts exactly four hex digits and stores them low byte first, so typing 1234
      /// stores {0x34, 0x12}. Any other length only logs an error and leaves the value unchanged.
      /// Non-hex text makes byte.Parse throw a FormatException.
      /// </summary>
      [CategoryAttribute("01. Device Descriptor")]
      public string idVendor
      {
          get
          {
              return MultipleBytesToString(_idVendor);
          }
          set
          {
              if (ValidateStringLenght(value, 4))
              {
                  StringToMultipleBytes(value, ref _idVendor);
              }
          }
      }
      /// <summary>
      /// Same rules as idVendor. A value set here replaces the product ID the constructor chose for
      /// the environment.
      /// </summary>
      [CategoryAttribute("01. Device Descriptor")]
      public string idProduct
      {
          get
          {
              return MultipleBytesToString(_idProduct);
          }
          set
          {
              if (ValidateStringLenght(value, 4))
              {
                  StringToMultipleBytes(value, ref _idProduct);
              }
          }
      }
      [CategoryAttribute("01. Device Descriptor")]
      public string bcdDevice
      {
          get
          {
              return MultipleBytesToString(_bcdDevice);
          }
      }
      [CategoryAttribute("01. Device Descriptor")]
      public string iManufacturer
      {
          get
          {
              return _iManufacturer.ToString("X2");
          }
      }
      [CategoryAttribute("01. Device Descriptor")]
      public string iProduct
      {
          get
          {
              return _iProduct.ToString("X2");
          }
      }
      [CategoryAttribute("01. Device Descriptor")]
      public string iSerialNumber
      {
          get
          {
              return _iSerialNumber.ToString("X2");
          }
      }
      [CategoryAttribute("01. Device Descriptor")]
      public string bNumConfigurations
      {
          get
          {
              return _bNumConfigurations.ToString("X2");
          }
      }
      // Device Qualifier Descriptor
      [CategoryAttribute("02. Device Qualifier Descriptor")]
      public string QualifierLength
      {
          get
          {
              return _bLength_1.ToString("X2");
          }
      }
      [CategoryAttribute("02. Device Qualifier Descriptor")]
      public string QualifierDescriptorType
      {
          get
          {
              return _bDescriptorType_1.ToString("X2");
          }
      }
      [CategoryAttribute("02. Device Qualifier Descriptor")]
      public string QualifierBcdUSB
      {
          get
          {
              return MultipleBytesToString(_bcdUSB_1);
          }
      }
      [CategoryAttribute("02. Device Qualifier Descriptor")]
      public string QualifierDeviceClass
      {
          get
          {
              return _bDeviceClass_1.ToString("X2");
          }
      }
      [CategoryAttribute("02. Device Qualifier Descriptor")]
      public string QualifierDeviceSubClass
      {
          get
          {
              return _bDeviceSubClass_1.ToString("X2");
          }
      }
      [CategoryAttribute("02. Device Qualifier Descriptor")]
      public string QualifierDeviceProtocol
      {
          get
          {
              return _bDeviceProtocol_1.ToString("X2");
          }
      }
      [CategoryAttribute("02. Device Qualifier Descriptor")]
      public string QualifierMaxPktSize
      {
          get
          {
              return _bMaxPktSize_1.ToString("X2");
          }
      }
      [CategoryAttribute("02. Device Qualifier Descriptor")]
      public string QualifierNumConfigurations
      {
          get
          {
              return _bNumConfigurations_1.ToString("X2");
          }
      }
      [CategoryAttribute("02. Device Qualifier Descriptor")]
      public string Reserved
      {
          get
          {
              return _reserved.ToString("X2");
          }
      }
      // String Descriptors
      [CategoryAttribute("03. String Descriptors")]
      public string StringLength
      {
          get
          {
              return _bLength_2.ToString("X2");
          }
      }
      [CategoryAttribute("03. String Descriptors")]
      public string StringDescriptorType
      {
          get
          {
              return _bDescriptorType_2.ToString("X2");
          }
      }
      [CategoryAttribute("03. String Descriptors")]
      public string wLangID
      {
          get
          {
              return MultipleBytesToString(_wLangID);
          }
      }
      [CategoryAttribute("03. String Descriptors")]
      public string Manufacturer_bLength
      {
          get
          {
              return _Manufacturer_bLength.ToString("X2");
          }
      }
      [CategoryAttribute("03. String Descriptors")]
      public string Manufacturer_bDescriptorType
      {
          get
          {
              return _Manufacturer_bDescriptorType.ToString("X2");
          }
      }
      [CategoryAttribute("03. String Descriptors")]
      public string Manufacturer_String
      {
          get
          {
              return GetStringDescriptorFromBytes(_Manufacturer_String);
          }
          // Accepts up to 30 characters, which gives at most 60 bytes and a length byte of 62.
          // Each character must fit in one byte, because Convert.ToByte throws an
          // OverflowException for characters above 255. The length byte is updated together with
          // the array so that GetDescriptorsSize stays correct.
          set
          {
              if (ValidateMaximumStringLenght(value, 30))
              {
                  _Manufacturer_String = GetBytesFromStringDescriptor(value);
                  _Manufacturer_bLength = System.Convert.ToByte(_Manufacturer_String.Length + 2);                  
              }
          }
      }
      [CategoryAttribute("03. String Descriptors")]
      public string Product_bLength
      {
          get
          {
              return _Product_bLength.ToString("X2");
          }
      }
      [CategoryAttribute("03. String Descriptors")]
      public string Product_bDescriptorType
      {
          get
          {
              return _Product_bDescriptorType.ToString("X2");
          }
      }
      [CategoryAttribute("03. String Descriptors")]
      public string Product_String
      {
          get
          {
              return GetStringDescriptorFromBytes(_Product_String);
          }
          // Same limits and encoding as Manufacturer_String. An empty string passes the check and
          // gives a length byte of 2.
          set
          {
              if (ValidateMaximumStringLenght(value, 30))
              {
                  _Product_String = GetBytesFromStringDescriptor(value);
                  _Product_bLength = System.Convert.ToByte(_Product_String.Length + 2);                  
              }
          }
      }
      [CategoryAttribute("03. String Descriptors")]
      public string Serial_bLength
      {
          get
          {
              return _Serial_bLength.ToString("X2");
          }
      }
      [CategoryAttribute("03. String Descriptors")]
      public string Serial_bDescriptorType
      {
          get
          {
              return _Serial_bDescriptorType.ToString("X2");
          }
      }
      [CategoryAttribute("03. String Descriptors")]
      public string Serial_String
      {
          get
          {
              return GetStringDescriptorFromBytes(_Serial_String);
          }
          set
          {
              // The container ID is parsed from the serial as hex, so other text is not stored.
              if (ValidateMaximumStringLenght(value, 64) && Program.ValidateHexChars(value))
              {
                  // Accepts up to 64 characters, so the length byte is at most 130.
                  _Serial_String = GetBytesFromStringDescriptor(value);
                  _Serial_bLength = System.Convert.ToByte(_Serial_String.Length + 2);
                  // This must come after the array update, because it reads the new serial back
                  // through Serial_String.
                  Get_BOT_UUID_From_Serial();
              }
          }
      }
      //BOS Descriptor
      [CategoryAttribute("04. BOS")]
      public string BosLength
      {
          get
          {
              return _bLength_3.ToString("X2");
          }
      }
      [CategoryAttribute("04. BOS")]
      public string BosDescriptorType
      {
          get
          {
              return _bDescriptorType_3.ToString("X2");
          }
      }
      /// <summary>
      /// Fixed at 42, shown as 002A.
      /// </summary>
      [CategoryAttribute("04. BOS")]
      public string wTotalLength
      {
          get
          {
              return MultipleBytesToString(_wTotalLength);
          }
      }
      [CategoryAttribute("04. BOS")]
      public string bNumDeviceCaps
      {
          get
          {
              return _bNumDeviceCaps.ToString("X2");
          }
      }
      //BOS Descriptor - USB 2.0 Extension Capability
      [CategoryAttribute("05. USB 2.0 Extension Capability")]
      public string Usb2ExtLength
      {
          get
          {
              return _bLength_4.ToString("X2");
          }
      }
      [CategoryAttribute("05. USB 2.0 Extension Capability")]
      public string Usb2ExtDescriptorType
      {
          get
          {
              return _bDescriptorType_4.ToString("X2");
          }
      }
      [CategoryAttribute("05. USB 2.0 Extension Capability")]
      public string bDevCapabilityType
      {
          get
          {
              return _bDevCapabilityType.ToString("X2");
          }
      }
      [CategoryAttribute("05. USB 2.0 Extension Capability")]
      public string bmAttributes
      {
          get
          {
              return MultipleBytesToString(_bmAttributes);
          }
      }
      //BOS Descriptor - SuperSpeed Capability
      [CategoryAttribute("06. SuperSpeed Capability")]
      public string SuperSpeedLength
      {
          get
          {
              return _bLength_5.ToString("X2");
          }
      }
      [CategoryAttribute("06. SuperSpeed Capability")]
      public string SuperSpeedDescriptorType
      {
          get
          {
              return _bDescriptorType_5.ToString("X2");
          }
      }
      [CategoryAttribute("06. SuperSpeed Capability")]
      public string SuperSpeedCapabilityType
      {
          get
          {
              return _bDevCapabilityType_2.ToString("X2");
          }
      }
      [CategoryAttribute("06. SuperSpeed Capability")]
      public string SuperSpeedAttributes
      {
          get
          {
              return _bmAttributes_2.ToString("X2");
          }
      }
      [CategoryAttribute("06. SuperSpeed Capability")]
      public string wSpeedsSupported
      {
          get
          {
              return MultipleBytesToString(_wSpeedsSupported);
          }
      }
      [CategoryAttribute("06. SuperSpeed Capability")]
      public string bFunctionalitySupport
      {
          get
          {
              return _bFunctionalitySupport.ToString("X2");
          }
      }
      [CategoryAttribute("06. SuperSpeed Capability")]
      public string bU1DevExitLat
      {
          get
          {
              return _bU1DevExitLat.ToString("X2");
          }
      }

      [CategoryAttribute("06. SuperSpeed Capability")]
      public string wU2DevExitLat
      {
          get
          {
              return MultipleBytesToString(_wU2DevExitLat);
          }
          // The four hex digits are parsed first only to check the range. 07FF (2047) is the
          // largest value accepted; 0800 is refused with a console message that prints the limit
          // as 0x7FF. Accepted text is then stored low byte first.
          set
          {
              ushort MaxDelay = 2047;
              if(ValidateStringLenght(value, 4))
              {
                  ushort delay = ushort.Parse(value, System.Globalization.NumberStyles.HexNumber);
                  if (delay <= MaxDelay)
                  {
                      StringToMultipleBytes(value, ref _wU2DevExitLat);
                  }
                  else
                  {
                      Console.WriteLine("Invalid wU2DevExitLat value. Maximum value = 0x" + MaxDelay.ToString("X2"));
                  }
              }
          }
      }
      //containerID
      [CategoryAttribute("07. Container ID")]
      public string ContainerLength
      {
          get
          {
              return _bLength_6.ToString("X2");
          }
      }

      [CategoryAttribute("07. Container ID")]
      public string ContainerDescriptorType
      {
          get
          {
              return _bDescriptorType_6.ToString("X2");
          }
      }

      [CategoryAttribute("07. Container ID")]
      public string ContainerCapabilityType
      {
          get
          {
              return _bDevCapabilityType_3.ToString("X2");
          }
      }
      [CategoryAttribute("07. Container ID")]
      public string ContainerReserved
      {
          get
          {
              return _reserved_2.ToString("X2");
          }
      }

      /// <summary>
      /// Printed from the last byte to the first, so with the default serial this shows sixteen
      /// zeros followed by 3412341234123412.
      /// </summary>
      [CategoryAttribute("07. Container ID")]
      public string containerID
      {
          get
          {
              return MultipleBytesToString(_containerID);
          }
      }


      [CategoryAttribute("08. Configuration")]
      public string ConfigurationLength
      {
          get
          {
              return _bLength_7.ToString("X2");
          }
      }
      [CategoryAttribute("08. Configuration")]
      public string ConfigurationDescriptorType
      {
          get
          {
              return _bDescriptorType_7.ToString("X2");
          }
      }
      [CategoryAttribute("08. Configuration")]
      public string ConfigurationTotalLength
      {
          get
          {
              return MultipleBytesToString(_wTotalLength_2);
          }
      }
      [CategoryAttribute("08. Configuration")]
      public string bNumInterfaces
      {
          get
          {
              return _bNumInterfaces.ToString("X2");
          }
      }
      [CategoryAttribute("08. Configuration")]
      public string bConfigurationValue
      {
          get
          {
              return _bConfigurationValue.ToString("X2");
          }
      }
      [CategoryAttribute("08. Configuration")]
      public string iConfiguration
      {
          get
          {
              return _iConfiguration.ToString("X2");
          }
      }
      [CategoryAttribute("08. Configuration")]
      public string ConfigurationAttributes
      {
          get
          {
              return _bmAttributes_3.ToString("X2");
          }
      }

      [CategoryAttribute("08. Configuration")]
      public string bMaxPower
      {
          get
          {
              return _bMaxPower.ToString("X2");
          }
          // Accepts exactly two hex digits, with 70 (112) as the largest value. Entering 71 or
          // higher logs an error and keeps the old value.
          set
          {
              if (ValidateStringLenght(value, 2))
              {
                  const byte MAX_POWER_ALLOWED = 112; // for 450mA max
                  byte power = byte.Parse(value, System.Globalization.NumberStyles.HexNumber);
                  if (power <= MAX_POWER_ALLOWED)
                  {
                      _bMaxPower = power;
                  }
                  else
                  {
                      Program.WriteErrorMessage("Invalid bMaxPower value. Maximum value = 0x" + MAX_POWER_ALLOWED.ToString("X2"));
                  }
              }
          }
      }
      #endregion


      #region String Manipulation
      /// <summary>
      /// Walks from the last index down to the first, so an array stored low byte first reads as an
      /// ordinary hex number: {0xff, 0x07} gives 07FF. An empty array gives an empty string.
      /// </summary>
      public static string MultipleBytesToString(byte[] ByteArray)
      {
          string WorkString = "";
          for(int i = ByteArray.Length - 1; i >=0; i--)
          {
              WorkString += ByteArray[i].ToString("X2");
          }

          return WorkString;
      }

      /// <summary>
      /// Takes two-digit pairs from the end of the text and writes them from index 0 upward, the
      /// reverse of MultipleBytesToString: 07FF gives {0xFF, 0x07}. With an odd length, the first
      /// character is never read. The target must hold at least Length/2 bytes, otherwise the write
      /// throws an IndexOutOfRangeException.
      /// </summary>
      public static void StringToMultipleBytes(string StringValue, ref byte[] ReturnBytes)
      {
          int Index = StringValue.Length;
          int i = 0;
          while(Index - 2 >= 0)
          {
              Index -= 2;
              string SubString = StringValue.Substring(Index, 2);
              ReturnBytes[i] = byte.Parse(SubString, System.Globalization.NumberStyles.HexNumber);
              i++;
          }          
      }

      /// <summary>
      /// Reads pairs from front to back instead, keeping the text's byte order: 1234 gives {0x12,
      /// 0x34}. An odd final digit becomes the high nibble of one extra byte, so 123 gives {0x12,
      /// 0x30}. The caller must size the array to half the length, rounded up.
      /// </summary>
      public static void StringToMultipleBytes2(string StringValue, ref byte[] ReturnBytes)
       {
          int Index = 0;
          int i = 0;
          while (Index + 2 <= StringValue.Length)
          {
              string SubString = StringValue.Substring(Index, 2);
              Index += 2;
              ReturnBytes[i] = byte.Parse(SubString, System.Globalization.NumberStyles.HexNumber);
              i++;
          }

          if (StringValue.Length % 2 == 1)
          {
              string SubString = StringValue.Substring(StringValue.Length - 1, 1);
              SubString = SubString + "0";
              ReturnBytes[i] = byte.Parse(SubString, System.Globalization.NumberStyles.HexNumber);
          }

      }

      /// <summary>
      /// Exact-length check used before hex parsing. On a mismatch it reports through
      /// Program.WriteErrorMessage and returns false, and every caller then leaves its field
      /// unchanged.
      /// </summary>
      public bool ValidateStringLenght(string Val, int Len)
      {
          if(Val.Length != Len)
          {
              Program.WriteErrorMessage("Value must be " + Len + " character long.");
              return false;
          }
          else
          {
              return true;
          }
      }

      /// <summary>
      /// Checks only an upper bound, so an empty string passes.
      /// </summary>
      public bool ValidateMaximumStringLenght(string Val, int Len)
      {
          if (Val.Length > Len)
          {
              Program.WriteErrorMessage("Maximum value length is " + Len + " characters.");
              return false;
          }
          else
          {
              return true;
          }
      }

      /// <summary>
      /// Keeps every nonzero byte as a character. The zero high bytes written by
      /// GetBytesFromStringDescriptor drop out and the original text comes back, but an input
      /// character that was itself zero would also be lost.
      /// </summary>
      public string GetStringDescriptorFromBytes(byte[] ByteValues)
      {
          string StringDesc = "";
          foreach(byte val in ByteValues)
          {
              if (val != 0x00)
              {
                  StringDesc += System.Convert.ToChar(val);
              }
          }

          return StringDesc;
      }

      /// <summary>
      /// Two bytes per character: the character code, then zero. For example, AB becomes {0x41,
      /// 0x00, 0x42, 0x00}, and an empty string gives an empty array.
      /// </summary>
      public byte[] GetBytesFromStringDescriptor(string Val)
      {
          byte[] Bytes = new byte[Val.Length * 2];

          int i = 0;
          foreach(char characherValue in Val.ToCharArray())
          {
              Bytes[i] = System.Convert.ToByte(characherValue);
              Bytes[i+1] = 0x00;
              i += 2;
          }
          return Bytes;
      }

      #endregion

      /// <summary>
      /// Emits, with no gaps and in this order: device, qualifier, language ID, manufacturer,
      /// product, serial, BOS header, its three capabilities, and the configuration header. The
      /// number of bytes returned equals GetDescriptorsSize.
      /// </summary>
      public List<byte> GetDescriptors()
      {
          List<byte> Descriptors = new List<byte>();

          Descriptors.Add(_bLength);
          Descriptors.Add(_bDescriptorType);
          Descriptors.AddRange(_bcdUSB);
          Descriptors.Add(_bDeviceClass);
          Descriptors.Add(_bDeviceSubClass);
          Descriptors.Add(_bDeviceProtocol);
          Descriptors.Add(_bMaxPktSize);
          Descriptors.AddRange(_idVendor);
          Descriptors.AddRange(_idProduct);
          Descriptors.AddRange(_bcdDevice);
          Descriptors.Add(_iManufacturer);
          Descriptors.Add(_iProduct);
          Descriptors.Add(_iSerialNumber);
          Descriptors.Add(_bNumConfigurations);

          Descriptors.Add(_bLength_1);
          Descriptors.Add(_bDescriptorType_1);
          Descriptors.AddRange(_bcdUSB_1);
          Descriptors.Add(_bDeviceClass_1);
          Descriptors.Add(_bDeviceSubClass_1);
          Descriptors.Add(_bDeviceProtocol_1);
          Descriptors.Add(_bMaxPktSize_1);
          Descriptors.Add(_bNumConfigurations_1);
          Descriptors.Add(_reserved);

          Descriptors.Add(_bLength_2);
          Descriptors.Add(_bDescriptorType_2);
          Descriptors.AddRange(_wLangID);
          Descriptors.Add(_Manufacturer_bLength);
          Descriptors.Add(_Manufacturer_bDescriptorType);
          Descriptors.AddRange(_Manufacturer_String);
          Descriptors.Add(_Product_bLength);
          Descriptors.Add(_Product_bDescriptorType);
          Descriptors.AddRange(_Product_String);
          Descriptors.Add(_Serial_bLength);
          Descriptors.Add(_Serial_bDescriptorType);
          // This flag decides whether the serial goes out with the marker byte below or exactly as
          // stored.
          if (Program.USeDieIDinSerNum == false)
          {
              //A Temp change for empty serial number containing device         
              byte[] tempSerial = (byte[])_Serial_String.Clone();
              // Marks a copy, so the stored serial keeps its zero high byte; an empty serial has
              // nothing to mark.
              if (tempSerial.Length > 0x01)
              {
                  tempSerial[0x01] = 0xCA;
              }
              Descriptors.AddRange(tempSerial);
          }
          else
          {
              // Emitted as stored, with a zero byte after each character.
              Descriptors.AddRange(_Serial_String);
          }
          Descriptors.Add(_bLength_3);
          Descriptors.Add(_bDescriptorType_3);
          Descriptors.AddRange(_wTotalLength);
          Descriptors.Add(_bNumDeviceCaps);
          Descriptors.Add(_bLength_4);
          Descriptors.Add(_bDescriptorType_4);
          Descriptors.Add(_bDevCapabilityType);
          Descriptors.AddRange(_bmAttributes);
          Descriptors.Add(_bLength_5);
          Descriptors.Add(_bDescriptorType_5);
          Descriptors.Add(_bDevCapabilityType_2);
          Descriptors.Add(_bmAttributes_2);
          Descriptors.AddRange(_wSpeedsSupported);
          Descriptors.Add(_bFunctionalitySupport);
          Descriptors.Add(_bU1DevExitLat);
          Descriptors.AddRange(_wU2DevExitLat);

          Descriptors.Add(_bLength_6);
          Descriptors.Add(_bDescriptorType_6);
          Descriptors.Add(_bDevCapabilityType_3);
          Descriptors.Add(_reserved_2);
          Descriptors.AddRange(_containerID);

          Descriptors.Add(_bLength_7);
          Descriptors.Add(_bDescriptorType_7);
          Descriptors.AddRange(_wTotalLength_2);
          Descriptors.Add(_bNumInterfaces);
          Descriptors.Add(_bConfigurationValue);
          Descriptors.Add(_iConfiguration);
          Descriptors.Add(_bmAttributes_3);
          Descriptors.Add(_bMaxPower);

          return Descriptors;
      }

      /// <summary>
      /// Sums the length byte of each descriptor. Each length byte equals the number of bytes
      /// GetDescriptors emits for that descriptor, so the result matches that list's Count. With
      /// the default strings it is 18+10+4+32+42+34+5+7+10+20+9 = 191.
      /// </summary>
      public int GetDescriptorsSize()
      {
          int Size = _bLength + _bLength_1 + _bLength_2 + _Manufacturer_bLength + _Product_bLength + _Serial_bLength + _bLength_3 +  _bLength_4 + _bLength_5 + _bLength_6 + _bLength_7;

          return Size;
      }

      /// <summary>
      /// Reads Program.HID_Enable, DeviceIsSelfPowered and RemoteWakeUpCapable on each call. The
      /// attributes start from 0x80; self-powered adds 0x40 and remote wakeup adds 0x20, so both
      /// flags give 0xE0 and neither gives 0x80.
      /// </summary>
      public void SetDescriptorConfigurationOptions()
      {
          if(Program.HID_Enable)
          {
              TOTAL_NUM_INTERFACES = 2;

          }
          else
          {
              TOTAL_NUM_INTERFACES = 1;
          }

          _bNumInterfaces = TOTAL_NUM_INTERFACES;

          byte bmAttributeTemp = 0x80;

          _bmAttributes_3 = bmAttributeTemp;


          if (Program.DeviceIsSelfPowered == true)
          {
              //Device is self powered
              _bmAttributes_3 = System.Convert.ToByte((_bmAttributes_3 | 0x40));
          }

          if (Program.RemoteWakeUpCapable == true)
          {
              //Device is RemoteWakeUp capable
              _bmAttributes_3 = System.Convert.ToByte((_bmAttributes_3 | 0x20));
          }
      }

      /// <summary>
      /// Turns the serial's hex text into at most 16 container-ID bytes, kept in the same order as
      /// the text.
      /// </summary>
      private void Get_BOT_UUID_From_Serial()
      {
          // The serial is read through the property so the zero high bytes are gone and the text
          // is parsed as typed.
          string Serial = Serial_String;

          byte[] ASCIIBytes;

          // Half the length rounded up, to match the padding in StringToMultipleBytes2: 5 digits
          // need 3 bytes.
          if (Serial.Length % 2 == 1)
          {
              ASCIIBytes = new byte[Serial.Length / 2 + 1];
          }
          else
          {
              ASCIIBytes = new byte[Serial.Length / 2];
          }

          //blank the array
          for (int i = 0; i < _containerID.Length; i++)
          {
              // Clearing first means that past its own length, a shorter new serial leaves zeros
              // rather than bytes from the previous serial.
              _containerID[i] = 0x00;
          }

          // Non-hex text would make byte.Parse throw here. The serial setter stores only text that
          // passes Program.ValidateHexChars.
          StringToMultipleBytes2(Serial_String, ref ASCIIBytes);

          // A 64-character serial gives 32 bytes, of which only the first 16 are kept. The default
          // 16-character serial fills 8 bytes and leaves 8 zero.
          if (ASCIIBytes.Length <= 16)
          {
              Array.Copy(ASCIIBytes, _containerID, ASCIIBytes.Length);
          }
          else
          {
              Array.Copy(ASCIIBytes, _containerID, 16);
          }

      }





    }
}
