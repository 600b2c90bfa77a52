/*
 * FF01 has flash but no driver, so the program has to install the driver before programming. When
 * run from the stubs/driver folder, installation succeeds and the device is programmed. When run
 * from the device folder, the installer files are missing and the run is refused.
 */
using System.Linq;
using Xunit;

namespace FlashBurner.Tests
{
    public class DriverTests
    {
        [Fact]
        public void InstallsTheDriverThenPrograms()
        {
            using (Burner Run = new Burner("FF01 0451 926B 1 0"))
            {
                Run.RunIn(Burner.DriverFolder, null, "/f", Run.Firmware(8));

                Assert.Equal(0, Run.ExitCode);
                Assert.Contains("Installing the FlashBurner driver...", Run.Output);
                Assert.True(Run.Programmed("FF01"));
            }
        }

        [Theory]
        [InlineData("/s 0 /f")]
        [InlineData("/f")]
        public void ReportsMissingInstallerFiles(string Arguments)
        {
            using (Burner Run = new Burner("FF01 0451 926B 1 0"))
            {
                // "/s 0 /f" splits into three arguments, and the firmware path follows as the
                // value of /f.
                Run.Run(Arguments.Split(' ').Concat(new[] { Run.Firmware(8) }).ToArray());

                Assert.Contains("Driver installation files are missing. Check that the WDFAPLDR.sys file is located on this same directory.", Run.Output);
                Run.AssertRefused("FlashBurner driver installation failed.");
            }
        }
    }
}
