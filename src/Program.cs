using System;
using System.Windows.Forms;

namespace TufFanControl
{
    /// TufFanControl.exe: the window; --tray (what "Start with Windows" registers) starts it hidden.
    public static class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            bool startInTray = Array.Exists(args, a => a.Equals("--tray", StringComparison.OrdinalIgnoreCase));
            Application.Run(new MainForm(startInTray));
        }
    }
}
