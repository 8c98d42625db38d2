using System;

namespace TufFanControl
{
    /// Fan readings, performance modes and fan curves on top of the raw ASUS ACPI calls.
    public sealed class FanController
    {
        private const uint CpuTemp = 0x00120094;
        private const uint GpuTemp = 0x00120097;
        private const uint CpuFan = 0x00110013;
        private const uint GpuFan = 0x00110014;
        private const uint CpuCurve = 0x00110024;
        private const uint GpuCurve = 0x00110025;
        private const uint PerformanceMode = 0x00120075;

        /// <summary>
        /// Indexed by the firmware's mode number: 0 Balanced, 1 Turbo, 2 Silent.
        /// </summary>
        private static readonly string[] ModeNames = { "Balanced", "Turbo", "Silent" };

        private readonly AsusAcpi _acpi;

        public FanController(AsusAcpi acpi)
        {
            _acpi = acpi;
        }

        public static bool IsKnownMode(int mode)
        {
            return mode >= 0 && mode < ModeNames.Length;
        }

        public static string ModeName(int mode)
        {
            return IsKnownMode(mode) ? ModeNames[mode] : "Unknown";
        }

        /// silent, balanced or turbo in any case; -1 for anything else.
        public static int ParseMode(string text)
        {
            return Array.FindIndex(ModeNames, name => name.Equals(text, StringComparison.OrdinalIgnoreCase));
        }

        /// Degrees C, or -1 when the sensor does not answer.
        public int GetTemp(Fan fan)
        {
            return _acpi.GetValue(fan == Fan.Cpu ? CpuTemp : GpuTemp);
        }

        /// The BIOS reports fan speed in hundreds of RPM; -1 when the fan does not answer.
        public int GetFanRpm(Fan fan)
        {
            int value = _acpi.GetValue(fan == Fan.Cpu ? CpuFan : GpuFan);
            return value < 0 ? -1 : value * 100;
        }

        /// Selects a performance mode; the BIOS then reloads that mode's factory curves.
        public int SetModeRaw(int mode)
        {
            return _acpi.SetValue(PerformanceMode, (uint)mode);
        }

        /// The factory curve the BIOS stores for a mode, or null when it cannot be read.
        public FanCurve ReadStoredCurve(Fan fan, int mode)
        {
            // The curve table numbers the modes 0 Balanced, 1 Silent, 2 Turbo, so Silent and
            // Turbo swap places against the mode numbers.
            uint selector = mode == 0 ? 0u : (uint)(3 - mode);
            byte[] output = _acpi.GetBuffer(fan == Fan.Cpu ? CpuCurve : GpuCurve, selector);
            if (output == null || output.Length < 16)
                return null;
            var curve = new FanCurve();
            bool any = false;
            for (int i = 0; i < FanCurve.Points; i++)
            {
                curve.Temps[i] = output[i];
                curve.Percents[i] = output[8 + i];
                any |= output[i] != 0 || output[8 + i] != 0;
            }
            // A BIOS without a stored curve for this fan answers all zeros.
            return any ? curve : null;
        }

        /// Sends 8 temperatures then 8 duties; the fan follows them until the next mode change.
        public int WriteCurve(Fan fan, FanCurve curve)
        {
            byte[] data = new byte[16];
            for (int i = 0; i < FanCurve.Points; i++)
            {
                data[i] = (byte)curve.Temps[i];
                data[8 + i] = (byte)curve.Percents[i];
            }
            return _acpi.SetBuffer(fan == Fan.Cpu ? CpuCurve : GpuCurve, data);
        }
    }
}
