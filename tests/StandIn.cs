using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TufFanControl.Tests
{
    /// Each test starts on a fresh stand-in laptop (stubs/atkacpi.c, preloaded by the test command)
    /// in Balanced mode at fixed temperatures, with its state and the settings in a temporary folder.
    public abstract class StandIn
    {
        private static readonly string Scratch = Path.Combine(Path.GetTempPath(), "tuffan-tests");
        protected static readonly string StateFile = Path.Combine(Scratch, "atkacpi-state");

        static StandIn()
        {
            if (Directory.Exists(Scratch)) Directory.Delete(Scratch, true);
            Directory.CreateDirectory(Scratch);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Scratch, "config"));
            Environment.SetEnvironmentVariable("ATKACPI_STATE", StateFile);
        }

        protected StandIn()
        {
            File.Delete(StateFile);
            Environment.SetEnvironmentVariable("ATKACPI_ABSENT", null);
            Environment.SetEnvironmentVariable("ATKACPI_CPU_TEMP", "64");
            Environment.SetEnvironmentVariable("ATKACPI_GPU_TEMP", "56");
            Settings.Set("mode", null);
        }

        /// The mode the device runs (the stand-in's state file: the mode, then the CPU and GPU curves).
        protected static int DeviceMode()
        {
            return File.ReadAllBytes(StateFile)[0];
        }

        /// The curve the device runs for a fan, as text.
        protected static string DeviceCurve(Fan fan)
        {
            byte[] state = File.ReadAllBytes(StateFile);
            var curve = new FanCurve();
            for (int i = 0; i < 8; i++)
            {
                curve.Temps[i] = state[1 + 16 * (int)fan + i];
                curve.Percents[i] = state[9 + 16 * (int)fan + i];
            }
            return curve.Serialize();
        }
    }
}
