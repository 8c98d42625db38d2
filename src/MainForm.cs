/*
 * Runs the main window and tray icon of a fan-control tool that talks to the BIOS through an
 * AsusAcpi handle wrapped by a FanController. The user picks a performance mode (2 Silent, 0
 * Balanced, 1 Turbo), edits per-mode CPU and GPU curves in two CurveEditors, and applies them.
 * Applied curves are stored in Settings under "custom_N", "cpu_N" and "gpu_N" and written to the
 * BIOS by a delayed timer after the mode is set. Four WinForms timers drive live readings,
 * periodic re-apply, re-apply after power events and that delayed write. All of these run on the
 * UI thread, and power events are marshalled onto it. Closing or minimising hides the window to
 * the tray, and only the tray's Exit item shuts everything down.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Win32;

namespace TufFanControl
{
    public sealed class MainForm : Form
    {
        /// <summary>
        /// Also used as the tray tooltip until the first poll replaces it with live readings.
        /// </summary>
        const string AppTitle = "TUF Fan Control";
        /// <summary>
        /// Registry path under HKCU whose values Windows runs at logon; RunValueName is the value
        /// this app adds or removes there.
        /// </summary>
        const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
        const string RunValueName = "TufFanControl";

        readonly AsusAcpi _acpi = new AsusAcpi();
        /// <summary>
        /// Built in the constructor from _acpi, so every BIOS call below shares the one ACPI
        /// handle.
        /// </summary>
        readonly FanController _fc;
        /// <summary>
        /// _poll refreshes readings every second, _enforce ticks every 10 s, _resume delays
        /// re-apply after power events, and _applyLater delays curve writes; intervals are set in
        /// InitState.
        /// </summary>
        readonly System.Windows.Forms.Timer _poll = new System.Windows.Forms.Timer();
        readonly System.Windows.Forms.Timer _enforce = new System.Windows.Forms.Timer();
        readonly System.Windows.Forms.Timer _resume = new System.Windows.Forms.Timer();
        readonly System.Windows.Forms.Timer _applyLater = new System.Windows.Forms.Timer();
        readonly NotifyIcon _tray = new NotifyIcon();
        readonly ToolTip _tips = new ToolTip();

        // UI
        Label _lConn, _lModeInfo, _lStatus;
        StatTile _tCpuTemp, _tGpuTemp, _tCpuFan, _tGpuFan;
        Button _bSilent, _bBalanced, _bTurbo, _bApply, _bRevert;
        CurveEditor _edCpu, _edGpu;
        CheckBox _cbCustom, _cbApplyOnStart, _cbEnforce, _cbStartup;

        /// <summary>
        /// Mode last set by this app in this session: 0, 1 or 2, or -1 when none has been chosen
        /// yet, which disables editing and applying.
        /// </summary>
        int _selectedMode = -1;
        /// <summary>
        /// Time of the last successful or attempted mode set, shown in the mode info text.
        /// </summary>
        DateTime _modeSetAt = DateTime.MinValue;
        /// <summary>
        /// Counts enforce ticks while enforcement is on, so every third 10 s tick triggers a
        /// re-apply.
        /// </summary>
        int _enforceTicks;
        /// <summary>
        /// Highest RPM seen since start; never reset, shown as "peak" on the fan tiles.
        /// </summary>
        int _peakCpuRpm, _peakGpuRpm;
        /// <summary>
        /// _dirty is true while the editors hold curves that have not been saved by ApplyCurves;
        /// _trayTipShown limits the tray balloon to once per run.
        /// </summary>
        bool _dirty, _trayTipShown;
        /// <summary>
        /// Set only by ExitApp so OnFormClosing lets the close go ahead instead of hiding to the
        /// tray.
        /// </summary>
        bool _exiting;
        /// <summary>
        /// False when started with the tray flag, which keeps SetVisibleCore from showing the form
        /// until ShowFromTray sets it.
        /// </summary>
        bool _allowVisible;
        /// <summary>
        /// Raised around programmatic checkbox changes so their CheckedChanged handlers do not save
        /// settings, toggle custom mode or edit the registry.
        /// </summary>
        bool _suppressEvents;
        /// <summary>
        /// Status text shown by OnApplyLater when the delayed write succeeds, set by
        /// ScheduleCurveWrite.
        /// </summary>
        string _pendingStatus = "";

        public MainForm(bool startInTray)
        {
            // The order matters: _fc wraps _acpi, BuildUi sets the form Icon that BuildTray
            // reuses, and InitState needs the controls and tray to exist.
            _allowVisible = !startInTray;
            _fc = new FanController(_acpi);
            BuildUi();
            BuildTray();
            InitState();
        }

        protected override void SetVisibleCore(bool value)
        {
            // Application.Run would otherwise show the form at startup; ANDing with _allowVisible
            // keeps it hidden in tray mode while still allowing Hide calls.
            base.SetVisibleCore(_allowVisible && value);
        }

        // ------------------------------------------------------------------ UI construction
        void BuildUi()
        {
            SuspendLayout();
            Text = AppTitle;
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96, 96);
            ClientSize = new Size(960, 648);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Theme.Bg;
            ForeColor = Theme.Text;
            Font = new Font("Segoe UI", 9f);
            // The icon lookup can throw; on failure the form keeps its default icon and the tray
            // falls back to SystemIcons.Application.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            AddLabel(AppTitle, 20, 14, new Font("Segoe UI Semibold", 15f), Theme.Text);
            AddLabel(SystemInfo.Describe(), 22, 44, new Font("Segoe UI", 8.5f), Theme.Muted);
            _lConn = AddLabel("", 520, 20, Font, Theme.Muted);
            _lConn.AutoSize = false;
            _lConn.Size = new Size(420, 24);
            _lConn.TextAlign = ContentAlignment.MiddleRight;

            _tCpuTemp = AddTile("CPU TEMPERATURE", Theme.Cpu, 20, 72);
            _tGpuTemp = AddTile("GPU TEMPERATURE", Theme.Gpu, 254, 72);
            _tCpuFan = AddTile("CPU FAN", Theme.Cpu, 488, 72);
            _tGpuFan = AddTile("GPU FAN", Theme.Gpu, 722, 72);

            AddLabel("PERFORMANCE MODE", 20, 184, new Font("Segoe UI Semibold", 7.5f), Theme.Muted);
            _bSilent = AddButton("Silent", 20, 202, 118, 34);
            _bBalanced = AddButton("Balanced", 146, 202, 118, 34);
            _bTurbo = AddButton("Turbo", 272, 202, 118, 34);
            // The numbers passed here are the BIOS mode codes: Silent is 2, Balanced 0 and Turbo
            // 1, matching the tray menu and UpdateModeButtons.
            _bSilent.Click += delegate { SelectMode(2, ""); };
            _bBalanced.Click += delegate { SelectMode(0, ""); };
            _bTurbo.Click += delegate { SelectMode(1, ""); };
            _tips.SetToolTip(_bSilent, "BIOS Silent profile: fans stay nearly off until the CPU gets hot");
            _tips.SetToolTip(_bBalanced, "BIOS Balanced profile (called Performance in Armoury Crate)");
            _tips.SetToolTip(_bTurbo, "BIOS Turbo profile: fans start early and ramp hardest");

            _lModeInfo = AddLabel("", 404, 198, new Font("Segoe UI", 8.5f), Theme.Muted);
            _lModeInfo.AutoSize = false;
            _lModeInfo.Size = new Size(536, 42);
            _lModeInfo.TextAlign = ContentAlignment.MiddleLeft;

            // Both editors raise CurveChanged on user edits, which routes to OnCurveEdited to mark
            // the curves unsaved and tick the custom box.
            _edCpu = new CurveEditor();
            _edCpu.Title = "CPU fan curve";
            _edCpu.Accent = Theme.Cpu;
            _edCpu.Location = new Point(20, 250);
            _edCpu.Size = new Size(455, 262);
            _edGpu = new CurveEditor();
            _edGpu.Title = "GPU fan curve";
            _edGpu.Accent = Theme.Gpu;
            _edGpu.Location = new Point(485, 250);
            _edGpu.Size = new Size(455, 262);
            _edCpu.CurveChanged += OnCurveEdited;
            _edGpu.CurveChanged += OnCurveEdited;
            Controls.Add(_edCpu);
            Controls.Add(_edGpu);

            // Its CheckedChanged handler is attached only in InitState, after the ACPI check, so
            // it has no effect when the driver is missing.
            _cbCustom = AddCheck("Use custom curves for this mode", 20, 530);

            AddLabel("PRESETS", 300, 533, new Font("Segoe UI Semibold", 7.5f), Theme.Muted);
            Button bFactory = AddButton("BIOS", 358, 524, 62, 30);
            Button bQuiet = AddButton("Quiet", 426, 524, 62, 30);
            Button bCooling = AddButton("Cool", 494, 524, 62, 30);
            Button bMax = AddButton("Max", 562, 524, 62, 30);
            // BIOS loads the factory curves of the selected mode; the others load named presets.
            // All of them only fill the editors and mark them edited, leaving the BIOS untouched
            // until Apply.
            bFactory.Click += delegate { LoadBiosIntoEditors(); };
            bQuiet.Click += delegate { LoadPreset("Quiet"); };
            bCooling.Click += delegate { LoadPreset("Cool"); };
            bMax.Click += delegate { LoadPreset("Max"); };
            _tips.SetToolTip(bFactory, "Load the factory curves of this mode");
            _tips.SetToolTip(bQuiet, "Fans off when cool, gentle ramp, 65 % at 95 C");
            _tips.SetToolTip(bCooling, "Fans always spinning, 100 % at 90 C");
            _tips.SetToolTip(bMax, "Full speed all the time");

            _bApply = AddButton("Apply curves", 700, 522, 118, 34);
            StyleAccent(_bApply);
            _bApply.Click += delegate { ApplyCurves(); };
            _bRevert = AddButton("Revert to BIOS", 826, 522, 114, 34);
            _bRevert.Click += delegate { RevertToBios(); };
            _tips.SetToolTip(_bApply, "Send the curves shown above to the BIOS for the active mode");
            _tips.SetToolTip(_bRevert, "Forget the custom curves and go back to the factory curves of this mode");

            // The persisted values are loaded and their handlers attached in InitState, not here.
            _cbApplyOnStart = AddCheck("Apply my mode and curves when the app starts", 20, 568);
            _cbEnforce = AddCheck("Keep them applied (after sleep, power changes, every 30 s)", 330, 568);
            _cbStartup = AddCheck("Start with Windows (tray)", 712, 568);
            _tips.SetToolTip(_cbEnforce, "Armoury Crate re-applies its own profile after sleep and when the charger is plugged or unplugged. This puts yours back.");

            // The status label sits inside a panel rather than directly on the form, so the
            // disable loop in InitState leaves it untouched.
            Panel statusBar = new Panel();
            statusBar.Location = new Point(0, 608);
            statusBar.Size = new Size(960, 40);
            statusBar.BackColor = Theme.Panel;
            _lStatus = new Label();
            _lStatus.AutoSize = false;
            _lStatus.Location = new Point(20, 0);
            _lStatus.Size = new Size(920, 40);
            _lStatus.TextAlign = ContentAlignment.MiddleLeft;
            _lStatus.ForeColor = Theme.Muted;
            _lStatus.BackColor = Theme.Panel;
            statusBar.Controls.Add(_lStatus);
            Controls.Add(statusBar);

            ResumeLayout(false);
            PerformLayout();
        }

        /// <summary>
        /// Adds a label directly to the form at absolute coordinates; the four Add helpers share
        /// this pattern and return the control for later wiring.
        /// </summary>
        Label AddLabel(string text, int x, int y, Font f, Color c)
        {
            Label l = new Label();
            l.AutoSize = true;
            l.Text = text;
            l.Font = f;
            l.ForeColor = c;
            l.BackColor = Color.Transparent;
            l.Location = new Point(x, y);
            Controls.Add(l);
            return l;
        }

        StatTile AddTile(string title, Color accent, int x, int y)
        {
            StatTile t = new StatTile();
            t.Title = title;
            t.Accent = accent;
            t.Location = new Point(x, y);
            t.Size = new Size(220, 92);
            Controls.Add(t);
            return t;
        }

        Button AddButton(string text, int x, int y, int w, int h)
        {
            Button b = new Button();
            b.Text = text;
            b.Location = new Point(x, y);
            b.Size = new Size(w, h);
            b.FlatStyle = FlatStyle.Flat;
            b.FlatAppearance.BorderColor = Theme.Border;
            b.FlatAppearance.MouseOverBackColor = Theme.PanelHi;
            b.FlatAppearance.MouseDownBackColor = Theme.Border;
            b.BackColor = Theme.Panel;
            b.ForeColor = Theme.Text;
            b.Cursor = Cursors.Hand;
            b.UseVisualStyleBackColor = false;
            Controls.Add(b);
            return b;
        }

        CheckBox AddCheck(string text, int x, int y)
        {
            CheckBox c = new CheckBox();
            c.AutoSize = true;
            c.Text = text;
            c.Location = new Point(x, y);
            c.ForeColor = Theme.Text;
            c.BackColor = Color.Transparent;
            c.Cursor = Cursors.Hand;
            Controls.Add(c);
            return c;
        }

        static void StyleAccent(Button b)
        {
            b.BackColor = Theme.Cpu;
            b.ForeColor = Theme.OnAccent;
            b.FlatAppearance.BorderColor = Theme.Cpu;
            // Hover and press shades are fixed orange tones rather than Theme colours.
            b.FlatAppearance.MouseOverBackColor = Color.FromArgb(255, 190, 95);
            b.FlatAppearance.MouseDownBackColor = Color.FromArgb(230, 150, 50);
            b.Font = new Font("Segoe UI Semibold", 9f);
        }

        /// <summary>
        /// Highlights the active mode button; hover on an active button keeps the accent colour so
        /// it does not look unselected.
        /// </summary>
        static void StyleModeButton(Button b, bool on)
        {
            b.BackColor = on ? Theme.Cpu : Theme.Panel;
            b.ForeColor = on ? Theme.OnAccent : Theme.Text;
            b.FlatAppearance.BorderColor = on ? Theme.Cpu : Theme.Border;
            b.FlatAppearance.MouseOverBackColor = on ? Theme.Cpu : Theme.PanelHi;
            b.Font = new Font("Segoe UI", 9f, on ? FontStyle.Bold : FontStyle.Regular);
        }

        void UpdateModeButtons()
        {
            StyleModeButton(_bSilent, _selectedMode == 2);
            StyleModeButton(_bBalanced, _selectedMode == 0);
            StyleModeButton(_bTurbo, _selectedMode == 1);
            // The BIOS cannot be queried for the mode, so the text reflects only what this app
            // last set; otherwise it falls back to the last saved "mode" as a hint.
            if (_selectedMode >= 0)
            {
                _lModeInfo.Text = FanController.ModeName(_selectedMode) + " — set by this app at " +
                    _modeSetAt.ToString("HH:mm:ss") +
                    ". The BIOS cannot report the active mode, so a change made by Armoury Crate or Fn+F5 is not shown here.";
            }
            else
            {
                int last = Settings.GetInt("mode", -1);
                _lModeInfo.Text = "Unknown — the BIOS does not report which mode is active" +
                    (FanController.IsKnownMode(last) ? " (you last chose " + FanController.ModeName(last) + ")" : "") +
                    ". Pick one to take control.";
            }
        }

        /// <summary>
        /// Apply and the editors need a mode; Revert is enabled only when there is something to
        /// revert, either a saved custom curve (box ticked) or unsaved edits.
        /// </summary>
        void UpdateActionButtons()
        {
            bool have = _selectedMode >= 0;
            _bApply.Enabled = have;
            _bApply.Text = _dirty ? "Apply curves •" : "Apply curves";
            _bRevert.Enabled = have && (_cbCustom.Checked || _dirty);
            _edCpu.Enabled = have;
            _edGpu.Enabled = have;
        }

        void BuildTray()
        {
            ContextMenuStrip menu = new ContextMenuStrip();
            menu.Items.Add("Open TUF Fan Control", null, delegate { ShowFromTray(); });
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("Silent", null, delegate { SelectMode(2, ""); });
            menu.Items.Add("Balanced", null, delegate { SelectMode(0, ""); });
            menu.Items.Add("Turbo", null, delegate { SelectMode(1, ""); });
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("Exit", null, delegate { ExitApp(); });
            _tray.ContextMenuStrip = menu;
            // Reuses the form icon set in BuildUi when the extraction worked.
            _tray.Icon = (Icon != null) ? Icon : SystemIcons.Application;
            _tray.Text = AppTitle;
            _tray.Visible = true;
            _tray.DoubleClick += delegate { ShowFromTray(); };
        }

        // ------------------------------------------------------------------ startup
        void InitState()
        {
            // Without the driver handle, every top-level button, checkbox and editor is disabled
            // and the method returns before timers or power events are wired, so nothing polls or
            // writes.
            if (!_acpi.IsOpen)
            {
                _lConn.Text = "ASUS ACPI unavailable";
                _lConn.ForeColor = Theme.Red;
                SetStatus("Cannot open \\\\.\\ATKACPI: " + _acpi.OpenError + ". The ASUS System Control Interface driver must be installed.", Theme.Red);
                foreach (Control c in Controls)
                {
                    if (c is Button || c is CheckBox || c is CurveEditor) c.Enabled = false;
                }
                return;
            }

            bool acRunning = SystemInfo.ArmouryCrateRunning();
            _lConn.Text = acRunning ? "Connected to ASUS ACPI  ·  Armoury Crate is running" : "Connected to ASUS ACPI";
            _lConn.ForeColor = acRunning ? Theme.Cpu : Theme.Green;
            _tips.SetToolTip(_lConn, acRunning
                ? "Armoury Crate re-applies its own profile after sleep, charger changes and at logon. Turn on 'Keep them applied' to win that fight."
                : "");

            // The checkbox handlers are attached after these assignments, and the flag also covers
            // any handler added earlier.
            _suppressEvents = true;
            _cbApplyOnStart.Checked = Settings.GetBool("apply_on_start", true);
            _cbEnforce.Checked = Settings.GetBool("enforce", false);
            // Read from the registry Run key rather than from Settings, so the box reflects what
            // Windows will actually do.
            _cbStartup.Checked = IsStartupEnabled();
            _suppressEvents = false;
            _cbCustom.CheckedChanged += OnCustomToggled;
            _cbApplyOnStart.CheckedChanged += delegate { if (!_suppressEvents) Settings.Set("apply_on_start", _cbApplyOnStart.Checked); };
            _cbEnforce.CheckedChanged += delegate { if (!_suppressEvents) Settings.Set("enforce", _cbEnforce.Checked); };
            _cbStartup.CheckedChanged += delegate { if (!_suppressEvents) SetStartup(_cbStartup.Checked); };

            _poll.Interval = 1000;
            _poll.Tick += OnPoll;
            // Fires every 10 s, and OnEnforce acts on every third tick, giving the 30 s re-apply
            // named in the checkbox text.
            _enforce.Interval = 10000;
            _enforce.Tick += OnEnforce;
            _resume.Interval = 6000;
            _resume.Tick += OnResumeTimer;
            // Each ScheduleCurveWrite restarts this 2.5 s timer, so several requests within that
            // window lead to a single write.
            _applyLater.Interval = 2500;
            _applyLater.Tick += OnApplyLater;

            int saved = Settings.GetInt("mode", -1);
            // A saved mode is re-sent to the BIOS only when "apply on start" is on; otherwise the
            // app starts with no mode selected and placeholder curves.
            if (FanController.IsKnownMode(saved) && _cbApplyOnStart.Checked)
            {
                SelectMode(saved, " (restored from your saved settings)");
            }
            else
            {
                UpdateModeButtons();
                LoadCurvesForMode(-1);
                SetStatus("Pick Silent, Balanced or Turbo to take control of the fans.", Theme.Muted);
            }

            _poll.Start();
            _enforce.Start();
            SystemEvents.PowerModeChanged += OnPowerModeChanged;
            // Fills the tiles immediately instead of waiting one second for the first poll tick.
            OnPoll(null, EventArgs.Empty);
            Log.Write("started" + (acRunning ? " (Armoury Crate running)" : ""));
        }

        // ------------------------------------------------------------------ curves

        FanCurve FactoryCurve(Fan fan, int mode)
        {
            // When the BIOS stored curve cannot be read (null), the Quiet preset is shown in its
            // place.
            return _fc.ReadStoredCurve(fan, mode) ?? FanCurve.Preset("Quiet", fan);
        }

        // Show either the saved custom curve or whatever the BIOS currently holds for this mode.
        void LoadCurvesForMode(int mode)
        {
            // Assigning curves and the custom box here must not count as user edits, hence the
            // suppression and the reset of _dirty below.
            _suppressEvents = true;
            if (mode < 0)
            {
                _cbCustom.Checked = false;
                _cbCustom.Enabled = false;
                _edCpu.Curve = FanCurve.Preset("Quiet", Fan.Cpu);
                _edGpu.Curve = FanCurve.Preset("Quiet", Fan.Gpu);
                _edCpu.Caption = _edGpu.Caption = "pick a mode first";
            }
            else
            {
                _cbCustom.Enabled = true;
                bool custom = Settings.GetBool("custom_" + mode, false);
                _cbCustom.Checked = custom;
                // A mode marked custom whose saved text fails to parse (null) still falls back to
                // the BIOS curve in the ?? below.
                FanCurve cpu = custom ? FanCurve.Parse(Settings.Get("cpu_" + mode, null)) : null;
                FanCurve gpu = custom ? FanCurve.Parse(Settings.Get("gpu_" + mode, null)) : null;
                _edCpu.Curve = cpu ?? FactoryCurve(Fan.Cpu, mode);
                _edGpu.Curve = gpu ?? FactoryCurve(Fan.Gpu, mode);
                _edCpu.Caption = _edGpu.Caption = custom ? "custom · saved" : "BIOS default · drag points to customise";
            }
            _dirty = false;
            _suppressEvents = false;
            UpdateActionButtons();
        }

        // ------------------------------------------------------------------ actions

        // Select a mode: set it, show its curves, and if custom curves are enabled for that mode
        // push them to the BIOS after a short delay (see OnApplyLater).
        void SelectMode(int mode, string reason)
        {
            if (!_acpi.IsOpen) return;
            // Cancels a pending write so curves queued for a previous mode are not written after
            // the switch.
            _applyLater.Stop();
            int result = _fc.SetModeRaw(mode);
            // The mode is recorded, saved and shown even when the BIOS does not answer 1, so a
            // rejected request still leaves it selected.
            _selectedMode = mode;
            _modeSetAt = DateTime.Now;
            Settings.Set("mode", mode);
            Log.Write("set mode " + mode + " (" + FanController.ModeName(mode) + ") -> BIOS result " + result);
            UpdateModeButtons();
            LoadCurvesForMode(mode);

            if (result != 1)
            {
                SetStatus("The BIOS answered " + result + " when asked for " + FanController.ModeName(mode) + " mode (1 means accepted).", Theme.Red);
                return;
            }

            // Curves are sent only when this mode was marked custom by an earlier Apply; the mode
            // set must succeed first.
            if (Settings.GetBool("custom_" + mode, false))
            {
                ScheduleCurveWrite("Custom curves applied to " + FanController.ModeName(mode) + " mode" + reason);
            }
            else
            {
                SetStatus(FanController.ModeName(mode) + " mode set" + reason + ". Fans follow the BIOS curve for this mode.", Theme.Green);
            }
        }

        void ScheduleCurveWrite(string doneMessage)
        {
            // Kept for OnApplyLater, which shows it only if both writes return 1.
            _pendingStatus = doneMessage;
            _edCpu.Caption = _edGpu.Caption = "custom · applying…";
            SetStatus("Applying curves to " + FanController.ModeName(_selectedMode) + " mode…", Theme.Muted);
            _applyLater.Stop();
            _applyLater.Start();
        }

        /// <summary>
        /// Writes the saved curves from Settings, not the editor contents, so unapplied edits are
        /// never sent. Both fans are written even if the CPU write fails, and each caption shows
        /// its own result.
        /// </summary>
        void OnApplyLater(object sender, EventArgs e)
        {
            _applyLater.Stop();
            // Conditions are checked again at fire time because the mode, the custom flag or the
            // ACPI handle may have changed during the delay.
            if (_selectedMode < 0 || !_acpi.IsOpen) return;
            if (!Settings.GetBool("custom_" + _selectedMode, false)) return;
            FanCurve cpu = FanCurve.Parse(Settings.Get("cpu_" + _selectedMode, null));
            FanCurve gpu = FanCurve.Parse(Settings.Get("gpu_" + _selectedMode, null));
            if (cpu == null || gpu == null) return;
            int rCpu = _fc.WriteCurve(Fan.Cpu, cpu);
            int rGpu = _fc.WriteCurve(Fan.Gpu, gpu);
            bool ok = rCpu == 1 && rGpu == 1;
            Log.Write("wrote curves for mode " + _selectedMode + ": cpu " + cpu.Serialize() + " -> " + rCpu +
                      "; gpu " + gpu.Serialize() + " -> " + rGpu);

            string when = DateTime.Now.ToString("HH:mm:ss");
            _edCpu.Caption = (rCpu == 1 ? "custom · applied " : "custom · BIOS answered " + rCpu + " · ") + when;
            _edGpu.Caption = (rGpu == 1 ? "custom · applied " : "custom · BIOS answered " + rGpu + " · ") + when;
            if (ok)
            {
                SetStatus(_pendingStatus + ".", Theme.Green);
            }
            else
            {
                SetStatus("The BIOS answered cpu=" + rCpu + ", gpu=" + rGpu + " (1 means accepted). The curve may have been rejected.", Theme.Red);
            }
        }

        /// <summary>
        /// Also called directly by LoadPreset and LoadBiosIntoEditors. Ticking the custom box under
        /// suppression keeps OnCustomToggled from running, and nothing is saved or sent here.
        /// </summary>
        void OnCurveEdited(object sender, EventArgs e)
        {
            if (_selectedMode < 0) return;
            _dirty = true;
            if (!_cbCustom.Checked)
            {
                _suppressEvents = true;
                _cbCustom.Checked = true;
                _suppressEvents = false;
            }
            _edCpu.Caption = _edGpu.Caption = "edited · not applied yet";
            UpdateActionButtons();
            SetStatus("Curve edited. Click Apply curves to send it to the BIOS.", Theme.Muted);
        }

        /// <summary>
        /// Ticking only marks the editors unsaved and waits for Apply; unticking reverts
        /// immediately, dropping the saved custom curves for this mode from use.
        /// </summary>
        void OnCustomToggled(object sender, EventArgs e)
        {
            if (_suppressEvents || _selectedMode < 0) return;
            if (_cbCustom.Checked)
            {
                _dirty = true;
                _edCpu.Caption = _edGpu.Caption = "custom · not applied yet";
                UpdateActionButtons();
                SetStatus("Shape the curves, then click Apply curves.", Theme.Muted);
            }
            else
            {
                RevertToBios();
            }
        }

        void LoadPreset(string name)
        {
            if (_selectedMode < 0) return;
            _edCpu.Curve = FanCurve.Preset(name, Fan.Cpu);
            _edGpu.Curve = FanCurve.Preset(name, Fan.Gpu);
            OnCurveEdited(null, EventArgs.Empty);
        }

        void LoadBiosIntoEditors()
        {
            if (_selectedMode < 0) return;
            _edCpu.Curve = FactoryCurve(Fan.Cpu, _selectedMode);
            _edGpu.Curve = FactoryCurve(Fan.Gpu, _selectedMode);
            OnCurveEdited(null, EventArgs.Empty);
        }

        void ApplyCurves()
        {
            if (_selectedMode < 0)
            {
                SetStatus("Pick Silent, Balanced or Turbo first.", Theme.Red);
                return;
            }
            // Works on copies so the editors stay unchanged if validation fails; ?? reports the
            // CPU error first and the GPU error only when the CPU curve passes.
            FanCurve cpu = _edCpu.Curve.Clone();
            FanCurve gpu = _edGpu.Curve.Clone();
            cpu.Normalize();
            gpu.Normalize();
            string bad = cpu.Validate() ?? gpu.Validate();
            if (bad != null)
            {
                SetStatus(bad, Theme.Red);
                return;
            }
            // Saved before the BIOS calls because the delayed write in OnApplyLater reads the
            // curves back from Settings.
            Settings.Set("cpu_" + _selectedMode, cpu.Serialize());
            Settings.Set("gpu_" + _selectedMode, gpu.Serialize());
            Settings.Set("custom_" + _selectedMode, true);
            _edCpu.Curve = cpu;
            _edGpu.Curve = gpu;
            _dirty = false;
            // The saved custom state is shown without firing OnCustomToggled.
            _suppressEvents = true;
            _cbCustom.Checked = true;
            _suppressEvents = false;
            UpdateActionButtons();

            // Re-enter the mode, then write the curves after a short delay.
            int result = _fc.SetModeRaw(_selectedMode);
            if (result != 1)
            {
                SetStatus("The BIOS answered " + result + " when asked for " + FanController.ModeName(_selectedMode) + " mode (1 means accepted).", Theme.Red);
                return;
            }
            _modeSetAt = DateTime.Now;
            UpdateModeButtons();
            ScheduleCurveWrite("Custom curves applied to " + FanController.ModeName(_selectedMode) + " mode");
        }

        /// <summary>
        /// Clears the custom flag first so any later OnApplyLater returns without writing. If both
        /// stored factory curves can be read, the mode is set and they are written back directly;
        /// otherwise the mode is left and re-entered.
        /// </summary>
        void RevertToBios()
        {
            if (_selectedMode < 0) return;
            int mode = _selectedMode;
            _applyLater.Stop();
            Settings.Set("custom_" + mode, false);
            FanCurve cpu = _fc.ReadStoredCurve(Fan.Cpu, mode);
            FanCurve gpu = _fc.ReadStoredCurve(Fan.Gpu, mode);
            if (cpu != null && gpu != null)
            {
                _fc.SetModeRaw(mode);
                int rC = _fc.WriteCurve(Fan.Cpu, cpu);
                int rG = _fc.WriteCurve(Fan.Gpu, gpu);
                Log.Write("reverted to factory curves for mode " + mode + " -> " + rC + "/" + rG);
            }
            else
            {
                // Leave the mode through another one and re-enter it.
                int other = (mode == 0) ? 2 : 0;
                _fc.SetModeRaw(other);
                System.Threading.Thread.Sleep(2000);
                _fc.SetModeRaw(mode);
                Log.Write("reverted to factory curves for mode " + mode + " by bouncing through mode " + other);
            }
            _modeSetAt = DateTime.Now;
            UpdateModeButtons();
            LoadCurvesForMode(mode);
            SetStatus("BIOS default curves restored for " + FanController.ModeName(mode) + " mode.", Theme.Text);
        }

        /// <summary>
        /// Shared by the periodic enforce tick and the post-resume timer: re-sends the selected
        /// mode and, if it is custom, queues the curve write through ScheduleCurveWrite.
        /// </summary>
        void ReapplyAll(string why)
        {
            if (_selectedMode < 0 || !_acpi.IsOpen) return;
            int r = _fc.SetModeRaw(_selectedMode);
            _modeSetAt = DateTime.Now;
            Log.Write("re-applied mode " + _selectedMode + " " + why + " -> " + r);
            UpdateModeButtons();
            if (r != 1)
            {
                SetStatus("The BIOS answered " + r + " when asked for " + FanController.ModeName(_selectedMode) + " mode (1 means accepted).", Theme.Red);
                return;
            }
            string msg = "Re-applied " + FanController.ModeName(_selectedMode) + " " + why + " at " + DateTime.Now.ToString("HH:mm:ss");
            if (Settings.GetBool("custom_" + _selectedMode, false))
            {
                ScheduleCurveWrite(msg);
            }
            else
            {
                SetStatus(msg + ".", Theme.Muted);
            }
        }

        // ------------------------------------------------------------------ live readings

        void OnPoll(object sender, EventArgs e)
        {
            if (!_acpi.IsOpen) return;
            // Negative readings are treated as unavailable; for the GPU a temperature of 0 or
            // lower is shown as "off", since the discrete GPU may be powered down.
            int cpuT = _fc.GetTemp(Fan.Cpu);
            int gpuT = _fc.GetTemp(Fan.Gpu);
            int cpuRpm = _fc.GetFanRpm(Fan.Cpu);
            int gpuRpm = _fc.GetFanRpm(Fan.Gpu);
            if (cpuRpm > _peakCpuRpm) _peakCpuRpm = cpuRpm;
            if (gpuRpm > _peakGpuRpm) _peakGpuRpm = gpuRpm;

            // The "curve asks" hint evaluates the curve in the editor, which may include unapplied
            // edits, at the current temperature.
            _tCpuTemp.SetReading(cpuT, cpuT >= 0 ? cpuT.ToString() : "—", "°C",
                cpuT >= 0 && _selectedMode >= 0 ? "curve asks " + _edCpu.Curve.DutyAt(cpuT) + " %" : "");
            _tGpuTemp.SetReading(gpuT, gpuT > 0 ? gpuT.ToString() : "off", gpuT > 0 ? "°C" : "",
                gpuT > 0 ? (_selectedMode >= 0 ? "curve asks " + _edGpu.Curve.DutyAt(gpuT) + " %" : "") : "discrete GPU powered down");
            _tCpuFan.SetReading(cpuRpm, cpuRpm >= 0 ? cpuRpm.ToString("N0") : "—", "RPM",
                _peakCpuRpm > 0 ? "peak " + _peakCpuRpm.ToString("N0") + " RPM" : "");
            _tGpuFan.SetReading(gpuRpm, gpuRpm >= 0 ? gpuRpm.ToString("N0") : "—", "RPM",
                _peakGpuRpm > 0 ? "peak " + _peakGpuRpm.ToString("N0") + " RPM" : "");
            // Passes the readings to the editors, which receive them whatever their enabled state.
            _edCpu.SetLive(cpuT, cpuRpm);
            _edGpu.SetLive(gpuT, gpuRpm);

            string tip = "CPU " + (cpuT >= 0 ? cpuT + "°C " : "") + (cpuRpm >= 0 ? cpuRpm + " rpm" : "") +
                         " · GPU " + (gpuT > 0 ? gpuT + "°C " : "idle ") + (gpuRpm >= 0 ? gpuRpm + " rpm" : "");
            // NotifyIcon rejects tooltip text longer than 63 characters, so longer text is cut to
            // that length.
            _tray.Text = tip.Length > 63 ? tip.Substring(0, 63) : tip;
        }

        void OnEnforce(object sender, EventArgs e)
        {
            // While enforcement is off or no mode is set, the counter does not advance, so the 30
            // s cycle restarts from zero once both conditions hold.
            if (!_cbEnforce.Checked || _selectedMode < 0) return;
            _enforceTicks++;
            if (_enforceTicks % 3 == 0) ReapplyAll("(periodic)");
        }

        /// <summary>
        /// Only resume and power-status changes such as charger plug or unplug count. The timer
        /// restart means a burst of events produces one re-apply, 6 s after the last.
        /// </summary>
        void OnPowerModeChanged(object sender, PowerModeChangedEventArgs e)
        {
            if (e.Mode != PowerModes.Resume && e.Mode != PowerModes.StatusChange) return;
            if (!_cbEnforce.Checked || _selectedMode < 0) return;
            // SystemEvents can raise this on a thread other than the UI thread, so the call is
            // re-posted to the form before touching timers.
            if (InvokeRequired)
            {
                BeginInvoke(new Action<object, PowerModeChangedEventArgs>(OnPowerModeChanged), sender, e);
                return;
            }
            Log.Write("power event " + e.Mode + "; scheduling re-apply");
            _resume.Stop();
            _resume.Start();
        }

        void OnResumeTimer(object sender, EventArgs e)
        {
            _resume.Stop();
            ReapplyAll("after a sleep or power change");
        }

        // ------------------------------------------------------------------ shell

        void SetStatus(string text, Color color)
        {
            _lStatus.Text = text;
            _lStatus.ForeColor = color;
        }

        /// <summary>
        /// Hides the window and removes it from the taskbar; the timers keep running, so polling
        /// and enforcement go on while hidden.
        /// </summary>
        void HideToTray()
        {
            Hide();
            ShowInTaskbar = false;
            if (!_trayTipShown)
            {
                _trayTipShown = true;
                _tray.ShowBalloonTip(2500, AppTitle, "Still running in the tray. Double-click the icon to open it, right-click to exit.", ToolTipIcon.Info);
            }
        }

        void ShowFromTray()
        {
            // Must be set before Show, or SetVisibleCore would keep the form hidden in tray-start
            // mode.
            _allowVisible = true;
            ShowInTaskbar = true;
            Show();
            WindowState = FormWindowState.Normal;
            Activate();
        }

        void ExitApp()
        {
            // The flag must be set before Application.Exit so OnFormClosing does not cancel the
            // close.
            _exiting = true;
            Shutdown();
            Application.Exit();
        }

        /// <summary>
        /// Stops all timers before disposing the ACPI handle so no tick calls the BIOS through a
        /// closed handle; the tray icon is hidden so it does not linger after exit.
        /// </summary>
        void Shutdown()
        {
            _poll.Stop();
            _enforce.Stop();
            _resume.Stop();
            _applyLater.Stop();
            try { SystemEvents.PowerModeChanged -= OnPowerModeChanged; } catch { }
            _tray.Visible = false;
            _acpi.Dispose();
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // Minimising hides to the tray instead of leaving a taskbar entry.
            if (WindowState == FormWindowState.Minimized) HideToTray();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Only the user closing the window is turned into a hide; closes for other reasons,
            // such as a Windows shutdown, run Shutdown and proceed.
            if (e.CloseReason == CloseReason.UserClosing && !_exiting)
            {
                e.Cancel = true;
                HideToTray();
            }
            else
            {
                base.OnFormClosing(e);
                Shutdown();
            }
        }

        // ------------------------------------------------------------------ startup with Windows

        static bool IsStartupEnabled()
        {
            try
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RunKeyPath))
                {
                    return k != null && k.GetValue(RunValueName) != null;
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// The Run value launches the executable with --tray, so a logon start stays hidden;
        /// passing false to DeleteValue means a missing value does not throw.
        /// </summary>
        void SetStartup(bool on)
        {
            try
            {
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(RunKeyPath))
                {
                    if (on)
                        k.SetValue(RunValueName, "\"" + Application.ExecutablePath + "\" --tray");
                    else
                        k.DeleteValue(RunValueName, false);
                }
                SetStatus(on ? "Will start with Windows, minimised to the tray." : "Removed from Windows startup.", Theme.Text);
            }
            catch (Exception ex)
            {
                SetStatus("Could not change the startup setting: " + ex.Message, Theme.Red);
            }
        }
    }
}
