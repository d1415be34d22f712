/*
 * Implements the player's main window around an embedded mpv instance that draws into the video
 * panel. Startup loads the engine on a background thread, offering to download it if needed, then
 * configures mpv and polls it every 200 ms from a UI timer. The timer drains mpv events and
 * refreshes the seek bar, clock and button states. Mouse input inside the video comes back as
 * script messages defined in a generated input.conf. Opening a file queues every media file of its
 * folder as an mpv playlist and mirrors it in a side list. English text subtitles can be extracted
 * and translated to Hungarian on a worker thread, and the result is loaded as an extra subtitle
 * track.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace ValneBex;

/// <summary>
/// Owns all UI and the mpv handle; every action method returns early while mpv is null, so buttons
/// and keys are harmless before the engine starts or after closing.
/// </summary>
sealed class Lejatszo : Form
{
    /// <summary>
    /// Shown in the window title, both at start and after each file load.
    /// </summary>
    internal const string Verzio = "1.1.3";

    // ---------- állapot ----------
    readonly Beall b = Beall.Betolt();
    /// <summary>
    /// Null until MotorIndit succeeds, and reset to null on startup failure and on closing; null is
    /// the "engine not running" signal throughout.
    /// </summary>
    Mpv? mpv;
    /// <summary>
    /// Full paths in the same order as the mpv playlist and the list box, so a list index is also a
    /// playlist position.
    /// </summary>
    List<string> fajlok = new List<string>();
    /// <summary>
    /// Playlist position of the loaded file, set only from the file-loaded event in Betoltve; -1
    /// means nothing has been loaded yet.
    /// </summary>
    int aktualis = -1;

    // ---------- felület ----------
    readonly Panel video = new Panel();
    readonly Panel also = new Panel();
    readonly Panel gombsor = new Panel();
    readonly Label ures = new Label();
    readonly Label ido = new Label();
    readonly Label info = new Label();
    /// <summary>
    /// Seek bar whose range is the media duration in seconds, refreshed by Pulzus unless the user
    /// is dragging it.
    /// </summary>
    readonly Csuszka sav = new Csuszka();
    /// <summary>
    /// Volume slider on a 0–100 scale matching mpv's volume property.
    /// </summary>
    readonly Csuszka hang = new Csuszka();
    readonly FlowLayoutPanel gombok = new FlowLayoutPanel();
    readonly ListBox lista = new ListBox();
    readonly ToolTip sugo = new ToolTip { InitialDelay = 300 };
    /// <summary>
    /// Polling timer; started only after mpv is initialised, and stopped on close or on the
    /// shutdown event.
    /// </summary>
    readonly System.Windows.Forms.Timer ora = new System.Windows.Forms.Timer { Interval = 200 };

    Button lejGomb;
    Button hangGomb;
    Button sebGomb;
    Button listaGomb;
    Button feliratGomb;

    /// <summary>
    /// Lower-case extensions that count as playable; used both for the open dialog filter and for
    /// collecting a folder's files.
    /// </summary>
    static readonly string[] Kiterj = {
        ".mp4", ".mkv", ".avi", ".mov", ".wmv", ".webm", ".m4v", ".mpg", ".mpeg",
        ".ts", ".m2ts", ".mts", ".flv", ".3gp", ".ogv", ".vob", ".divx", ".rmvb",
        ".rm", ".asf", ".f4v", ".mp3", ".flac", ".wav", ".m4a", ".ogg", ".opus",
        ".wma", ".aac"
    };
    /// <summary>
    /// Must stay in ascending order, because Sebesseg steps with Array.Find and Array.FindLast.
    /// </summary>
    static readonly double[] Sebessegek = { 0.25, 0.5, 0.75, 1.0, 1.25, 1.5, 1.75, 2.0, 3.0, 4.0 };
    /// <summary>
    /// Used only for on-screen numbers, so speeds show with a decimal comma, e.g. 1.25 becomes
    /// "1,25×".
    /// </summary>
    static readonly System.Globalization.CultureInfo Hu =
        System.Globalization.CultureInfo.GetCultureInfo("hu-HU");
    /// <summary>
    /// Codec names treated as text subtitles; tracks with any other codec are skipped by HunSubInd
    /// as not translatable.
    /// </summary>
    static readonly string[] SzovegesFelirat = { "subrip", "srt", "ass", "ssa", "webvtt", "text", "mov_text" };

    /// <summary>
    /// Full-screen flag; elozoAllapot and elozoHely keep the window state and bounds to restore on
    /// exit.
    /// </summary>
    bool teljes;
    FormWindowState elozoAllapot;
    Rectangle elozoHely;
    /// <summary>
    /// Path waiting to be opened once the engine is running; set by the constructor, by a drop
    /// before startup, or by Nyit while mpv is null.
    /// </summary>
    string? varakozo;

    /// <summary>
    /// Text in the status label and the time it expires; Pulzus clears it once infoIg has passed.
    /// </summary>
    string? infoSzoveg;
    DateTime infoIg;
    /// <summary>
    /// Last fast seek while dragging, used to throttle seeks to one per 120 ms.
    /// </summary>
    DateTime utolsoKeresesIdo = DateTime.MinValue;
    /// <summary>
    /// True while an engine load or download runs, so Megnyit does not start a second one.
    /// </summary>
    bool betolt;
    bool motorUjra;   // motor-letöltés újrapróbálása (csak egyszer)
    /// <summary>
    /// Guards against a second translation starting while one is still running.
    /// </summary>
    volatile bool hunsubFut;

    /// <summary>
    /// Windows natural string comparison, so "Ep2.mkv" sorts before "Ep10.mkv".
    /// </summary>
    [DllImport("shlwapi.dll", CharSet = CharSet.Unicode)]
    static extern int StrCmpLogicalW(string a, string b);

    internal Lejatszo(string? indulo)
    {
        // Not opened yet, because mpv does not exist during construction; MotorIndit opens it
        // later.
        varakozo = indulo;
        Text = "Zenvotia Videónéző " + Verzio;
        BackColor = Szin.Hatter; ForeColor = Szin.Ir;
        Font = new Font("Segoe UI", 10f);
        MinimumSize = new Size(720, 420);
        Size = new Size(1280, 800);
        StartPosition = FormStartPosition.CenterScreen;
        KeyPreview = true;
        AllowDrop = true;
        // Falls back to the default icon if the executable's icon cannot be extracted.
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

        // ----- videóterület -----
        video.Dock = DockStyle.Fill;
        video.BackColor = Szin.Hatter;
        video.AllowDrop = true;

        ures.Dock = DockStyle.Fill;
        ures.TextAlign = ContentAlignment.MiddleCenter;
        ures.ForeColor = Szin.Halvany;
        ures.Font = new Font("Segoe UI", 15f);
        ures.Text = "🎬  Húzz ide egy videót, vagy kattints a 📂 gombra";
        ures.AllowDrop = true;
        // Double-clicking the placeholder text acts like the open button, which also retries
        // engine loading while mpv is missing.
        ures.DoubleClick += (a, e) => Megnyit();
        video.Controls.Add(ures);

        // ----- lejátszási lista -----
        lista.Dock = DockStyle.Right;
        lista.Width = 300;
        lista.Visible = false;
        lista.BorderStyle = BorderStyle.None;
        lista.BackColor = Szin.Panel;
        lista.ForeColor = Szin.Ir;
        lista.Font = new Font("Segoe UI", 10f);
        // Owner-drawn so ListaRajzol can mark the playing item independently of the selection.
        lista.DrawMode = DrawMode.OwnerDrawFixed;
        lista.ItemHeight = 30;
        lista.IntegralHeight = false;
        lista.DrawItem += ListaRajzol;
        lista.DoubleClick += (a, e) =>
        {
            // Jumps mpv to the clicked entry; this works because list order equals playlist order.
            if (lista.SelectedIndex >= 0 && mpv != null)
                mpv.Set("playlist-pos", lista.SelectedIndex.ToString());
        };
        lista.KeyDown += (s, e) =>
        {
            if (e.KeyCode == Keys.Enter && lista.SelectedIndex >= 0 && mpv != null)
            {
                mpv.Set("playlist-pos", lista.SelectedIndex.ToString());
                // Marks Enter as consumed so it does not reach other handlers.
                e.Handled = true;
            }
        };

        // ----- alsó sáv -----
        also.Dock = DockStyle.Bottom;
        also.Height = 96;
        also.BackColor = Szin.Panel;
        also.Padding = new Padding(10, 8, 10, 6);

        sav.Dock = DockStyle.Top;
        sav.Height = 26;
        sav.Mozgat += v =>
        {
            // Csúsztatás közben gyors, nem pontos kereséssel (nem fagy), a pontosat az elengedés végzi.
            if ((DateTime.Now - utolsoKeresesIdo).TotalMilliseconds > 120 && mpv != null)
            {
                // Keyframe seeks are cheap enough to follow the drag; at most one is sent per 120
                // ms, and the clock label updates on every move.
                mpv.Cmd("seek", F(v), "absolute+keyframes");
                utolsoKeresesIdo = DateTime.Now;
            }
            Ido(v, sav.Max);
        };
        sav.Elenged += v =>
        {
            // On release a single exact seek lands on the precise position the keyframe seeks
            // skipped.
            if (mpv != null) mpv.Cmd("seek", F(v), "absolute+exact");
        };

        gombsor.Dock = DockStyle.Fill;
        gombsor.Padding = new Padding(0, 8, 0, 0);

        gombok.Dock = DockStyle.Left;
        gombok.AutoSize = true;
        gombok.WrapContents = false;

        Gomb("📂", "Megnyitás (O) – videó vagy mappa", (a, e) => Megnyit());
        Elvalaszto();
        Gomb("⏮", "Előző videó (PageUp)", (a, e) => Parancs("playlist-prev"));
        Gomb("⏪", "10 mp vissza (←) · 1 perc: ↓", (a, e) => Ugras(-10));
        // Kept in fields so Pulzus can switch the icon or colour to match mpv state.
        lejGomb = Gomb("▶", "Lejátszás / szünet (Szóköz, jobb klikk a videón)", (a, e) => Szunet());
        Gomb("⏩", "10 mp előre (→) · 1 perc: ↑", (a, e) => Ugras(+10));
        Gomb("⏭", "Következő videó (PageDown)", (a, e) => Parancs("playlist-next"));
        Elvalaszto();
        Gomb("◀|", "Egy képkocka vissza (,)", (a, e) => Parancs("frame-back-step"));
        Gomb("|▶", "Egy képkocka előre (.)", (a, e) => Parancs("frame-step"));
        Elvalaszto();
        Gomb("🐢", "Lassabban ([)", (a, e) => Sebesseg(-1));
        // Clicking the speed label calls Sebesseg(0), which resets to 1×.
        sebGomb = Gomb("1×", "Sebesség – kattintás: vissza 1×-re (Backspace)", (a, e) => Sebesseg(0));
        // Wider than the other buttons so labels such as "0,25×" fit.
        sebGomb.Width = 50;
        Gomb("🐇", "Gyorsabban (])", (a, e) => Sebesseg(+1));
        Elvalaszto();
        feliratGomb = Gomb("💬", "Felirat be / ki (V)", (a, e) => FeliratValt());
        Gomb("⇄", "Másik feliratsáv (J)", (a, e) => FeliratSav());
        Gomb("📄", "Felirat betöltése fájlból (.srt)", (a, e) => FeliratBetolt());
        Gomb("HU", "Zenvotia HunSub: angol felirat → magyar (H)", (a, e) => HunSubInd(false));
        Gomb("⚙", "Felirat beállításai: méret, szín, hely, időzítés (B)", (a, e) => FeliratAbl());
        Elvalaszto();
        Gomb("📷", "Pillanatkép mentése (P) → Képek\\Zenvotia Videónéző", (a, e) => Pillanatkep());
        hangGomb = Gomb("🔊", "Némítás (M) · hangerő: egérgörgő a videón", (a, e) => Parancs("cycle", "mute"));
        hang.Width = 80; hang.Height = 38;
        hang.Margin = new Padding(0, 0, 8, 0);
        hang.Max = 100;
        hang.Ertek = b.Hangero;
        // Volume follows the drag live, but the setting is saved only on release, avoiding a disk
        // write per mouse move.
        hang.Mozgat += v => { if (mpv != null) mpv.Set("volume", Math.Round(v)); };
        hang.Elenged += v => { b.Hangero = (int)Math.Round(v); b.Ment(); };
        gombok.Controls.Add(hang);
        sugo.SetToolTip(hang, "Hangerő");
        listaGomb = Gomb("☰", "Lejátszási lista (L)", (a, e) => ListaValt());
        Gomb("⛶", "Teljes képernyő (F, F11, dupla katt) · kilépés: Esc", (a, e) => TeljesValt());

        ido.Dock = DockStyle.Right;
        ido.Width = 130;
        ido.TextAlign = ContentAlignment.MiddleRight;
        ido.Font = new Font("Segoe UI", 11f);
        ido.ForeColor = Szin.Ir;

        info.Dock = DockStyle.Fill;
        info.TextAlign = ContentAlignment.MiddleRight;
        info.ForeColor = Szin.Arany;
        info.AutoEllipsis = true;

        // Added in this order so the docked label and clock take their edges and the info label
        // fills what remains.
        gombsor.Controls.Add(info);
        gombsor.Controls.Add(ido);
        gombsor.Controls.Add(gombok);
        also.Controls.Add(gombsor);
        also.Controls.Add(sav);

        // The bottom bar is added last, which makes it the first docked control, so it spans the
        // full width below both the video and the list.
        Controls.Add(video);
        Controls.Add(lista);
        Controls.Add(also);

        // ----- bejövő fájlok -----
        DragEnter += Huzo; video.DragEnter += Huzo; ures.DragEnter += Huzo;
        // The form, the video panel and the placeholder all accept drops, because the placeholder
        // covers the panel while empty.
        DragDrop += Ejt; video.DragDrop += Ejt; ures.DragDrop += Ejt;

        ora.Tick += (a, e) => Pulzus();

        Shown += (a, e) =>
        {
            // Paints the window first and queues Indit, so the startup message is visible before
            // engine loading begins.
            Refresh();
            BeginInvoke(new Action(Indit));
        };

        FormClosing += (a, e) =>
        {
            // Stops polling before disposing, and clears the field first so no handler reaches a
            // disposed engine.
            ora.Stop();
            b.Ment();
            if (mpv != null)
            {
                var m = mpv; mpv = null;
                m.Dispose();
            }
        };

        // Shows "0:00 / 0:00" before anything is loaded.
        Ido(0, 0);
    }

    /// <summary>
    /// Formats numbers for mpv with a dot and at most three decimals whatever the UI culture, e.g.
    /// 12.34567 becomes "12.346".
    /// </summary>
    static string F(double v) => v.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);

    // ================================================================ MOTOR

    void Indit()
    {
        // Loads the engine on a background thread so the UI stays responsive; exceptions count as
        // failure. The result is handed back to the UI thread, and the outer catch drops it if the
        // form can no longer take the call.
        ures.Text = "⏳  A lejátszómotor indul…";
        betolt = true;
        new Thread(() =>
        {
            bool ok = false;
            try { ok = Motor.Betolt(); }
            catch { }
            try
            {
                BeginInvoke(new Action(() => { betolt = false; IndulKesz(ok); }));
            }
            catch { }
        }) { IsBackground = true }.Start();
    }

    /// <summary>
    /// Chooses a recovery path after a failed load. If the engine file exists but needs the extra
    /// component, that component is downloaded and the load retried. If the engine file exists and
    /// failed for the first time, the error is shown and motorUjra is set, so the next attempt
    /// through the open button falls through to a full re-download offer. Otherwise the user is
    /// asked whether to download.
    /// </summary>
    void IndulKesz(bool ok)
    {
        if (ok) { MotorIndit(); return; }

        if (File.Exists(Motor.Dll) && Motor.VulkanKell())
        {
            betolt = true;
            ures.Text = "⬇  Hiányzó Vulkan összetevő letöltése…";
            new Thread(() =>
            {
                string? h = null;
                try
                {
                    // Progress text from the downloader is marshalled onto the UI thread for each
                    // report.
                    Motor.Vulkan(s => BeginInvoke(
                        new Action(() => ures.Text = "⬇  " + s)));
                }
                catch (Exception e) { h = e.Message; }
                // The result is dropped if the window was closed meanwhile.
                try
                {
                    BeginInvoke(new Action(() =>
                    {
                        betolt = false;
                        // This retry of Motor.Betolt runs on the UI thread inside the callback.
                        if (h == null && Motor.Betolt()) MotorIndit();
                        else ures.Text = "⚠  " + (h ?? "A motor most sem töltődött be:\n" + Motor.Hiba) +
                                         "\nKüldj erről képet Bencének.";
                    }));
                }
                catch { }
            }) { IsBackground = true }.Start();
            return;
        }

        if (File.Exists(Motor.Dll) && !motorUjra)
        {
            motorUjra = true;
            ures.Text = "⚠  A motor megvan, de nem töltődött be:\n" + Motor.Hiba +
                        "\n📂 gomb: újra letöltöm · vagy küldj erről képet Bencének.";
            return;
        }

        ures.Text = "🎬  A lejátszómotor még nincs letöltve.";
        DialogResult r = MessageBox.Show(this,
            "A Zenvotia Videónézőnek kell egy lejátszómotor (mpv), ami mindent lejátszik: MKV, AVI, MP4…\n\n" +
            "Ez egyszer, kb. 30 MB letöltés a hivatalos mpv Windows-kiadásból (github.com) + a 7-Zip kibontó (7-zip.org).\n" +
            "Ide kerül: " + Motor.Mappa + "\n\nLetöltsem most?",
            "Zenvotia Videónéző – motor", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
        // Declining leaves the engine missing; the open button calls Indit again, which ends up
        // asking once more.
        if (r != DialogResult.Yes)
        {
            ures.Text = "🎬  A lejátszáshoz kell a motor – kattints a 📂 gombra, és újra megkérdezem.";
            return;
        }

        betolt = true;
        Thread t = new Thread(() =>
        {
            string? hiba = null;
            try
            {
                Motor.Letolt(s => BeginInvoke(new Action(() => ures.Text = "⬇  " + s)));
            }
            catch (Exception e) { hiba = e.Message; }
            // The result is dropped if the window was closed meanwhile.
            try
            {
                BeginInvoke(new Action(() =>
                {
                    betolt = false;
                    // Either a download error or a load failure after a successful download shows the
                    // message; only a clean load starts mpv.
                    if (hiba != null || !Motor.Betolt())
                        ures.Text = "⚠  " + (hiba != null
                            ? "A letöltés nem sikerült: " + hiba
                            : "A motor letöltődött, de nem töltődött be:\n" + Motor.Hiba) +
                            "\nKüldj erről képet Bencének.";
                    else MotorIndit();
                }));
            }
            catch { }
        }) { IsBackground = true };
        t.Start();
    }

    /// <summary>
    /// Creates and configures mpv. Every Opt call comes before Init, then subtitle styling and
    /// polling start, and any pending path is opened. On any exception mpv is reset to null, so the
    /// player stays in the not-running state.
    /// </summary>
    void MotorIndit()
    {
        try
        {
            Directory.CreateDirectory(Motor.Mappa);

            // saját kurzor- és billentyű-szabályok (mpv alapok nélkül)
            string inp = Path.Combine(Motor.Mappa, "input.conf");
            // Rewritten on every start; each mouse action is turned into a "zenvotia" script
            // message that Pulzus reads and passes to Eger, since mpv's default bindings are
            // switched off below.
            File.WriteAllText(inp, Motor.InputConf);
            string kepKonyvtar = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "Zenvotia Videónéző");

            mpv = new Mpv();
            // Embeds mpv's video output in the video panel through its native window handle.
            mpv.Opt("wid", video.Handle.ToInt64().ToString());
            mpv.Opt("config", "no");                 // a szülő mpv.conf-ja NE szóljon bele
            mpv.Opt("input-default-bindings", "no"); // nincsenek mpv-parancsok a kezünkbe
            mpv.Opt("input-conf", inp);
            mpv.Opt("input-vo-keyboard", "no");      // billentyűket ő ne adjon tovább csak úgy
            mpv.Opt("osc", "no");                    // a mi gombsorunk van
            mpv.Opt("osd-bar", "no");
            mpv.Opt("osd-font-size", "34");
            mpv.Opt("osd-color", "#FFD27A");
            mpv.Opt("osd-border-size", "2");
            mpv.Opt("background-color", "#0E1E3A");
            mpv.Opt("background", "color");
            mpv.Opt("hwdec", "auto-safe");
            mpv.Opt("keep-open", "yes");             // vége → marad megálló állapot, nem csukódik
            mpv.Opt("idle", "yes");
            mpv.Opt("drag-and-drop", "no");
            mpv.Opt("cursor-autohide", "1500");
            mpv.Opt("sub-auto", "fuzzy");            // ha van mellérakott felirat, azt bekapcsolja
            mpv.Opt("slang", "hu,hun,hungarian,magyar");
            mpv.Opt("alang", "hu,hun,hungarian,magyar");
            mpv.Opt("screenshot-directory", kepKonyvtar);
            mpv.Opt("screenshot-format", "png");
            mpv.Opt("screenshot-template", "%F_%wH-%wM-%wS");
            mpv.Opt("volume", b.Hangero.ToString());
            // FeliratStilus is called after Init because it checks mpv and uses runtime property
            // sets.
            mpv.Init();
            FeliratStilus(b.F);

            ures.Text = "🎬  Húzz ide egy videót, vagy kattints a 📂 gombra";
            ora.Start();

            // The field is cleared before Nyit so the path is opened only once.
            if (!string.IsNullOrEmpty(varakozo)) { string v = varakozo!; varakozo = null; Nyit(v); }
        }
        catch (Exception e)
        {
            mpv = null;
            ures.Text = "⚠  A lejátszómotor nem indult el: " + e.Message;
        }
    }

    // ================================================================ GOMBOK

    void Megnyit()
    {
        // Without an engine this only retries startup, and only when no load is already running.
        if (mpv == null) { if (!betolt) Indit(); return; }

        using (OpenFileDialog d = new OpenFileDialog())
        {
            d.Title = "Videó megnyitása";
            d.Filter = "Videók és hangok|" + string.Join(";", Kiterj.Select(x => "*" + x)) + "|Minden fájl|*.*";
            try
            {
                // Starts the dialog in the current file's folder; any path error is ignored and
                // the dialog uses its default.
                if (aktualis >= 0 && aktualis < fajlok.Count)
                    d.InitialDirectory = Path.GetDirectoryName(fajlok[aktualis]);
            }
            catch { }
            if (d.ShowDialog(this) == DialogResult.OK) Nyit(d.FileName);
        }
    }

    void Huzo(object? s, DragEventArgs e)
    {
        if (e.Data != null && e.Data.GetDataPresent(DataFormats.FileDrop)) e.Effect = DragDropEffects.Copy;
    }

    void Ejt(object? s, DragEventArgs e)
    {
        // Only the first dropped item is used.
        if (!(e.Data?.GetData(DataFormats.FileDrop) is string[] fs) || fs.Length == 0) return;

        // Ha épp megy valami, és felirat-fájlt húznak rá: csak felirat, ne indítsa el újra.
        string kiterjesztes = Path.GetExtension(fs[0]).ToLowerInvariant();
        // While playing, a dropped subtitle file is added and selected as a track instead of
        // replacing the playlist.
        if (mpv != null && (kiterjesztes == ".srt" || kiterjesztes == ".ass" || kiterjesztes == ".ssa" || kiterjesztes == ".vtt" || kiterjesztes == ".sub"))
        {
            mpv.Cmd("sub-add", fs[0], "select");
            Jelez("💬 Felirat betöltve: " + Path.GetFileName(fs[0]));
            return;
        }

        // Ha még nem indult el az mpv, eltesszük, és az indulás után nyílik meg.
        if (mpv == null) { varakozo = fs[0]; return; }
        Nyit(fs[0]);
    }

    static bool Video(string f) => Kiterj.Contains(Path.GetExtension(f).ToLowerInvariant());

    /// <summary>
    /// Builds a playlist from a folder, or from the folder of a given file, starting at that file.
    /// A path that is neither a file nor a folder is ignored. The list and playlist are rebuilt in
    /// the same order, and any error is shown in the status label.
    /// </summary>
    void Nyit(string ut)
    {
        if (mpv == null) { varakozo = ut; return; }
        try
        {
            string? kezdo = null;
            string konyvtar;
            if (Directory.Exists(ut)) konyvtar = ut;
            else if (File.Exists(ut)) { konyvtar = Path.GetDirectoryName(ut)!; kezdo = ut; }
            else return;

            List<string> vl = Directory.EnumerateFiles(konyvtar).Where(Video).ToList();
            // A chosen file whose extension is not in Kiterj is still added, so "Open all files"
            // can play it.
            if (kezdo != null && !vl.Contains(kezdo, StringComparer.OrdinalIgnoreCase)) vl.Add(kezdo);
            vl.Sort((x, y) => StrCmpLogicalW(Path.GetFileName(x), Path.GetFileName(y)));
            if (vl.Count == 0) { Jelez("Ebben a mappában nincs videó."); return; }

            fajlok = vl;
            // FindIndex gives -1 only if the file is missing, and Math.Max turns that into the
            // first entry.
            int kezdoHely = kezdo == null ? 0 : Math.Max(0, fajlok.FindIndex(x => string.Equals(x, kezdo, StringComparison.OrdinalIgnoreCase)));

            // Stops and then appends, so the playlist holds exactly this folder; aktualis is
            // updated later by the file-loaded event.
            // mpv picks the first entry at playlist-start when its start-up has not run yet
            // (a file given at launch), so the start position is set there too.
            mpv.Set("playlist-start", kezdoHely.ToString());
            mpv.Cmd("stop");
            foreach (string f in fajlok) mpv.Cmd("loadfile", f, "append");
            mpv.Set("playlist-pos", kezdoHely.ToString());
            mpv.Set("pause", "no");

            lista.BeginUpdate();
            lista.Items.Clear();
            foreach (string f in fajlok) lista.Items.Add(Path.GetFileName(f)!);
            lista.EndUpdate();

            ures.Visible = false;
        }
        catch (Exception e) { Jelez("⚠ " + e.Message); }
    }

    void Parancs(params string[] a)
    {
        if (mpv != null) mpv.Cmd(a);
    }

    void Szunet()
    {
        if (mpv == null) return;
        // With nothing loaded, play/pause opens the file dialog instead.
        if (aktualis < 0 && fajlok.Count == 0) { Megnyit(); return; }
        mpv.Cmd("cycle", "pause");
    }

    void Ugras(int mp)
    {
        if (mpv == null) return;
        mpv.Cmd("seek", mp.ToString(), "relative");
        // Builds the status text, e.g. -10 gives "⏪ -10 mp", 60 gives "⏩ +1 perc" and -60 gives "⏪
        // -1 perc".
        Jelez((mp > 0 ? "⏩ +" : "⏪ ") + (Math.Abs(mp) >= 60 ? (mp / 60) + " perc" : mp + " mp"));
    }

    /// <summary>
    /// Steps to the next or previous table speed around the current value; 0 resets to 1×. The
    /// 0.001 tolerance absorbs float noise. From 1.0, up gives 1.25; from 1.1, down gives 1.0. When
    /// nothing is beyond the current speed, Find returns 0, and the value is clamped to 4.0 or
    /// 0.25.
    /// </summary>
    void Sebesseg(int irany)
    {
        if (mpv == null) return;
        double eddig = mpv.Szam("speed", 1.0);
        double uj = 1.0;
        if (irany > 0)
        {
            uj = Array.Find(Sebessegek, x => x > eddig + 0.001);
            if (uj == 0) uj = 4.0;
        }
        else if (irany < 0)
        {
            uj = Array.FindLast(Sebessegek, x => x < eddig - 0.001);
            if (uj == 0) uj = 0.25;
        }
        mpv.Set("speed", uj);
        Jelez("Sebesség: " + uj.ToString("0.##", Hu) + "×");
    }

    void FeliratValt()
    {
        if (mpv == null) return;
        // Reads the current visibility and sets the opposite explicitly, so the status text
        // matches what was set.
        bool most = !mpv.Igen("sub-visibility");
        mpv.Set("sub-visibility", most ? "yes" : "no");
        Jelez(most ? "💬 Felirat: BE" : "💬 Felirat: KI");
    }

    void FeliratSav()
    {
        if (mpv == null) return;
        mpv.Cmd("cycle", "sid");
        string? id = mpv.Get("sid");
        // After cycling, "no" or a missing value means the cycle passed the last track and
        // subtitles are off.
        if (id == null || id == "no") { Jelez("💬 Nincs felirat"); return; }
        string? nyelv = mpv.Get("current-tracks/sub/lang");
        string? cim = mpv.Get("current-tracks/sub/title");
        Jelez("💬 Felirat " + id + (nyelv != null ? " (" + nyelv + ")" : "") + (cim != null ? " – " + cim : ""));
    }

    void FeliratBetolt()
    {
        if (mpv == null) return;
        using (OpenFileDialog d = new OpenFileDialog())
        {
            d.Title = "Felirat betöltése";
            d.Filter = "Feliratok|*.srt;*.ass;*.ssa;*.vtt;*.sub|Minden fájl|*.*";
            try
            {
                if (aktualis >= 0 && aktualis < fajlok.Count)
                    d.InitialDirectory = Path.GetDirectoryName(fajlok[aktualis]);
            }
            catch { }
            if (d.ShowDialog(this) != DialogResult.OK) return;
            mpv.Cmd("sub-add", d.FileName, "select");
            // Forces visibility on, since a manually loaded subtitle would otherwise stay hidden
            // if subtitles were switched off.
            mpv.Set("sub-visibility", "yes");
            Jelez("💬 Felirat betöltve: " + Path.GetFileName(d.FileName));
        }
    }

    /// <summary>
    /// Pushes the saved style onto mpv's subtitle properties; it is called at startup and as the
    /// live preview callback of the settings dialog.
    /// </summary>
    void FeliratStilus(Felirat f)
    {
        if (mpv == null) return;
        mpv.Set("sub-font-size", f.Meret);
        mpv.Set("sub-color", f.Szin);
        mpv.Set("sub-font", f.Betu);
        mpv.Set("sub-bold", f.Felkover ? "yes" : "no");
        mpv.Set("sub-border-size", f.Korvonal);
        mpv.Set("sub-border-color", "#000000");
        mpv.Set("sub-pos", f.Pozicio);
        mpv.Set("sub-ass-override", "force");     // a szerkesztő színe uralkodjon a fájlban lévő felett is
        // A negative result from Set is treated as rejection, and for box style the opaque-box
        // value is tried instead.
        if (mpv.Set("sub-border-style", f.Doboz ? "background-box" : "outline-and-shadow") < 0 && f.Doboz)
            mpv.Set("sub-border-style", "opaque-box");
        // The box colour is ARGB with a partly transparent alpha; without a box the background is
        // fully transparent.
        mpv.Set("sub-back-color", f.Doboz ? "#C80E1E3A" : "#00000000");
        if (f.Doboz) mpv.Set("sub-shadow-offset", 0);
        mpv.Set("sub-codepage", f.Kodolas);
    }

    /// <summary>
    /// Opens the subtitle dialog and restores the pause state afterwards, whatever the dialog did.
    /// The timing callback gets a delta in seconds: NaN resets the delay to 0, a non-zero delta is
    /// added and rounded to 2 decimals, and the current delay is always returned so the dialog can
    /// show it. Only OK saves a copy of the result; the live timing changes stay even on cancel.
    /// </summary>
    void FeliratAbl()
    {
        if (mpv == null) return;
        bool volt = mpv.Igen("pause");
        using (FeliratAblak a = new FeliratAblak(b.F, FeliratStilus, d =>
        {
            if (mpv == null) return 0;
            if (double.IsNaN(d)) mpv.Set("sub-delay", 0);
            else if (d != 0) mpv.Set("sub-delay", Math.Round(mpv.Szam("sub-delay", 0) + d, 2));
            return mpv.Szam("sub-delay", 0);
        }))
        {
            if (a.ShowDialog(this) == DialogResult.OK)
            {
                b.F = a.Eredmeny.Masolat();
                b.Ment();
                FeliratStilus(b.F);
                Jelez("💬 Felirat beállítva");
            }
        }
        mpv.Set("pause", volt ? "yes" : "no");
    }

    void FeliratIdo(double d)
    {
        if (mpv == null) return;
        // Rounding stops float drift from repeated 0.1 steps, e.g. 0.1 + 0.2 gives 0.3 and shows
        // "+0,3 mp".
        double ido = Math.Round(mpv.Szam("sub-delay", 0) + d, 2);
        mpv.Set("sub-delay", ido);
        Jelez("💬 Felirat időzítés: " + (ido > 0 ? "+" : "") + ido.ToString("0.0", Hu) + " mp");
    }

    // ================================================================ PILLANATKÉP

    void Pillanatkep()
    {
        // Requires a loaded file; the folder is created here because mpv saves to the
        // screenshot-directory set at startup.
        if (mpv == null || aktualis < 0) return;
        try
        {
            string konyvtar = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "Zenvotia Videónéző");
            Directory.CreateDirectory(konyvtar);
        }
        catch { }
        // A non-negative command result is counted as success; the camera then flashes on screen
        // for 900 ms.
        if (mpv.Cmd("screenshot", "video") >= 0)
        {
            Jelez("📷 Pillanatkép mentve: Képek\\Zenvotia Videónéző");
            mpv.Cmd("show-text", "📷", "900");
        }
        else Jelez("⚠ A pillanatkép nem sikerült.");
    }

    void ListaValt()
    {
        lista.Visible = !lista.Visible;
        listaGomb.BackColor = lista.Visible ? Szin.Kek : Szin.Gomb;
        // Highlights the playing entry when the list opens.
        if (lista.Visible && aktualis >= 0 && aktualis < lista.Items.Count) lista.SelectedIndex = aktualis;
    }

    void Hangero(int d)
    {
        if (mpv == null) return;
        // Clamps to 0–100, e.g. 98 + 5 gives 100; the value is stored in the settings but saved to
        // disk only later.
        double v = Math.Max(0, Math.Min(100, mpv.Szam("volume", 100) + d));
        mpv.Set("volume", v);
        b.Hangero = (int)v;
        hang.Allit(v, 100);
        Jelez("🔊 Hangerő: " + v + "%");
    }

    /// <summary>
    /// Entering full screen saves the window state, hides the list and bar, removes the border and
    /// sets Normal before covering the whole screen. The bar is then undocked and anchored to the
    /// bottom edge over the video, so Pulzus can show it on hover. Leaving re-docks the bar, and
    /// SendToBack restores its docking order, before the border, bounds and state return. The
    /// bounds are restored before the state, so a maximized window stays maximized over the saved
    /// normal bounds.
    /// </summary>
    void TeljesValt()
    {
        if (!teljes)
        {
            elozoAllapot = WindowState;
            elozoHely = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
            lista.Visible = false;
            also.Visible = false;
            FormBorderStyle = FormBorderStyle.None;
            WindowState = FormWindowState.Normal;
            Bounds = Screen.FromControl(this).Bounds;
            also.Dock = DockStyle.None;
            also.SetBounds(0, ClientSize.Height - also.Height, ClientSize.Width, also.Height);
            also.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            also.BringToFront();
            teljes = true;
        }
        else
        {
            also.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            also.Dock = DockStyle.Bottom;
            also.Visible = true;
            also.SendToBack();
            FormBorderStyle = FormBorderStyle.Sizable;
            Bounds = elozoHely;
            WindowState = elozoAllapot;
            listaGomb.BackColor = Szin.Gomb;
            teljes = false;
            ZenvotiaCimsor.Alkalmaz(Handle);
        }
        PerformLayout(); Invalidate(true);
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys k)
    {
        // While the list has focus, arrows and Enter go to the list for navigation instead of
        // seeking or toggling full screen.
        if (lista.Focused && (k == Keys.Up || k == Keys.Down || k == Keys.Enter))
            return base.ProcessCmdKey(ref msg, k);

        switch (k)
        {
            case Keys.Space: case Keys.MediaPlayPause: Szunet(); return true;
            case Keys.Right: Ugras(10); return true;
            case Keys.Left: Ugras(-10); return true;
            case Keys.Right | Keys.Shift: Ugras(3); return true;
            case Keys.Left | Keys.Shift: Ugras(-3); return true;
            case Keys.Up: Ugras(60); return true;
            case Keys.Down: Ugras(-60); return true;
            case Keys.N: case Keys.PageDown: case Keys.MediaNextTrack: Parancs("playlist-next"); return true;
            case Keys.PageUp: case Keys.MediaPreviousTrack: Parancs("playlist-prev"); return true;
            case Keys.OemPeriod: Parancs("frame-step"); return true;
            case Keys.Oemcomma: Parancs("frame-back-step"); return true;
            case Keys.OemOpenBrackets: Sebesseg(-1); return true;
            case Keys.OemCloseBrackets: Sebesseg(+1); return true;
            case Keys.Back: Sebesseg(0); return true;
            case Keys.V: FeliratValt(); return true;
            case Keys.J: FeliratSav(); return true;
            case Keys.H: HunSubInd(false); return true;
            case Keys.B: FeliratAbl(); return true;
            case Keys.Z: FeliratIdo(-0.1); return true;
            case Keys.X: FeliratIdo(+0.1); return true;
            case Keys.P: Pillanatkep(); return true;
            case Keys.M: Parancs("cycle", "mute"); return true;
            case Keys.Oemplus: case Keys.Add: Hangero(5); return true;
            case Keys.OemMinus: case Keys.Subtract: Hangero(-5); return true;
            case Keys.L: ListaValt(); return true;
            case Keys.O: case Keys.Control | Keys.O: Megnyit(); return true;
            case Keys.F: case Keys.Enter: case Keys.F11: TeljesValt(); return true;
            // Escape is consumed only in full screen; otherwise it falls through to the default
            // handling.
            case Keys.Escape: if (teljes) { TeljesValt(); return true; } break;
        }
        return base.ProcessCmdKey(ref msg, k);
    }

    // ================================================================ ÁLLAPOT

    void Pulzus()
    {
        // Runs on every timer tick. It first drains all pending mpv events until the poll returns
        // 0. Event 16 with the "zenvotia" prefix carries a mouse action, event 8 triggers
        // Betoltve, and event 1 stops polling entirely. It then mirrors mpv state onto the
        // controls.
        if (mpv == null) return;

        string?[]? p;
        int t;
        while ((t = mpv.Esemeny(out p)) != 0)
        {
            if (t == 16 && p != null && p.Length >= 2 && p[0] == "zenvotia") Eger(p[1]!);
            else if (t == 8) Betoltve();
            else if (t == 1) { ora.Stop(); return; }
        }

        double pos = mpv.Szam("time-pos", 0);
        double hossz = mpv.Szam("duration", 0);
        // Skipped while dragging, so the thumb and clock follow the mouse rather than the playback
        // position.
        if (!sav.Huzas) { sav.Allit(pos, hossz); Ido(pos, hossz); }

        bool szunet = mpv.Igen("pause");
        lejGomb.Text = szunet ? "▶" : "❚❚";
        hangGomb.Text = mpv.Igen("mute") ? "🔇" : "🔊";
        double seb = mpv.Szam("speed", 1);
        sebGomb.Text = seb.ToString("0.##", Hu) + "×";
        sebGomb.ForeColor = Math.Abs(seb - 1) < 0.001 ? Szin.Ir : Szin.Arany;
        feliratGomb.ForeColor = mpv.Igen("sub-visibility") ? Szin.Ir : Szin.Halvany;

        if (!hang.Huzas) hang.Allit(mpv.Szam("volume", 100), 100);

        if (infoSzoveg != null && DateTime.Now > infoIg) { infoSzoveg = null; info.Text = ""; }

        if (teljes)
        {
            Point kurzor = PointToClient(Cursor.Position);
            // In full screen the bar shows only when the cursor is within the bar height plus 20
            // px of the bottom edge, e.g. on a 1080 px screen with a 96 px bar, when Y is above
            // 964.
            bool mutat = kurzor.Y > ClientSize.Height - also.Height - 20 && kurzor.Y <= ClientSize.Height && kurzor.X >= 0 && kurzor.X <= ClientSize.Width;
            if (also.Visible != mutat) { also.Visible = mutat; if (mutat) also.BringToFront(); }
        }
    }

    void Betoltve()
    {
        // Only reached from the file-loaded event, while mpv is set.
        int hely = (int)mpv!.Szam("playlist-pos", -1);
        aktualis = hely;
        string? ut = mpv.Get("path");
        this.Text = (ut != null ? Path.GetFileName(ut) : "") + " – Zenvotia Videónéző " + Verzio;

        // Invalidating redraws the ▶ marker, which depends on aktualis, not on the selection.
        if (hely >= 0 && hely < lista.Items.Count) { lista.SelectedIndex = hely; lista.Invalidate(); }

        // Új videónál a felirat időzítése visszaáll nullára.
        mpv.Set("sub-delay", 0);
        ures.Visible = false;

        string? sid = mpv.Get("sid");
        // An empty message clears the status label when the new file has no subtitle.
        Jelez(sid != null && sid != "no" ? "💬 Van felirat (" + (mpv.Get("current-tracks/sub/lang") ?? sid) + ")" : "");

        HunSubInd(true);  // ha nincs magyar felirat, magától lefordítja a HunSub
    }

    // ---------------- HunSub ----------------

    /// <param name="auto">Magától – videóbetöltéskor, a hibát ekkor nem jelzi ki.</param>
    void HunSubInd(bool auto)
    {
        // Picks a subtitle to translate and starts the worker. It returns early if the file is not
        // local, if a Hungarian track exists, or if a cached translation exists, which is loaded
        // at once. It also returns if there is no text track, if auto-translation is off, if a
        // translation is running, or if the source is neither external nor an MKV-family file.
        // With auto set, most of these cases stay silent.
        if (mpv == null || aktualis < 0) return;
        string? ut = mpv.Get("path");
        if (ut == null || !File.Exists(ut)) { if (!auto) Jelez("A HunSub csak a gépen lévő videóval működik."); return; }

        int n = (int)mpv.Szam("track-list/count", 0);
        bool van = false;
        int legjobb = -1, legJobbSav = -1;
        string? kulso = null;
        string forras = "auto";

        for (int i = 0; i < n; i++)
        {
            string cel = "track-list/" + i + "/";
            if (mpv.Get(cel + "type") != "sub") continue;
            string nyelv = (mpv.Get(cel + "lang") ?? "").ToLowerInvariant();
            string cim = (mpv.Get(cel + "title") ?? "").ToLowerInvariant();
            string kodek = mpv.Get(cel + "codec") ?? "";

            if (nyelv.StartsWith("hu") || cim.Contains("magyar") || cim.Contains("hungarian")) { van = true; continue; }
            if (Array.IndexOf(SzovegesFelirat, kodek) < 0) continue;   // képes felirat – nem fordítható

            // Scores text tracks: English 3, untagged or "und" 2, other languages 1, minus 1 for
            // forced or sign tracks. The comparison is strict, so the first track wins ties: an
            // English forced track (2) beats a later untagged track (2), and a full English track
            // (3) replaces both.
            int pont = nyelv.StartsWith("en") ? 3 : (nyelv.Length == 0 || nyelv == "und" ? 2 : 1);
            if (cim.Contains("forced") || cim.Contains("sign")) pont -= 1;   // feliratozás – hiányos szöveg
            if (pont <= legjobb) continue;

            legjobb = pont;
            forras = nyelv.StartsWith("en") ? "en" : "auto";
            // An external track is read from its file; otherwise its ff-index is kept for
            // extraction from the container.
            kulso = mpv.Get(cel + "external") == "yes" ? mpv.Get(cel + "external-filename") : null;
            legJobbSav = (int)mpv.Szam(cel + "ff-index", -1);   // ffmpeg-hez: a beágyazott index
        }

        // Checked only after the whole loop, because a Hungarian track may appear after an English
        // one.
        if (van) { if (!auto) Jelez("💬 Ennél a videónál már van magyar felirat."); return; }

        string tar = Tarolo(ut);
        if (File.Exists(tar)) { mpv.Cmd("sub-add", tar, "select", "Magyar (Zenvotia HunSub)", "hu"); Jelez("🇭🇺 Magyar felirat betöltve (HunSub)"); return; }

        if (legjobb < 0) { if (!auto) Jelez("Nincs szöveges felirat (a képes felirat nem fordítható)."); return; }

        if (auto && !b.F.HunSubAuto) { Jelez("💬 Van angol felirat – HU gomb: lefordítom magyarra"); return; }
        if (hunsubFut) { if (!auto) Jelez("A HunSub épp egy másik feliratot fordít…"); return; }

        string kiterjesztes = Path.GetExtension(ut).ToLowerInvariant();
        bool mkv = kiterjesztes == ".mkv" || kiterjesztes == ".mka" || kiterjesztes == ".webm" || kiterjesztes == ".mk3d";
        if (kulso == null && !mkv) { if (!auto) Jelez("Ebből a fájlból még nem tudom kinyerni a feliratot (MKV-ból igen)."); return; }
        if (kulso != null && !File.Exists(kulso)) { Jelez("Nem találom a feliratfájlt."); return; }

        hunsubFut = true;
        Jelez("🇭🇺 HunSub indul…", 600);
        Thread t = new Thread(() =>
        {
            string? hibaSzoveg = null; string? mentve = null;
            try
            {
                // Progress reports are posted to the UI thread; posting failures, such as after
                // closing, are ignored.
                Action<string> jel = s => { try { BeginInvoke(new Action(() => Jelez(s, 600))); } catch { } };
                List<Sor> sorok = kulso != null
                    ? HunSub.Fajl(kulso)
                    : Mkv.Feliratok(ut, legJobbSav, p => jel("🇭🇺 Felirat kinyerése… " + p + "%"));
                if (sorok.Count == 0) throw new Exception("A feliratsáv üres.");

                HunSub.Fordit(sorok, forras, p => jel("🇭🇺 Fordítás magyarra… " + p + "%"));

                // Prefers a "name.hu.srt" file next to the video. If that exists or cannot be
                // written, the catch saves to the per-user cache path from Tarolo instead, and
                // HunSubInd finds it there on later runs.
                string melle = Path.Combine(Path.GetDirectoryName(ut)!, Path.GetFileNameWithoutExtension(ut) + ".hu.srt");
                try
                {
                    if (File.Exists(melle)) throw new IOException();
                    HunSub.SrtMent(sorok, melle); mentve = melle;
                }
                catch
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(tar)!);
                    HunSub.SrtMent(sorok, tar); mentve = tar;
                }
            }
            catch (Exception e) { hibaSzoveg = e.Message; }

            try
            {
                BeginInvoke(new Action(() =>
                {
                    // Cleared on the UI thread, whether or not the translation succeeded.
                    hunsubFut = false;
                    if (hibaSzoveg != null) { Jelez("⚠ HunSub: " + hibaSzoveg, 12); return; }
                    // Loads the result only if the same file is still playing; otherwise it stays
                    // on disk for next time.
                    if (mpv != null && mpv.Get("path") == ut)
                    {
                        mpv.Cmd("sub-add", mentve, "select", "Magyar (Zenvotia HunSub)", "hu");
                        mpv.Set("sub-visibility", "yes");
                    }
                    Jelez("✅ Magyar felirat kész: " + Path.GetFileName(mentve), 10);
                }));
            }
            catch { }
        }) { IsBackground = true, Priority = ThreadPriority.BelowNormal };
        t.Start();
    }

    /// <summary>
    /// Builds the cache path from the video name and its size modulo 1000000007, so different files
    /// with the same name get different entries. For example, a 2,000,000,100-byte "Film.mkv" maps
    /// to "Film_86.hu.srt".
    /// </summary>
    static string Tarolo(string ut)
    {
        string mappa = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ValneBex", "HunSub");
        long meret = new FileInfo(ut).Length % 1000000007L;
        return Path.Combine(mappa, Path.GetFileNameWithoutExtension(ut) + "_" + meret + ".hu.srt");
    }

    void Eger(string mi)
    {
        switch (mi)
        {
            // A single click pulls keyboard focus back to the form, so shortcuts keep working
            // after clicking into the embedded video.
            case "katt": Activate(); ActiveControl = null; Focus(); break;
            case "dupla": TeljesValt(); break;
            case "jobb": Szunet(); break;
            case "fel": Hangero(5); break;
            case "le": Hangero(-5); break;
        }
    }

    void Ido(double pos, double hossz)
    {
        ido.Text = Ora(pos) + " / " + Ora(hossz);
    }

    /// <summary>
    /// Drops fractions and clamps negatives and NaN to 0, which covers a missing duration. For
    /// example, 3725.9 gives "1:02:05" and 125 gives "2:05".
    /// </summary>
    static string Ora(double mp)
    {
        if (mp < 0 || double.IsNaN(mp)) mp = 0;
        TimeSpan t = TimeSpan.FromSeconds(Math.Floor(mp));
        return t.TotalHours >= 1 ? ((int)t.TotalHours) + ":" + t.Minutes.ToString("00") + ":" + t.Seconds.ToString("00")
                                 : t.Minutes + ":" + t.Seconds.ToString("00");
    }

    void Jelez(string s) => Jelez(s, 4);
    /// <summary>
    /// The label keeps the text until Pulzus sees the deadline pass; the default lasts 4 seconds.
    /// </summary>
    void Jelez(string s, int mp) { infoSzoveg = s; info.Text = s; infoIg = DateTime.Now.AddSeconds(mp); }

    // ================================================================
    // Rajz

    void ListaRajzol(object? s, DrawItemEventArgs e)
    {
        if (e.Index < 0) return;
        // The playing entry gets a ▶ and gold text, while the selection only changes the
        // background, so the two can differ.
        bool aktiv = e.Index == aktualis;
        bool kivalasztva = (e.State & DrawItemState.Selected) != 0;
        using (SolidBrush ecset = new SolidBrush(kivalasztva ? Szin.Vonal : Szin.Panel))
            e.Graphics.FillRectangle(ecset, e.Bounds);
        Rectangle r = new Rectangle(e.Bounds.X + 10, e.Bounds.Y, e.Bounds.Width - 14, e.Bounds.Height);
        TextRenderer.DrawText(e.Graphics, (aktiv ? "▶  " : "     ") + lista.Items[e.Index],
            lista.Font, r, aktiv ? Szin.Arany : Szin.Ir, TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
    }

    void Elvalaszto()
    {
        gombok.Controls.Add(new Panel { Width = 1, Height = 30, BackColor = Szin.Vonal, Margin = new Padding(4, 4, 7, 0) });
    }

    /// <summary>
    /// Creates a toolbar button with tooltip and appends it to the button row in call order.
    /// Multi-character text labels such as "1×" or "HU" get a smaller font; single symbols and
    /// emoji, whose first char is a surrogate, get 13 pt.
    /// </summary>
    Button Gomb(string felirat, string tipp, EventHandler katt)
    {
        Button g = new Button
        {
            Text = felirat, Width = 40, Height = 38,
            FlatStyle = FlatStyle.Flat, BackColor = Szin.Gomb, ForeColor = Szin.Ir,
            Font = new Font("Segoe UI Symbol", felirat.Length > 1 && !char.IsSurrogate(felirat[0]) ? 10f : 13f),
            Margin = new Padding(0, 0, 3, 0), Cursor = Cursors.Hand, TabStop = false
        };
        g.FlatAppearance.BorderColor = Szin.Vonal;
        g.FlatAppearance.MouseOverBackColor = Szin.Vonal;
        g.Click += katt;
        sugo.SetToolTip(g, tipp);
        gombok.Controls.Add(g);
        return g;
    }
}
