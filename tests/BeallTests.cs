/*
 * Checks that Ment and Betolt round-trip every setting, and that Betolt clamps numbers, falls back
 * to defaults and reads only "1" as true. Each test runs against the real beallitas.txt, whose
 * earlier contents are saved and then restored.
 */
using System;
using System.IO;
using Xunit;

namespace ValneBex.Tests
{
    /// <summary>
    /// Tests in this collection run one after another, since they all rewrite the same file.
    /// </summary>
    [Collection("beallitas.txt")]
    public class BeallTests : IDisposable
    {
        readonly string fajl = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "beallitas.txt");
        readonly byte[] regi;

        public BeallTests() { if (File.Exists(fajl)) regi = File.ReadAllBytes(fajl); }

        /// <summary>
        /// Runs after each test: it puts the saved bytes back, or deletes the file if none existed
        /// before.
        /// </summary>
        public void Dispose() { if (regi != null) File.WriteAllBytes(fajl, regi); else File.Delete(fajl); }

        [Fact]
        public void MentThenBetoltRoundTrips()
        {
            Beall b = new Beall { Hangero = 35 };
            b.F = new Felirat { Meret = 80, Korvonal = 0, Pozicio = 60, Szin = "#FFE14D", Betu = "Arial",
                Kodolas = "cp1250", Felkover = false, HunSubAuto = false, Doboz = true };
            b.Ment();
            Beall v = Beall.Betolt();
            Assert.Equal(35, v.Hangero);
            Assert.Equal(new object[] { 80, 0, 60, "#FFE14D", "Arial", "cp1250", false, false, true },
                new object[] { v.F.Meret, v.F.Korvonal, v.F.Pozicio, v.F.Szin, v.F.Betu, v.F.Kodolas, v.F.Felkover, v.F.HunSubAuto, v.F.Doboz });
        }

        [Fact]
        public void BetoltClampsNumbersAndReadsOnlyOneAsTrue()
        {
            // Worked cases: 200 clamps to 150, " -4" trims and clamps to 0, "abc" falls back to
            // 100, and hangero 150 clamps to 100. "true" is not "1". The empty colour and the
            // missing hunsub_auto keep their defaults, and the line without '=' is skipped.
            File.WriteAllLines(fajl, new[] { "felirat_meret=200", "felirat_korvonal = -4", "felirat_pozicio=abc",
                "hangero=150", "felirat_felkover=true", "felirat_doboz=1", "felirat_szin=", "nincs egyenlo" });
            Beall v = Beall.Betolt();
            Assert.Equal(150, v.F.Meret);
            Assert.Equal(0, v.F.Korvonal);
            Assert.Equal(100, v.F.Pozicio);
            Assert.Equal(100, v.Hangero);
            Assert.False(v.F.Felkover);
            Assert.True(v.F.Doboz);
            Assert.True(v.F.HunSubAuto);
            Assert.Equal("#FFFFFF", v.F.Szin);
        }
    }
}
