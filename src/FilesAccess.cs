using System;
using System.Runtime.InteropServices;                       //Marshalクラス(DllImport属性等)を使うのに必要
using System.Management;
using System.Security.Permissions;
using Microsoft.Win32.SafeHandles;

namespace FlashBurner
{
    /// <summary>
    /// Raw Win32 imports and constants for opening the driver and exchanging IOCTLs and overlapped
    /// I/O with it.
    /// </summary>
    public class FilesAccess
    {
        #region <Win32 Win32 winioctl.h 関数、定数>
        //WaitForSingleObject return value.
        /* http://msdn.microsoft.com/en-us/library/ms687032(VS.85).aspx
         * WAIT_OBJECT_0 is the only return value we care about. */
        internal const Int32 WAIT_OBJECT_0 = 0;
        /// <summary>
        /// Returned by WaitForSingleObject when the timeout passes before the object is signalled.
        /// </summary>
        internal const Int32 WAIT_TIMEOUT = 258; //hex 0x00000102


        //Low level IO control codes
        internal const Int32 IOCTL_DOWNLOAD_ROM_DATA = 0x222000;            // ROMイメージを送信します
        /// <summary>
        /// Shares the value 0x222000 with IOCTL_DOWNLOAD_ROM_DATA, so the driver tells these two
        /// requests apart by context, not by code.
        /// </summary>
        internal const Int32 IOCTL_REQ_TI_GET_PID = 0x222000;               // ProductID
        internal const Int32 IOCTL_REQ_TI_GET_FW_VERSION = 0x222004;        // FWバージョン番号
        /// <summary>
        /// Codes go up in steps of 4 because the function number sits above the two low method bits
        /// of a Windows control code.
        /// </summary>
        internal const Int32 IOCTL_REQ_TI_FLASH_UNLOCK = 0x222008;          // BootLoader Only. Flashの両バンクを起動するFW領域の翻訳情報が更新されます
        internal const Int32 IOCTL_REQ_TI_FLASH = 0x22200C;                 // Flashを起動するための翻訳情報が作成されます


        // CreateFileの定数
        public const int INVALID_HANDLE_VALUE = -1;    // ハンドルエラーの時返る値
        /// <summary>
        /// These disposition values must be passed as dwCreationDisposition, which is declared int
        /// in CreateFile, so the uint ones need a cast.
        /// </summary>
        public const uint CREATE_NEW = 1;              // ファイル新規作成
        public const uint CREATE_ALWAYS = 2;           // ファイル上書き
        public const int OPEN_EXISTING = 3;            // ファイルが存在する時のみ通過可能
        public const uint OPEN_ALWAYS = 4;             // ファイルが存在しない時のみ生成
        public const int FILE_SHARE_READ = 0x00000001; // ファイル読み取りアクセス権
        public const int FILE_SHARE_WRITE = 0x00000002;// ファイル書き込みアクセス権
        /// <summary>
        /// GENERIC_READ sets the top bit, which is why these access masks are uint and
        /// dwDesiredAccess is uint too.
        /// </summary>
        public const uint GENERIC_READ = 0x80000000;   // デバイスへの読み取りアクセス権
        public const uint GENERIC_WRITE = 0x40000000;  // デバイスへの書き込みアクセス権
        public const int FILE_ATTRIBUTE_NORMAL = 0x80; //ファイル属性　システム等の属性を持たない
        /// <summary>
        /// With this flag every ReadFile and WriteFile call needs an OVERLAPPED pointer, and
        /// completion is collected with WaitForSingleObject and GetOverlappedResult.
        /// </summary>
        public const int FILE_FLAG_OVERLAPPED = 0x40000000;


        #region <WindowsAPI DLIMPORT>



        /// <summary>
        /// 保留中のデバイスから送信要求をキャンセル
        /// </summary>
        /// <param name="hFile">ハンドル</param>
        /// <returns></returns>
        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern int CancelIo(SafeFileHandle hFile);

        /// <summary>
        /// イベントオブジェクトの生成
        /// ハンドルが返る
        /// </summary>
        /// <param name="SecurityAttributes"></param>
        /// <param name="bManualReset"></param>
        /// <param name="bInitialState"></param>
        /// <param name="lpName"></param>
        /// <returns></returns>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        internal static extern IntPtr CreateEvent(IntPtr SecurityAttributes, bool bManualReset, bool bInitialState, string lpName);

