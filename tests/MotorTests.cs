using System;
using System.IO;
using Xunit;

namespace ValneBex.Tests
{
    public class MotorTests
    {
        // Motor keeps its state in static fields and looks in motor/ beside the running assembly,
        // so it runs in an application domain of its own over a copy of the output folder whose
        // engine file is broken.
        [Fact]
        public void BrokenEngineFileFailsWithTheReason()
        {
            string bazis = AppDomain.CurrentDomain.BaseDirectory;
            string mappa = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(Path.Combine(mappa, "motor"));
            foreach (string f in new[] { "ValneBex.exe", "ValneBex.exe.config", "libwindows.so", "ValneBex.Tests.dll" })
                File.Copy(Path.Combine(bazis, f), Path.Combine(mappa, f));
            File.WriteAllBytes(Path.Combine(mappa, "motor", "libmpv-2.dll"), new byte[3 << 20]);
            AppDomain d = AppDomain.CreateDomain("motor", null, new AppDomainSetup { ApplicationBase = mappa });
            try
            {
                d.DoCallBack(Betolt);
                Assert.False((bool)d.GetData("ok"));
                Assert.EndsWith(" (kód 193, 3 MB, " + (IntPtr.Size * 8) + " bites program)", (string)d.GetData("hiba"));
            }
            finally
            {
                AppDomain.Unload(d);
                Directory.Delete(mappa, true);
            }
        }

        static void Betolt()
        {
            AppDomain.CurrentDomain.SetData("ok", Motor.Betolt());
            AppDomain.CurrentDomain.SetData("hiba", Motor.Hiba);
        }
    }
}
