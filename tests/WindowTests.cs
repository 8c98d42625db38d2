using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace TufFanControl.Tests
{
    /// The real window on the stand-in, under the X display the test command provides.
    public class WindowTests : StandIn
    {
        private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;
        private const string TurboCpu = "35:25,45:35,55:45,65:55,70:65,75:75,80:90,90:100";
        private const string TurboGpu = "35:25,45:35,55:45,63:55,70:65,76:78,82:90,90:100";
        private const string Max = "30:100,40:100,50:100,60:100,70:100,80:100,90:100,100:100";
        private const string Cool = "30:25,40:30,50:40,60:50,70:65,75:75,80:85,90:100";

        public WindowTests()
        {
            foreach (string key in new[] { "custom_0", "custom_1", "custom_2", "apply_on_start", "enforce" })
                Settings.Set(key, null);
        }

        private static MainForm Open(bool tray = false)
        {
            var form = new MainForm(tray);
            form.Show();
            Pump(200);
            return form;
        }

        private static void Pump(int milliseconds)
        {
            DateTime until = DateTime.Now.AddMilliseconds(milliseconds);
            while (DateTime.Now < until)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        private static T Find<T>(Control root, Func<T, bool> match) where T : Control
        {
            foreach (Control c in root.Controls)
            {
                T found = c as T != null && match((T)c) ? (T)c : Find(c, match);
                if (found != null) return found;
            }
            return null;
        }

        private static Button Button(Form form, string text)
        {
            return Find<Button>(form, b => b.Text == text);
        }

        private static CheckBox Check(Form form, string start)
        {
            return Find<CheckBox>(form, c => c.Text.StartsWith(start));
        }

        private static CurveEditor Editor(Form form, Fan fan)
        {
            return Find<CurveEditor>(form, e => e.Title == (fan == Fan.Cpu ? "CPU fan curve" : "GPU fan curve"));
        }

        private static string Status(Form form)
        {
            return form.Controls.OfType<Panel>().Single().Controls[0].Text;
        }

        private static void Tray(MainForm form, string item)
        {
            var tray = (NotifyIcon)typeof(MainForm).GetField("_tray", Private).GetValue(form);
            tray.ContextMenuStrip.Items.Cast<ToolStripItem>().Single(i => i.Text == item).PerformClick();
        }

        private static void Exit(MainForm form)
        {
            Tray(form, "Exit");
            form.Dispose();
        }

        private static void Mouse(Control control, string handler, int x, int y)
        {
            typeof(Control).GetMethod(handler, Private).Invoke(control, new object[] { new MouseEventArgs(MouseButtons.Left, 1, x, y, 0) });
        }

        /// Puts a curve on the device behind the window's back, as a custom curve applied earlier would be.
        private static void WriteToDevice(string curve)
        {
            using (var acpi = new AsusAcpi())
            {
                var fc = new FanController(acpi);
                fc.WriteCurve(Fan.Cpu, FanCurve.Parse(curve));
                fc.WriteCurve(Fan.Gpu, FanCurve.Parse(curve));
            }
        }

        [Fact]
        public void StartsConnectedWithTilesAndEditors()
        {
            MainForm form = Open();
            Assert.True(form.Visible);
            Assert.Equal("TUF Fan Control", form.Text);
            Assert.NotNull(Find<Label>(form, l => l.Text == "Connected to ASUS ACPI"));
            Assert.Equal(4, form.Controls.OfType<StatTile>().Count());
            Assert.Equal(2, form.Controls.OfType<CurveEditor>().Count());
            Assert.Equal("Pick Silent, Balanced or Turbo to take control of the fans.", Status(form));
            Exit(form);
        }

        [Fact]
        public void TrayStartOpensFromTheMenuAndTheCloseBoxHidesIt()
        {
            MainForm form = Open(tray: true);
            Assert.False(form.Visible);
            Tray(form, "Open TUF Fan Control");
            Assert.True(form.Visible);
            form.Close();
            Assert.False(form.Visible);
            Assert.False(form.IsDisposed);
            Exit(form);
        }

        [Fact]
        public void WithoutTheDeviceTheControlsAreOff()
        {
            Environment.SetEnvironmentVariable("ATKACPI_ABSENT", "1");
            MainForm form = Open();
            Assert.NotNull(Find<Label>(form, l => l.Text == "ASUS ACPI unavailable"));
            Assert.StartsWith("Cannot open \\\\.\\ATKACPI: ", Status(form));
            Assert.False(Button(form, "Turbo").Enabled);
            Assert.False(Editor(form, Fan.Cpu).Enabled);
            Exit(form);
        }

        [Fact]
        public void TilesFollowTheDeviceEverySecond()
        {
            MainForm form = Open();
            Environment.SetEnvironmentVariable("ATKACPI_CPU_TEMP", "71");
            Environment.SetEnvironmentVariable("ATKACPI_GPU_TEMP", "0");
            Pump(1300);
            Func<string, string> tile = title => form.Controls.OfType<StatTile>().Single(t => t.Title == title).Text;
            Assert.Equal("71", tile("CPU TEMPERATURE"));
            Assert.Equal("off", tile("GPU TEMPERATURE"));
            // Balanced CPU curve at 71 C: 42 % of 5800 RPM, reported in hundreds.
            Assert.Equal(2400.ToString("N0"), tile("CPU FAN"));
            Exit(form);
        }

        [Fact]
        public void ModeButtonsAndTrayMenuSetTheMode()
        {
            MainForm form = Open();
            Button(form, "Turbo").PerformClick();
            Assert.Equal(1, DeviceMode());
            Assert.Equal("1", Settings.Get("mode", null));
            Assert.Equal(Theme.Cpu, Button(form, "Turbo").BackColor);
            Assert.Equal(TurboCpu, Editor(form, Fan.Cpu).Curve.Serialize());
            Assert.Equal(TurboGpu, Editor(form, Fan.Gpu).Curve.Serialize());
            Assert.Equal("Turbo mode set. Fans follow the BIOS curve for this mode.", Status(form));

            Tray(form, "Silent");
            Assert.Equal(2, DeviceMode());
            Assert.Equal(Theme.Cpu, Button(form, "Silent").BackColor);
            Exit(form);
        }

        [Fact]
        public void DraggingAPointMarksTheCurvesEdited()
        {
            MainForm form = Open();
            Button(form, "Turbo").PerformClick();
            CurveEditor editor = Editor(form, Fan.Cpu);
            // The grid spans 20..110 C and 0..100 % inside a 40 px left and 36 px top margin.
            float width = editor.Width - 54, height = editor.Height - 62;
            Func<int, int, System.Drawing.Point> at = (temp, duty) =>
                new System.Drawing.Point((int)(40 + (temp - 20) * width / 90), (int)(36 + height - duty * height / 100));
            System.Drawing.Point from = at(55, 45), to = at(58, 60);
            Mouse(editor, "OnMouseDown", from.X, from.Y);
            Mouse(editor, "OnMouseMove", to.X, to.Y);
            Mouse(editor, "OnMouseUp", to.X, to.Y);
            Assert.Equal(58, editor.Curve.Temps[2]);
            Assert.InRange(editor.Curve.Percents[2], 59, 61);
            Assert.NotNull(Button(form, "Apply curves •"));
            Assert.True(Check(form, "Use custom curves").Checked);
            Assert.Equal("edited · not applied yet", editor.Caption);
            Assert.Equal("Curve edited. Click Apply curves to send it to the BIOS.", Status(form));
            Exit(form);
        }

        [Fact]
        public void PresetsLoadAndApplyWritesBothCurvesAfterTheModeSettles()
        {
            MainForm form = Open();
            Button(form, "Turbo").PerformClick();
            Button(form, "Max").PerformClick();
            Assert.Equal(Max, Editor(form, Fan.Gpu).Curve.Serialize());
            Button(form, "BIOS").PerformClick();
            Assert.Equal(TurboGpu, Editor(form, Fan.Gpu).Curve.Serialize());
            Button(form, "Cool").PerformClick();
            Assert.Equal(Cool, Editor(form, Fan.Cpu).Curve.Serialize());

            Button(form, "Apply curves •").PerformClick();
            Assert.True(Settings.GetBool("custom_1", false));
            Assert.Equal(Cool, Settings.Get("cpu_1", null));
            Assert.Equal(TurboCpu, DeviceCurve(Fan.Cpu));
            Pump(3000);
            Assert.Equal(Cool, DeviceCurve(Fan.Cpu));
            Assert.Equal(Cool, DeviceCurve(Fan.Gpu));
            Assert.StartsWith("custom · applied ", Editor(form, Fan.Cpu).Caption);
            Assert.Equal("Custom curves applied to Turbo mode.", Status(form));
            Exit(form);
        }

        [Fact]
        public void ABadCurveIsRefusedInTheStatusLine()
        {
            MainForm form = Open();
            Button(form, "Turbo").PerformClick();
            Editor(form, Fan.Gpu).Curve = FanCurve.Parse("15:10,50:20,60:30,70:45,75:55,80:70,85:85,90:100");
            Button(form, "Apply curves").PerformClick();
            Assert.Contains("outside 20..110", Status(form));
            Assert.False(Settings.GetBool("custom_1", false));
            Exit(form);
        }

        [Fact]
        public void RevertAndUntickingCustomWriteTheFactoryCurvesBack()
        {
            Settings.Set("cpu_1", Max);
            Settings.Set("gpu_1", Max);
            MainForm form = Open();
            foreach (Action revert in new Action[] { () => Button(form, "Revert to BIOS").PerformClick(), () => Check(form, "Use custom curves").Checked = false })
            {
                Settings.Set("custom_1", true);
                Button(form, "Turbo").PerformClick();
                WriteToDevice(Max);
                revert();
                Assert.Equal(TurboCpu, DeviceCurve(Fan.Cpu));
                Assert.Equal(TurboGpu, DeviceCurve(Fan.Gpu));
                Assert.False(Settings.GetBool("custom_1", true));
                Assert.Equal("BIOS default curves restored for Turbo mode.", Status(form));
            }
            Exit(form);
        }

        [Fact]
        public void ApplyOnStartRestoresTheSavedModeAndCurves()
        {
            Settings.Set("mode", 1);
            Settings.Set("custom_1", true);
            Settings.Set("cpu_1", Cool);
            Settings.Set("gpu_1", Max);
            MainForm form = Open();
            Pump(3000);
            Assert.Equal(1, DeviceMode());
            Assert.Equal(Cool, DeviceCurve(Fan.Cpu));
            Assert.Equal(Max, DeviceCurve(Fan.Gpu));
            Assert.Equal("Custom curves applied to Turbo mode (restored from your saved settings).", Status(form));
            Exit(form);
        }

        [Fact]
        public void KeepAppliedPutsTheModeBackEveryThirtySecondsAndAfterPowerEvents()
        {
            MainForm form = Open();
            Button(form, "Balanced").PerformClick();
            Check(form, "Keep them applied").Checked = true;
            Assert.True(Settings.GetBool("enforce", false));
            MethodInfo tick = typeof(MainForm).GetMethod("OnEnforce", Private);
            using (var acpi = new AsusAcpi())
            {
                var fc = new FanController(acpi);
                fc.SetModeRaw(1);
                tick.Invoke(form, new object[] { null, EventArgs.Empty });
                tick.Invoke(form, new object[] { null, EventArgs.Empty });
                Assert.Equal(1, DeviceMode());
                tick.Invoke(form, new object[] { null, EventArgs.Empty });
                Assert.Equal(0, DeviceMode());

                fc.SetModeRaw(2);
                typeof(MainForm).GetMethod("OnPowerModeChanged", Private).Invoke(form, new object[] { null, new PowerModeChangedEventArgs(PowerModes.Resume) });
                Pump(6500);
                Assert.Equal(0, DeviceMode());
                Assert.StartsWith("Re-applied Balanced after a sleep or power change at ", Status(form));
            }
            Exit(form);
        }

        /// Mono keeps HKCU in ~/.mono/registry; the test leaves the Run key without the value, as it finds it.
        [Fact]
        public void StartWithWindowsWritesTheRunKey()
        {
            const string run = @"Software\Microsoft\Windows\CurrentVersion\Run";
            MainForm form = Open();
            Check(form, "Start with Windows").Checked = true;
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(run))
                Assert.Equal("\"" + Application.ExecutablePath + "\" --tray", key.GetValue("TufFanControl"));
            Exit(form);

            form = Open();
            Assert.True(Check(form, "Start with Windows").Checked);
            Check(form, "Start with Windows").Checked = false;
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(run))
                Assert.Null(key.GetValue("TufFanControl"));
            Assert.Equal("Removed from Windows startup.", Status(form));
            Exit(form);
        }
    }
}
