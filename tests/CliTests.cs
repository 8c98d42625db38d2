using System;
using System.IO;
using System.Linq;
using Xunit;

namespace TufFanControl.Tests
{
    public class CliTests : StandIn
    {
        private const string Curve = "40:10,50:20,60:30,70:45,75:55,80:70,85:85,90:100";

        private static int Run(out string output, params string[] args)
        {
            TextWriter stdout = Console.Out, stderr = Console.Error;
            var text = new StringWriter();
            Console.SetOut(text);
            Console.SetError(text);
            try
            {
                return Cli.Run(args);
            }
            finally
            {
                Console.SetOut(stdout);
                Console.SetError(stderr);
                output = text.ToString();
            }
        }

        [Fact]
        public void HelpAndUnknownCommandsPrintTheUsage()
        {
            string output;
            foreach (string[] args in new[] { new string[0], new[] { "help" }, new[] { "frobnicate" } })
            {
                Assert.Equal(1, Run(out output, args));
                Assert.Contains("fanctl set cpu|gpu t:d,t:d,... [mode]", output);
            }
        }

        [Fact]
        public void StatusShowsTheLastModeAndTheReadings()
        {
            Environment.SetEnvironmentVariable("ATKACPI_GPU_TEMP", "0");
            string output;
            Assert.Equal(0, Run(out output, "status"));
            // Balanced CPU curve: 64 C lies between 60:30 and 70:40, so 34 % of 5800 RPM.
            Assert.Contains("Mode:  unknown (not set by TUF Fan Control yet)", output);
            Assert.Contains("CPU:   64 C     fan 1900 RPM", output);
            Assert.Contains("GPU:   idle/off fan 500 RPM", output);
        }

        [Fact]
        public void WatchPrintsOneRowASecond()
        {
            string output;
            var clock = System.Diagnostics.Stopwatch.StartNew();
            Assert.Equal(0, Run(out output, "watch", "3"));
            Assert.InRange(clock.ElapsedMilliseconds, 1900, 4000);
            string[] rows = output.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            Assert.Equal(4, rows.Length);
            Assert.All(rows.Skip(1), row => Assert.EndsWith("64    1900    56    1200", row.TrimEnd()));
        }

        [Fact]
        public void ModeSwitchesTheDeviceAndIsRemembered()
        {
            string output;
            Assert.Equal(0, Run(out output, "mode", "TURBO"));
            Assert.Contains("Requested Turbo mode: BIOS result 1 (accepted)", output);
            Assert.Equal(1, DeviceMode());
            Run(out output, "status");
            Assert.Contains("Mode:  Turbo (last set by TUF Fan Control)", output);

            Assert.Equal(1, Run(out output, "mode", "fast"));
            Assert.Contains("Unknown mode 'fast'", output);
            Assert.Equal(1, DeviceMode());
        }

        [Fact]
        public void CurveShowsTheFactoryCurveOfAModeOrOfTheLastModeSet()
        {
            string output;
            Assert.Equal(1, Run(out output, "curve", "gpu"));
            Assert.Contains("No mode has been set", output);

            Assert.Equal(0, Run(out output, "curve", "cpu", "turbo"));
            Assert.Contains("CPU curve stored for Turbo mode:", output);
            Assert.Contains("  as text: 35:25,45:35,55:45,65:55,70:65,75:75,80:90,90:100", output);

            Run(out output, "mode", "silent");
            Assert.Equal(0, Run(out output, "curve", "gpu"));
            Assert.Contains("GPU curve stored for Silent mode:", output);
            Assert.Contains("  duty %:     0    0   12   22   32   42   52   62", output);
        }

        [Fact]
        public void SetSelectsTheModeAndTheFanFollowsTheCurve()
        {
            Environment.SetEnvironmentVariable("ATKACPI_CPU_TEMP", "80");
            string output;
            Assert.Equal(0, Run(out output, "set", "cpu", Curve, "turbo"));
            Assert.Contains("Wrote Cpu curve for Turbo mode: BIOS result 1 (accepted)", output);
            Assert.Contains("BIOS now holds:", output);
            Assert.Equal(1, DeviceMode());
            Assert.Equal(Curve, DeviceCurve(Fan.Cpu));
            Run(out output, "status");
            Assert.Contains("CPU:   80 C     fan 4000 RPM", output);
        }

        [Fact]
        public void SetRefusesABadCurveBeforeTouchingTheDevice()
        {
            string output;
            Assert.Equal(1, Run(out output, "set", "cpu", "40:10,50:20,60:30,70:45,75:55,80:70,85:85", "turbo"));
            Assert.Contains("Curve must have 8 points", output);
            Assert.Equal(1, Run(out output, "set", "cpu", "40:10,50:20,50:30,70:45,75:55,80:70,85:85,90:100", "turbo"));
            Assert.Contains("must be above", output);
            Assert.Equal(1, Run(out output, "set", "cpu", Curve));
            Assert.Contains("No mode has been set", output);
            Assert.False(File.Exists(StateFile));
        }

        [Fact]
        public void RawReadsAndWritesDeviceIds()
        {
            string output;
            Assert.Equal(0, Run(out output, "raw", "get", "0x00120094"));
            Assert.Contains("DSTS 0x00120094 = 0x00010040 (value 64)", output);
            Assert.Equal(0, Run(out output, "raw", "get", "0x00120099"));
            Assert.Contains("DSTS 0x00120099 = 0x00000000 (value -1)", output);
            Assert.Equal(0, Run(out output, "raw", "set", "0x00120075", "2"));
            Assert.Contains("DEVS 0x00120075 <- 2: BIOS result 1", output);
            Assert.Equal(2, DeviceMode());
            Assert.Equal(1, Run(out output, "raw", "set", "0x00120075", "0x7"));
            Assert.Contains("BIOS result 0", output);
        }

        [Fact]
        public void AMissingDeviceExitsWithTwo()
        {
            Environment.SetEnvironmentVariable("ATKACPI_ABSENT", "1");
            string output;
            Assert.Equal(2, Run(out output, "status"));
            Assert.StartsWith("Cannot open \\\\.\\ATKACPI: ", output);
        }
    }
}
