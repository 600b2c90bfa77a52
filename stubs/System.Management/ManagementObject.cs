// STAND-IN for WMI (System.Management), which Mono does not implement: only the members
// FlashBurner calls. Mono loads it before the GAC's when stubs/bin is on MONO_PATH.
using System.Text.RegularExpressions;
using Mono.Unix.Native;

namespace System.Management
{
    public class ManagementBaseObject : ComponentModel.Component
    {
        private readonly string _drive;

        internal ManagementBaseObject(string Drive)
        {
            _drive = Drive;
        }

        /// <summary>
        /// Answers VolumeSerialNumber of the system drive, which is this machine's root file
        /// system: its file system ID, as 8 hex digits like Windows' volume serial.
        /// </summary>
        public object GetPropertyValue(string propertyName)
        {
            string SystemDrive = Environment.GetEnvironmentVariable("SystemDrive") ?? "";
            if (propertyName != "VolumeSerialNumber" || !_drive.Equals(SystemDrive, StringComparison.OrdinalIgnoreCase))
            {
                throw new ManagementException("Not found");
            }

            Statvfs Stat;
            if (Syscall.statvfs("/", out Stat) != 0)
            {
                throw new ManagementException("Not found");
            }
            return ((uint)Stat.f_fsid).ToString("X8");
        }
    }

    /// <summary>
    /// Only paths of the form win32_logicaldisk.deviceid="X:" are known.
    /// </summary>
    public class ManagementObject : ManagementBaseObject
    {
        public ManagementObject(string path)
            : base(Regex.Match(path, "^win32_logicaldisk\\.deviceid=\"(.*)\"$", RegexOptions.IgnoreCase).Groups[1].Value)
        {
        }
    }

    public class ManagementException : SystemException
    {
        public ManagementException(string message)
            : base(message)
        {
        }
    }
}
