/*
 * Wraps one HID device on top of the HidInstance base and adds vendor commands, each sent as a
 * 9-byte output report whose first byte is the command code. IsBootLoader, decided from the vendor
 * and product IDs, picks which commands run. Firmware-download preparation and the flash-state
 * query need bootloader mode; register access, firmware version, reprogram enable and PoisonFlash
 * need the other mode; ResetDevice runs in either. The constructor queries the device once and
 * caches flash state, firmware version and serial number. In bootloader mode it also finds a
 * companion device with the same parent path.
 */
using System;
using System.Text;
using System.IO;
using Microsoft.Win32.SafeHandles;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Management;

namespace FlashBurner
{
    /// <summary>
    /// HID9260専用クラス
    /// HID Basic クラスを継承して機能拡張。
    /// </summary>
    public class Hid_9260device : HidInstance
    {
        #region <モジュール内変数>
        /// <summary>
        /// Set once by the constructor; PoisonFlash reads this cached value, so a later change on
        /// the device is not seen until a new instance is built.
        /// </summary>
        private bool _isFlashPresent;
        private string _FlashBurnerDriverPath;
        private string _FirmwareVersion;
        private string _serialNumber = "";

        #endregion

        #region <GUIで表示するテキスト用 アクセサ>

        /// <summary>
        /// ファームがブートローダーか否か
        /// </summary>
        public bool IsBootLoader
        {
            get
            {
                // Bootloader mode is recognised only by this exact vendor/product ID pair, and
                // every command below is gated on it.
                if ((Attributes.VendorID == 0x0451) && (Attributes.ProductID == 0x926B)) //ベンダーIDとかで判別
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Flash Present or not
        /// </summary>
        public bool IsFlashPresent
        {
            get { return _isFlashPresent; }
        }

        public string FlashBurnerDriverPath
        {
            get { return _FlashBurnerDriverPath; }
        }

        public string FirmwareVersion
        {
            get { return _FirmwareVersion; }
        }

        public string SerialNumber
        {
            get { return _serialNumber; }
        }

        #endregion

        //コンストラクタ
        public Hid_9260device(Device Dev)
            : base(Dev)
        {
            _friendlyPath = FriendlyPath;
            _FlashBurnerDriverPath = "";
            // Both queries talk to the device during construction; each returns its default (true,
            // or an empty string) when its mode does not apply.
            _isFlashPresent = GetFlashState();
            _FirmwareVersion = GetFWversion();
            // Takes the text after the last backslash of ParentPath, so A\B\C gives C; with no
            // backslash LastIndexOf returns -1 and the whole path is used.
            _serialNumber = ParentPath.Substring(ParentPath.LastIndexOf(@"\") + 1);

            if (IsBootLoader)
            {
                Guid extInHouseClassGuid = new Guid(0x8aac99c3, 0x2701, 0x4547, 0x99, 0x85, 0x54, 0x31, 0x01, 0xcb, 0x51, 0x47);
                DeviceCollection Devices = new DeviceCollection(extInHouseClassGuid, DeviceAccess.ParentLevel.Parent);

                // Scans devices of that class for one with this device's ParentPath; if several
                // match, the last one wins, and if none match the path stays empty.
                foreach (Device ChildDev in Devices.Devices)
                {
                    if (ChildDev.ParentPath == ParentPath)
                    {
                        _FlashBurnerDriverPath = ChildDev.Path;
                    }
                }
            }
        }

        #region <ブートローダ用コマンド>

        /// <summary>
        /// ホストからデバイスにデータを送る。
        /// CForm_Main.WriteValidated()と違うの、Report sizeをチェックする部分だけ。
        /// HIDの場合はレポート数のデータのみ送る。未満はOK。以上の場合はレポートサイズ分しか送らない。
        /// </summary>
        /// <param name="OutReportBuffer"></param>
        /// <returns></returns>
        public bool WriteValidated(byte[] OutReportBuffer, HidAccess.HID_TransferTypes TransferType)
        {
            bool success = false;

            // Only a 10-byte output report length is accepted; for any other size nothing is sent
            // and false is returned.
            if (Capabilities.OutputReportByteLength == 0x0A)
            {

                success = WriteOutputReport(OutReportBuffer, TransferType);
            }

            return success;
        }

        /// <summary>
        /// ホストからデバイスにデータを読み込む。
        /// CForm_Main.ReadValidated()と違うの、Report sizeをチェックする部分だけ。
        /// HIDの場合はレポート数のデータのみ送る。未満はOK。以上の場合はレポートサイズ分しか送らない。
        /// InReportのサイズに関してはRead_auto_thread()内のハンドラでチェックしているのでここはスルー。
        /// </summary>
        /// <param name="OutReportBuffer"></param>
        /// <returns></returns>
        public bool ReadValidated(ref byte[] inputReportBuffer, HidAccess.HID_TransferTypes TransferType)
        {
            bool success = false;

            // Same gate for input: a device whose input report length is not 10 bytes is never
            // read and gives false.
            if (Capabilities.InputReportByteLength == 0x0A)
            {
                success = ReadInputReport(ref inputReportBuffer, TransferType);
            }

            return success;
        }


        /// <summary>
        /// Switch to BootLoader mode and prepare the device to receive FW file
        /// </summary>
        /// <param name="ToRAM">if true, FW will load to SRAM. Else to NVFLASH</param>
        /// <returns>returns false when the device is not bootloader</returns>
        public bool PrepareForFWdownload(bool ToRAM)
        {
            bool success = false;

            if (IsBootLoader)
            {
                // Command 0x01; byte 1 is 1 for RAM and 0 otherwise. Outside bootloader mode
                // nothing is sent.
                byte[] OutReport = new byte[9] { 0x01, 0x00, 0, 0, 0, 0, 0, 0, 0 };

                if (ToRAM)
                    OutReport[1] = 1;

                success = WriteValidated(OutReport, Program.TransferType);
            }

            return success;
        }

        /// <summary>
        /// Soft reset the device. if ToRAM == true, reset to Ram mode, else to NVFLASH mode
        /// </summary>
        /// <param name="ToRAM"></param>
        /// <returns></returns>
        public bool ResetDevice(bool ToRAM)
        {
            bool success;

            // There is no IsBootLoader check, so the reset is sent in both modes.
            byte[] OutReport = new byte[9] { 0x02, 0x00, 0, 0, 0, 0, 0, 0, 0 };

            if (ToRAM)
                OutReport[1] = 1;

            success = WriteValidated(OutReport, Program.TransferType);

            return success;
        }

        /// <summary>
        /// Permanently Block the FW from being replaced.
        /// Use at your own risk. DO NOT USE IF YOU DON'T KNOW WHAT THIS MEANS.
        /// </summary>
        /// <returns></returns>
        public bool PoisonFlash()
        {
            bool success = false;

            // Sent only outside bootloader mode and only when the cached flash state is true;
            // otherwise nothing goes out and false is returned.
            if (!IsBootLoader)
            {
                if (IsFlashPresent)
                {
                    byte[] OutReport = new byte[9] { 0x03, 0x00, 0, 0, 0, 0, 0, 0, 0 };
                    success = WriteValidated(OutReport, Program.TransferType);
                }
            }

            return success;
        }

        /// <summary>
        /// Read internal Register
        /// </summary>
        /// <param name="Address"></param>
        /// <returns></returns>
        public bool ReadRegister(UInt32 Address, ref UInt32 Data)
        {
            byte[] OutReport = new byte[9] { 0x04, 0, 0, 0, 0, 0, 0, 0, 0 };
            byte[] InReport = new byte[9];

            byte[] ByteAddr = new byte[4];

            if (!IsBootLoader)
            {
                // Address bytes go into report bytes 1 to 4 in the platform's byte order, low byte
                // first on little-endian Windows, so 0x12345678 becomes 78 56 34 12.
                ByteAddr = BitConverter.GetBytes(Address);
                Array.Copy(ByteAddr, 0, OutReport, 1, 4);

                if (WriteValidated(OutReport, Program.TransferType))
                {
                    if (ReadValidated(ref InReport, Program.TransferType))
                    {
                        // The value comes from four bytes starting at index 6 of the reply buffer;
                        // Data is left unchanged whenever false is returned.
                        Data = BitConverter.ToUInt32(InReport, 6);
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Write 32bit internal Register
        /// </summary>
        /// <returns></returns>
        public bool WriteRegister(UInt32 Address, UInt32 Data)
        {
            bool success = false;
            byte[] OutReport = new byte[9] { 0x05, 0, 0, 0, 0, 0, 0, 0, 0 };

            byte[] ByteAddr = new byte[4];
            byte[] ByteData = new byte[4];

            if (!IsBootLoader)
            {
                ByteAddr = BitConverter.GetBytes(Address);
                Array.Copy(ByteAddr, 0, OutReport, 1, 4);

                ByteData = BitConverter.GetBytes(Data);
                // The data fills bytes 5 to 8 in the same byte order, so the 9-byte report holds
                // the command, the address and the value.
                Array.Copy(ByteData, 0, OutReport, 5, 4);

                success = WriteValidated(OutReport, Program.TransferType);
            }

            return success;
        }

        /// <summary>
        /// If not bootloader, erase flash.
        /// </summary>
        public bool EnableReProgram()
        {
            bool success = false;

            if (!IsBootLoader)
            {
                // Command 0x07 with 0x01 in byte 1, sent only outside bootloader mode.
                byte[] OutReport = new byte[9] { 0x07, 0x01, 0, 0, 0, 0, 0, 0, 0 };
                success = WriteValidated(OutReport, Program.TransferType);
            }

            return success;
        }

        /// <summary>
        /// Returns false if the device should have GUI-ACT.Flash etc, but not present
        /// </summary>
        public bool GetFlashState()
        {
            // Outside bootloader mode this returns true without any device traffic.
            if (IsBootLoader)
            {
                byte[] OutReport = new byte[9] { 0x08, 0, 0, 0, 0, 0, 0, 0, 0 };
                byte[] InReport = new byte[9];
                if (WriteValidated(OutReport, Program.TransferType))
                {
                    // The read result is ignored; if the write fails, the reply buffer stays all
                    // zero, the test below misses and the method returns true.
                    ReadValidated(ref InReport, Program.TransferType);
                }

                // The reply must echo command 0x08 at index 1, and a 0x01 at index 2 then gives
                // false.
                if ((InReport[1] == 0x08) && (InReport[2] == 0x01))
                {
                    //Bootloader can't be accessed by the user even if the FW is Flash_BM
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Get Fimware version.
        /// BootLoaderの場合は空文字になる。
        /// </summary>
        /// <returns></returns>
        public string GetFWversion()
        {
            string FwVer = "";

            if (!IsBootLoader)
            {
                byte[] OutReport = new byte[9] { 0x09, 0, 0, 0, 0, 0, 0, 0, 0 };
                byte[] InReport = new byte[9];
                if (WriteValidated(OutReport, Program.TransferType))
                {
                    ReadValidated(ref InReport, Program.TransferType);
                }

                // The echoed command 0x09 at index 1 is required. The version is built from the
                // last two bytes in reverse order as decimals, so byte 8 = 2 and byte 7 = 5 give
                // "2.5".
                if (InReport[1] == 0x09)
                {
                    FwVer = InReport[InReport.Length - 1].ToString() + "." + InReport[InReport.Length - 2].ToString();
                }
            }
            return FwVer;
        }
        #endregion

    }
}
