/*
 * Builds a private temp folder holding one ".dev" file per device, runs the program under mono
 * with DEVSTUB_DIR set to that folder, and gathers its stdout and stderr into Output. After a run,
 * tests read back what the stub wrote there: SERIAL.img for each programmed device and SERIAL.log
 * for its reports. The usual order is: construct with devices, write firmware or descriptor files,
 * call Run or RunIn, then check ExitCode, Output, Image and Reports. Start returns the live
 * process for tests that watch the output while it runs, and Dispose removes the whole folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace FlashBurner.Tests
{
    /// <summary>
    /// Runs the built program as users do, under Mono against the device stand-in, with a device
    /// folder of its own; devices are given as "SERIAL VID PID FLASH DRIVER [MAJOR.MINOR]".
    /// </summary>
    public sealed class Burner : IDisposable
    {
        public static readonly string Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TUSB926x_CL_Burner.exe");
        public static readonly string DriverFolder = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/driver"));
        /// <summary>
        /// The "N" form of a new Guid gives each Burner its own folder, so two Burners never see
        /// each other's devices or images.
        /// </summary>
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "devstub-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// The two output callbacks append on their own threads, so every read and write of Output
        /// locks on this instance.
        /// </summary>
        public string Output = "";
        public int ExitCode;

        public Burner(params string[] Devices)
        {
            Directory.CreateDirectory(Dir);
            foreach (string Device in Devices)
            {
                Add(Device);
            }
        }

        public void Add(string Device)
        {
            // The serial before the first space becomes the file name, and the rest becomes the
            // file text: "BB01 0451 926B 1 1" writes BB01.dev containing "0451 926B 1 1\n". Adding
            // a serial that already exists overwrites that device.
            int Space = Device.IndexOf(' ');
            File.WriteAllText(Path.Combine(Dir, Device.Substring(0, Space) + ".dev"), Device.Substring(Space + 1) + "\n");
        }

        /// <summary>A file of this run's folder, e.g. "fw.bin".</summary>
        public string WriteFile(string Name, string Text)
        {
            string FilePath = Path.Combine(Dir, Name);
            File.WriteAllText(FilePath, Text);
            return FilePath;
        }

        public string Firmware(int Length)
        {
            string FilePath = Path.Combine(Dir, "fw.bin");
            // Byte i is i * 7 + 3 cut to a byte, so the content varies; byte 37 is 262 & 0xFF = 6.
            // The file is always fw.bin, so a later call overwrites an earlier one.
            File.WriteAllBytes(FilePath, Enumerable.Range(0, Length).Select(i => (byte)(i * 7 + 3)).ToArray());
            return FilePath;
        }

        public bool Programmed(string Serial)
        {
            return File.Exists(Path.Combine(Dir, Serial + ".img"));
        }

        public byte[] Image(string Serial)
        {
            return File.ReadAllBytes(Path.Combine(Dir, Serial + ".img"));
        }

        /// <summary>The output reports the device got, as hex lines "00 01 00 ...".</summary>
        public string[] Reports(string Serial)
        {
            string Log = Path.Combine(Dir, Serial + ".log");
            // A device that never got a report has no log, which comes back as an empty array.
            return File.Exists(Log) ? File.ReadAllLines(Log) : new string[0];
        }

        public Process Start(string WorkDir, string Home, params string[] Args)
        {
            // The exe path goes in double quotes and each argument in single quotes.
            ProcessStartInfo Info = new ProcessStartInfo("mono", "\"" + Exe + "\" " + string.Join(" ", Args.Select(a => "'" + a + "'")));
            Info.UseShellExecute = false;
            Info.RedirectStandardOutput = true;
            Info.RedirectStandardError = true;
            // A null WorkDir runs the program inside the device folder, and a null Home keeps the
            // inherited HOME.
            Info.WorkingDirectory = WorkDir ?? Dir;
            Info.EnvironmentVariables["DEVSTUB_DIR"] = Dir;
            if (Home != null)
            {
                Info.EnvironmentVariables["HOME"] = Home;
            }
            Process Program = Process.Start(Info);
            // At end of stream e.Data is null, which appends a bare "\n".
            Program.OutputDataReceived += (s, e) => { lock (this) Output += e.Data + "\n"; };
            Program.ErrorDataReceived += (s, e) => { lock (this) Output += e.Data + "\n"; };
            Program.BeginOutputReadLine();
            Program.BeginErrorReadLine();
            return Program;
        }

        public Burner RunIn(string WorkDir, string Home, params string[] Args)
        {
            using (Process Program = Start(WorkDir, Home, Args))
            {
                // After 60 s the process is killed and the output so far becomes the exception
                // message.
                if (!Program.WaitForExit(60000))
                {
                    Program.Kill();
                    throw new TimeoutException(Output);
                }
                // The untimed wait after the timed one also waits for the redirected streams to
                // drain, so Output is complete before tests check it.
                Program.WaitForExit();
                ExitCode = Program.ExitCode;
            }
            return this;
        }

        public Burner Run(params string[] Args)
        {
            return RunIn(null, null, Args);
        }

        /// <summary>Waits until the output holds Text, for at most 30 s.</summary>
        public bool WaitFor(string Text, int Count)
        {
            for (int i = 0; i < 300; i++)
            {
                lock (this)
                {
                    // Counts occurrences by the length lost when every Text is removed: a
                    // 21-character Text found twice shortens Output by 42, and 42 / 21 = 2.
                    if ((Output.Length - Output.Replace(Text, "").Length) / Text.Length >= Count)
                    {
                        return true;
                    }
                }
                Thread.Sleep(100);
            }
            return false;
        }

        /// <summary>The run ended with exit code 1 and Message, and programmed nothing.</summary>
        public void AssertRefused(string Message)
        {
            Assert.Equal(1, ExitCode);
            Assert.Contains(Message, Output);
            // An empty "*.img" listing means no device received an image.
            Assert.Empty(Directory.GetFiles(Dir, "*.img"));
        }

        public void Dispose()
        {
            // Recursive delete removes every device, image and log file of the run.
            Directory.Delete(Dir, true);
        }
    }
}
