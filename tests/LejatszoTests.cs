using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace ValneBex.Tests
{
    // The player as Program starts it, given ep2.mp4 in a folder that also holds Ep1.mp4, ep10.mkv
    // and notes.txt (the videos are copies of data/clip.mp4).
    public sealed class Jatszo : IDisposable
    {
        // Debian's libmpv closes descriptor 0 while it probes video outputs, and the test host has no
        // standard input of its own; Mono then fails to load any assembly whose file is opened as
        // descriptor 0. /dev/null is put back there once the engine is up and once it is gone.
        [DllImport("libc")] static extern int fcntl(int fd, int cmd);
        [DllImport("libc")] static extern int open(string ut, int jelzok);
        [DllImport("libc")] static extern int dup2(int regi, int uj);
        static void Stdin() { if (fcntl(0, 1) < 0) dup2(open("/dev/null", 0), 0); }

        internal readonly string Mappa = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        internal readonly Lejatszo L;

        public Jatszo()
        {
            foreach (string n in new[] { "ep10.mkv", "Ep1.mp4", "ep2.mp4" })
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "clip.mp4"), Path.Combine(Mappa, n));
            File.WriteAllText(Path.Combine(Mappa, "notes.txt"), "");
            L = new Lejatszo(Path.Combine(Mappa, "ep2.mp4"));
            L.Show();
            Var(() => L.Text.StartsWith("ep2.mp4"));
            Stdin();
        }

        internal static void Var(Func<bool> kesz)
        {
            Stopwatch ora = Stopwatch.StartNew();
            while (!kesz() && ora.Elapsed.TotalSeconds < 30) { Application.DoEvents(); Thread.Sleep(20); }
        }

        internal T Mezo<T>(string nev) { return (T)typeof(Lejatszo).GetField(nev, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(L); }

        public void Dispose()
        {
            L.Close(); L.Dispose();
            Stdin();
            File.Delete(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "beallitas.txt"));
            Directory.Delete(Mappa, true);
        }
    }

    public class StartTests : IClassFixture<Jatszo>
    {
        readonly Jatszo j;
        public StartTests(Jatszo j) { this.j = j; }

        [Fact]
        public void PlayerLoadsTheEngineAndTheFileGivenAtStart()
        {
            Assert.Equal("ep2.mp4 – Zenvotia Videónéző " + Lejatszo.Verzio, j.L.Text);
        }

        [Fact]
        public void FolderMediaFormThePlaylistInNaturalOrder()
        {
            Assert.Equal(new[] { "Ep1.mp4", "ep2.mp4", "ep10.mkv" }, j.Mezo<ListBox>("lista").Items.Cast<string>());
            Assert.Equal(1, j.Mezo<int>("aktualis"));
        }
    }
}
