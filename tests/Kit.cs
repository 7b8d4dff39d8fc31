using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace RustColor.Tests
{
    /// <summary>
    /// Points the program's data folder at a fresh temporary folder before Program is first read,
    /// and reaches the forms' private parts.
    /// </summary>
    public abstract class Kit
    {
        internal static readonly string Folder;
        static Kit()
        {
            string root = Path.Combine(Path.GetTempPath(), "rustcolor-tests-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", root);
            Environment.SetEnvironmentVariable("APPDATA", root);
            Folder = Path.GetDirectoryName(Program.Profile);
        }

        protected Kit() { foreach (string f in Directory.GetFiles(Folder)) File.Delete(f); foreach (string d in Directory.GetDirectories(Folder)) Directory.Delete(d, true); }

        internal static T Get<T>(object o, string name) { return (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o); }
        internal static void Set(object o, string name, object value) { o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(o, value); }
        internal static object Call(object o, string name, params object[] args) { return o.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(o, args); }

        internal static string StatusOf(Control f) { return Get<Label>(f, "status").Text; }

        internal static IEnumerable<Control> All(Control root) { foreach (Control c in root.Controls) { yield return c; foreach (Control d in All(c)) yield return d; } }
        internal static SoftButton Button(Control root, string text) { return All(root).OfType<SoftButton>().First(b => b.Text == text); }

        internal static void Pump(Func<bool> done, int ms = 5000)
        {
            DateTime end = DateTime.Now.AddMilliseconds(ms);
            while (!done() && DateTime.Now < end) { Application.DoEvents(); System.Threading.Thread.Sleep(10); }
            Assert.True(done(), "timed out");
        }

        /// <summary>
        /// Runs trigger, which opens a modal window, and hands that window to inside from a timer
        /// tick inside the modal loop.
        /// </summary>
        internal static void Modal(Action trigger, Action<Form> inside)
        {
            var before = Application.OpenForms.Cast<Form>().ToList();
            var timer = new Timer { Interval = 150 };
            Exception failure = null;
            timer.Tick += delegate
            {
                Form f = Application.OpenForms.Cast<Form>().LastOrDefault(x => !before.Contains(x) && x.Visible);
                if (f == null) return;
                timer.Stop();
                try { inside(f); } catch (Exception e) { failure = e; f.Close(); }
            };
            timer.Start();
            try { trigger(); } finally { timer.Dispose(); }
            if (failure != null) throw failure;
        }

        /// <summary>
        /// Types a path into Mono's file dialog and presses its Open or Save button.
        /// </summary>
        internal static void ChooseFile(Action trigger, string path)
        {
            Modal(trigger, dialog =>
            {
                All(dialog).OfType<ComboBox>().Where(c => c.GetType() == typeof(ComboBox)).ElementAt(1).Text = path;
                All(dialog).OfType<Button>().First(b => b.Text == "Open" || b.Text == "Save").PerformClick();
            });
        }

        /// <summary>
        /// Shows a MainForm, runs body, then closes it the way the user would.
        /// </summary>
        internal static void WithMain(Action<MainForm> body)
        {
            var form = new MainForm();
            try { form.Show(); Application.DoEvents(); body(form); }
            finally { if (!form.IsDisposed) form.Close(); form.Dispose(); Application.DoEvents(); }
        }

        internal static readonly ushort[] Identity = Enumerable.Range(0, 768).Select(i => (ushort)(i % 256 * 257)).ToArray();
        internal static ushort[] ScreenRamp() { using (var d = new Display()) return d.Original; }
    }

}
