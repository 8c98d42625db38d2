using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace TufFanControl
{
    /// Draws an 8 point fan curve on a 20..110 C by 0..100 % grid. The mouse drags a point up and
    /// down (duty) and sideways between its neighbours (temperature); disabled, it only shows.
    public sealed class CurveEditor : Control
    {
        private const int Grab = 10;
        private FanCurve _curve;
        private string _caption = "";
        private int _liveTemp = -1, _liveRpm = -1;
        private int _drag = -1;

        public string Title { get; set; }
        public Color Accent { get; set; }

        /// Raised while the user drags a point; setting Curve raises nothing.
        public event EventHandler CurveChanged;

        public CurveEditor()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
            BackColor = Theme.Panel;
        }

        public FanCurve Curve
        {
            get { return _curve; }
            set { _curve = value; Invalidate(); }
        }

        public string Caption
        {
            get { return _caption; }
            set { _caption = value; Invalidate(); }
        }

        /// Marks the live temperature and fan speed on the graph; a negative value marks nothing.
        public void SetLive(int temp, int rpm)
        {
            _liveTemp = temp;
            _liveRpm = rpm;
            Invalidate();
        }

        private Rectangle Plot
        {
            get { return new Rectangle(40, 36, Width - 54, Height - 62); }
        }

        private PointF ToScreen(int temp, int duty)
        {
            Rectangle p = Plot;
            return new PointF(p.Left + (temp - FanCurve.MinTemp) * p.Width / (float)(FanCurve.MaxTemp - FanCurve.MinTemp),
                              p.Bottom - duty * p.Height / 100f);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(Theme.Panel);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            Rectangle plot = Plot;
            using (var border = new Pen(Theme.Border))
            using (var grid = new Pen(Theme.Grid))
            using (var bold = new Font("Segoe UI Semibold", 9f))
            using (var small = new Font("Segoe UI", 7.5f))
            using (var text = new SolidBrush(Theme.Text))
            using (var muted = new SolidBrush(Theme.Muted))
            using (var accent = new SolidBrush(Enabled ? Accent : Theme.Muted))
            using (var line = new Pen(accent.Color, 2f))
            {
                g.DrawRectangle(border, 0, 0, Width - 1, Height - 1);
                g.DrawString(Title, bold, text, 10, 8);
                SizeF cap = g.MeasureString(_caption, small);
                g.DrawString(_caption, small, muted, Width - cap.Width - 10, 10);

                for (int t = FanCurve.MinTemp; t <= FanCurve.MaxTemp; t += 10)
                {
                    PointF x = ToScreen(t, 0);
                    g.DrawLine(grid, x.X, plot.Top, x.X, plot.Bottom);
                    g.DrawString(t.ToString(), small, muted, x.X - 8, plot.Bottom + 4);
                }
                for (int d = 0; d <= 100; d += 20)
                {
                    PointF y = ToScreen(FanCurve.MinTemp, d);
                    g.DrawLine(grid, plot.Left, y.Y, plot.Right, y.Y);
                    g.DrawString(d + "%", small, muted, 4, y.Y - 7);
                }
                g.DrawRectangle(border, plot);

                if (_liveTemp >= 0)
                {
                    float x = ToScreen(Math.Max(FanCurve.MinTemp, Math.Min(FanCurve.MaxTemp, _liveTemp)), 0).X;
                    using (var live = new Pen(Theme.Text) { DashStyle = DashStyle.Dash })
                        g.DrawLine(live, x, plot.Top, x, plot.Bottom);
                    string label = _liveTemp + " °C" + (_liveRpm >= 0 ? " · " + _liveRpm.ToString("N0") + " RPM" : "");
                    g.DrawString(label, small, text, Math.Min(x + 4, plot.Right - g.MeasureString(label, small).Width), plot.Top + 2);
                }

                if (_curve == null) return;
                PointF[] points = new PointF[FanCurve.Points];
                for (int i = 0; i < points.Length; i++)
                    points[i] = ToScreen(_curve.Temps[i], _curve.Percents[i]);
                g.DrawLines(line, points);
                foreach (PointF p in points)
                    g.FillEllipse(accent, p.X - 4, p.Y - 4, 8, 8);
            }
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            _drag = -1;
            if (!Enabled || _curve == null || e.Button != MouseButtons.Left) return;
            for (int i = 0; i < FanCurve.Points; i++)
            {
                PointF p = ToScreen(_curve.Temps[i], _curve.Percents[i]);
                if (Math.Abs(p.X - e.X) <= Grab && Math.Abs(p.Y - e.Y) <= Grab) _drag = i;
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (_drag < 0 || _curve == null) return;
            Rectangle plot = Plot;
            int lo = _drag > 0 ? _curve.Temps[_drag - 1] + 1 : FanCurve.MinTemp;
            int hi = _drag < FanCurve.Points - 1 ? _curve.Temps[_drag + 1] - 1 : FanCurve.MaxTemp;
            int temp = FanCurve.MinTemp + (int)Math.Round((e.X - plot.Left) * (FanCurve.MaxTemp - FanCurve.MinTemp) / (double)plot.Width);
            int duty = (int)Math.Round((plot.Bottom - e.Y) * 100.0 / plot.Height);
            temp = Math.Max(lo, Math.Min(hi, temp));
            duty = Math.Max(0, Math.Min(100, duty));
            if (temp == _curve.Temps[_drag] && duty == _curve.Percents[_drag]) return;
            _curve.Temps[_drag] = temp;
            _curve.Percents[_drag] = duty;
            Invalidate();
            CurveChanged?.Invoke(this, EventArgs.Empty);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            _drag = -1;
        }
    }
}
