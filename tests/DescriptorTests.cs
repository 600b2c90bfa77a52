/*
 * Each test programs the single boot loader DD01 with 32 bytes of firmware, parses the received
 * image through DownloadImage and checks its descriptors. Sources under test are the default
 * environment, the /9260 switch, an Environment value in Mono's registry under a private HOME, and
 * a /d descriptor file. A refused value inside a descriptor file still lets the run succeed, and
 * the block must then equal the default one byte for byte. A refused file name or serial stops the
 * whole run, which AssertRefused checks.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace FlashBurner.Tests
{
    public class DescriptorTests
    {
        private static DownloadImage Program(Burner Run, params string[] Arguments)
        {
            // The firmware switch always comes before the extra arguments, and a failed exit-code
            // check reports the program's output.
            Run.Run(new[] { "/f", Run.Firmware(32) }.Concat(Arguments).ToArray());
            Assert.True(Run.ExitCode == 0, Run.Output);
            return new DownloadImage(Run.Image("DD01"));
        }

        /// <summary>
        /// Lazy builds the default block once, with a separate run, and every
        /// RefusedDescriptorValueKeepsTheDefault case then compares against it.
        /// </summary>
        private static readonly Lazy<byte[]> DefaultBlock = new Lazy<byte[]>(() =>
        {
            using (Burner Run = new Burner("DD01 0451 926B 1 1"))
            {
                return Program(Run).Block;
            }
        });

        [Fact]
        public void DefaultImageHasBotThenUasAndIsSelfPowered()
        {
            using (Burner Run = new Burner("DD01 0451 926B 1 1"))
            {
                DownloadImage Image = Program(Run);
                var Interfaces = Image.OfType(0x04);

                Assert.Equal("TUSB9261 Firmware v1", Image.String(2));
                Assert.Equal(0x9261, Image.ProductID);
                // Byte 7 of the configuration descriptor is bmAttributes, and 0xC0 sets bit 6, the
                // USB self-powered bit.
                Assert.Equal(0xC0, Image.Configuration[7]);
                Assert.Equal(2, Interfaces.Count);
                // Both are interface 0, alternate settings 0 and 1, mass storage class 08 and
                // subclass 06; the first has 2 endpoints and protocol 0x50 (bulk-only), the second
                // 4 endpoints and protocol 0x62 (UAS).
                Assert.Equal(new byte[] { 0x09, 0x04, 0x00, 0x00, 0x02, 0x08, 0x06, 0x50, 0x00 }, Interfaces[0]);
                Assert.Equal(new byte[] { 0x09, 0x04, 0x00, 0x01, 0x04, 0x08, 0x06, 0x62, 0x00 }, Interfaces[1]);
                // Right after BOT's 35 bytes; each UAS endpoint has its companion and pipe usage.
                int Uas = Image.Descriptors.IndexOf(Interfaces[1]);
                // The +5 leaves room for BOT's two endpoints, each followed by its companion.
                Assert.Equal(Image.Descriptors.IndexOf(Interfaces[0]) + 5, Uas);
                for (int Pipe = 1; Pipe <= 4; Pipe++)
                {
                    // Pipe p takes three descriptors: endpoint (0x05) at Uas + 3p - 2, SuperSpeed
                    // companion (0x30) at Uas + 3p - 1, and pipe usage at Uas + 3p with pipe ID p;
                    // pipe 4 ends at Uas + 12.
                    Assert.Equal(0x05, Image.Descriptors[Uas + Pipe * 3 - 2][1]);
                    Assert.Equal(0x30, Image.Descriptors[Uas + Pipe * 3 - 1][1]);
                    Assert.Equal(new byte[] { 0x04, 0x24, (byte)Pipe, 0x00 }, Image.Descriptors[Uas + Pipe * 3]);
                }
                // A count of Uas + 13 makes pipe 4's usage descriptor the last one in the block.
                Assert.Equal(Uas + 13, Image.Descriptors.Count);
            }
        }

        [Fact]
        public void NinetySixtyEnvironmentFromSwitch()
        {
            using (Burner Run = new Burner("DD01 0451 926B 1 1"))
            {
                DownloadImage Image = Program(Run, "/9260");
                Assert.Equal("TUSB9260 Firmware v1", Image.String(2));
                Assert.Equal(0x9260, Image.ProductID);
            }
        }

        [Fact]
        public void NinetySixtyEnvironmentFromRegistry()
        {
            using (Burner Run = new Burner("DD01 0451 926B 1 1"))
            {
                string Key = Path.Combine(Run.Dir, "home/.mono/registry/CurrentUser/software/calteza/tusb926x cl burner/options");
                Directory.CreateDirectory(Key);
                File.WriteAllText(Path.Combine(Key, "values.xml"), "<values><value name=\"Environment\" type=\"string\">TUSB9260</value></values>");
                // HOME points at the run's own "home" folder, so the program reads this registry
                // and not the user's.
                Run.RunIn(null, Path.Combine(Run.Dir, "home"), "/f", Run.Firmware(32));

                DownloadImage Image = new DownloadImage(Run.Image("DD01"));
                Assert.Equal("TUSB9260 Firmware v1", Image.String(2));
                Assert.Equal(0x9260, Image.ProductID);
            }
        }

        [Fact]
        public void DescriptorFileSetsTheImage()
        {
            using (Burner Run = new Burner("DD01 0451 926B 1 1"))
            {
                string Desc = Run.WriteFile("conf.desc", string.Join("\n", "VendorID = 1234", "Product = My Drive", "ProductID = 9262",
                    "Manufacturer = Maker", "Serial = ABCDEF01", "wU2DevExitLat = 0123", "bMaxPower = 32", "UAS_Enable = False",
                    "DeviceIsSelfPowered = False", "RemoteWakeUpCapable = True"));
                DownloadImage Image = Program(Run, "/d", Desc);

                // idVendor sits little-endian at bytes 8-9 of the device descriptor, and "1234" is
                // read as hex, giving 0x1234.
                Assert.Equal(0x1234, BitConverter.ToUInt16(Image.OfType(0x01)[0], 8));
                Assert.Equal(0x9262, Image.ProductID);
                Assert.Equal("Maker", Image.String(1));
                Assert.Equal("My Drive", Image.String(2));
                Assert.Equal("ABCDEF01", Image.String(3));
                // Bytes from 4 of the container ID capability (type 0x04) hold the serial's hex
                // digits packed in pairs: ABCDEF01 gives AB CD EF 01, then zeros.
                Assert.Equal(new byte[] { 0xAB, 0xCD, 0xEF, 0x01, 0, 0 }, Image.Capability(0x04).Skip(4).Take(6));
                // wU2DevExitLat 0123 is stored little-endian at bytes 8-9 of capability 0x03 as 23
                // 01.
                Assert.Equal(new byte[] { 0x23, 0x01 }, Image.Capability(0x03).Skip(8));
                // 0xA0 clears the self-powered bit and sets bit 5, remote wakeup; bMaxPower 0x32
                // follows at byte 8.
                Assert.Equal(new byte[] { 0xA0, 0x32 }, Image.Configuration.Skip(7));
                // With UAS_Enable False only the BOT interface remains.
                Assert.Single(Image.OfType(0x04));
            }
        }

        [Theory]
        [InlineData("VendorID = 12345", "Value must be 4 character long.")]
        [InlineData("Manufacturer = 0123456789012345678901234567890", "Maximum value length is 30 characters.")]
        [InlineData("bMaxPower = 71", "Invalid bMaxPower value. Maximum value = 0x70")]
        [InlineData("wU2DevExitLat = 0800", "Invalid wU2DevExitLat value. Maximum value = 0x7FF")]
        public void RefusedDescriptorValueKeepsTheDefault(string Line, string Message)
        {
            using (Burner Run = new Burner("DD01 0451 926B 1 1"))
            {
                // The run still succeeds: the message is printed and the refused line is ignored.
                DownloadImage Image = Program(Run, "/d", Run.WriteFile("conf.desc", Line));
                Assert.Contains(Message, Run.Output);
                Assert.Equal(DefaultBlock.Value, Image.Block);
            }
        }

        [Theory]
        [InlineData("bad.desc", "Serial = 12G4", "Invalid serial number format. Serial number can only have hexadecimal characters.")]
        [InlineData("conf.txt", "Serial = 1234", "Invalid descriptors file - ")]
        public void RefusedDescriptorFileStopsTheRun(string Name, string Line, string Message)
        {
            using (Burner Run = new Burner("DD01 0451 926B 1 1"))
            {
                // The .txt name is refused as a descriptors file; "12G4" is refused for its
                // non-hex G.
                Run.Run("/f", Run.Firmware(32), "/d", Run.WriteFile(Name, Line));
                Run.AssertRefused(Message);
            }
        }

        [Fact]
        public void HidBlockFollowsWithTheLongestStrings()
        {
            using (Burner Run = new Burner("DD01 0451 926B 1 1"))
            {
                // 30 characters is the longest accepted Manufacturer or Product, and 64 the
                // longest serial.
                string Long = new string('7', 30);
                DownloadImage Image = Program(Run, "/d", Run.WriteFile("conf.desc", string.Join("\n", "HID_Enable = True",
                    "Manufacturer = " + Long, "Product = " + Long, "Serial = " + new string('A', 64))));

                Assert.Equal(Long, Image.String(2));
                // The last interface has class 0x03, HID.
                Assert.Equal(0x03, Image.OfType(0x04).Last()[5]);
                // The HID class descriptor (0x21) sits fifth from the end of the list.
                Assert.Equal(0x21, Image.Descriptors[Image.Descriptors.Count - 5][1]);
                // bNumInterfaces counts interface numbers, not alternate settings, so HID makes it
                // 2.
                Assert.Equal(2, Image.Configuration[4]);
            }
        }
    }
}
