/*
 * Tests for HunSub.Fajl, which reads subtitle files, and HunSub.SrtMent, which writes them. Each
 * test works in a fresh temporary folder that Dispose deletes along with its contents. Reading is
 * checked for cue sorting, markup removal, commas inside ASS text and code page 1250 input;
 * writing is checked for numbering, time format, BOM and CRLF endings.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace ValneBex.Tests
{
    public class HunSubFajlTests : System.IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own random folder.
        /// </summary>
        readonly string mappa = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;

        public void Dispose() { Directory.Delete(mappa, true); }

        [Fact]
        public void SrtOutOfOrderWithTagsCrlfAndBomComesBackSortedAndClean()
        {
            string ut = Path.Combine(mappa, "a.srt");
            // The cues are out of order, and the file has a UTF-8 BOM, CRLF endings, tags, an
            // {\an8} override and a double space; the expected result is sorted, free of tags,
            // with lines joined by \n.
            File.WriteAllText(ut, "2\r\n00:00:05,500 --> 00:00:07,000\r\n<i>Second</i>  line\r\n\r\n" +
                "1\r\n00:00:01,000 --> 00:00:03,250\r\n{\\an8}First\r\n<b>cue</b>\r\n\r\n", new UTF8Encoding(true));
            List<Sor> s = HunSub.Fajl(ut);
            Assert.Equal(new[] { "First\ncue", "Second line" }, s.Select(x => x.Szoveg));
            // Times come back in milliseconds, e.g. 00:00:05,500 becomes 5500.
            Assert.Equal(new long[] { 1000, 5500 }, s.Select(x => x.Kezd));
            Assert.Equal(new long[] { 3250, 7000 }, s.Select(x => x.Veg));
        }

        [Fact]
        public void AssTextKeepsItsCommas()
        {
            string ut = Path.Combine(mappa, "a.ass");
            // Text is the last of ten Format fields, so everything after the ninth comma is text;
            // {\b1} is dropped, \N becomes \n, and 0:00:02.50 (centiseconds) gives 2500.
            File.WriteAllText(ut, "[Events]\nFormat: Layer, Start, End, Style, Name, MarginL, MarginR, MarginV, Effect, Text\n" +
                "Dialogue: 0,0:00:02.50,0:00:04.00,Default,,0,0,0,,Well, yes, {\\b1}no\\Nmaybe\n");
            Sor s = Assert.Single(HunSub.Fajl(ut));
            Assert.Equal("Well, yes, no\nmaybe", s.Szoveg);
            Assert.Equal(2500, s.Kezd);
            Assert.Equal(4000, s.Veg);
        }

        [Fact]
        public void Windows1250FileDecodes()
        {
            string ut = Path.Combine(mappa, "b.srt");
            // No BOM is written, and the bytes are in code page 1250, so the accented letters only
            // come back if Fajl detects the encoding.
            File.WriteAllBytes(ut, Encoding.GetEncoding(1250).GetBytes("1\n00:00:01,000 --> 00:00:02,000\nTűzőgép és ő\n"));
            Assert.Equal("Tűzőgép és ő", Assert.Single(HunSub.Fajl(ut)).Szoveg);
        }

        [Fact]
        public void SrtMentNumbersFormatsAndReplaces()
        {
            string ut = Path.Combine(mappa, "c.hu.srt");
            File.WriteAllText(ut, "régi");
            // Worked times: 3723045 ms is 1 h 2 min 3 s 45 ms; 90000000 ms gives 25 hours with no
            // wrap; -1 is written as zero.
            HunSub.SrtMent(new List<Sor> {
                new Sor { Kezd = 1500, Veg = 3723045, Szoveg = "Egy\nkettő" },
                new Sor { Kezd = 90000000, Veg = -1, Szoveg = "Három" } }, ut);
            byte[] b = File.ReadAllBytes(ut);
            Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, b.Take(3));
            Assert.Equal("1\r\n00:00:01,500 --> 01:02:03,045\r\nEgy\r\nkettő\r\n\r\n" +
                         "2\r\n25:00:00,000 --> 00:00:00,000\r\nHárom\r\n\r\n", Encoding.UTF8.GetString(b, 3, b.Length - 3));
            // The ".tmp" name beside the target must not remain once saving is done.
            Assert.False(File.Exists(ut + ".tmp"));
        }
    }
}