        /// <summary>
        /// ファイル読み込み
        /// </summary>
        /// <param name="hFile">ファイルハンドル</param>
        /// <param name="pBuffer">データを受け取るバッファアドレス</param>
        /// <param name="NumberOfBytesToRead">読み取り要求するバイト数</param>
        /// <param name="pNumberOfBytesRead">読み取りバイト数。末尾にFILE_FLAG_OVERLAPPEDをつけたときはNULL</param>
        /// <param name="Overlapped">OVERLAPPED構造体</param>
        /// <returns></returns>
        [DllImport("kernel32", SetLastError = true)]
        internal static extern unsafe bool ReadFile(SafeFileHandle hFile, void* pBuffer, Int32 NumberOfBytesToRead, Int32* pNumberOfBytesRead, IntPtr Overlapped);

        

        /// <summary>
        /// イベントが発生するまで待機
        /// </summary>
        /// <param name="hHandle">ハンドル</param>
        /// <param name="dwMilliseconds">INFINITE</param>
        /// <returns></returns>
        [DllImport("kernel32.dll", SetLastError = true)]
        static internal extern Int32 WaitForSingleObject(IntPtr hHandle, Int32 dwMilliseconds);
        

        /// <summary>
        /// 重複した操作の結果を取得します
        /// </summary>
        /// <param name="hFile"></param>
        /// <param name="lpOverlapped"></param>
        /// <param name="lpNumberOfBytesTransferred"></param>
        /// <param name="bWait"></param>
        /// <returns></returns>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        internal static extern bool GetOverlappedResult(SafeFileHandle hFile,IntPtr lpOverlapped,ref Int32 lpNumberOfBytesTransferred,bool bWait);

        /// <summary>
        /// ファイルに指定されたバイト数を書き込む
        /// </summary>
        /// <param name="hFile">ファイルハンドル</param>
        /// <param name="lpBuffer">書き込むデータのバッファ</param>
        /// <param name="nNumberOfBytesToWrite">書き込むバイト数</param>
        /// <param name="lpNumberOfBytesWritten">書き込んだバイト数</param>
        /// <param name="lpOverlapped">オーバーラップファイルを開いたときには退避指示子にFILE_FLAG_OVERLAPPEDを指定。それ以外はNULL</param>
        /// <returns></returns>
        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool WriteFile(
            SafeFileHandle hFile,
            byte[] lpBuffer,
            int nNumberOfBytesToWrite,
            ref int lpNumberOfBytesWritten,
            IntPtr lpOverlapped);
        


        /// <summary>
        /// File作成処理
        /// </summary>
        /// <param name="lpFileName"></param>
        /// <param name="dwDesiredAccess"></param>
        /// <param name="dwShareMode"></param>
        /// <param name="lpSecurityAttributes"></param>
        /// <param name="dwCreationDisposition"></param>
        /// <param name="dwFlagsAndAttributes"></param>
        /// <param name="hTemplateFile"></param>
        /// <returns></returns>
        [DllImport("Kernel32.dll", SetLastError = true)]
        [PermissionSet(SecurityAction.Demand, Name = "FullTrust")]
        internal static extern SafeFileHandle CreateFile(
            string lpFileName,
            uint dwDesiredAccess,
            int dwShareMode,
            IntPtr lpSecurityAttributes,
            int dwCreationDisposition,
            int dwFlagsAndAttributes,
            IntPtr hTemplateFile);

        /// <summary>
        /// The SafeFileHandle also closes itself when disposed or finalised, so calling this as
        /// well closes the same handle twice.
        /// </summary>
        [DllImport("kernel32", SetLastError = true, ExactSpelling = true, CharSet = CharSet.Auto)]
        internal static extern int CloseHandle(SafeFileHandle hObject);

        /// <summary>
        /// Buffers are raw IntPtr, so the caller allocates and frees unmanaged memory of the stated
        /// sizes.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        internal static extern bool DeviceIoControl(
            SafeFileHandle hDevice,
            int dwIoControlCode,
            IntPtr lpInBuffer,
            int nInBufferSize,
            [Out]IntPtr lpOutBuffer,
            int nOutBufferSize,
            out int lpBytesReturned,
            IntPtr lpOverlapped);

        
    }
    #endregion
    #endregion
}
