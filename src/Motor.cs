/*
 * Finds, downloads and loads the native mpv player library, and themes the app's window title
 * bars. Motor looks for libmpv-2.dll in the motor folder or the program folder and loads it by
 * full path, with retries. When loading fails, it puts a readable error in Hiba, naming any
 * imported DLLs it cannot find by reading the file's PE import table. Letolt fetches the latest
 * 64-bit build and an extractor, unpacks only the DLLs, then adds a Vulkan loader if the system
 * lacks one; every download streams through Lehuz and reports progress through the jelez callback.
 * ZenvotiaCimsor polls on a UI timer and styles each new window handle once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace ValneBex
{
    internal static class Motor
    {
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr LoadLibraryEx(string ut, IntPtr f, uint jelzo);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool SetDllDirectory(string ut);

        /// <summary>
        /// Set only by a successful LoadLibraryEx; once it is true, Betolt returns at once, so the
        /// library is loaded at most once per process.
        /// </summary>
        private static bool betoltve;
        /// <summary>
        /// Holds the message from the most recent failed load attempt and is never cleared, so read
        /// it only after Betolt returns false.
        /// </summary>
        internal static string Hiba;

        /// <summary>
        /// Each line binds an mpv input name to a script-message command whose arguments are
        /// zenvotia and an action word; such messages can come back as client-message events that
        /// Mpv.Esemeny returns as string arrays.
        /// </summary>
        internal const string InputConf =
            "MBTN_LEFT script-message zenvotia katt\n" +
            "MBTN_LEFT_DBL script-message zenvotia dupla\n" +
            "MBTN_RIGHT script-message zenvotia jobb\n" +
            "WHEEL_UP script-message zenvotia fel\n" +
            "WHEEL_DOWN script-message zenvotia le\n";

        internal static string Mappa => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "motor");
        internal static string Dll => Path.Combine(Mappa, "libmpv-2.dll");

        /// <summary>
        /// Returns false at once, without setting Hiba, if neither folder holds the file. Otherwise
        /// it tries up to three loads and sleeps 1.5 s after every failure, including the last, so
        /// a total failure costs about 4.5 s. Loading by full path lets the Mpv class's DllImport
        /// by bare file name bind to the module already in the process.
        /// </summary>
        internal static bool Betolt()
        {
            if (betoltve) return true;
            string ut = Dll;
            if (!File.Exists(ut))
            {
                ut = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "libmpv-2.dll");
                if (!File.Exists(ut)) return false;
            }
            for (int probal = 0; probal < 3 && !betoltve; probal++)
            {
                try
                {
                    // A dll ismeri a TÖBBI mellékelt libjét
                    SetDllDirectory(Path.GetDirectoryName(ut));
                }
                catch (System.Exception)
                {
                }
                betoltve = LoadLibraryEx(ut, IntPtr.Zero, 0x00000008) != IntPtr.Zero; // LOAD_WITH_ALTERED_SEARCH_PATH
                if (!betoltve)
                {
                    // The error code must be read right after the failed call, because Hianyzok
                    // makes further LoadLibraryEx calls that would overwrite it.
                    int kod = Marshal.GetLastWin32Error();
                    // KIDERÍTJÜK, MELYIK fájl hiányzik
                    string hianyzok = Hianyzok(ut);

                    long meret = 0;
                    try
                    {
                        meret = new FileInfo(ut).Length;
                    }
                    catch (System.Exception)
                    {
                    }
                    // The shift floors the size to whole MiB; for example, a 31,457,280-byte file
                    // gives 30 MB. The missing-component line is appended only when Hianyzok
                    // returned names.
                    Hiba = new System.ComponentModel.Win32Exception(kod).Message + " (kód " + kod +
                        ", " + (meret >> 20) + " MB, " + (Environment.Is64BitProcess ? "64" : "32") +
                        " bites program)" +
                        (hianyzok.Length > 0 ? "\nHiányzó Windows-összetevő: " + hianyzok : string.Empty);
                    System.Threading.Thread.Sleep(1500);
                }
            }
            return betoltve;
        }

        /// <summary>
        /// Runs synchronously and throws on any failure. A regex over the raw JSON text picks the
        /// first download address whose file is named like mpv-dev-x86_64-&lt;8
        /// digits&gt;-git-&lt;hex&gt;.7z.
        /// </summary>
        internal static void Letolt(Action<string> jelez)
        {
            // ServicePointManager settings are process-wide, so this also covers the later
            // requests in Lehuz and Vulkan.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            Directory.CreateDirectory(Mappa);
            jelez("Keresem a legújabb motort…");
            string valasz;
            using (WebClient http = new WebClient())
            {
                http.Headers.Add("User-Agent", "ValneBex");
                valasz = http.DownloadString("https://api.github.com/repos/shinchiro/mpv-winbuild-cmake/releases/latest");
            }
            Match m = Regex.Match(valasz, "\"browser_download_url\"\\s*:\\s*\"(https://[^\"]*/mpv-dev-x86_64-\\d{8}-git-[0-9a-f]+\\.7z)\"");
            if (!m.Success) throw new Exception("Nem találtam a motort a letöltő oldalon.");
            string csomag = Path.Combine(Mappa, "motor.7z");
            string ki7zr = Path.Combine(Mappa, "7zr.exe");
            try
            {
                Lehuz(m.Groups[1].Value, csomag, jelez, "Motor letöltése");
                Lehuz("https://www.7-zip.org/a/7zr.exe", ki7zr, jelez, "Kibontó letöltése");
                jelez("Kibontás…");
                // The e command drops archive folders, so every *.dll found recursively lands
                // directly in Mappa, and -y overwrites existing copies. A run longer than two
                // minutes is killed. Success is judged only by whether libmpv-2.dll now exists.
                using (System.Diagnostics.Process p = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(ki7zr,
                    "e \"" + csomag + "\" *.dll -r -o\"" + Mappa + "\" -y")
                    { CreateNoWindow = true, UseShellExecute = false, WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden }))
                    if (!p.WaitForExit(120000)) { p.Kill(); p.WaitForExit(); }
                if (!File.Exists(Dll)) throw new Exception("A kibontás nem sikerült.");
            }
            finally
            {
                // Runs whether the steps above succeeded or threw, so the temporary package and
                // extractor do not stay in Mappa; failures to delete are ignored.
                try { File.Delete(csomag); } catch (System.Exception) { }
                try { File.Delete(ki7zr); } catch (System.Exception) { }
            }
            if (VulkanKell()) Vulkan(jelez);
            jelez("✅ A motor kész.");
        }

        /// <summary>
        /// True only when Mappa holds no vulkan-1.dll and Windows' normal search cannot load one
        /// either.
        /// </summary>
        internal static bool VulkanKell()
        {
            if (File.Exists(Path.Combine(Mappa, "vulkan-1.dll"))) return false;
            return LoadLibraryEx("vulkan-1.dll", IntPtr.Zero, 0) == IntPtr.Zero; // szabványos keresés
        }

        // A VULKAN NEM része a Windowsnak: a Silk.NET nuget-csomagból vagy a LunarG
        // hivatalos összetevőiből töltjük le
        internal static void Vulkan(Action<string> jelez)
        {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            Directory.CreateDirectory(Mappa);
            string zip = Path.Combine(Mappa, "vulkan.zip");
            try
            {
                // Tried in order: the first address that downloads and yields a matching entry
                // returns. Only when all of them fail does the method throw, with the last error's
                // message.
                string[] cimek = {
                    "https://www.nuget.org/api/v2/package/Silk.NET.Vulkan.Loader.Native/2025.9.12",
                    "https://sdk.lunarg.com/sdk/download/latest/windows/vulkan-runtime-components.zip?u=" };
                Exception utolso = null;
                foreach (string cim in cimek)
                {
                    try
                    {
                        Lehuz(cim, zip, jelez, "Vulkan összetevő letöltése");
                        jelez("Vulkan kibontása…");
                        using (ZipArchive arch = ZipFile.OpenRead(zip))
                        {
                            // Names are lowered and slash-normalized first, so an entry such as
                            // runtimes\win-x64\native\Vulkan-1.dll matches, while any path
                            // containing arm64 is rejected.
                            ZipArchiveEntry e = arch.Entries.FirstOrDefault(x =>
                            {
                                string n = x.FullName.Replace('\\', '/').ToLowerInvariant();
                                return n.EndsWith("/vulkan-1.dll") && n.Contains("x64") && !n.Contains("arm64");
                            });
                            if (e == null) throw new Exception("A Vulkan csomagban nincs 64 bites vulkan-1.dll.");
                            using (Stream be = e.Open())
                            using (FileStream ki = File.Create(Path.Combine(Mappa, "vulkan-1.dll")))
                                be.CopyTo(ki);
                        }
                        return;
                    }
                    catch (Exception ke) { utolso = ke; }
                }
                throw new Exception("A Vulkan összetevő letöltése nem sikerült: " + (utolso != null ? utolso.Message : string.Empty));
            }
            finally
            {
                try { File.Delete(zip); } catch (System.Exception) { }
            }
        }

        /// <summary>
        /// Follows redirects and overwrites cel. A progress report is sent only once more than 1
        /// MiB has arrived since the last one, and the total is shown only when the server sent a
        /// length. For example, 5.2 MiB of a 30 MiB response gives Motor letöltése: 5 / 30 MB.
        /// </summary>
        private static void Lehuz(string url, string cel, Action<string> jelez, string mit)
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.UserAgent = "ValneBex";
            req.AllowAutoRedirect = true;
            using (WebResponse resp = req.GetResponse())
            using (Stream be = resp.GetResponseStream())
            using (FileStream ki = File.Create(cel))
            {
                long osszes = resp.ContentLength, kesz = 0, jelzett = 0;
                byte[] puffer = new byte[81920];
                int n;
                while ((n = be.Read(puffer, 0, puffer.Length)) > 0)
                {
                    ki.Write(puffer, 0, n);
                    kesz += n;
                    if (kesz - jelzett > 1048576)
                    {
                        jelzett = kesz;
                        jelez(mit + ": " + (kesz >> 20) + (osszes > 0 ? " / " + (osszes >> 20) : string.Empty) + " MB");
                    }
                }
            }
        }

        // A dll (Windows) PE-felépítéséből derül ki, MELYIK mellékelt libtől nem indul el -
        // ez kell ahhoz, hogy a felhasználó (és a bejelentés) ne tippelgessen
        internal static string Hianyzok(string dll)
        {
            // Reads the PE header offset at byte 60, then the section count and the
            // optional-header size. The PE32+ magic 0x20B moves the import-directory entry from
            // 104 to 120 bytes into the optional header, and 40-byte section headers follow that
            // header. Any bad offset throws and is swallowed, and the names gathered so far are
            // returned.
            System.Collections.Generic.List<string> lista = new System.Collections.Generic.List<string>();
            try
            {
                byte[] d = File.ReadAllBytes(dll);
                int e = BitConverter.ToInt32(d, 60);
                int szekciok = BitConverter.ToUInt16(d, e + 6);
                int opcio = BitConverter.ToUInt16(d, e + 20);
                int opciok = e + 24;
                bool plus = BitConverter.ToUInt16(d, opciok) == 0x20B;
                int import = BitConverter.ToInt32(d, opciok + (plus ? 120 : 104));
                int sz = opciok + opcio;
                // Maps an RVA to a file offset through the section that contains it, using the
                // larger of the virtual and raw sizes; returns -1 when no section holds the RVA.
                Func<int, int> offset = rva =>
                {
                    for (int i = 0; i < szekciok; i++)
                    {
                        int t = sz + i * 40;
                        int virt = BitConverter.ToInt32(d, t + 12), meret = Math.Max(BitConverter.ToInt32(d, t + 8), BitConverter.ToInt32(d, t + 16)), fn = BitConverter.ToInt32(d, t + 20);
                        if (rva >= virt && rva < virt + meret) return rva - virt + fn;
                    }
                    return -1;
                };
                // Walks 20-byte import descriptors until it reaches a zero name field or the end
                // of the file. A name is listed only if the system search cannot load it and no
                // file of that name sits beside the dll.
                for (int k = offset(import); k > 0 && k + 20 <= d.Length; k += 20)
                {
                    int nevRvaja = BitConverter.ToInt32(d, k + 12);
                    if (nevRvaja == 0) break;
                    int nevOffs = offset(nevRvaja);
                    if (nevOffs < 0) continue;
                    int v = nevOffs; while (v < d.Length && d[v] != 0) v++;
                    string kell = Encoding.ASCII.GetString(d, nevOffs, v - nevOffs);
                    if (LoadLibraryEx(kell, IntPtr.Zero, 0) == IntPtr.Zero
                        && !File.Exists(Path.Combine(Path.GetDirectoryName(dll), kell)))
                        lista.Add(kell);
                }
            }
            catch (System.Exception)
            {
            }
            return string.Join(", ", lista);
        }
    }
}

