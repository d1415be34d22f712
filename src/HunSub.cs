/*
 * Turns subtitle cues into a Hungarian SRT file. Fajl parses an SRT or ASS/SSA file into Sor cues
 * sorted by start time. Fordit sends the cue text in numbered batches to an online translation
 * endpoint and writes the translations back into the same list. SrtMent then saves that list as
 * numbered SRT blocks. Tisztit and AssSzoveg are also used by the MKV reader, so cues taken from a
 * container get the same cleanup, and all times are milliseconds, with -1 for an unparsable time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace ValneBex
{
    // Már létező mkv-ból (vagy srt/ass-ból) magyar srt készítése, a Google fordítóval
    static class HunSub
    {
        /// <summary>
        /// Matches brace override blocks and angle-bracket tags; each match is removed entirely,
        /// including its contents.
        /// </summary>
        static readonly Regex Cimke = new Regex(@"\{[^}]*\}|<[^>]+>", RegexOptions.Compiled);

        // Formázó kódok, sortörés jelek nélkül, szóközökre szabva
        internal static string Tisztit(string t)
        {
            // Both \N and \n become real newlines and \h becomes a space before tags are removed,
            // e.g. "{\i1}Hi\Nthere" becomes "Hi", a newline, then "there".
            t = Cimke.Replace(t.Replace("\\N", "\n").Replace("\\n", "\n").Replace("\\h", " "), string.Empty);
            // Only spaces and tabs are collapsed, so newlines survive; Trim then drops whitespace,
            // newlines included, at both ends.
            return Regex.Replace(t.Replace("\r", string.Empty), @"[ \t]+", " ").Trim();
        }

        // ASS Dialogue sor: a szöveg a nyolcadik (mkv-ban) vagy kilencedik vessző után jön
        internal static string AssSzoveg(string sor, bool mkv)
        {
            // Counting commas from the left leaves any commas inside the text itself intact; file
            // lines passed without "Dialogue:" have nine fields before the text, MKV block
            // payloads one fewer.
            int kell = mkv ? 8 : 9, pont = 0, vesszo = 0;
            while (vesszo < kell && pont < sor.Length)
            { if (sor[pont] == ',') vesszo++; pont++; }
            // With too few commas the whole line comes back unchanged.
            return vesszo == kell ? sor.Substring(pont) : sor;
        }

        static long Ido(string s)
        {
            // Hours are optional and the fraction may follow a comma or a dot with one to three
            // digits, so both SRT and ASS times match; no match yields -1.
            Match m = Regex.Match(s.Trim(), @"(?:(\d+):)?(\d{1,2}):(\d{1,2})[,.](\d{1,3})");
            if (!m.Success) return -1;
            long o = m.Groups[1].Success ? long.Parse(m.Groups[1].Value) : 0;
            // Right-padding treats the fraction as a decimal part: "1:02:03.45" gives "450" and
            // ((1*60+2)*60+3)*1000+450 = 3723450.
            string ms = m.Groups[4].Value.PadRight(3, '0');
            return ((o * 60 + long.Parse(m.Groups[2].Value)) * 60 + long.Parse(m.Groups[3].Value)) * 1000L
                 + long.Parse(ms.Substring(0, 3));
        }

        internal static List<Sor> Fajl(string ut)
        {
            byte[] nyers = System.IO.File.ReadAllBytes(ut);
            string szoveg;
            // Strict UTF-8 decoding throws on invalid bytes, and that exception is what switches
            // to code page 1250 instead of silently inserting replacement characters.
            try { szoveg = new UTF8Encoding(false, true).GetString(nyers); }
            catch (DecoderFallbackException) { szoveg = Encoding.GetEncoding(1250).GetString(nyers); }
            // A decoded BOM is stripped and CRs are removed, so both formats split on bare
            // newlines.
            szoveg = szoveg.TrimStart('\uFEFF').Replace("\r", "");

            List<Sor> sorok = new List<Sor>();
            string ext = System.IO.Path.GetExtension(ut).ToLowerInvariant();
            if (ext == ".ass" || ext == ".ssa")
            {
                foreach (string r in szoveg.Split('\n'))
                {
                    if (!r.StartsWith("Dialogue:", StringComparison.OrdinalIgnoreCase)) continue;
                    // The comma split only supplies start and end times (fields 1 and 2) and the
                    // ten-field minimum; the text comes from AssSzoveg so its commas are kept.
                    string[] m = r.Substring(9).Split(',');
                    if (m.Length < 10) continue;
                    string t = Tisztit(AssSzoveg(r.Substring(9), false));
                    // Cues empty after cleanup are dropped; an unparsable time is stored as -1
                    // here rather than skipping the cue.
                    if (t.Length > 0) sorok.Add(new Sor { Kezd = Ido(m[1]), Veg = Ido(m[2]), Szoveg = t });
                }
            }
            else
            {
                // Blocks are separated by blank lines; the first line containing the arrow is
                // taken as timing and everything after it as text, so index numbers before it are
                // ignored.
                foreach (string r in Regex.Split(szoveg, @"\n\s*\n"))
                {
                    List<string> m = new List<string>(r.Split('\n'));
                    int nyil = m.FindIndex(x => x.Contains("-->"));
                    if (nyil < 0) continue;
                    string[] ido = m[nyil].Split(new[] { "-->" }, StringSplitOptions.None);
                    long kezd = Ido(ido[0]), veg = Ido(ido[1]);
                    string t = Tisztit(string.Join("\n", m.Skip(nyil + 1).ToArray()));
                    // Unlike the ASS branch, a cue without a parsable start is skipped, while an
                    // unparsable end stays -1.
                    if (kezd >= 0 && t.Length > 0) sorok.Add(new Sor { Kezd = kezd, Veg = veg, Szoveg = t });
                }
            }
            // Sorting by start gives SrtMent its output order even when the file lists cues out of
            // order.
            sorok.Sort((a, b) => a.Kezd.CompareTo(b.Kezd));
            return sorok;
        }

        /// <summary>
        /// Translates sorok in place from language code forras into Hungarian, batch by batch; if a
        /// batch fails three times it throws, leaving earlier batches already translated.
        /// </summary>
        internal static void Fordit(List<Sor> sorok, string forras, Action<int> szazalek)
        {
            // Sets TLS 1.2 for the whole process before any HTTPS request is made.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
            JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            int i = 0;
            while (i < sorok.Count)
            {
                StringBuilder sb = new StringBuilder();
                int kezdet = i;
                // A batch keeps taking cues until about 3200 characters are built, always at least
                // one; each cue is flattened to one line behind a batch-relative marker like
                // "[[0]] " so it can be found again in the translation.
                while (i < sorok.Count && (sb.Length < 3200 || i == kezdet))
                { sb.Append("[[").Append(i - kezdet).Append("]] ").Append(sorok[i].Szoveg.Replace("\n", " ")).Append('\n'); i++; }

                string valasz = null;
                // Up to three attempts, sleeping 1500 ms times the attempt number after each
                // WebException; other exceptions propagate immediately.
                for (int probalkozas = 0; probalkozas < 3 && valasz == null; probalkozas++) try
                {
                    using (System.Net.WebClient wc = new System.Net.WebClient())
                    {
                        wc.Encoding = Encoding.UTF8;
                        wc.Headers[System.Net.HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded;charset=UTF-8";
                        wc.Headers[System.Net.HttpRequestHeader.UserAgent] = "Mozilla/5.0 ValneBex";
                        valasz = wc.UploadString((Environment.GetEnvironmentVariable("VALNEBEX_FORDITO") ?? "https://translate.googleapis.com") + "/translate_a/single?client=gtx&dt=t"
                            + "&sl=" + forras + "&tl=hu", "q=" + Uri.EscapeDataString(sb.ToString()));
                    }
                }
                catch (System.Net.WebException) { System.Threading.Thread.Sleep(1500 * (probalkozas + 1)); }
                if (valasz == null) throw new Exception("A fordító most nem érhető el (nincs internet, vagy túl sok kérés).");

                // The first element of the root array is treated as a list of segments, and the
                // first string of each is appended, rebuilding the translated batch.
                object[] gyoker = json.DeserializeObject(valasz) as object[];
                object[] mondatok = gyoker != null && gyoker.Length > 0 ? gyoker[0] as object[] : null;
                StringBuilder forditott = new StringBuilder();
                if (mondatok != null) foreach (object o in mondatok)
                {
                    object[] tagok = o as object[];
                    if (tagok != null && tagok.Length > 0 && tagok[0] is string) forditott.Append((string)tagok[0]);
                }
                // Markers are matched loosely so spaces inserted by the translator, such as "[ [3]
                // ]", still match; the text between one marker and the next belongs to that cue.
                MatchCollection jelolok = Regex.Matches(forditott.ToString(), @"\[\s*\[\s*(\d+)\s*\]\s*\]");
                for (int k = 0; k < jelolok.Count; k++)
                {
                    int n;
                    // Markers pointing past this batch are ignored; a cue whose marker is lost or
                    // whose text comes back empty keeps its original text.
                    if (!int.TryParse(jelolok[k].Groups[1].Value, out n) || kezdet + n >= i) continue;
                    int kezdo = jelolok[k].Index + jelolok[k].Length;
                    int vege = k + 1 < jelolok.Count ? jelolok[k + 1].Index : forditott.Length;
                    string t = forditott.ToString(kezdo, vege - kezdo).Trim();
                    if (t.Length > 0) sorok[kezdet + n].Szoveg = Tores(t);
                }
                // Progress is the share of cues sent so far, e.g. 150 of 600 gives 25.
                if (szazalek != null) szazalek(i * 100 / sorok.Count);
                // A short pause separates consecutive requests.
                System.Threading.Thread.Sleep(250);
            }
        }

        // Feliratban két sor olvasható — ne fusson ki a képkockából
        static string Tores(string s)
        {
            // Lines of at most 42 characters, or ones already broken, are returned unchanged.
            if (s.Length <= 42 || s.Contains("\n")) return s;
            int kozep = s.Length / 2;
            int be = s.LastIndexOf(' ', kozep), ki = s.IndexOf(' ', kozep);
            // Picks the space nearest the middle, the left one on a tie: a 50-character line has
            // middle 25, and spaces at 23 and 28 give 23.
            int hely = be < 0 ? ki : ki < 0 ? be : (kozep - be <= ki - kozep ? be : ki);
            // The chosen space is replaced by the newline; a space at index 0 or no space at all
            // leaves the text unsplit.
            return hely > 0 ? s.Substring(0, hely) + "\n" + s.Substring(hely + 1) : s;
        }

        /// <summary>
        /// Cues are numbered from 1 in list order, with CRLF line ends, and written with a UTF-8
        /// BOM.
        /// </summary>
        internal static void SrtMent(List<Sor> sorok, string ut)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < sorok.Count; i++)
                sb.Append(i + 1).Append("\r\n")
                  .Append(Srt(sorok[i].Kezd)).Append(" --> ").Append(Srt(sorok[i].Veg)).Append("\r\n")
                  .Append(sorok[i].Szoveg.Replace("\n", "\r\n")).Append("\r\n\r\n");
            // Writing to a .tmp file and moving it over the target means an existing output is
            // only deleted after the new content is fully written.
            string csere = ut + ".tmp";
            System.IO.File.WriteAllText(csere, sb.ToString(), new UTF8Encoding(true));
            if (System.IO.File.Exists(ut)) System.IO.File.Delete(ut);
            System.IO.File.Move(csere, ut);
        }

        static string Srt(long ms)
        {
            // Negative times, such as a -1 end, clamp to 00:00:00,000; TotalHours keeps times past
            // a day from wrapping.
            TimeSpan t = TimeSpan.FromMilliseconds(Math.Max(0, ms));
            return ((int)t.TotalHours).ToString("00") + ":" + t.Minutes.ToString("00") + ":"
                 + t.Seconds.ToString("00") + "," + t.Milliseconds.ToString("000");
        }
    }
}
