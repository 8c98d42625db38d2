/*
 * Defines a fixed palette of System.Drawing colors shared as static readonly fields. Each color is
 * built from red, green and blue components with full opacity, so any code can read them without
 * setup.
 */
using System.Drawing;

namespace TufFanControl
{
    public static class Theme
    {
        public static readonly Color Bg = Color.FromArgb(0x16, 0x18, 0x1d);
        public static readonly Color Panel = Color.FromArgb(0x20, 0x23, 0x2a);
        public static readonly Color PanelHi = Color.FromArgb(0x2a, 0x2e, 0x37);
        public static readonly Color Border = Color.FromArgb(0x3a, 0x3f, 0x4a);
        public static readonly Color Grid = Color.FromArgb(0x2c, 0x30, 0x39);
        public static readonly Color Text = Color.FromArgb(0xe8, 0xea, 0xee);
        public static readonly Color Muted = Color.FromArgb(0x8c, 0x93, 0xa2);
        public static readonly Color Cpu = Color.FromArgb(0xff, 0xaa, 0x3c);
        public static readonly Color Gpu = Color.FromArgb(0x50, 0xc8, 0xff);
        public static readonly Color Green = Color.FromArgb(0x60, 0xd2, 0x82);
        public static readonly Color Red = Color.FromArgb(0xf5, 0x64, 0x64);
        public static readonly Color OnAccent = Color.FromArgb(0x1e, 0x18, 0x0c);
    }
}
