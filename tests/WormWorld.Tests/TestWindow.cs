/*
 * Starts a world the way the program does for the window tests: a new temp folder, a Habitat
 * started on it, and, unless asked otherwise, a MainForm bound to it. Tests drive the form by
 * clicking buttons found by caption or by calling protected event handlers through reflection, and
 * they poll with WaitFor. Parallel test runs are turned off for the whole assembly, so tests that
 * change process-wide state such as Console.Out never overlap.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WormWorld.Tests
{
    /// <summary>A world started as Program.Main starts it: Habitat on a temp folder, Start, MainForm.</summary>
    sealed class TestWindow : IDisposable
    {
        public readonly string Dir;
        public readonly Habitat Habitat;
        public readonly MainForm Form;

        public TestWindow(string dir = null, bool form = true)
        {
            // A null dir gets a new, unique folder, so each window starts without a save unless a
            // test passes a folder it has prepared.
            Dir = dir ?? NewDir();
            Habitat = new Habitat(Dir);
            Habitat.Start();
            if (form) Form = new MainForm(Habitat);
        }

        public static string NewDir() { return Path.Combine(Path.GetTempPath(), "wormworld-" + Guid.NewGuid().ToString("N")); }

        /// <summary>
        /// Searches under Habitat.Gate, the lock the tests also take when they change world fields;
        /// returns null when no worm has the id.
        /// </summary>
        public Worm Worm(int id) { lock (Habitat.Gate) return Habitat.World.Worms.Find(w => w.Id == id); }

        /// <summary>Clicks the first button whose text is the given Russian caption.</summary>
        public void Click(string caption)
        {
            Control button = Find(Form, caption);
            Assert.NotNull(button);
            Raise(button, "OnClick", EventArgs.Empty);
        }

        /// <summary>Calls a control's protected On… method, as a real mouse event would.</summary>
        public static void Raise(Control control, string handler, EventArgs args)
        {
            // Only nonpublic instance methods of Control are searched, so handler must be an On…
            // name that takes a single EventArgs-compatible argument.
            typeof(Control).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(control, new object[] { args });
        }

        static Control Find(Control parent, string text)
        {
            foreach (Control child in parent.Controls)
            {
                // Depth-first and pre-order: a matching button wins before its own children are
                // searched.
                if (child is ButtonBase && child.Text == text) return child;
                Control found = Find(child, text);
                if (found != null) return found;
            }
            return null;
        }

        public static void WaitFor(Func<bool> condition, int seconds)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition() && DateTime.UtcNow < end) Thread.Sleep(100);
            // Checks once more after the deadline, so the assertion sees the final state; polling
            // runs every 100 ms.
            Assert.True(condition());
        }

        public void Dispose()
        {
            // Form is null when the window was built with form false.
            if (Form != null) Form.Dispose();
            Habitat.Dispose();
        }
    }
}
