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

        [Fact]
        public void ReportsMissingInstallerFiles()
        {
            using (Burner Run = new Burner("FF01 0451 926B 1 0"))
            {
                Run.Run("/s", "0", "/f", Run.Firmware(8));

                Assert.Contains("Driver installation files are missing. Check that the WDFAPLDR.sys file is located on this same directory.", Run.Output);
                Run.AssertRefused("FlashBurner driver installation failed.");
            }
        }
    }
}
