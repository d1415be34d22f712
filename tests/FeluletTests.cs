/*
 * Drives the slider's mouse handlers and the subtitle dialog directly, checking which callbacks
 * fire, with which values, and what closing without OK undoes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ValneBex.Tests
{
    public class FeluletTests
    {
        static void Eger(Csuszka c, string mi, int x, MouseButtons gomb = MouseButtons.Left)
        {
            // The handlers are protected, so they are invoked by reflection, with y fixed at 10.
            typeof(Control).GetMethod(mi, BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(c, new object[] { new MouseEventArgs(gomb, 1, x, 10, 0) });
        }

        [Fact]
        public void CsuszkaDragReportsMovesThenReleaseAndIgnoresAllit()
        {
            using (Csuszka c = new Csuszka { Width = 216, Max = 100 })
            {
                List<double> mozgat = new List<double>(), elenged = new List<double>();
                c.Mozgat += mozgat.Add; c.Elenged += elenged.Add;
                // With Width 216 and Max 100, x maps to (x-8)/200*100. The right press is ignored,
                // 108 gives 50, 158 gives 75, and the release at 500 clamps to 100 and goes only
                // to Elenged.
                Eger(c, "OnMouseDown", 50, MouseButtons.Right);
                Assert.False(c.Huzas);
                Eger(c, "OnMouseDown", 108);
                Eger(c, "OnMouseMove", 158);
                // Refused while dragging, so Ertek stays 75.
                c.Allit(10, 100);
                Assert.Equal(75, c.Ertek);
                Eger(c, "OnMouseUp", 500);
                Assert.Equal(new double[] { 50, 75 }, mozgat);
                Assert.Equal(new double[] { 100 }, elenged);
                Assert.False(c.Huzas);
                // Accepted once the drag has ended.
                c.Allit(10, 100);
                Assert.Equal(10, c.Ertek);
            }
        }

        static IEnumerable<T> Vezerlok<T>(Form f) { return f.Controls.OfType<T>(); }

        [Fact]
        public void FeliratAblakAppliesChangesRevertsOnCloseAndShiftsTiming()
        {
            Felirat eredeti = new Felirat { Meret = 40 };
            List<Felirat> alkalmaz = new List<Felirat>();
            List<double> csuszt = new List<double>();
            // The dialog passes its same f on every change, so copies are stored. csuszt records
            // each shift and answers 0.3.
            FeliratAblak a = new FeliratAblak(eredeti, f => alkalmaz.Add(f.Masolat()), d => { csuszt.Add(d); return 0.3; });
            a.Show();
            // The size slider is the first TrackBar added, so this pushes 90.
            Vezerlok<TrackBar>(a).First().Value = 90;
            Assert.Equal(90, alkalmaz.Last().Meret);
            Assert.Equal(40, eredeti.Meret);

            foreach (string t in new[] { "− 0,1 mp", "+ 0,1 mp", "0" })
                Vezerlok<Button>(a).Single(b => b.Text == t).PerformClick();
            // The leading 0 comes from the constructor's own Ido(0).
            Assert.Equal(new[] { 0, -0.1, 0.1, double.NaN }, csuszt);
            Assert.Contains(Vezerlok<Label>(a), l => l.Text == "+0,3 mp");

            // Closing without OK re-applies the snapshot of 40, while Eredmeny keeps 90.
            a.Close();
            Assert.Equal(40, alkalmaz.Last().Meret);
            Assert.Equal(90, a.Eredmeny.Meret);
        }
    }
}
