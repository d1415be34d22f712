/*
 * Runs HunSub.Fordit against a loopback HTTP listener and checks both the text it sends and how
 * the returned segments land back on the cues. Each test gets a fresh Fordito, which records every
 * request in Kerdesek and is disposed afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;
using Xunit;

namespace ValneBex.Tests
{
    // A loopback listener that answers in the online translator's JSON shape, with VALNEBEX_FORDITO
    // pointing at it: each request's q is handed to Valasz, whose strings become the segments.
    public sealed class Fordito : IDisposable
    {
        readonly HttpListener http = new HttpListener();
        internal readonly List<string> Kerdesek = new List<string>();
        internal Func<string, string[]> Valasz;

        public Fordito()
        {
            // The same random port, from 20000 to 59999, feeds both the prefix and the variable.
            int port = new Random().Next(20000, 60000);
            http.Prefixes.Add("http://127.0.0.1:" + port + "/");
            http.Start();
            Environment.SetEnvironmentVariable("VALNEBEX_FORDITO", "http://127.0.0.1:" + port);
            http.BeginGetContext(Kiszolgal, null);
        }

        void Kiszolgal(IAsyncResult ar)
        {
            HttpListenerContext c;
            // The next accept is queued before answering, so later requests are still served.
            // After Close, EndGetContext throws and the callback returns.
            try { c = http.EndGetContext(ar); http.BeginGetContext(Kiszolgal, null); } catch (Exception) { return; }
            // Drops the two-character "q=" prefix of the form body before unescaping.
            string q = Uri.UnescapeDataString(new StreamReader(c.Request.InputStream).ReadToEnd().Substring(2));
            // Locked because listener callbacks run on pool threads.
            lock (Kerdesek) Kerdesek.Add(c.Request.Url.Query + " " + q);
            // Reply shape: [segments, null, "en"], each segment [text, q, null, null, 10].
            byte[] b = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(
                new object[] { Valasz(q).Select(s => new object[] { s, q, null, null, 10 }).ToArray(), null, "en" }));
            c.Response.OutputStream.Write(b, 0, b.Length);
            c.Response.Close();
        }

        public void Dispose()
        {
            // Cleared first, so that nothing later is pointed at the closed port.
            Environment.SetEnvironmentVariable("VALNEBEX_FORDITO", null);
            http.Close();
        }
    }

    public class ForditTests : IDisposable
    {
        readonly Fordito f = new Fordito();

        public void Dispose() { f.Dispose(); }

        static List<Sor> Sorok(params string[] t) { return t.Select(x => new Sor { Szoveg = x }).ToList(); }

        [Fact]
        public void EachCueGetsItsOwnTextBackByItsMarker()
        {
            // Segments split inside a line, marker 1 loosened, marker 2 missing, cue 3 long.
            f.Valasz = q => new[] { "[[0]] Szia,\n[ [1", "] ] hogy vagy?\n", "[[3]] Ez egy nagyon hosszú sor, amely nem fér el egy sorban." };
            // As expected below, the request turns cue 1's inner newline into a space, cue 2 keeps
            // its English text, and cue 3 comes back split over two lines.
            List<Sor> s = Sorok("Hello,", "How are\nyou?", "Bye", "This is a very long line that doesn't fit on one line.");
            HunSub.Fordit(s, "en", null);
            Assert.Equal(new[] { "Szia,", "hogy vagy?", "Bye", "Ez egy nagyon hosszú sor,\namely nem fér el egy sorban." }, s.Select(x => x.Szoveg));
            Assert.Equal("?client=gtx&dt=t&sl=en&tl=hu [[0]] Hello,\n[[1]] How are you?\n[[2]] Bye\n[[3]] This is a very long line that doesn't fit on one line.\n",
                Assert.Single(f.Kerdesek));
        }

        [Fact]
        public void LongListGoesOutInBatchesAndProgressReaches100()
        {
            // Each non-empty request line returns as its own segment with a turned into á. Markers
            // hold no a, so "[[2]] a" answers "[[2]] á\n".
            f.Valasz = q => q.Split('\n').Where(x => x.Length > 0).Select(x => x.Replace("a", "á") + "\n").ToArray();
            // Two 1700-character cues and a short one need more than one request.
            List<Sor> s = Sorok(new string('a', 1700), new string('a', 1700), "a");
            List<int> szazalek = new List<int>();
            HunSub.Fordit(s, "auto", szazalek.Add);
            Assert.Equal(2, f.Kerdesek.Count);
            Assert.Equal(new[] { 66, 100 }, szazalek);
            Assert.Equal(new[] { new string('á', 1700), new string('á', 1700), "á" }, s.Select(x => x.Szoveg));
        }
    }
}
