using System;
using System.Globalization;
using System.Linq;

namespace TufFanControl
{
    /// An 8 point fan curve: a duty (%) for each temperature (C), as the BIOS stores it.
    public sealed class FanCurve
    {
        public const int Points = 8;
        public const int MinTemp = 20;
        public const int MaxTemp = 110;

        public int[] Temps { get; } = new int[Points];
        public int[] Percents { get; } = new int[Points];

        /// "40:10,50:20,..." with temperature:duty pairs.
        public string Serialize()
        {
            return string.Join(",", Enumerable.Range(0, Points).Select(i =>
                Temps[i].ToString(CultureInfo.InvariantCulture) + ":" + Percents[i].ToString(CultureInfo.InvariantCulture)));
        }

        /// Reads Serialize's text back; null unless it holds exactly 8 numeric pairs.
        public static FanCurve Parse(string text)
        {
            if (string.IsNullOrEmpty(text)) return null;
            string[] pairs = text.Split(',');
            if (pairs.Length != Points) return null;
            var curve = new FanCurve();
            for (int i = 0; i < Points; i++)
            {
                string[] parts = pairs[i].Split(':');
                if (parts.Length != 2
                    || !int.TryParse(parts[0].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out curve.Temps[i])
                    || !int.TryParse(parts[1].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out curve.Percents[i]))
                    return null;
            }
            return curve;
        }

        public FanCurve Clone()
        {
            var copy = new FanCurve();
            Array.Copy(Temps, copy.Temps, Points);
            Array.Copy(Percents, copy.Percents, Points);
            return copy;
        }

        /// Clamps duties to 0..100, sorts the points by temperature and lifts any duty that falls
        /// below the one before, so the fan never slows down as it gets hotter.
        public void Normalize()
        {
            int[] order = Enumerable.Range(0, Points).OrderBy(i => Temps[i]).ToArray();
            int[] temps = order.Select(i => Temps[i]).ToArray();
            int[] percents = order.Select(i => Math.Max(0, Math.Min(100, Percents[i]))).ToArray();
            for (int i = 0; i < Points; i++)
            {
                Temps[i] = temps[i];
                Percents[i] = i > 0 ? Math.Max(percents[i], Percents[i - 1]) : percents[i];
            }
        }

        /// Null for a curve the BIOS can take, else one line saying what is wrong.
        public string Validate()
        {
            for (int i = 0; i < Points; i++)
            {
                if (Temps[i] < MinTemp || Temps[i] > MaxTemp)
                    return "Point " + (i + 1) + ": " + Temps[i] + " C is outside " + MinTemp + ".." + MaxTemp + " C.";
                if (i > 0 && Temps[i] <= Temps[i - 1])
                    return "Point " + (i + 1) + ": " + Temps[i] + " C must be above the " + Temps[i - 1] + " C of the point before.";
            }
            return null;
        }

        /// The duty the curve asks at a temperature: linear between points, flat outside them.
        public int DutyAt(int temp)
        {
            if (temp <= Temps[0]) return Percents[0];
            for (int i = 1; i < Points; i++)
            {
                if (temp <= Temps[i])
                    return Percents[i - 1] + (int)Math.Round((double)(Percents[i] - Percents[i - 1]) * (temp - Temps[i - 1]) / (Temps[i] - Temps[i - 1]));
            }
            return Percents[Points - 1];
        }

        /// The window's presets: Quiet (off when cool, gentle ramp to 65 % at 95 C), Cool (always
        /// spinning, 100 % at 90 C) and Max (full speed all the time). Both fans share them.
        public static FanCurve Preset(string name, Fan fan)
        {
            switch (name)
            {
                case "Quiet": return Parse("40:0,50:0,60:10,70:20,75:30,80:40,90:55,95:65");
                case "Cool": return Parse("30:25,40:30,50:40,60:50,70:65,75:75,80:85,90:100");
                case "Max": return Parse("30:100,40:100,50:100,60:100,70:100,80:100,90:100,100:100");
                default: throw new ArgumentException("Unknown preset " + name);
            }
        }
    }
}
