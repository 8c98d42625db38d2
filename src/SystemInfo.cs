/*
 * Reads machine details from the registry and the process list without touching the ACPI device;
 * each method turns any exception into an empty or false result.
 */
using System;
using System.Diagnostics;
using Microsoft.Win32;

namespace TufFanControl
{
    /// Read only machine facts shown in the UI. Nothing here opens ACPI.
    public static class SystemInfo
    {
        /// "Laptop model ... BIOS version" for the footer, or "" if unknown.
        public static string Describe()
        {
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\BIOS"))
                {
                    if (key == null) return "";
                    string model = Convert.ToString(key.GetValue("SystemProductName", "")).Trim();
                    string bios = Convert.ToString(key.GetValue("BIOSVersion", "")).Trim();
                    // Joins the model and BIOS version: with both present the result is "<model>
                    // ·  BIOS <version>", with no model just "BIOS <version>", and with no version
                    // just the model.
                    string line = model;
                    if (bios.Length > 0)
                        line += (line.Length > 0 ? "  ·  " : "") + "BIOS " + bios;
                    return line;
                }
            }
            catch
            {
                return "";
            }
        }

        public static bool ArmouryCrateRunning()
        {
            try
            {
                // True when a process with either of two fixed names is running.
                return Process.GetProcessesByName("ArmouryCrate.Service").Length > 0
                    || Process.GetProcessesByName("ArmouryCrateControlInterface").Length > 0;
            }
            catch
            {
                return false;
            }
        }
    }
}
