/*
 * Wraps one libmpv client handle behind string-based calls. Strings go in as zero-terminated UTF-8
 * byte arrays and come back by reading bytes up to the terminator; strings that mpv allocates are
 * released with mpv_free. The constructor creates the handle, Opt sets options before Init, and
 * after Dispose the methods that check the handle return -1, 0 or null instead of calling mpv.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace ValneBex
{
    internal sealed class Mpv : IDisposable
    {
        private const string D = "libmpv-2.dll";
        private const CallingConvention C = CallingConvention.Cdecl;
        private IntPtr h;

        [DllImport(D, CallingConvention = C)] private static extern IntPtr mpv_create();
        [DllImport(D, CallingConvention = C)] private static extern int mpv_initialize(IntPtr h);
        [DllImport(D, CallingConvention = C)] private static extern void mpv_terminate_destroy(IntPtr h);
        [DllImport(D, CallingConvention = C)] private static extern int mpv_set_option_string(IntPtr h, byte[] n, byte[] v);
        [DllImport(D, CallingConvention = C)] private static extern int mpv_set_property_string(IntPtr h, byte[] n, byte[] v);
        [DllImport(D, CallingConvention = C)] private static extern IntPtr mpv_get_property_string(IntPtr h, byte[] n);
        [DllImport(D, CallingConvention = C)] private static extern int mpv_command(IntPtr h, IntPtr[] args);
        [DllImport(D, CallingConvention = C)] private static extern IntPtr mpv_wait_event(IntPtr h, double t);
        [DllImport(D, CallingConvention = C)] private static extern void mpv_free(IntPtr p);

        internal Mpv()
        {
            h = mpv_create();
            if (h == IntPtr.Zero) throw new Exception("Az mpv motor nem indult el.");
        }

        internal bool Ok { get { return h != IntPtr.Zero; } }

        /// <summary>
        /// Array.Resize fills the added byte with zero, which gives the C terminator; a null string
        /// becomes a single zero byte.
        /// </summary>
        private static byte[] U8(string s)
        {
            byte[] b = Encoding.UTF8.GetBytes(s ?? string.Empty);
            Array.Resize(ref b, b.Length + 1);
            return b;
        }
        /// <summary>
        /// Returns null for a null pointer; otherwise it collects bytes up to the first zero and
        /// decodes them as UTF-8.
        /// </summary>
        private static string Szoveg(IntPtr p)
        {
            if (p == IntPtr.Zero) return null;
            System.Collections.Generic.List<byte> bajtok = new System.Collections.Generic.List<byte>();
            for (int k = 0; ; k++)
            {
                byte b = Marshal.ReadByte(p, k);
                if (b == 0) break;
                bajtok.Add(b);
            }
            return Encoding.UTF8.GetString(bajtok.ToArray());
        }

        /// <summary>
        /// Returns mpv's status code unchecked; call it before Init, since it sets options rather
        /// than properties.
        /// </summary>
        internal int Opt(string n, string v) { return mpv_set_option_string(h, U8(n), U8(v)); }

        internal void Init()
        {
            int r = mpv_initialize(h);
            if (r < 0) throw new Exception("Az mpv motor beállítása nem sikerült (" + r + ").");
        }

        internal int Set(string n, string v) { return h == IntPtr.Zero ? -1 : mpv_set_property_string(h, U8(n), U8(v)); }
        internal int Set(string n, double v) { return Set(n, v.ToString(System.Globalization.CultureInfo.InvariantCulture)); }

        /// <summary>
        /// The returned copy is decoded before mpv_free in the finally block, so freeing cannot
        /// corrupt the result.
        /// </summary>
        internal string Get(string n)
        {
            if (h == IntPtr.Zero) return null;
            IntPtr p = mpv_get_property_string(h, U8(n));
            if (p == IntPtr.Zero) return null;
            try { return Szoveg(p); }
            finally { mpv_free(p); }
        }
        /// <summary>
        /// Parsed with the invariant culture, so "0.5" reads the same in every locale; a missing or
        /// unparsable value yields alap.
        /// </summary>
        internal double Szam(string n, double alap)
        {
            double v;
            string s = Get(n);
            return s != null && double.TryParse(s, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out v) ? v : alap;
        }
        internal bool Igen(string n) { return Get(n) == "yes"; }

        /// <summary>
        /// The array holds one more slot than there are arguments; that slot stays zero and
        /// terminates the list. The finally block frees only non-zero slots, so an allocation
        /// failure partway through still releases what was allocated.
        /// </summary>
        internal int Cmd(params string[] a)
        {
            if (h == IntPtr.Zero) return -1;
            IntPtr[] mutatok = new IntPtr[a.Length + 1]; // a NULL-lal záró tömb
            try
            {
                for (int k = 0; k < a.Length; k++)
                {
                    byte[] b = U8(a[k]);
                    mutatok[k] = Marshal.AllocHGlobal(b.Length);
                    Marshal.Copy(b, 0, mutatok[k], b.Length);
                }
                return mpv_command(h, mutatok);
            }
            finally
            {
                foreach (IntPtr m in mutatok) if (m != IntPtr.Zero) Marshal.FreeHGlobal(m);
            }
        }

        // Kiveszünk egy eseményt a sorból - 0-t ad, ilyenkor nincs mit (nem várakozik)
        internal int Esemeny(out string[] uzenet)
        {
            uzenet = null;
            if (h == IntPtr.Zero) return 0;
            IntPtr ptr = mpv_wait_event(h, 0);
            int tipus = Marshal.ReadInt32(ptr, 0);
            if (tipus == 16) // MPV_EVENT_CLIENT_MESSAGE
            {
                IntPtr msg = Marshal.ReadIntPtr(ptr, 16);
                if (msg != IntPtr.Zero)
                {
                    int n = Marshal.ReadInt32(msg, 0);
                    IntPtr args = Marshal.ReadIntPtr(msg, IntPtr.Size);
                    uzenet = new string[n];
                    for (int k = 0; k < n; k++) uzenet[k] = Szoveg(Marshal.ReadIntPtr(args, k * IntPtr.Size));
                }
            }
            return tipus;
        }

        /// <summary>
        /// Clearing h before destroying makes a second Dispose a no-op and stops the checked
        /// methods from reaching the destroyed handle.
        /// </summary>
        public void Dispose()
        {
            if (h != IntPtr.Zero)
            {
                IntPtr m = h;
                h = IntPtr.Zero;
                mpv_terminate_destroy(m);
            }
        }
    }
}
