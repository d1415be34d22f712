/*
 * UI tests that drive the real player form. The Jatszo fixture runs Program.Main on an STA thread,
 * waits until the Lejatszo form has loaded ep2.mp4, then pauses it. Tests reach private fields,
 * protected event handlers and ProcessCmdKey by reflection, run form and engine calls on the
 * player's thread through Ui, and wait for asynchronous effects with Var. IClassFixture shares one
 * player across every test in the class. For that reason, most tests restore the settings they
 * change, such as subtitle delay, volume, mute, list visibility and full screen.
 */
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
    // The player started by Program.Main on a thread of its own, given ep2.mp4 in a folder that also
    // holds Ep1.mp4, ep10.mkv and notes.txt (the videos are copies of data/clip.mp4, 30 s long).
    // It is paused once loaded, so that it stays on ep2.mp4. Screenshots go to a folder of the
    // test's (XDG_PICTURES_DIR).
    public sealed class Jatszo : IDisposable
    {
        /// <summary>
        /// Holds the three videos, notes.txt and the screenshot folder; Dispose deletes it.
        /// </summary>
        internal readonly string Mappa = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        /// <summary>
        /// The form that Main opened, found through Application.OpenForms.
        /// </summary>
        internal readonly Lejatszo L;
        /// <summary>
        /// Runs Main; Dispose joins it after closing the form.
        /// </summary>
        readonly Thread szal;

        // Debian's libmpv closes descriptor 0 while it probes video outputs, and the test host has no
        // standard input of its own; Mono then fails to load any assembly whose file is opened as
        // descriptor 0. /dev/null is put back there once the engine is up and once it is gone.
        [DllImport("libc")] static extern int fcntl(int fd, int cmd);
        [DllImport("libc")] static extern int open(string ut, int jelzok);
        [DllImport("libc")] static extern int dup2(int regi, int uj);
        /// <summary>
        /// On Linux, fcntl with command 1 (F_GETFD) returns a negative value when descriptor 0 is
        /// not open; /dev/null is then opened read-only and duplicated onto 0.
        /// </summary>
        static void Stdin() { if (fcntl(0, 1) < 0) dup2(open("/dev/null", 0), 0); }

        public Jatszo()
        {
            // Mixed case and numbered names test natural ordering, and notes.txt must be left out
            // of the playlist.
            foreach (string n in new[] { "ep10.mkv", "Ep1.mp4", "ep2.mp4" })
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "clip.mp4"), Path.Combine(Mappa, n));
            File.WriteAllText(Path.Combine(Mappa, "notes.txt"), "");
            Environment.SetEnvironmentVariable("XDG_PICTURES_DIR", Path.Combine(Mappa, "kepek"));
            // Main is static and non-public, so reflection finds it; its string array is wrapped
            // in the object array that Invoke takes.
            MethodInfo main = typeof(Lejatszo).Assembly.GetType("ValneBex.Program").GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic);
            szal = new Thread(() => main.Invoke(null, new object[] { new[] { Path.Combine(Mappa, "ep2.mp4") } }));
            // Windows Forms expects a single-threaded apartment, and OLE features such as
            // drag-and-drop data objects depend on it.
            szal.SetApartmentState(ApartmentState.STA);
            szal.Start();
            Var(() => Application.OpenForms.OfType<Lejatszo>().Any());
            L = Application.OpenForms.OfType<Lejatszo>().Single();
            // A title starting with ep2.mp4 plus a positive duration means the file is loaded;
            // both are read on the player's thread.
            Var(() => Ui(() => L.Text).StartsWith("ep2.mp4") && Ui(() => Mpv.Szam("duration", 0)) > 0);
            Stdin();
            // A paused player stays on ep2.mp4 at a fixed position while the tests run.
            Ui(() => Mpv.Set("pause", "yes"));
        }

        /// <summary>
        /// Polls every 50 ms for up to 30 s and returns quietly on timeout, so the assertion that
        /// follows each call is what reports a failure.
        /// </summary>
        internal static void Var(Func<bool> kesz)
        {
            Stopwatch ora = Stopwatch.StartNew();
            while (!kesz() && ora.Elapsed.TotalSeconds < 30) Thread.Sleep(50);
        }

        // Runs f on the player's thread.
        internal T Ui<T>(Func<T> f) { return (T)L.Invoke(f); }
        /// <summary>
        /// GetField looks up a private instance field by name; the value is read directly, not on
        /// the player's thread.
        /// </summary>
        internal T Mezo<T>(string nev) { return (T)typeof(Lejatszo).GetField(nev, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(L); }
        /// <summary>
        /// Fetched on every use, so a replaced engine object is still seen.
        /// </summary>
        internal Mpv Mpv { get { return Mezo<Mpv>("mpv"); } }
        internal string Get(string nev) { return Ui(() => Mpv.Get(nev)); }
        /// <summary>
        /// NaN makes every comparison false, so a Var waiting on an unavailable property keeps
        /// waiting instead of passing.
        /// </summary>
        internal double Szam(string nev) { return Ui(() => Mpv.Szam(nev, double.NaN)); }
        internal string Info { get { return Ui(() => Mezo<Label>("info").Text); } }

        // A protected handler of the form or one of its controls, called on the player's thread.
        internal void Esemeny(Control c, string nev, EventArgs e)
        {
            // The lookup matches the exact type of e (MouseEventArgs selects OnMouseDown, for
            // example), and Invoke dispatches virtually, so the form's or control's override runs.
            MethodInfo m = typeof(Control).GetMethod(nev, BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { e.GetType() }, null);
            Ui(() => m.Invoke(c, new object[] { e }));
        }

        // A key as Windows Forms hands it to the form.
        internal bool Kulcs(Keys k)
        {
            // An empty Message is enough here; the result tells whether the form handled the key.
            MethodInfo m = typeof(Lejatszo).GetMethod("ProcessCmdKey", BindingFlags.Instance | BindingFlags.NonPublic);
            return Ui(() => (bool)m.Invoke(L, new object[] { new Message(), k }));
        }

        public void Dispose()
        {
            // Closing the form lets Main's thread finish, and Join waits for that before
            // descriptor 0 is checked again.
            Ui(() => { L.Close(); return 0; });
            szal.Join();
            Stdin();
            // Removes beallitas.txt from the output folder, so a later run does not start with the
            // file left by this one.
            File.Delete(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "beallitas.txt"));
            Directory.Delete(Mappa, true);
        }
    }

    public class LejatszoTests : IClassFixture<Jatszo>
    {
        readonly Jatszo j;
        public LejatszoTests(Jatszo j) { this.j = j; }

        [Fact]
        public void PlayerLoadsTheEngineAndTheFileGivenAtStart()
        {
            // The title is the file name, a dash, the product name and Lejatszo.Verzio.
            Assert.Equal("ep2.mp4 – Zenvotia Videónéző " + Lejatszo.Verzio, j.Ui(() => j.L.Text));
        }

        [Fact]
        public void FolderMediaFormThePlaylistInNaturalOrder()
        {
            // Natural order ignores case and compares digit runs as numbers, so ep2 comes before
            // ep10; index 1 is ep2.mp4.
            Assert.Equal(new[] { "Ep1.mp4", "ep2.mp4", "ep10.mkv" }, j.Ui(() => j.Mezo<ListBox>("lista").Items.Cast<string>().ToArray()));
            Assert.Equal(1, j.Mezo<int>("aktualis"));
        }

        [Fact]
        public void SpacePausesAndArrowKeysSeek()
        {
            // The player starts paused, so Space resumes it and returns true as a handled key.
            Assert.True(j.Kulcs(Keys.Space));
            Jatszo.Var(() => j.Get("pause") == "no");
            Assert.Equal("no", j.Get("pause"));
            j.Kulcs(Keys.Space);
            Jatszo.Var(() => j.Get("pause") == "yes");
            // Down brings the position under 1 s. Right then adds 10 s (past 9), and Shift+Left
            // takes off 3 s, leaving about 7 s, hence the range 6.5 to 7.5.
            j.Kulcs(Keys.Down);
            Jatszo.Var(() => j.Szam("time-pos") < 1);
            j.Kulcs(Keys.Right);
            Assert.Equal("⏩ +10 mp", j.Info);
            Jatszo.Var(() => j.Szam("time-pos") > 9);
            j.Kulcs(Keys.Left | Keys.Shift);
            Assert.Equal("⏪ -3 mp", j.Info);
            Jatszo.Var(() => j.Szam("time-pos") < 8);
            Assert.InRange(j.Szam("time-pos"), 6.5, 7.5);
        }

        [Fact]
        public void SeekBarDragSeeksToWhereItIsLetGo()
        {
            Csuszka sav = j.Mezo<Csuszka>("sav");
            // Wait until the bar knows the 30 s length.
            Jatszo.Var(() => sav.Max > 29);
            int x = j.Ui(() => sav.Width) / 2;
            // The press is at x = 20 and the release at half the width; landing at 15 of 30 s
            // shows the release point decides the seek.
            j.Esemeny(sav, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 20, 5, 0));
            j.Esemeny(sav, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, x, 5, 0));
            Jatszo.Var(() => j.Ui(() => j.Mezo<Label>("ido").Text) == "0:15 / 0:30");
            Assert.InRange(j.Szam("time-pos"), 14.5, 15.5);
            Assert.Equal("0:15 / 0:30", j.Ui(() => j.Mezo<Label>("ido").Text));
        }

        [Fact]
        public void SpeedKeysStepThroughTheTableAndBackspaceResets()
        {
            // ] raises the speed from 1 to 1.25; [ twice goes 1.25, 1, 0.75; Backspace returns to
            // 1. Messages use a decimal comma.
            j.Kulcs(Keys.OemCloseBrackets);
            Assert.Equal("Sebesség: 1,25×", j.Info);
            j.Kulcs(Keys.OemOpenBrackets); j.Kulcs(Keys.OemOpenBrackets);
            Assert.Equal(0.75, j.Szam("speed"));
            j.Kulcs(Keys.Back);
            Assert.Equal(1, j.Szam("speed"));
        }

        [Fact]
        public void SubtitleKeysToggleVisibilityAndShiftTiming()
        {
            // V toggles subtitle visibility. X steps the delay by +0.1 s to +0.3. Z steps back to
            // 0.2, and two more Z presses return it to 0.
            j.Kulcs(Keys.V);
            Assert.Equal("💬 Felirat: KI", j.Info);
            Assert.Equal("no", j.Get("sub-visibility"));
            j.Kulcs(Keys.V);
            Assert.Equal("yes", j.Get("sub-visibility"));
            j.Kulcs(Keys.X); j.Kulcs(Keys.X); j.Kulcs(Keys.X);
            Assert.Equal("💬 Felirat időzítés: +0,3 mp", j.Info);
            j.Kulcs(Keys.Z);
            Assert.Equal(0.2, j.Szam("sub-delay"));
            j.Kulcs(Keys.Z); j.Kulcs(Keys.Z);
        }

        [Fact]
        public void ScreenshotKeyWritesAPng()
        {
            // The message names Képek, but the file goes to the XDG_PICTURES_DIR folder set by the
            // fixture, under the product name, as ep2_*.png.
            j.Kulcs(Keys.P);
            Assert.Equal("📷 Pillanatkép mentve: Képek\\Zenvotia Videónéző", j.Info);
            string kepek = Path.Combine(j.Mappa, "kepek", "Zenvotia Videónéző");
            Jatszo.Var(() => Directory.GetFiles(kepek, "ep2_*.png").Any());
            Assert.NotEmpty(Directory.GetFiles(kepek, "ep2_*.png"));
        }

        [Fact]
        public void VolumeKeysStepByFiveAndMuteToggles()
        {
            // Volume goes 100 to 95 with minus, and the hang slider follows; two Add presses give
            // 100, not 105, so volume stops at 100. The second M unmutes.
            j.Kulcs(Keys.OemMinus);
            Assert.Equal("🔊 Hangerő: 95%", j.Info);
            Assert.Equal(95, j.Ui(() => j.Mezo<Csuszka>("hang").Ertek));
            j.Kulcs(Keys.Add); j.Kulcs(Keys.Add);
            Assert.Equal(100, j.Szam("volume"));
            j.Kulcs(Keys.M);
            Jatszo.Var(() => j.Get("mute") == "yes");
            Assert.Equal("yes", j.Get("mute"));
            j.Kulcs(Keys.M);
        }

        [Fact]
        public void PlaylistShowsThePlayingFileAndJumpsByEnterOrDoubleClick()
        {
            // L shows the list with the playing file selected. Enter on item 0 plays Ep1.mp4, a
            // double-click on item 1 goes back to ep2.mp4, and the last L hides the list.
            ListBox lista = j.Mezo<ListBox>("lista");
            j.Kulcs(Keys.L);
            Assert.True(j.Ui(() => lista.Visible));
            Assert.Equal(1, j.Ui(() => lista.SelectedIndex));
            j.Ui(() => lista.SelectedIndex = 0);
            j.Esemeny(lista, "OnKeyDown", new KeyEventArgs(Keys.Enter));
            Jatszo.Var(() => j.Mezo<int>("aktualis") == 0);
            Assert.StartsWith("Ep1.mp4 – ", j.Ui(() => j.L.Text));
            j.Ui(() => lista.SelectedIndex = 1);
            j.Esemeny(lista, "OnDoubleClick", EventArgs.Empty);
            Jatszo.Var(() => j.Mezo<int>("aktualis") == 1);
            Assert.StartsWith("ep2.mp4 – ", j.Ui(() => j.L.Text));
            j.Kulcs(Keys.L);
        }

        [Fact]
        public void FullScreenCoversTheScreenAndEscapeLeaves()
        {
            // The window bounds are kept so leaving full screen can be checked against them.
            System.Drawing.Rectangle hely = j.Ui(() => j.L.Bounds);
            j.Kulcs(Keys.F);
            Assert.Equal(FormBorderStyle.None, j.Ui(() => j.L.FormBorderStyle));
            Assert.Equal(j.Ui(() => Screen.FromControl(j.L).Bounds), j.Ui(() => j.L.Bounds));
            // The first Escape leaves full screen and counts as handled; the second finds nothing
            // to undo and returns false.
            Assert.True(j.Kulcs(Keys.Escape));
            Assert.Equal(FormBorderStyle.Sizable, j.Ui(() => j.L.FormBorderStyle));
            Assert.Equal(hely, j.Ui(() => j.L.Bounds));
            Assert.False(j.Kulcs(Keys.Escape));
        }

        [Fact]
        public void DroppedEnglishSubtitleIsAddedAndHTranslatesIt()
        {
            string srt = Path.Combine(Directory.CreateDirectory(Path.Combine(j.Mappa, "felirat")).FullName, "angol.srt");
            File.WriteAllText(srt, "1\n00:00:01,000 --> 00:00:03,000\nGood night\n");
            // The drop loads the file as an external subtitle track, and the engine reports its
            // path.
            j.Esemeny(j.L, "OnDragDrop", new DragEventArgs(new DataObject(DataFormats.FileDrop, new[] { srt }), 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy));
            Assert.Equal("💬 Felirat betöltve: angol.srt", j.Info);
            Jatszo.Var(() => j.Get("current-tracks/sub/external-filename") == srt);
            Assert.Equal(srt, j.Get("current-tracks/sub/external-filename"));
            // Valasz turns each request text into the reply lines, so "Good night" comes back
            // translated; disposing ends that once H has finished.
            using (Fordito f = new Fordito { Valasz = q => new[] { q.Replace("Good night", "Jó éjszakát") } })
            {
                j.Kulcs(Keys.H);
                Jatszo.Var(() => j.Info.StartsWith("✅", StringComparison.Ordinal));
                Assert.Equal("✅ Magyar felirat kész: ep2.hu.srt", j.Info);
            }
            // H writes ep2.hu.srt beside the video and selects it as a track with language hu; a
            // second H only reports it already exists.
            Assert.Contains("Jó éjszakát", File.ReadAllText(Path.Combine(j.Mappa, "ep2.hu.srt")));
            Assert.Equal("hu", j.Get("current-tracks/sub/lang"));
            j.Kulcs(Keys.H);
            Assert.Equal("💬 Ennél a videónál már van magyar felirat.", j.Info);
        }
    }
}
