/*
 * Keeps the subtitle and volume settings in a key=value text file next to the executable, and
 * provides the palette, a slider and a settings dialog that use them. Beall.Betolt reads the file,
 * clamps each number and falls back to the Felirat defaults, and Ment writes the same keys back.
 * Csuszka is a self-painted slider: drags report through Mozgat, the release through Elenged, and
 * Allit ignores outside updates while a drag is in progress. FeliratAblak edits a private copy of
 * a Felirat and pushes every change through the alkalmaz callback while repainting its preview
 * panel. If it closes without OK, it re-applies an untouched snapshot; timing shifts go straight
 * through the csuszt callback.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Windows.Forms;

namespace ValneBex
{
    /// <summary>
    /// Fixed colour palette shared by the slider and the dialog for backgrounds, buttons, lines,
    /// text and highlights.
    /// </summary>
    internal static class Szin
    {
        internal static readonly Color Hatter = Color.FromArgb(14, 30, 58);
        internal static readonly Color Panel = Color.FromArgb(21, 40, 74);
        internal static readonly Color Gomb = Color.FromArgb(30, 54, 96);
        internal static readonly Color Vonal = Color.FromArgb(52, 78, 124);
        internal static readonly Color Ir = Color.FromArgb(238, 243, 251);
        internal static readonly Color Halvany = Color.FromArgb(176, 194, 222);
        internal static readonly Color Arany = Color.FromArgb(255, 210, 122);
        internal static readonly Color Kek = Color.FromArgb(77, 143, 224);
    }

    // Felirat beállításai – mentve a beallitas.txt-be
    internal sealed class Felirat
    {
        /// <summary>
        /// The field initialisers are the defaults: Betolt falls back to the same values, and the
        /// defaults button builds a fresh instance to read them from.
        /// </summary>
        internal bool Doboz = false;
        internal int Meret = 55;
        internal int Korvonal = 3;
        internal int Pozicio = 100;
        /// <summary>
        /// Held as an HTML hex string such as "#FFE14D" and parsed with ColorTranslator.FromHtml
        /// when painting.
        /// </summary>
        internal string Szin = "#FFFFFF";
        internal string Betu = "Segoe UI";
        /// <summary>
        /// The dialog only produces "auto", "cp1250" or "utf8"; any other stored text is shown as
        /// the automatic choice.
        /// </summary>
        internal string Kodolas = "auto";
        internal bool Felkover = true;
        internal bool HunSubAuto = true;
        /// <summary>
        /// The shallow copy is enough for independence because every field is a value type or an
        /// immutable string.
        /// </summary>
        internal Felirat Masolat() { return (Felirat)this.MemberwiseClone(); }
    }

    internal sealed class Beall
    {
        internal Felirat F = new Felirat();
        internal int Hangero = 100;
        /// <summary>
        /// Recomputed on each access, so it always points into the application's base directory.
        /// </summary>
        private static string Fajl { get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "beallitas.txt"); } }

        /// <summary>
        /// A missing file yields pure defaults, and any exception is swallowed. Fields assigned
        /// before a failure keep their loaded values, and the rest stay at their defaults.
        /// </summary>
        internal static Beall Betolt()
        {
            var b = new Beall();
            try
            {
                if (!File.Exists(Fajl)) return b;
                var d = new Dictionary<string, string>();
                foreach (string s in File.ReadAllLines(Fajl))
                {
                    // Splits at the first '=' only, so values may themselves contain '='. Lines
                    // without '=', or starting with it, are skipped, and a repeated key keeps its
                    // last value. Example: "felirat_meret = 80" gives key "felirat_meret" and
                    // value "80".
                    int e = s.IndexOf('=');
                    if (e > 0) d[s.Substring(0, e).Trim()] = s.Substring(e + 1).Trim();
                }
                // Returns the parsed integer, or the fallback a when the key is absent or not an
                // integer.
                Func<string, int, int> I = delegate(string k, int a) { int v; string t; return d.TryGetValue(k, out t) && int.TryParse(t, out v) ? v : a; };
                // An empty value after trimming counts as absent, so the fallback is used.
                Func<string, string, string> T = delegate(string k, string a) { string t; return d.TryGetValue(k, out t) && t.Length > 0 ? t : a; };
                // Clamped into the ranges the dialog controls accept: 200 becomes 150, 10 becomes
                // 15, and "abc" becomes 55.
                b.F.Meret = Math.Max(15, Math.Min(150, I("felirat_meret", 55)));
                b.F.Korvonal = Math.Max(0, Math.Min(10, I("felirat_korvonal", 3)));
                b.F.Pozicio = Math.Max(50, Math.Min(100, I("felirat_pozicio", 100)));
                // Not validated here; an unparsable string only surfaces when the dialog or
                // preview calls FromHtml.
                b.F.Szin = T("felirat_szin", "#FFFFFF");
                b.F.Betu = T("felirat_betu", "Segoe UI");
                b.F.Kodolas = T("felirat_kodolas", "auto");
                // Only the exact text "1" means true; "true" or "yes" read as false.
                b.F.Felkover = T("felirat_felkover", "1") == "1";
                b.F.HunSubAuto = T("hunsub_auto", "1") == "1";
                b.F.Doboz = T("felirat_doboz", "0") == "1";
                b.Hangero = Math.Max(0, Math.Min(100, I("hangero", 100)));
            }
            catch (Exception) { }
            return b;
        }
        internal void Ment()
        {
            try
            {
                // Rewrites the whole file with the same keys Betolt reads, so a save followed by a
                // load round-trips. Write errors are ignored silently.
                File.WriteAllLines(Fajl, new[] {
                    "felirat_meret=" + F.Meret, "felirat_korvonal=" + F.Korvonal, "felirat_pozicio=" + F.Pozicio,
                    "felirat_szin=" + F.Szin, "felirat_betu=" + F.Betu, "felirat_kodolas=" + F.Kodolas,
                    "felirat_felkover=" + (F.Felkover ? "1" : "0"), "felirat_doboz=" + (F.Doboz ? "1" : "0"),
                    "hunsub_auto=" + (F.HunSubAuto ? "1" : "0"), "hangero=" + Hangero });
            }
            catch (Exception) { }
        }
    }

    // Egyszerű, húzható csúszka
    internal sealed class Csuszka : Control
    {
        /// <summary>
        /// Position in the same units as Max, kept within 0..Max by Hol.
        /// </summary>
        internal double Ertek;
        internal double Max = 1;
        internal Csuszka()
        {
            // Double buffering with full custom painting avoids flicker while dragging, and
            // ResizeRedraw repaints when the width changes.
            SetStyle(ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint, true);
            BackColor = Szin.Panel;
            Cursor = Cursors.Hand;
            Height = 22;
        }
        /// <summary>
        /// True from a left-button press until release; while set, Allit refuses external values so
        /// the knob follows only the mouse.
        /// </summary>
        internal bool Huzas { get; private set; }
        internal event Action<double> Mozgat;

        // Külső állítás CSAK akkor, ha a felhasználó éppen nem fogja
        internal void Allit(double v, double max)
        {
            // Returns without repainting when nothing changed by more than 1e-6, which avoids
            // needless Invalidate calls on frequent updates.
            if (Huzas) return;
            if (Math.Abs(v - Ertek) < 1e-06 && Math.Abs(max - Max) < 1e-06) return;
            Ertek = v; Max = max;
            Invalidate();
        }
        /// <summary>
        /// Maps a pixel x to a value, leaving an 8-pixel margin on each side. With Width 216, Max
        /// 100 and x = 108, the result is (108-8)/200*100 = 50. The result is clamped to 0..Max,
        /// and a width under 17 uses a divisor of 1.
        /// </summary>
        private double Hol(int x)
        {
            if (Max <= 0) return 0;
            return Math.Max(0, Math.Min(Max, (x - 8.0) / Math.Max(1, Width - 16) * Max));
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            int y = Height / 2;
            // hx is the knob centre in pixels, from 8 at zero to 8+w at Max; Max <= 0 pins it to
            // the left end.
            float w = Width - 16, hx = 8 + (Max > 0 ? (float)(Ertek / Max) * w : 0);
            using (Pen p = new Pen(Szin.Vonal, 6) { StartCap = System.Drawing.Drawing2D.LineCap.Round, EndCap = System.Drawing.Drawing2D.LineCap.Round })
                g.DrawLine(p, 8, y, 8 + w, y);
            // The gold filled part is drawn only when the value is above zero, so an empty bar
            // shows no rounded gold stub.
            if (hx > 8)
                using (Pen p = new Pen(Szin.Arany, 6) { StartCap = System.Drawing.Drawing2D.LineCap.Round, EndCap = System.Drawing.Drawing2D.LineCap.Round })
                    g.DrawLine(p, 8, y, hx, y);
            // A 14-pixel knob centred on hx, drawn last so it sits on top of the track.
            using (SolidBrush b = new SolidBrush(Szin.Ir)) g.FillEllipse(b, hx - 7, y - 7, 14, 14);
        }
        /// <summary>
        /// Only the left button starts a drag. Mozgat fires on the press and on every move, while
        /// the release reports through Elenged instead.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left) return;
            Huzas = true; Ertek = Hol(e.X); Invalidate();
            if (Mozgat != null) Mozgat(Ertek);
        }
        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (!Huzas) return;
            Ertek = Hol(e.X); Invalidate();
            if (Mozgat != null) Mozgat(Ertek);
        }
        protected override void OnMouseUp(MouseEventArgs e)
        {
            if (!Huzas) return;
            Huzas = false; Ertek = Hol(e.X); Invalidate();
            if (Elenged != null) Elenged(Ertek);
        }
        internal event Action<double> Elenged;
    }

    // Felirat beállítások ablak, ÉLŐ előnézettel
    internal sealed class FeliratAblak : Form
    {
        /// <summary>
        /// f receives every edit and is exposed as Eredmeny, while eredeti stays as it was for
        /// restoring on cancel.
        /// </summary>
        private readonly Felirat f, eredeti;
        /// <summary>
        /// alkalmaz is called after each visible change. csuszt takes a shift in seconds, or NaN
        /// for reset, and returns the value shown in the timing label.
        /// </summary>
        private readonly Action<Felirat> alkalmaz;
        private readonly Func<double, double> csuszt;
        private readonly Panel minta;
        private readonly Label meretL, helyL, idoL;
        internal Felirat Eredmeny { get { return f; } }

        internal FeliratAblak(Felirat aktualis, Action<Felirat> alkalmaz, Func<double, double> csuszt)
        {
            // Both are copies, so the caller's object is never changed by the dialog.
            eredeti = aktualis.Masolat(); f = aktualis.Masolat();
            this.alkalmaz = alkalmaz; this.csuszt = csuszt;
            Text = "💬 Felirat beállításai"; FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = MinimizeBox = false;
            ShowInTaskbar = false; StartPosition = FormStartPosition.CenterParent;
            BackColor = Szin.Panel; ForeColor = Szin.Ir; Font = new Font("Segoe UI", 10.5f);
            ClientSize = new Size(560, 670); KeyPreview = true;

            minta = new Panel { Bounds = new Rectangle(20, 16, 520, 120), BackColor = Color.FromArgb(40, 70, 110) };
            // DoubleBuffered is protected on Panel, so it is set through reflection to stop the
            // preview flickering while sliders move.
            typeof(Panel).GetProperty("DoubleBuffered", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(minta, true, null);
            minta.Paint += MintaRajzol;
            Controls.Add(minta);

            int y = 152;
            Cimke("Betűméret", y);
            // Tb sets the clamped starting value before this handler is attached, so building the
            // dialog doesn't write back to f or call Frissit.
            TrackBar meret = Tb(15, 150, f.Meret, y);
            meret.ValueChanged += delegate { f.Meret = meret.Value; Frissit(); };
            meretL = new Label { Bounds = new Rectangle(480, y + 4, 60, 24), ForeColor = Szin.Arany };
            Controls.Add(meretL);

            y += 50;
            Cimke("Betűszín", y);
            int x = 150;
            foreach (Tuple<string, string> s in new[] { Tuple.Create("Fehér", "#FFFFFF"), Tuple.Create("Sárga", "#FFE14D"), Tuple.Create("Világoskék", "#9FD4FF"), Tuple.Create("Zöld", "#8CF0A0") })
            {
                Button b = SzinGomb(s.Item1, ColorTranslator.FromHtml(s.Item2), x, y);
                b.Click += delegate { f.Szin = s.Item2; Frissit(); };
                x += 80;
            }
            Button egyeb = Gomb("Egyéb…", x, y, 70);
            egyeb.Click += delegate
            {
                using (ColorDialog cd = new ColorDialog() { Color = ColorTranslator.FromHtml(f.Szin), FullOpen = true })
                    if (cd.ShowDialog(this) == DialogResult.OK) { f.Szin = "#" + cd.Color.R.ToString("X2") + cd.Color.G.ToString("X2") + cd.Color.B.ToString("X2"); Frissit(); }
            };

            y += 50;
            Cimke("Betűtípus", y);
            ComboBox betu = new ComboBox() { DropDownStyle = ComboBoxStyle.DropDownList, BackColor = Szin.Hatter, ForeColor = Szin.Ir, FlatStyle = FlatStyle.Flat };
            betu.Items.AddRange(new object[] { "Segoe UI", "Arial", "Verdana", "Tahoma", "Calibri" });
            // A font name from the file that isn't in the list falls back to the first entry. The
            // selection happens before the handler is attached, so it doesn't touch f.
            betu.SelectedItem = f.Betu; if (betu.SelectedIndex < 0) betu.SelectedIndex = 0;
            betu.Bounds = new Rectangle(150, y, 170, 30);
            betu.SelectedIndexChanged += delegate { f.Betu = (string)betu.SelectedItem; Frissit(); };
            Controls.Add(betu);
            CheckBox felk = Jelolo("Félkövér", f.Felkover, 340, y);
            felk.CheckedChanged += delegate { f.Felkover = felk.Checked; Frissit(); };

            y += 46;
            Cimke("Körvonal", y);
            // Betolt clamps Korvonal to 0..10, which matches Minimum and Maximum; a value outside
            // them would make the Value assignment throw.
            NumericUpDown korv = new NumericUpDown() { Minimum = 0, Maximum = 10, Value = f.Korvonal, BackColor = Szin.Hatter, ForeColor = Szin.Ir, Width = 70 };
            korv.Location = new Point(150, y);
            korv.ValueChanged += delegate { f.Korvonal = (int)korv.Value; Frissit(); };
            Controls.Add(korv);
            CheckBox doboz = Jelolo("Sötét háttérdoboz a felirat mögött", f.Doboz, 240, y);
            doboz.CheckedChanged += delegate { f.Doboz = doboz.Checked; Frissit(); };

            y += 46;
            Cimke("Helye", y);
            TrackBar hely = Tb(50, 100, f.Pozicio, y);
            hely.ValueChanged += delegate { f.Pozicio = hely.Value; Frissit(); };
            helyL = new Label { Bounds = new Rectangle(480, y + 4, 70, 24), ForeColor = Szin.Arany };
            Controls.Add(helyL);

            y += 50;
            Cimke("Ékezetek", y);
            ComboBox kod = new ComboBox() { DropDownStyle = ComboBoxStyle.DropDownList, BackColor = Szin.Hatter, ForeColor = Szin.Ir, FlatStyle = FlatStyle.Flat };
            kod.Items.AddRange(new object[] { "Automatikus", "Magyar régi (Windows-1250)", "UTF-8" });
            // Maps the stored code to a list index; the reverse mapping in the handler below turns
            // the index back into the code.
            kod.SelectedIndex = f.Kodolas == "cp1250" ? 1 : f.Kodolas == "utf8" ? 2 : 0;
            kod.Bounds = new Rectangle(150, y, 250, 30);
            kod.SelectedIndexChanged += delegate { f.Kodolas = kod.SelectedIndex == 1 ? "cp1250" : kod.SelectedIndex == 2 ? "utf8" : "auto"; Frissit(); };
            Controls.Add(kod);
            Controls.Add(new Label { Text = "Ha ő, ű helyett furcsa jelek: válaszd a „Magyar régi”-t, és töltsd be újra a feliratot.",
                ForeColor = Szin.Halvany, Font = new Font("Segoe UI", 9f), AutoSize = false, Bounds = new Rectangle(150, y + 32, 390, 36) });

            y += 74;
            Cimke("Időzítés", y);
            Button m1 = Gomb("− 0,1 mp", 150, y, 90);
            m1.Click += delegate { Ido(-0.1); };
            Button p1 = Gomb("+ 0,1 mp", 246, y, 90);
            p1.Click += delegate { Ido(+0.1); };
            Button p0 = Gomb("0", 342, y, 40);
            // NaN asks csuszt to reset the shift rather than move it.
            p0.Click += delegate { Ido(double.NaN); };
            idoL = new Label { Bounds = new Rectangle(392, y + 6, 150, 24), ForeColor = Szin.Arany };
            Controls.Add(idoL);
            Controls.Add(new Label { Text = "Ha a felirat korábban jön: +, ha később: −  (csak ennél a videónál; billentyű: Z / X)",
                ForeColor = Szin.Halvany, Font = new Font("Segoe UI", 9f), AutoSize = false, Bounds = new Rectangle(150, y + 34, 390, 36) });
            // Fills the timing label at start with csuszt's result for a zero shift.
            Ido(0);

            CheckBox hs = Jelolo("🇭🇺 Angol felirat automatikus fordítása magyarra (Zenvotia HunSub)", f.HunSubAuto, 20, 560);
            // Doesn't call Frissit, so this flag never reaches alkalmaz during editing and only
            // travels in Eredmeny.
            hs.CheckedChanged += delegate { f.HunSubAuto = hs.Checked; };
            Button ok = Gomb("Rendben", 300, 620, 120); ok.BackColor = Szin.Kek; ok.DialogResult = DialogResult.OK;
            Button meg = Gomb("Mégse", 430, 620, 110); meg.DialogResult = DialogResult.Cancel;
            Button ala = Gomb("Alapértelmezett", 20, 620, 150);
            // Setting each control fires its own handler, which updates f and refreshes. Colour
            // has no control, so it is set directly. HunSubAuto is not reset by this button.
            ala.Click += delegate
            {
                Felirat a = new Felirat();
                meret.Value = a.Meret; hely.Value = a.Pozicio; korv.Value = a.Korvonal;
                felk.Checked = a.Felkover; doboz.Checked = a.Doboz; betu.SelectedItem = a.Betu;
                kod.SelectedIndex = 0; f.Szin = a.Szin; Frissit();
            };
            AcceptButton = ok; CancelButton = meg;
            // A cancel or window close re-applies the snapshot, which undoes the live preview.
            // Timing shifts made through csuszt are not reverted here.
            FormClosed += delegate { if (DialogResult != DialogResult.OK) this.alkalmaz(eredeti); };
            Frissit();
        }
        /// <summary>
        /// Position wording: 100 gives "legalul", 60 or below gives "magasan", and 61..99 gives
        /// "feljebb".
        /// </summary>
        private void Frissit()
        {
            meretL.Text = f.Meret.ToString();
            helyL.Text = f.Pozicio >= 100 ? "legalul" : f.Pozicio <= 60 ? "magasan" : "feljebb";
            minta.Invalidate();
            alkalmaz(f);
        }
        private void Ido(double d)
        {
            double v = csuszt(d);
            // One decimal in Hungarian culture with a comma separator and a plus sign for positive
            // values, so 0.3 shows as "+0,3 mp" and 0 as "0,0 mp".
            idoL.Text = (v > 0 ? "+" : "") + v.ToString("0.0", CultureInfo.GetCultureInfo("hu-HU")) + " mp";
        }
        private void MintaRajzol(object s, PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            using (System.Drawing.Drawing2D.LinearGradientBrush b = new System.Drawing.Drawing2D.LinearGradientBrush(minta.ClientRectangle, Color.FromArgb(70, 110, 160), Color.FromArgb(25, 45, 80), 90f))
                g.FillRectangle(b, minta.ClientRectangle);
            // The preview font is 36% of Meret in pixels, with a minimum of 8: Meret 55 gives 19.8
            // px, and Meret 15 gives 8.
            float em = Math.Max(8, f.Meret * 0.36f);
            using (Font font = new Font(f.Betu, em, f.Felkover ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Pixel))
            using (System.Drawing.Drawing2D.GraphicsPath gp = new System.Drawing.Drawing2D.GraphicsPath())
            using (StringFormat sf = new StringFormat() { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Far })
            {
                // Bottom edge of the text area: Pozicio 100 sits 10 px above the panel bottom, and
                // each step below 100 lifts it 1.6 px, so 50 lifts it 80 px.
                float y = minta.Height - 10 - (100 - f.Pozicio) * 1.6f;
                RectangleF rect = new RectangleF(10, 0, minta.Width - 20, y);
                // Added as a path rather than drawn as text so the same shape can be outlined and
                // then filled.
                gp.AddString("Ez egy minta felirat – árvíztűrő tükörfúrógép", font.FontFamily, (int)font.Style, em, rect, sf);
                RectangleF gr = gp.GetBounds();
                // The dark box follows the path bounds with 8 px horizontal and 5 px vertical
                // padding, drawn before the text.
                if (f.Doboz) using (SolidBrush d = new SolidBrush(Color.FromArgb(200, 14, 30, 58))) g.FillRectangle(d, gr.X - 8, gr.Y - 5, gr.Width + 16, gr.Height + 10);
                if (f.Korvonal > 0)
                {
                    // Outline width scales with the font: Korvonal 3 at 19.8 px gives about 2.7
                    // px. It is stroked before the fill, so the fill covers its inner half.
                    using (Pen p = new Pen(Color.Black, f.Korvonal * em / 22f) { LineJoin = System.Drawing.Drawing2D.LineJoin.Round })
                        g.DrawPath(p, gp);
                }
                using (SolidBrush br = new SolidBrush(ColorTranslator.FromHtml(f.Szin))) g.FillPath(br, gp);
            }
        }
        private void Cimke(string t, int y)
        {
            Controls.Add(new Label { Text = t, AutoSize = true, Location = new Point(20, y + 4), ForeColor = Szin.Halvany });
        }
        private TrackBar Tb(int min, int max, int v, int y)
        {
            // The starting value is clamped into min..max, because TrackBar rejects an
            // out-of-range Value.
            TrackBar tb = new TrackBar { Minimum = min, Maximum = max, Value = Math.Max(min, Math.Min(max, v)), TickStyle = TickStyle.None, BackColor = Szin.Panel };
            tb.SetBounds(146, y, 320, 40); Controls.Add(tb); return tb;
        }
        private Button Gomb(string t, int x, int y, int w)
        {
            Button b = new Button { Text = t, FlatStyle = FlatStyle.Flat, BackColor = Szin.Gomb, ForeColor = Szin.Ir,
                Bounds = new Rectangle(x, y, w, 34), Cursor = Cursors.Hand };
            b.FlatAppearance.BorderColor = Szin.Vonal;
            Controls.Add(b); return b;
        }
        private Button SzinGomb(string nev, Color c, int x, int y)
        {
            Button b = Gomb(nev, x, y, 74);
            b.ForeColor = c; b.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold); return b;
        }
        private CheckBox Jelolo(string t, bool v, int x, int y)
        {
            CheckBox c = new CheckBox { Text = t, Checked = v, AutoSize = true, Location = new Point(x, y + 3), ForeColor = Szin.Ir };
            Controls.Add(c); return c;
        }
    }

    // --------------------------------------------------------------- feliratok
    internal sealed class Sor { internal long Kezd, Veg; internal string Szoveg; }
}
