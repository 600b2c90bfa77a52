using Xunit;

namespace FlashBurner.Tests
{
    public class ArgumentTests
    {
        [Fact]
        public void PrintsBannerAndUsage()
        {
            using (Burner Run = new Burner().Run("/?"))
            {
                Assert.Equal(1, Run.ExitCode);
                Assert.Contains("TUSB926x CL Burner version 1.0.0.0", Run.Output);
                Assert.Contains("Copyright © CalteZa", Run.Output);
                Assert.Contains("/p               - Print a list of the available TUSB926x Boot Loader", Run.Output);
            }
        }

        [Theory]
        [InlineData("/x", "Unknown Parameter - /x")]
        [InlineData("/f", "Missing Argument")]
        [InlineData("/s abc", "/s - Selected Device = Input string was not in a correct format.")]
        [InlineData("/l /s 0", "You cannot loop the utility execution and specify a device instance/path too")]
        [InlineData("/l /sp X", "You cannot loop the utility execution and specify a device instance/path too")]
        public void RefusesBadArguments(string Arguments, string Message)
        {
            using (Burner Run = new Burner("AA01 0451 926B 1 1"))
            {
                Run.Run(Arguments.Split(' '));
                Run.AssertRefused(Message);
            }
        }
    }
}
