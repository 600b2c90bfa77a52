/*
 * Tests programming of boot loaders from .bin and Intel HEX files, along with the checks on the
 * image layout. They also cover selection by instance or path, loop mode, and refusal of bad files
 * or selections. Hex files are assembled with Record, which computes each line's checksum. A
 * refusal must give exit code 1, the expected message and no image at all.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace FlashBurner.Tests
{
    public class ProgrammingTests
    {
        private static byte Sum(byte[] Data)
        {
            // Sums all bytes and keeps the low byte, so the sum wraps modulo 256.
            return (byte)Data.Sum(b => b);
        }

        /// <summary>An Intel HEX record with its checksum.</summary>
        private static string Record(int Address, int Type, params byte[] Data)
        {
            // Layout is count, address high and low, type, data. Record(6, 0, 0xC0) sums 01 00 06
            // 00 C0 = 0xC7 and appends 0x100 - 0xC7 = 0x39, giving ":01000600C039".
            byte[] Bytes = new byte[] { (byte)Data.Length, (byte)(Address >> 8), (byte)Address, (byte)Type }.Concat(Data).ToArray();
            return ":" + BitConverter.ToString(Bytes).Replace("-", "") + ((byte)-Sum(Bytes)).ToString("X2");
        }

        [Fact]
        public void ProgramsEveryBootLoaderWithBin()
        {
            using (Burner Run = new Burner("BB01 0451 926B 1 1", "BB02 0451 926B 0 1"))
            {
                byte[] Firmware = File.ReadAllBytes(Run.Firmware(300));
                Run.Run("/f", Path.Combine(Run.Dir, "fw.bin"));

                Assert.Equal(0, Run.ExitCode);
                foreach (string Serial in new[] { "BB01", "BB02" })
                {
                    DownloadImage Image = new DownloadImage(Run.Image(Serial));
                    // The descriptor size 540 = 0x021C appears little-endian as 1C 02 at bytes
                    // 3-4.
                    Assert.Equal(new byte[] { 0x60, 0x92, 0x01, 0x1C, 0x02, 0x00, 0x00 }, Image.Bytes.Take(7));
                    // The block checksum follows the 540-byte block at 7 + 540 = 547.
                    Assert.Equal(Sum(Image.Block), Image.Bytes[547]);
                    Assert.Equal(0x02, Image.Bytes[548]);
                    Assert.Equal(Firmware, Image.Firmware);
                    Assert.Equal(Sum(Firmware), Image.Bytes.Last());
                    // 553 bytes of header, block, checksum, 0x02 and length, then 300 of firmware
                    // and 1 checksum byte: 854 in all.
                    Assert.Equal(553 + 300 + 1, Image.Bytes.Length);

                    string[] Reports = Run.Reports(Serial);
                    Assert.True(Array.IndexOf(Reports, "00 01 00 00 00 00 00 00 00 00") >= 0);
                    // The 00 01 00 report must come before 00 02 00.
                    Assert.True(Array.IndexOf(Reports, "00 01 00 00 00 00 00 00 00 00") < Array.IndexOf(Reports, "00 02 00 00 00 00 00 00 00 00"));
                }
            }
        }

        [Theory]
        [InlineData("big.bin", "Firmware file is too big. The firmware file must be under 65536 bytes.")]
        [InlineData("missing.bin", "Invalid firmware file - ")]
        [InlineData("fw.txt", "Invalid firmware file - ")]
        public void RefusesBadFirmwareFile(string Name, string Message)
        {
            using (Burner Run = new Burner("BB01 0451 926B 1 1"))
            {
                // big.bin is 65536 bytes, one past the limit; fw.txt is refused for its extension;
                // missing.bin is never written.
                File.WriteAllBytes(Path.Combine(Run.Dir, "big.bin"), new byte[65536]);
                Run.WriteFile("fw.txt", "0000");
                Run.Run("/f", Path.Combine(Run.Dir, Name));
                Run.AssertRefused(Message);
            }
        }

        [Fact]
        public void ProgramsWithIntelHex()
        {
            using (Burner Run = new Burner("BB01 0451 926B 1 1"))
            {
                // After the extended linear address record, the records at addresses 0, 4 and 6
                // are contiguous, so the firmware is their 7 data bytes joined.
                string Hex = Run.WriteFile("fw.hex", string.Join("\n", ":020000040000FA", Record(0, 0, 1, 2, 3, 4), Record(4, 0, 0xA0, 0xB0), Record(6, 0, 0xC0), ":00000001FF"));
                Run.Run("/f", Hex);

                Assert.Equal(0, Run.ExitCode);
                Assert.Equal(new byte[] { 1, 2, 3, 4, 0xA0, 0xB0, 0xC0 }, new DownloadImage(Run.Image("BB01")).Firmware);
            }
        }

        [Fact]
        public void ProgramsAFirmwareFileThatCannotBeWritten()
        {
            using (Burner Run = new Burner("BB01 0451 926B 1 1"))
            {
                string Firmware = Run.Firmware(16);
                // Immutable, so that not even root may open it for writing.
                using (Process Chattr = Process.Start("chattr", "+i \"" + Firmware + "\""))
                {
                    Chattr.WaitForExit();
                    Assert.Equal(0, Chattr.ExitCode);
                }
                try
                {
                    Run.Run("/f", Firmware);
                }
                finally
                {
                    // The flag is removed in finally because an immutable file blocks Dispose from
                    // deleting the folder.
                    Process.Start("chattr", "-i \"" + Firmware + "\"").WaitForExit();
                }

                Assert.Equal(0, Run.ExitCode);
                Assert.True(Run.Programmed("BB01"));
            }
        }

        [Theory]
        [InlineData(":020000040000FA", ":0400000001020304F1", "Invalid File. Checksum @ line 2 does not match.")]
        [InlineData(":020000040000FA", ":040000000102030405F2", "Invalid File. Line length mismatch @ line 2.")]
        [InlineData(":020000040000FA", ":0400040001020304EE", "Invalid File. Memory addresses are not continuous. (Line 2).")]
        [InlineData(":020000040000FA", ":0400000201020304EE", "Invalid File. Unsupported record type. (Line 2).")]
        [InlineData(":020000040001F9", ":0400000001020304F2", "The selected .hex file is not valid.")]
        [InlineData(":020000040000FA", ":0400000001020304F2", "Invalid File. End of file was reached without a proper identifier.", ":0400040005060708DE")]
        public void RefusesBadHexFile(string FirstLine, string DataLine, string Message, string LastLine = ":00000001FF")
        {
            using (Burner Run = new Burner("BB01 0451 926B 1 1"))
            {
                // Bytes 04 00 00 00 01 02 03 04 sum to 0x0E, so F2 is the right checksum and F1 is
                // wrong; other cases put 5 bytes under count 4, start data at 4, use type 02, set
                // extended address 0001, or end without ":00000001FF".
                Run.Run("/f", Run.WriteFile("fw.hex", string.Join("\n", FirstLine, DataLine, LastLine)));
                // The prefix and the message are joined with no space between them.
                Run.AssertRefused("Error processing the file." + Message);
            }
        }

        [Theory]
        [InlineData("/s", "1", "BB02", "BB01")]
        [InlineData("/sp", "HID\\VID_0451&PID_926B&MI_00\\8&BB01&0&0000", "BB01", "BB02")]
        public void ProgramsTheSelectedDeviceOnly(string Switch, string Value, string Selected, string Other)
        {
            using (Burner Run = new Burner("BB01 0451 926B 1 1", "BB02 0451 926B 1 1"))
            {
                // /s counts instances from 0, so "1" picks BB02, while /sp names BB01 by its path.
                Run.Run(Switch, Value, "/f", Run.Firmware(16));

                Assert.Equal(0, Run.ExitCode);
                Assert.True(Run.Programmed(Selected));
                Assert.False(Run.Programmed(Other));
            }
        }

        [Theory]
        [InlineData("/s", "2", "The specified Boot Loader instance was not found.")]
        [InlineData("/sp", "HID\\VID_0451&PID_926B&MI_00\\8&BB09&0&0000", "The specified Boot Loader path was not found.")]
        public void ReportsASelectionThatIsNotThere(string Switch, string Value, string Message)
        {
            using (Burner Run = new Burner("BB01 0451 926B 1 1", "BB02 0451 926B 1 1"))
            {
                // Only instances 0 and 1 exist.
                Run.Run(Switch, Value, "/f", Run.Firmware(16));
                Run.AssertRefused(Message);
            }
        }

        [Fact]
        public void LoopProgramsBootLoadersAsTheyArrive()
        {
            using (Burner Run = new Burner("BB01 0451 926B 1 1"))
            using (Process Program = Run.Start(null, null, "/l", "/f", Run.Firmware(16)))
            {
                try
                {
                    // With /l the program keeps running, so success is read from the live output.
                    Assert.True(Run.WaitFor("Programming Succeeded", 1), Run.Output);
                    // A device file written mid-run is picked up as a new arrival, taking the
                    // success count to 2.
                    Run.Add("BB02 0451 926B 1 1");
                    Assert.True(Run.WaitFor("Programming Succeeded", 2), Run.Output);
                    Assert.False(Program.HasExited);
                }
                finally
                {
                    // Loop mode is still running at this point, so it has to be killed.
                    Program.Kill();
                    Program.WaitForExit();
                }
                Assert.True(Run.Programmed("BB01"));
                Assert.True(Run.Programmed("BB02"));
            }
        }
    }
}
