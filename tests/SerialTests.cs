/*
 * Tests the /ssn and /asn serial switches and /iid. A given serial is stored as text in string
 * descriptor 3 and packed as hex pairs into the container ID. Generated serials must differ per
 * device and match the images. Malformed, too long, or conflicting serial switches refuse the run.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace FlashBurner.Tests
{
    public class SerialTests
    {
        [Fact]
        public void SpecificSerialGoesIntoSerialStringAndContainerId()
        {
            using (Burner Run = new Burner("EE01 0451 926B 1 1"))
            {
                // The 20 hex characters stay as typed in the string, while the container ID packs
                // them into 10 bytes and pads with zeros to 16.
                Run.Run("/ssn", "0123456789abcdef0123", "/f", Run.Firmware(8));

                DownloadImage Image = new DownloadImage(Run.Image("EE01"));
                Assert.Equal("0123456789abcdef0123", Image.String(3));
                Assert.Equal(new byte[] { 0x01, 0x23, 0x45, 0x67, 0x89, 0xAB, 0xCD, 0xEF, 0x01, 0x23, 0, 0, 0, 0, 0, 0 }, Image.Capability(0x04).Skip(4));
            }
        }

        [Fact]
        public void AutomaticSerialsDifferPerDevice()
        {
            using (Burner Run = new Burner("EE01 0451 926B 1 1", "EE02 0451 926B 1 1"))
            {
                Run.Run("/asn", "/f", Run.Firmware(8));

                // Captures the uppercase hex serial printed for each programmed device.
                string[] Serials = Regex.Matches(Run.Output, "Auto-gen serial number: ([0-9A-F]+)\n").Cast<Match>().Select(m => m.Groups[1].Value).ToArray();
                Assert.Equal(2, Serials.Length);
                Assert.NotEqual(Serials[0], Serials[1]);
                Assert.Equal(Serials[0], new DownloadImage(Run.Image("EE01")).String(3));
                Assert.Equal(Serials[1], new DownloadImage(Run.Image("EE02")).String(3));
            }
        }

        [Theory]
        [InlineData("1234", new byte[] { 0x0A, 0x03, (byte)'1', 0xCA, (byte)'2', 0, (byte)'3', 0, (byte)'4', 0 })]
        [InlineData("", new byte[] { 0x02, 0x03 })]
        public void IgnoreDieIdMarksTheSerial(string Serial, byte[] Descriptor)
        {
            using (Burner Run = new Burner("EE01 0451 926B 1 1"))
            {
                // With /iid, "1234" gives bLength 0x0A = 2 + 4 × 2, with 0xCA in place of the
                // first character's high byte; an empty serial leaves only the 2-byte header.
                Run.Run("/ssn", Serial, "/iid", "/f", Run.Firmware(8));

                Assert.Equal(Descriptor, new DownloadImage(Run.Image("EE01")).OfType(0x03)[3]);
            }
        }

        [Theory]
        [InlineData("/ssn 12G4", "Invalid serial number format. Serial number can only have hexadecimal characters.")]
        [InlineData("/ssn 0123456789012345678901234567890123456789012345678901234567890123F", "Serial number value is too long")]
        [InlineData("/ssn 1234 /asn", "You cannot specify a serial number and use the automatic serial number generation feature at the same time.")]
        public void RefusesBadSerial(string Arguments, string Message)
        {
            using (Burner Run = new Burner("EE01 0451 926B 1 1"))
            {
                // The long case has 65 characters, one more than the 64 accepted in the HID test.
                Run.Run(Arguments.Split(' ').Concat(new[] { "/f", Run.Firmware(8) }).ToArray());
                Run.AssertRefused(Message);
            }
        }
    }
}
