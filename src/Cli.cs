/*
 * Takes the first argument as a command, opens the ASUS ACPI device for every command except help,
 * and sends each command to a handler that reads or writes through a FanController or, for raw,
 * directly through AsusAcpi. The last performance mode chosen is kept in Settings under "mode",
 * and commands that need a mode fall back to it when none is given. Exit codes are 0 for success,
 * 1 for a usage error or a BIOS answer other than 1, 2 when the device cannot be opened, and 3
 * when any handler throws.
 */
using System;
using System.Globalization;
using System.Threading;

namespace TufFanControl
{
    /// Console command line front end.
    public static class Cli
    {
        public static int Run(string[] args)
        {
            // With no arguments the command defaults to help. The command is lowercased first, so
            // it matches in any case, while raw's get and set subcommands are compared exactly as
            // typed.
            string command = args.Length > 0 ? args[0].ToLowerInvariant() : "help";
            if (command == "help" || command == "-h" || command == "--help" || command == "/?")
                return Usage();

            // Help is handled before this point, so it works even when the device cannot be
            // opened; the using block closes the device handle on every return path, including the
            // exception path.
            using (var acpi = new AsusAcpi())
            {
                if (!acpi.IsOpen)
                {
                    Console.Error.WriteLine("Cannot open \\\\.\\ATKACPI: " + acpi.OpenError);
                    return 2;
                }
                var fc = new FanController(acpi);
                try
                {
                    switch (command)
                    {
                        case "status":
                            PrintStatus(fc);
                            return 0;
                        case "watch":
                            // A missing or zero count makes watch run until the process is
                            // stopped; a non-numeric count throws and ends with exit code 3.
                            int seconds = args.Length > 1 ? int.Parse(args[1], CultureInfo.InvariantCulture) : 0;
                            return Watch(fc, seconds);
                        case "mode":
                            return args.Length >= 2 ? SetMode(fc, args[1]) : Usage();
                        case "curve":
                            return args.Length >= 2 ? ShowCurve(fc, args[1], args.Length > 2 ? args[2] : null) : Usage();
                        case "set":
                            return args.Length >= 3 ? SetCurve(fc, args[1], args[2], args.Length > 3 ? args[3] : null) : Usage();
                        case "raw":
                            return Raw(acpi, args);
                        default:
                            return Usage();
                    }
                }
                catch (Exception ex)
                {
                    // Parse failures from int.Parse and Convert, and the ArgumentException from
                    // ParseFan, all end up here.
                    Console.Error.WriteLine("Error: " + ex.Message);
                    return 3;
                }
            }
        }

        private static int Usage()
        {
            Console.WriteLine("fanctl - command line fan control for ASUS TUF / ROG laptops (ASUS ACPI interface)");
            Console.WriteLine();
            Console.WriteLine("  fanctl status                        temperatures, fan speeds, last mode set by this tool");
            Console.WriteLine("  fanctl watch [seconds]               refresh readings every second (Ctrl+C to stop)");
            Console.WriteLine("  fanctl mode silent|balanced|turbo    switch the BIOS performance mode (BIOS curves reload)");
            Console.WriteLine("  fanctl curve cpu|gpu [mode]          print the curve the BIOS holds for a mode");
            Console.WriteLine("  fanctl set cpu|gpu t:d,t:d,... [mode]");
            Console.WriteLine("                                       write an 8 point curve (temperature:duty%). The mode is");
            Console.WriteLine("                                       selected first; without one the last mode set is used.");
            Console.WriteLine("  fanctl raw get 0x<deviceid>          read a raw ACPI device status");
            Console.WriteLine("  fanctl raw set 0x<deviceid> <n>      write a raw ACPI device value");
            Console.WriteLine();
            Console.WriteLine("Example: fanctl set cpu 40:10,50:20,60:30,70:45,75:55,80:70,85:85,90:100 turbo");
            Console.WriteLine();
            Console.WriteLine("Note: the BIOS does not report which mode is active, so 'status' shows the mode this tool");
            Console.WriteLine("(or the GUI) set last. Armoury Crate may have changed it since.");
            // Returns 1, so help and any malformed invocation both exit nonzero.
            return 1;
        }

        private static string Fmt(int v, string unit)
        {
            // A negative reading means the value was unavailable; for example Fmt(-1, " RPM")
            // gives "n/a" while Fmt(2300, " RPM") gives "2300 RPM".
            return v >= 0 ? v + unit : "n/a";
        }

