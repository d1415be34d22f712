/*
 * Reads the cues of one text subtitle track straight from a Matroska file by walking its EBML
 * element tree. Feliratok checks the header and then scans the segment's children in file order.
 * The info element may set the timestamp scale, and the tracks element supplies the track list
 * from which entry sorszam is selected. Clusters are decoded only after that selection, each block
 * of the chosen track becoming a Sor through Blokk. Id, Meret and Olvas read variable-length IDs,
 * sizes and payloads and throw EndOfStreamException on truncated input.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace ValneBex
{
    // Az mkv kiválasztott (szöveges) feliratsávjának kiolvasása — nincs külső ffmpeg
    static class Mkv
    {
        /// <summary>
        /// These IDs keep their length-marker bits, matching the values Id returns.
        /// </summary>
        const uint SEGMENT = 0x18538067, INFO = 0x1549A766, TRACKS = 0x1654AE6B, CLUSTER = 0x1F43B675;

        /// <summary>
        /// Reads an ID of one to four bytes: leading zero bits in the first byte give the extra
        /// byte count and the marker bit stays in the value, e.g. 1A 45 DF A3 reads as 0x1A45DFA3.
        /// </summary>
        static uint Id(Stream s)
        {
            int b = s.ReadByte();
            if (b < 0) throw new EndOfStreamException();
            int hossz = 1;
            while (hossz <= 4 && (b & (0x80 >> (hossz - 1))) == 0) hossz++;
            if (hossz > 4) throw new InvalidDataException("Hibás MKV.");
            uint ertek = (uint)b;
            for (int i = 1; i < hossz; i++)
            {
                int k = s.ReadByte();
                if (k < 0) throw new EndOfStreamException();
                ertek = (ertek << 8) | (uint)k;
            }
            return ertek;
        }

        /// <summary>
        /// Reads a size of one to eight bytes with the marker bit masked off, e.g. 0x82 gives 2 and
        /// 0x40 0x05 gives 5; all data bits set means unknown size, returned as -1.
        /// </summary>
        static long Meret(Stream s)
        {
            int b = s.ReadByte();
            if (b < 0) throw new EndOfStreamException();
            int hossz = 1;
            while (hossz <= 8 && (b & (0x80 >> (hossz - 1))) == 0) hossz++;
            if (hossz > 8) throw new InvalidDataException("Hibás MKV.");
            long ertek = b & (0xFF >> hossz);
            bool ismeretlen = ertek == (0xFF >> hossz);   // ismeretlen méret
            for (int i = 1; i < hossz; i++)
            {
                int k = s.ReadByte();
                if (k < 0) throw new EndOfStreamException();
                ertek = (ertek << 8) | (uint)k;
                // Any further byte other than 0xFF clears the unknown-size flag.
                if (k != 0xFF) ismeretlen = false;
            }
            return ismeretlen ? -1 : ertek;
        }

        static byte[] Olvas(Stream s, long n)
        {
            if (n < 0) throw new InvalidDataException("Hibás MKV.");
            // A size larger than the remaining bytes throws before any buffer is allocated.
            if (n > s.Length - s.Position) throw new EndOfStreamException();
            byte[] b = new byte[n];
            int olv = 0;
            // Stream.Read may return fewer bytes than asked, so reading loops until all n are in.
            while (olv < n) { int k = s.Read(b, olv, (int)(n - olv)); if (k <= 0) throw new EndOfStreamException(); olv += k; }
            return b;
        }

        /// <summary>
        /// Big-endian unsigned value; input over eight bytes loses its high bytes.
        /// </summary>
        static ulong Uint(byte[] b)
        {
            ulong v = 0;
            foreach (byte x in b) v = (v << 8) | x;
            return v;
        }

        /// <summary>
        /// sorszam indexes track entries in file order, not the tracks' own numbers; szazalek gets
        /// file-position percentages while clusters are read.
        /// </summary>
        internal static List<Sor> Feliratok(string ut, int sorszam, Action<int> szazalek)
        {
            List<Sor> sorok = new List<Sor>();
            List<Sav> savok = new List<Sav>();
            // At the default of 1,000,000 ns per tick, timestamps come out directly in
            // milliseconds unless the info element overrides it.
            double skala = 1000000;
            long kivalasztott = -1;
            bool ass = false;

            using (FileStream s = new FileStream(ut, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1024 * 1024, FileOptions.SequentialScan))
            {
                long vege = s.Length;
                int elozo = -1;
                if (Id(s) != 0x1A45DFA3) throw new InvalidDataException("Ez nem MKV fájl.");
                // The header element's body is skipped using its size.
                s.Seek(Meret(s), SeekOrigin.Current);

                if (Id(s) != SEGMENT) throw new InvalidDataException("Hibás MKV.");
                long szegmMeret = Meret(s);
                // An unknown-size segment is taken to run to the end of the file.
                long szegmVege = szegmMeret < 0 ? vege : Math.Min(vege, s.Position + szegmMeret);

                // The loop stops once fewer than two bytes are left, too few for an ID and a size.
                while (s.Position < szegmVege - 2)
                {
                    uint azon; long meret;
                    // A truncated element header ends the scan, keeping the cues collected so far.
                    try { azon = Id(s); meret = Meret(s); } catch (EndOfStreamException) { break; }
                    long elem = s.Position;
                    long elemVege = meret < 0 ? szegmVege : Math.Min(szegmVege, elem + meret);

                    if (azon == INFO)
                    {
                        while (s.Position < elemVege)
                        {
                            uint t = Id(s); long n = Meret(s);
                            byte[] d = Olvas(s, n);
                            // This child's unsigned value replaces the default scale used by
                            // Blokk.
                            if (t == 0x2AD7B1) skala = Uint(d);
                        }
                    }
                    else if (azon == TRACKS)
                    {
                        while (s.Position < elemVege)
                        {
                            uint t = Id(s); long n = Meret(s);
                            long bejegyzesVege = s.Position + n;
                            // Only 0xAE children are read as track entries; anything else is
                            // jumped over.
                            if (t != 0xAE) { s.Position = bejegyzesVege; continue; }
                            Sav sav = new Sav();
                            while (s.Position < bejegyzesVege)
                            {
                                uint u = Id(s); long m = Meret(s);
                                // Only these six IDs are decoded; 0x22B59C and 0x22B59D both reach
                                // the default case and set Nyelv, so the later one wins.
                                if (u == 0xD7 || u == 0x83 || u == 0x86 || u == 0x22B59C || u == 0x22B59D || u == 0x536E)
                                {
                                    byte[] d = Olvas(s, m);
                                    switch (u)
                                    {
                                        case 0xD7: sav.Szam = (long)Uint(d); break;
                                        case 0x83: sav.Tipus = (int)Uint(d); break;   // 17 = felirat
                                        case 0x86: sav.Codec = Encoding.ASCII.GetString(d).TrimEnd('\0'); break;
                                        case 0x536E: sav.Nev = Encoding.UTF8.GetString(d).TrimEnd('\0'); break;
                                        default: sav.Nyelv = Encoding.ASCII.GetString(d).TrimEnd('\0'); break;
                                    }
                                }
                                else s.Seek(m, SeekOrigin.Current);
                            }
                            savok.Add(sav);
                        }
                        // Selection happens as soon as the tracks element ends, so any cluster met
                        // before it is passed over by the kivalasztott >= 0 test.
                        if (sorszam < 0 || sorszam >= savok.Count) throw new InvalidDataException("Nem találom a feliratsávot.");
                        Sav kivalaszt = savok[sorszam];
                        // Only codecs starting with S_TEXT are accepted; others throw with the
                        // codec named in the message.
                        if (!kivalaszt.Codec.StartsWith("S_TEXT", StringComparison.Ordinal))
                            throw new InvalidDataException("Ez képes felirat (" + kivalaszt.Codec + "), szöveggé nem fordítható.");
                        kivalasztott = kivalaszt.Szam;
                        // ASS/SSA payloads need their leading fields cut by AssSzoveg in Blokk.
                        ass = kivalaszt.Codec.Contains("ASS") || kivalaszt.Codec.Contains("SSA");
                    }
                    else if (azon == CLUSTER && kivalasztott >= 0)
                    {
                        // klaszterIdo is set by a 0xE7 child and applies to every later block in
                        // the cluster, so it must come before them.
                        long klaszterIdo = 0;
                        while (s.Position < elemVege)
                        {
                            long pos = s.Position;
                            uint blokkAzon; long blokkMerete;
                            try { blokkAzon = Id(s); blokkMerete = Meret(s); } catch (EndOfStreamException) { break; }
                            // An unknown-size cluster ends where another cluster or one of the
                            // other listed IDs starts; rewinding to pos lets the outer loop read
                            // that element.
                            if (meret < 0 && (blokkAzon == CLUSTER || blokkAzon == 0x1C53BB6B || blokkAzon == 0x1254C367 || blokkAzon == 0x114D9B74))
                            { s.Position = pos; break; }
                            long blokkVege = s.Position + blokkMerete;
                            // Simple blocks carry no duration, hence -1.
                            if (blokkAzon == 0xE7) klaszterIdo = (long)Uint(Olvas(s, blokkMerete));
                            else if (blokkAzon == 0xA3) Blokk(s, blokkMerete, kivalasztott, klaszterIdo, -1, skala, ass, sorok);
                            else if (blokkAzon == 0xA0)
                            {
                                // In a group the 0xA1 block's position is only remembered, because
                                // the 0x9B duration may follow it; the block is parsed after the
                                // whole group is read.
                                long blokkHely = -1, blokkHossz = 0; long tartam = -1;
                                while (s.Position < blokkVege)
                                {
                                    uint t = Id(s); long n = Meret(s);
                                    if (t == 0xA1) { blokkHely = s.Position; blokkHossz = n; s.Seek(n, SeekOrigin.Current); }
                                    else if (t == 0x9B) tartam = (long)Uint(Olvas(s, n));
                                    else s.Seek(n, SeekOrigin.Current);
                                }
                                if (blokkHely >= 0)
                                {
                                    long most = s.Position;
                                    // Blokk reads from the remembered position, and the group's
                                    // end position is restored afterwards.
                                    s.Position = blokkHely;
                                    Blokk(s, blokkHossz, kivalasztott, klaszterIdo, tartam, skala, ass, sorok);
                                    s.Position = most;
                                }
                            }
                            // Jumping to blokkVege keeps the scan aligned whatever each branch
                            // consumed.
                            s.Position = blokkVege;
                            // Percentage of the file read, e.g. 250 MB of 1000 MB gives 25; the
                            // callback fires only when it changes.
                            int sz = (int)(s.Position * 100 / Math.Max(1, vege));
                            if (sz != elozo && szazalek != null) { elozo = sz; szazalek(sz); }
                        }
                        if (meret >= 0) s.Position = elemVege;   // ismert méretű klaszter: kész vele
                        // continue bypasses the generic step below, so an unknown-size cluster
                        // does not end the scan.
                        continue;
                    }
                    if (meret < 0) break;   // ismeretlen méretű elemnél nem lehet továbblépni
                    s.Position = elemVege;
                }
            }
            // If no tracks element was met nothing was selected, and this throws the same message
            // as a bad index.
            if (kivalasztott < 0) throw new InvalidDataException("Nem találom a feliratsávot.");
            sorok.Sort((a, b) => a.Kezd.CompareTo(b.Kezd));
            // Cues whose end is not after their start get 4000 ms, cut short at the next cue's
            // start, and the last gets 3000 ms, e.g. starts 10000 and 12500 give the first an end
            // of 12500.
            for (int i = 0; i < sorok.Count; i++)
                if (sorok[i].Veg <= sorok[i].Kezd)
                    sorok[i].Veg = i + 1 < sorok.Count ? Math.Min(sorok[i].Kezd + 4000, sorok[i + 1].Kezd) : sorok[i].Kezd + 3000;
            return sorok;
        }

        // SimpleBlock/BlockGroup: sávszám, 2 bájt előjeles időeltolás, 1 bájt jelző
        static void Blokk(Stream s, long meret, long cel, long klaszterIdo, long tartam, double skala, bool ass, List<Sor> sorok)
        {
            // vege marks the end of the whole block payload, so the stream can be left there
            // whatever is read.
            long vege = s.Position + meret;
            // The track number is coded like a size, so Meret reads it; blocks of other tracks are
            // skipped.
            long sav = Meret(s);
            if (sav != cel) { s.Position = vege; return; }
            int h = s.ReadByte(), l = s.ReadByte();
            s.ReadByte();
            // Casting to short makes values above 0x7FFF negative, e.g. FF FE gives -2.
            short eltolas = (short)((h << 8) | l);
            byte[] adat = Olvas(s, vege - s.Position);
            // Trailing NULs are dropped before ASS fields are cut and tags cleaned; cues left
            // empty are discarded.
            string szoveg = Encoding.UTF8.GetString(adat).TrimEnd('\0');
            if (ass) szoveg = HunSub.AssSzoveg(szoveg, true);
            szoveg = HunSub.Tisztit(szoveg);
            if (szoveg.Length == 0) return;
            // With skala in nanoseconds per tick, dividing by 1e6 gives milliseconds: at the
            // default scale, cluster 5000 plus offset -2 gives 4998.
            long kezd = (long)((klaszterIdo + eltolas) * skala / 1e6);
            // Without a duration Veg is 0, which Feliratok later replaces with an estimated end.
            long veg = tartam >= 0 ? kezd + (long)(tartam * skala / 1e6) : 0;
            sorok.Add(new Sor { Kezd = kezd, Veg = veg, Szoveg = szoveg });
        }

        /// <summary>
        /// One track entry from the tracks element; the string fields start empty, so the S_TEXT
        /// check never meets null.
        /// </summary>
        internal sealed class Sav
        {
            internal long Szam;
            internal int Tipus;
            internal string Codec = string.Empty, Nyelv = string.Empty, Nev = string.Empty;
        }
    }
}
