/*
 * Builds a small Matroska file with its own EBML writer and checks Mkv.Feliratok. The track index
 * is the position in file order: video 0, UTF-8 text 1, ASS 2, PGS 3. Tests cover scaled times,
 * sorting and estimated end times, ASS text extraction, and the errors raised for an image track,
 * an out-of-range index and a non-Matroska file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace ValneBex.Tests
{
    public class MkvTests : IDisposable
    {
        readonly string fajl = Path.GetTempFileName();

        public void Dispose() { File.Delete(fajl); }

        // EBML element: the ID as written (marker bits included), an 8-byte size, then the body.
        static byte[] El(uint id, params byte[][] reszek)
        {
            byte[] torzs = reszek.SelectMany(x => x).ToArray();
            List<byte> b = new List<byte>();
            // The ID goes out without leading zero bytes: 0xAE is one byte, and 0x1A45DFA3 is
            // four.
            for (int i = 3; i >= 0; i--) if ((id >> (8 * i)) != 0) b.Add((byte)(id >> (8 * i)));
            b.Add(0x01);
            // A size of 5 is written as 01 00 00 00 00 00 00 05.
            for (int i = 6; i >= 0; i--) b.Add((byte)((long)torzs.Length >> (8 * i)));
            b.AddRange(torzs);
            return b.ToArray();
        }
        /// <summary>
        /// Reversing BitConverter's little-endian bytes gives the big-endian order that EBML
        /// integers use.
        /// </summary>
        static byte[] U(uint id, ulong v) { return El(id, BitConverter.GetBytes(v).Reverse().ToArray()); }
        static byte[] S(uint id, string s) { return El(id, Encoding.UTF8.GetBytes(s)); }
        static byte[] Blokk(int sav, short eltolas, string szoveg)
        {
            // The block header holds the track number as a one-byte vint (0x80 | n, so n stays
            // below 127), a signed 16-bit time relative to the cluster, and flag 0x80, followed by
            // the text.
            return new byte[] { (byte)(0x80 | sav), (byte)(eltolas >> 8), (byte)eltolas, 0x80 }
                .Concat(Encoding.UTF8.GetBytes(szoveg)).ToArray();
        }
        /// <summary>
        /// TrackEntry with TrackNumber, TrackType 17 (subtitle) and CodecID.
        /// </summary>
        static byte[] Sav(int szam, string codec) { return El(0xAE, U(0xD7, (ulong)szam), U(0x83, 17), S(0x86, codec)); }

        // Tracks in file order: video (5), UTF-8 text (7), ASS (9), PGS (3); 10 ms ticks.
        void Ir()
        {
            // TimecodeScale 10000000 ns makes a tick 10 ms, and the cluster starts at tick 100.
            // Second sits in a BlockGroup with a BlockDuration of 50 ticks, and Fourth is written
            // before Third.
            byte[] mkv = El(0x1A45DFA3, S(0x4282, "matroska")).Concat(El(0x18538067,
                El(0x1549A766, U(0x2AD7B1, 10000000)),
                El(0x1654AE6B, El(0xAE, U(0xD7, 5), U(0x83, 1), S(0x86, "V_MPEG4/ISO/AVC")),
                    Sav(7, "S_TEXT/UTF8"), Sav(9, "S_TEXT/ASS"), Sav(3, "S_HDMV/PGS")),
                El(0x1F43B675, U(0xE7, 100),
                    El(0xA3, Blokk(7, 0, "<i>First</i>")),
                    El(0xA3, Blokk(9, 0, "1,0,Default,,0,0,0,,{\\i1}Hi, there\\Nfriend")),
                    El(0xA0, El(0xA1, Blokk(7, 500, "Second")), U(0x9B, 50)),
                    El(0xA3, Blokk(7, 700, "Fourth")),
                    El(0xA3, Blokk(7, 600, "Third"))))).ToArray();
            File.WriteAllBytes(fajl, mkv);
        }

        [Fact]
        public void TextTrackGivesCuesWithScaledTimesAndEstimatedEnds()
        {
            Ir();
            List<int> szazalek = new List<int>();
            List<Sor> s = Mkv.Feliratok(fajl, 1, szazalek.Add);
            // Third comes out before Fourth, so cues are sorted by start rather than kept in file
            // order.
            Assert.Equal(new[] { "First", "Second", "Third", "Fourth" }, s.Select(x => x.Szoveg));
            // (100 + 0) × 10 = 1000; (100 + 500) × 10 = 6000; Third is 7000 and Fourth 8000. Ends
            // are 1000 + 4000, 6000 + 50 × 10, the next start 8000, and 8000 + 3000.
            Assert.Equal(new long[] { 1000, 6000, 7000, 8000 }, s.Select(x => x.Kezd));
            // 4000 ms cap, BlockDuration, next cue's start, 3000 ms for the last
            Assert.Equal(new long[] { 5000, 6500, 8000, 11000 }, s.Select(x => x.Veg));
            // The progress callback receives percentages and finishes at 100.
            Assert.Equal(100, szazalek.Last());
        }

        [Fact]
        public void AssTrackKeepsOnlyTheCleanedText()
        {
            Ir();
            // In a Matroska ASS block, eight comma-separated fields come before Text, so the
            // commas inside Text are kept; a null progress callback is accepted.
            Sor s = Assert.Single(Mkv.Feliratok(fajl, 2, null));
            Assert.Equal("Hi, there\nfriend", s.Szoveg);
            Assert.Equal(1000, s.Kezd);
        }

        [Fact]
        public void ImageTrackBadIndexAndNonMkvThrow()
        {
            Ir();
            // An image track is refused, and the message names its codec.
            InvalidDataException e = Assert.Throws<InvalidDataException>(() => Mkv.Feliratok(fajl, 3, null));
            Assert.Contains("S_HDMV/PGS", e.Message);
            Assert.Throws<InvalidDataException>(() => Mkv.Feliratok(fajl, 4, null));
            Assert.Throws<InvalidDataException>(() => Mkv.Feliratok(fajl, -1, null));
            File.WriteAllText(fajl, "1\n00:00:01,000 --> 00:00:02,000\nHello\n");
            // Text that is not Matroska throws the same exception type.
            Assert.Throws<InvalidDataException>(() => Mkv.Feliratok(fajl, 0, null));
        }
    }
}