public static class ZenvotiaCimsor
{
    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int ertek, int meret);
    [DllImport("user32.dll")]
    private static extern bool EnumThreadWindows(uint szal, EnumProc f, IntPtr l);
    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(IntPtr h);
    [DllImport("kernel32.dll")]
    private static extern uint GetCurrentThreadId();
    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(IntPtr h, IntPtr utana, int x, int y, int w, int m, uint jelzok);
    [DllImport("user32.dll")]
    private static extern int GetWindowLong(IntPtr h, int i);

    /// <summary>
    /// Tries dark mode through attribute 20, using 19 only when 20 returns a failure code. It then
    /// sets three color attributes from the static fields and finishes with a SetWindowPos call
    /// that passes flag bits only. All exceptions are swallowed.
    /// </summary>
    public static void Alkalmaz(IntPtr h)
    {
        try
        {
            int sotet = 1;
            if (DwmSetWindowAttribute(h, 20, ref sotet, 4) != 0) DwmSetWindowAttribute(h, 19, ref sotet, 4);
            int hatter = Hatter, felirat = Felirat, keret = Keret;
            DwmSetWindowAttribute(h, 35, ref hatter, 4);
            DwmSetWindowAttribute(h, 36, ref felirat, 4);
            DwmSetWindowAttribute(h, 34, ref keret, 4);
            SetWindowPos(h, IntPtr.Zero, 0, 0, 0, 0, 0x0001 | 0x0002 | 0x0004 | 0x0010 | 0x0020);
        }
        catch (System.Exception)
        {
        }
    }

    /// <summary>
    /// Read only when a window is styled; handles already in kesz are skipped, so changing these
    /// affects only windows styled later.
    /// </summary>
    public static int Hatter = 3810069, Felirat = 16511982, Keret = 6965556;
    private delegate bool EnumProc(IntPtr h, IntPtr l);

    /// <summary>
    /// Calls after the first do nothing. Every 120 ms, on the UI thread, it styles each open form
    /// that has a border and a created handle, then enumerates the thread's top-level windows to
    /// reach captioned windows that are not forms.
    /// </summary>
    public static void Figyel()
    {
        if (ora != null) return;
        ora = new Timer() { Interval = 120 };
        ora.Tick += delegate
        {
            try
            {
                foreach (Form f in Application.OpenForms)
                {
                    if (f.FormBorderStyle == FormBorderStyle.None || !f.IsHandleCreated) continue;
                    if (kesz.Add(f.Handle)) Alkalmaz(f.Handle);
                }
                EnumThreadWindows(GetCurrentThreadId(), bejar, IntPtr.Zero);
                // kesz makes each handle styled once; clearing it past 500 entries limits its
                // growth, and every open window is styled again on the next tick.
                if (kesz.Count > 500) kesz.Clear();
            }
            catch (System.Exception)
            {
            }
        };
        ora.Start();
    }
    private static Timer ora;
    private static readonly HashSet<IntPtr> kesz = new HashSet<IntPtr>();
    /// <summary>
    /// Held in a static field so the delegate passed to native code stays reachable. All bits of
    /// 0x00C00000 must be set in the window's style; returning true keeps the enumeration going.
    /// </summary>
    private static readonly EnumProc bejar = delegate(IntPtr h, IntPtr l)
    {
        if (IsWindowVisible(h) && (GetWindowLong(h, -16) & 0x00C00000) == 0x00C00000 && kesz.Add(h)) Alkalmaz(h);
        return true;
    };
}
