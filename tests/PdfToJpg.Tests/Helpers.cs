/*
 * Sets up isolated surroundings for each test and drives the Windows Forms window without real
 * input. Sandbox points XDG_DATA_HOME at a fresh temp folder and writes minimal PDFs into it. It
 * also snapshots the current user's .pdf shell registry tree when built and rebuilds that tree in
 * Dispose. Test classes inherit Sandbox, so xUnit builds and disposes one per test. Gui pumps the
 * message loop, finds controls by their text, clicks buttons while dismissing modal forms, and
 * calls protected event methods. Parallel test runs are switched off because these variables and
 * keys are shared by the whole process and user.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace PdfToJpg.Tests
{
    /// <summary>
    /// A temporary folder that also stands as the settings folder (XDG_DATA_HOME) and keeps the
    /// user's right-click keys: everything is put back on Dispose.
    /// </summary>
    public class Sandbox : IDisposable
    {
        const string Shell = @"Software\Classes\SystemFileAssociations\.pdf\shell";
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "pdftojpg-" + Guid.NewGuid().ToString("N"));
        readonly string oldData = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        readonly List<KeyValuePair<string, Dictionary<string, object>>> keys = new List<KeyValuePair<string, Dictionary<string, object>>>();
        readonly List<string> made = new List<string>(); // keys above Shell that were not there before

        public Sandbox()
        {
            Directory.CreateDirectory(Dir);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Dir, "data"));
            Environment.SetEnvironmentVariable("IZ_UPDATE_URL", "");
            // Walks up from Shell one level at a time and stops before "Software", which has no
            // backslash. Each missing ancestor is recorded deepest first, so Dispose can remove
            // keys that the tests' writes create.
            for (string k = Shell; k.Contains('\\'); k = k.Substring(0, k.LastIndexOf('\\')))
                using (var key = Registry.CurrentUser.OpenSubKey(k)) if (key == null) made.Add(k);
            // Snap ignores a null key, so when Shell itself is absent nothing is recorded and
            // Dispose only deletes.
            using (var k = Registry.CurrentUser.OpenSubKey(Shell)) Snap(k, Shell);
        }

        void Snap(RegistryKey k, string path)
        {
            if (k == null) return;
            // This depth-first walk records a key's path before its subkeys. Values are read by
            // name, which includes the default value under the empty name when it is set.
            keys.Add(new KeyValuePair<string, Dictionary<string, object>>(path, k.GetValueNames().ToDictionary(n => n, n => k.GetValue(n))));
            foreach (string sub in k.GetSubKeyNames())
                using (var c = k.OpenSubKey(sub)) Snap(c, path + "\\" + sub);
        }

        public void Dispose()
        {
            // Drops whatever the tests left under Shell before rebuilding the snapshot; false
            // means no error when the key is already gone.
            Registry.CurrentUser.DeleteSubKeyTree(Shell, false);
            foreach (var kv in keys)
                using (var k = Registry.CurrentUser.CreateSubKey(kv.Key))
                    foreach (var v in kv.Value) k.SetValue(v.Key, v.Value);
            foreach (string k in made) Registry.CurrentUser.DeleteSubKeyTree(k, false);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", oldData);
            // Only IOException is swallowed, so a folder that cannot be removed is left behind
            // without failing the test.
            try { Directory.Delete(Dir, true); } catch (IOException) { }
        }

        public string At(string name) => Path.Combine(Dir, name);

        /// <summary>A PDF of the given pages (points), each with its number and, when given, a black box.</summary>
        public string Pdf(string name, int pages, double w = 612, double h = 792, RectangleF? box = null)
        {
            // Index i holds object number i + 1: the catalog is 1, the page tree is 2 (filled in
            // once the pages are known), the Helvetica font is 3, and each page then adds a
            // content stream and a page object.
            var objs = new List<string> { "<< /Type /Catalog /Pages 2 0 R >>", null, "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>" };
            var kids = new List<int>();
            for (int i = 1; i <= pages; i++)
            {
                // Invariant formatting keeps a decimal point in values like h - 40 under any
                // culture; with the default h of 792, the label sits at y 752, 20 points from the
                // left.
                string c = FormattableString.Invariant($"BT /F1 24 Tf 20 {h - 40} Td (Page {i}) Tj ET\n");
                if (box != null) c += FormattableString.Invariant($"0 0 0 rg {box.Value.X} {box.Value.Y} {box.Value.Width} {box.Value.Height} re f\n");
                // /Length counts characters, which equals bytes here because the content is ASCII.
                objs.Add("<< /Length " + c.Length + " >>\nstream\n" + c + "\nendstream");
                // Right after its stream is added, objs.Count is that stream's object number. For
                // page 1 the stream is object 4, the page becomes object 5 and kids gets 5; page 2
                // gets objects 6 and 7.
                objs.Add(FormattableString.Invariant($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {w} {h}] /Resources << /Font << /F1 3 0 R >> >> /Contents {objs.Count} 0 R >>"));
                kids.Add(objs.Count);
            }
            objs[1] = "<< /Type /Pages /Kids [" + string.Join(" ", kids.Select(k => k + " 0 R")) + "] /Count " + pages + " >>";
            var pdf = new StringBuilder("%PDF-1.4\n");
            var offsets = new List<int>();
            for (int i = 0; i < objs.Count; i++)
            {
                // Offsets are character positions in the builder, and they match byte offsets
                // because the whole file is written as ASCII.
                offsets.Add(pdf.Length);
                pdf.Append(i + 1).Append(" 0 obj\n").Append(objs[i]).Append("\nendobj\n");
            }
            int xref = pdf.Length;
            // The xref lists object 0 as the free-list head plus every object, so /Size is
            // objs.Count + 1; a two-page file has 7 objects and Size 8.
            pdf.Append("xref\n0 ").Append(objs.Count + 1).Append("\n0000000000 65535 f \n");
            // Each entry is a 10-digit offset, a 5-digit generation and "n", which makes the fixed
            // 20-byte line the xref table expects.
            foreach (int o in offsets) pdf.Append(o.ToString("D10")).Append(" 00000 n \n");
            pdf.Append("trailer\n<< /Size ").Append(objs.Count + 1).Append(" /Root 1 0 R >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
            string path = At(name);
            System.IO.File.WriteAllText(path, pdf.ToString(), Encoding.ASCII);
            return path;
        }
    }

    static class Gui
    {
        /// <summary>Runs the message loop until the condition holds or 60 s pass.</summary>
        public static bool Pump(Func<bool> until)
        {
            var end = DateTime.Now.AddSeconds(60);
            // DoEvents lets queued window messages and UI-thread callbacks run between checks; the
            // 10 ms sleep keeps the loop from spinning.
            while (!until() && DateTime.Now < end) { Application.DoEvents(); Thread.Sleep(10); }
            // Checks once more so that a condition which became true at the deadline still counts;
            // false means the 60 s ran out.
            return until();
        }

        public static T Find<T>(Control root, string text) where T : Control
        {
            foreach (Control c in root.Controls)
            {
                // Searches depth-first in Controls order and returns the first match on exact type
                // and text, or null when nothing matches.
                if (c is T && c.Text == text) return (T)c;
                var inner = Find<T>(c, text);
                if (inner != null) return inner;
            }
            return null;
        }

        /// <summary>Clicks the button while closing every message box it opens; returns their captions.</summary>
        public static List<string> Click(Form owner, string text)
        {
            var seen = new List<string>();
            var timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += delegate
            {
                // ToList copies the matches first, because closing a form changes
                // Application.OpenForms during the loop.
                foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => f != owner && f.Modal).ToList()) { seen.Add(f.Text); f.Close(); }
            };
            timer.Start();
            // PerformClick runs the handler synchronously. A modal form it opens runs its own
            // message loop, which still dispatches this timer's ticks, so the form gets closed and
            // the handler can return.
            Find<Button>(owner, text).PerformClick();
            timer.Stop();
            return seen;
        }

        public static void Raise(Control c, string method, EventArgs e)
        {
            // Calls protected On* methods such as OnDragDrop so tests can fire events without
            // mouse or keyboard; a name that GetMethod cannot find gives null, and Invoke then
            // throws.
            typeof(Control).GetMethod(method, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(c, new object[] { e });
        }
    }
}
