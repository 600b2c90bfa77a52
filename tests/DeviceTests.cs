/*
 * DeviceTests runs the program with /p and checks the listing, where only VID 0451 PID 926B
 * devices show up, numbered from 0 in order, with driver and flash taken from each device line.
 * DeviceCommandTests drives Hid_9260collection inside the test process, pointing DEVSTUB_DIR at
 * its own folder. Each command a device accepts is logged by the stub as one hex line, so tests
 * check both return values and the exact sequence of reports sent.
 */
using System;
using System.Linq;
using Xunit;

namespace FlashBurner.Tests
{
    public class DeviceTests
    {
        [Fact]
        public void ListsBootLoaders()
        {
            using (Burner Run = new Burner("AA01 0451 926B 1 1", "AA02 0451 926B 0 0", "AA03 0451 9261 1 0 1.0"))
            {
                Run.Run("/p");
                // The path embeds the serial as 8&SERIAL&0&0000; DRIVER 1 prints "Yes", and FLASH
                // 1 prints "True".
                Assert.Contains("Boot Loader Instance 0\n========================\nPath: HID\\VID_0451&PID_926B&MI_00\\8&AA01&0&0000\n" +
                    "Flash Burner driver: Yes\nFlash Present: True\n", Run.Output);
                Assert.Contains("Boot Loader Instance 1\n========================\nPath: HID\\VID_0451&PID_926B&MI_00\\8&AA02&0&0000\n" +
                    "Flash Burner driver: No\nFlash Present: False\n", Run.Output);
                // AA03 has PID 9261, so it is not listed as a boot loader.
                Assert.DoesNotContain("Boot Loader Instance 2", Run.Output);
            }
        }

        [Fact]
        public void SaysWhenNoBootLoaderIsDetected()
        {
            using (Burner Run = new Burner("AA03 0451 9261 1 0 1.0").Run("/p"))
            {
                Assert.Contains("No Boot Loader devices have been detected.", Run.Output);
            }
        }
    }

    /// <summary>
    /// Device commands through a Hid_9260collection in this process; the device folder is this
    /// process's DEVSTUB_DIR, so these tests run one after another.
    /// </summary>
    public class DeviceCommandTests : IDisposable
    {
        /// <summary>
        /// CC01 is a boot loader with a driver and no flash, CC02 is a normal-mode 9260 with flash
        /// and version 2.5, and CC03 has vendor 045E.
        /// </summary>
        private readonly Burner Devices = new Burner("CC01 0451 926B 0 1", "CC02 0451 9260 1 0 2.5", "CC03 045E 0750 1 0");

        public DeviceCommandTests()
        {
            // xUnit creates a new instance for each test, so each test gets its own device folder,
            // but the variable applies to the whole process.
            Environment.SetEnvironmentVariable("DEVSTUB_DIR", Devices.Dir);
        }

        public void Dispose()
        {
            Devices.Dispose();
        }

        private Hid_9260device Find(string Serial)
        {
            // Single throws when no device, or more than one, has the serial.
            return new Hid_9260collection(DeviceAccess.ParentLevel.Grandparent).TUSB9260devices.Single(d => d.SerialNumber == Serial);
        }

        [Fact]
        public void OnlyVendor0451DevicesAreTaken()
        {
            Assert.Equal(2, new Hid_9260collection(DeviceAccess.ParentLevel.Grandparent).TUSB9260devices.Count);
            // The non-0451 device is skipped and receives no report.
            Assert.Empty(Devices.Reports("CC03"));
        }

        [Fact]
        public void BootLoaderTakesDownloadCommandsOnly()
        {
            Hid_9260device BootLoader = Find("CC01");
            UInt32 Value = 0;

            Assert.True(BootLoader.IsBootLoader);
            Assert.False(BootLoader.IsFlashPresent);
            // A device line without a version gives an empty firmware version.
            Assert.Equal("", BootLoader.FirmwareVersion);
            Assert.True(BootLoader.PrepareForFWdownload(true));
            Assert.True(BootLoader.ResetDevice(true));
            Assert.False(BootLoader.PoisonFlash());
            Assert.False(BootLoader.EnableReProgram());
            Assert.False(BootLoader.ReadRegister(0x10, ref Value));
            // Only the two accepted calls reach the device, producing three reports; the refused
            // calls send nothing.
            Assert.Equal(new[] { "00 08 00 00 00 00 00 00 00 00", "00 01 01 00 00 00 00 00 00 00", "00 02 01 00 00 00 00 00 00 00" },
                Devices.Reports("CC01"));
        }

        [Fact]
        public void NormalModeDeviceAnswersCommands()
        {
            Hid_9260device Device = Find("CC02");
            UInt32 Value = 0;

            Assert.False(Device.IsBootLoader);
            Assert.True(Device.IsFlashPresent);
            Assert.Equal("2.5", Device.FirmwareVersion);
            Assert.False(Device.PrepareForFWdownload(false));
            Assert.True(Device.WriteRegister(0x40001234, 0xCAFEF00D));
            Assert.True(Device.ReadRegister(0x40001234, ref Value));
            Assert.Equal(0xCAFEF00D, Value);
            Assert.True(Device.EnableReProgram());
            Assert.True(Device.PoisonFlash());
            // The write report carries the address and then the value, both little-endian
            // (0x40001234 as 34 12 00 40, 0xCAFEF00D as 0D F0 FE CA); the read report carries the
            // address with zeros.
            Assert.Equal(new[] { "00 09 00 00 00 00 00 00 00 00", "00 05 34 12 00 40 0D F0 FE CA", "00 04 34 12 00 40 00 00 00 00",
                "00 07 01 00 00 00 00 00 00 00", "00 03 00 00 00 00 00 00 00 00" }, Devices.Reports("CC02"));
        }
    }
}