        private static string LastModeText()
        {
            int saved = Settings.GetInt("mode", -1);
            // Reads only the stored setting; a missing or unparsable entry becomes -1, which is
            // treated as not known.
            return FanController.IsKnownMode(saved) ? FanController.ModeName(saved) + " (last set by TUF Fan Control)" : "unknown (not set by TUF Fan Control yet)";
        }

        private static void PrintStatus(FanController fc)
        {
            int gpu = fc.GetTemp(Fan.Gpu);
            Console.WriteLine("Mode:  " + LastModeText());
            Console.WriteLine("CPU:   " + Fmt(fc.GetTemp(Fan.Cpu), " C").PadRight(8) + " fan " + Fmt(fc.GetFanRpm(Fan.Cpu), " RPM"));
            // The GPU temperature has a third case: exactly 0 is shown as idle/off rather than as
            // a reading, and negative values are shown as n/a.
            Console.WriteLine("GPU:   " + (gpu > 0 ? gpu + " C" : gpu == 0 ? "idle/off" : "n/a").PadRight(8) + " fan " + Fmt(fc.GetFanRpm(Fan.Gpu), " RPM"));
        }

        private static int Watch(FanController fc, int seconds)
        {
            Console.WriteLine("time      cpuC  cpuRPM  gpuC  gpuRPM");
            int ticks = 0;
            // A count of zero or less loops forever. Otherwise one row is printed per tick and the
            // sleep is skipped after the last row, so watch 3 prints three rows with two
            // one-second pauses.
            while (seconds <= 0 || ticks < seconds)
            {
                Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0:HH:mm:ss}  {1,4}  {2,6}  {3,4}  {4,6}",
                    DateTime.Now, fc.GetTemp(Fan.Cpu), fc.GetFanRpm(Fan.Cpu), fc.GetTemp(Fan.Gpu), fc.GetFanRpm(Fan.Gpu)));
                ticks++;
                if (seconds <= 0 || ticks < seconds)
                    Thread.Sleep(1000);
            }
            return 0;
        }

        private static int SetMode(FanController fc, string text)
        {
            int mode = FanController.ParseMode(text);
            if (!FanController.IsKnownMode(mode))
            {
                Console.Error.WriteLine("Unknown mode '" + text + "'. Use silent, balanced or turbo.");
                return 1;
            }
            // The requested mode is stored even when the BIOS does not accept it, so later
            // commands without a mode argument use it either way.
            int result = fc.SetModeRaw(mode);
            Settings.Set("mode", mode);
            Log.Write("cli: set mode " + mode + " -> " + result);
            Console.WriteLine("Requested " + FanController.ModeName(mode) + " mode: BIOS result " + result + (result == 1 ? " (accepted)" : " (not accepted)"));
            // Only a BIOS result of exactly 1 counts as success.
            return result == 1 ? 0 : 1;
        }

        private static Fan ParseFan(string s)
        {
            if (s.Equals("gpu", StringComparison.OrdinalIgnoreCase)) return Fan.Gpu;
            if (s.Equals("cpu", StringComparison.OrdinalIgnoreCase)) return Fan.Cpu;
            throw new ArgumentException("fan must be cpu or gpu");
        }

        private static int ResolveMode(string modeText)
        {
            // An explicit mode argument wins over the stored one. -1 is returned only after an
            // error message has been printed, so callers just return 1.
            int mode = modeText != null ? FanController.ParseMode(modeText) : Settings.GetInt("mode", -1);
            if (!FanController.IsKnownMode(mode))
            {
                Console.Error.WriteLine(modeText != null ? "Unknown mode '" + modeText + "'. Use silent, balanced or turbo." : "No mode has been set by TUF Fan Control yet; add silent, balanced or turbo as the last argument.");
                return -1;
            }
            return mode;
        }

        private static void PrintCurve(FanCurve c)
        {
            Console.Write("  temp C: ");
            for (int i = 0; i < FanCurve.Points; i++) Console.Write(c.Temps[i].ToString().PadLeft(5));
            Console.WriteLine();
            Console.Write("  duty %: ");
            for (int i = 0; i < FanCurve.Points; i++) Console.Write(c.Percents[i].ToString().PadLeft(5));
            Console.WriteLine();
            Console.WriteLine("  as text: " + c.Serialize());
        }

        private static int ShowCurve(FanController fc, string fanText, string modeText)
        {
            Fan fan = ParseFan(fanText);
            int mode = ResolveMode(modeText);
            if (mode < 0) return 1;
            // A null curve is reported as nothing stored, with exit code 1.
            FanCurve c = fc.ReadStoredCurve(fan, mode);
            if (c == null)
            {
                Console.WriteLine("No curve stored for " + fan + " in " + FanController.ModeName(mode) + " mode.");
                return 1;
            }
            Console.WriteLine(fan.ToString().ToUpperInvariant() + " curve stored for " + FanController.ModeName(mode) + " mode:");
            PrintCurve(c);
            return 0;
        }

        private static int SetCurve(FanController fc, string fanText, string curveText, string modeText)
        {
            Fan fan = ParseFan(fanText);
            FanCurve requested = FanCurve.Parse(curveText);
            if (requested == null)
            {
                Console.Error.WriteLine("Curve must have 8 points like 40:10,50:20,60:30,70:45,75:55,80:70,85:85,90:100");
                return 1;
            }
            // Normalizing runs before validation, so Validate checks the curve in the form that
            // will be written.
            requested.Normalize();
            string validation = requested.Validate();
            if (validation != null)
            {
                Console.Error.WriteLine(validation);
                return 1;
            }
            int mode = ResolveMode(modeText);
            if (mode < 0) return 1;
            // The mode is switched before writing and is stored even if rejected; a result other
            // than 1 stops here without touching the curve.
            int modeResult = fc.SetModeRaw(mode);
            Settings.Set("mode", mode);
            if (modeResult != 1)
            {
                Console.Error.WriteLine("The BIOS answered " + modeResult + " when asked for " + FanController.ModeName(mode) + " mode (1 means accepted), so the curve was not written.");
                return 1;
            }
            Console.WriteLine("Selected " + FanController.ModeName(mode) + " mode, waiting for the BIOS to settle...");
            // The curve is written only after the mode switch has been accepted and this 2.5
            // second pause has passed.
            Thread.Sleep(2500);
            int result = fc.WriteCurve(fan, requested);
            Log.Write("cli: set " + fan + " curve " + requested.Serialize() + " in mode " + mode + " -> " + result);
            Console.WriteLine("Wrote " + fan + " curve for " + FanController.ModeName(mode) + " mode: BIOS result " + result + (result == 1 ? " (accepted)" : " (not accepted)"));
            // Reading the curve back shows what the BIOS holds after the write, which can differ
            // from the requested points; the exit code still depends only on the write result.
            FanCurve back = fc.ReadStoredCurve(fan, mode);
            if (back != null)
            {
                Console.WriteLine("BIOS now holds:");
                PrintCurve(back);
            }
            return result == 1 ? 0 : 1;
        }

        private static int Raw(AsusAcpi acpi, string[] args)
        {
            if (args.Length < 3) return Usage();
            // Convert.ToUInt32 with base 16 parses the device id as hex and accepts an optional 0x
            // prefix; a malformed id throws and ends with exit code 3.
            uint device = Convert.ToUInt32(args[2], 16);
            if (args[1] == "get")
            {
                // GetValue makes a second DSTS call and yields -1 unless the bits from 16 upward
                // equal 1; for example, a status of 0x00010005 prints value 5.
                long status = acpi.GetStatus(device);
                if (status < 0)
                    Console.WriteLine("DSTS failed (Win32 error " + acpi.LastWin32Error + ")");
                else
                    Console.WriteLine(string.Format("DSTS 0x{0:X8} = 0x{1:X8} (value {2})", device, status, acpi.GetValue(device)));
                return status >= 0 ? 0 : 1;
            }
            if (args[1] == "set" && args.Length >= 4)
            {
                // The value is read as hex when it starts with 0x and as decimal otherwise, so 16
                // and 0x10 write the same value.
                uint value = args[3].StartsWith("0x", StringComparison.OrdinalIgnoreCase)
                    ? Convert.ToUInt32(args[3], 16)
                    : uint.Parse(args[3], CultureInfo.InvariantCulture);
                int result = acpi.SetValue(device, value);
                Console.WriteLine(string.Format("DEVS 0x{0:X8} <- {1}: BIOS result {2}", device, value, result));
                return result == 1 ? 0 : 1;
            }
            return Usage();
        }
    }
}
