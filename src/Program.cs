using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace ValneBex
{
    internal static class Program
    {
        [DllImport("user32.dll")]
        private static extern bool SetProcessDPIAware();

        [STAThread]
        private static void Main(string[] args)
        {
            // DPI-tudatos legyen, különben a Windows a nagyított kijelző felbontását (pl. 2197x1235) kapja vissza.
            // Ezzel megkapja a valódi fizikai felbontását (pl. 3840x2160), így a 4K összedobálása megmarad.
            try { SetProcessDPIAware(); } catch (Exception) { }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            ZenvotiaCimsor.Figyel();
            Application.Run(new Lejatszo(args.FirstOrDefault()));
        }
    }
}
