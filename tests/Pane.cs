using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace XPExplorerTaskPane.Tests
{
    /// <summary>The pane as Main creates it, floating or embedded in a stand-in Explorer window.</summary>
    internal sealed class Pane : IDisposable
    {
        /// <summary>
        /// These flags include private and static members, so Call, Get and Set reach methods and
        /// fields that the form does not expose.
        /// </summary>
        private const BindingFlags Members = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static;
        internal static readonly Type FormType = Type.GetType("XPExplorerTaskPane.TaskPaneForm, XPExplorerTaskPane", true);
        internal static readonly string Home = Environment.GetEnvironmentVariable("HOME");
        internal const int Hwnd = 4242;
        internal readonly Form Form;
        internal readonly string StandIn;
        // Captions of the dialogs that the pane showed, answered by Answer's handler.
        internal readonly List<string> Dialogs = new List<string>();
        /// <summary>
        /// Cancel is the default answer for dialogs a test did not expect.
        /// </summary>
        private Func<Form, DialogResult> answer = form => DialogResult.Cancel;
        private readonly Timer dialogWatch = new Timer { Interval = 50 };

        internal Pane(string folder = null, string selected = "")
        {
            if (folder != null)
            {
                StandIn = Path.Combine(Home, "explorer-" + Guid.NewGuid().ToString("N") + ".txt");
                Explorer(folder, selected);
                // Set before the form is constructed, so the variable is already in place for
                // anything the constructor reads.
                Environment.SetEnvironmentVariable("SHELL_STANDIN", StandIn);
            }
            Form = (Form)Activator.CreateInstance(FormType, Members, null, new object[] { new IntPtr(folder == null ? 0 : Hwnd) }, null);
            Form.Show();
            dialogWatch.Tick += delegate
            {
                // ToList copies the open forms first, because closing a dialog inside the loop
                // could change Application.OpenForms.
                foreach (Form dialog in Application.OpenForms.Cast<Form>().Where(open => open != Form && open.Visible && open.Modal).ToList())
                {
                    Dialogs.Add(dialog.Text);
                    // Setting DialogResult on a modal form ends its ShowDialog call with that
                    // result.
                    dialog.DialogResult = answer(dialog);
                }
            };
            dialogWatch.Start();
            // Gives the form 300 ms of message pumping to finish its first layout.
            Wait(300);
        }

        internal static string Temp(string name)
        {
            // Eight hex digits of a new GUID keep repeated runs from reusing a folder.
            string path = Path.Combine(Home, name + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(path);
            return path;
        }

        internal void Explorer(string folder, string selected = "", string search = "", bool searchFocused = false)
        {
            // Writes one line of handle, folder, selected item, search text and a 1 or 0 focus
            // flag, separated by tabs, and replaces whatever the file held.
            File.WriteAllText(StandIn, Hwnd + "\t" + folder + "\t" + selected + "\t" + search + "\t" + (searchFocused ? "1" : "0") + "\n");
        }

        internal static void Setting(string name, string value)
        {
            // CreateSubKey opens the key if it already exists, so this overwrites any value left
            // by an earlier test.
            using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\XP Explorer Task Pane")) key.SetValue(name, value);
        }

        /// <summary>
        /// Index 1 is the folder column, where the pane writes the place it sends the owning
        /// window.
        /// </summary>
        internal string[] ExplorerFields { get { return File.ReadAllText(StandIn).TrimEnd('\n').Split('\t'); } }

        internal void Answer(Func<Form, DialogResult> handler) { answer = handler; }

        internal object Call(string name, params object[] args)
        {
            return FormType.GetMethod(name, Members).Invoke(Form, args);
        }

        internal static object CallStatic(string name, params object[] args)
        {
            return FormType.GetMethod(name, Members).Invoke(null, args);
        }

        internal T Get<T>(string name)
        {
            FieldInfo field = FormType.GetField(name, Members);
            // A field is tried first, and a name with no field is read as a property instead.
            return (T)(field != null ? field.GetValue(Form) : FormType.GetProperty(name, Members).GetValue(Form));
        }

        internal void Set(string name, object value) { FormType.GetField(name, Members).SetValue(Form, value); }

        internal bool Expanded(int section) { return Get<bool[]>("expanded")[section]; }

        // Follows the stand-in Explorer now rather than on the next timer tick.
        internal void Refresh()
        {
            // The Pane object stands in as the timer sender; the wait that follows allows up to 3
            // seconds for the layout animation to stop, and its result is not checked.
            Call("RefreshExplorerSelection", this, EventArgs.Empty);
            WaitFor(() => !Get<Timer>("layoutAnimationTimer").Enabled);
        }

        internal static void Wait(int milliseconds)
        {
            Stopwatch clock = Stopwatch.StartNew();
            while (clock.ElapsedMilliseconds < milliseconds)
            {
                // DoEvents runs pending timer ticks and paints, which a plain Sleep would hold
                // back.
                Application.DoEvents();
                System.Threading.Thread.Sleep(10);
            }
        }

        internal static bool WaitFor(Func<bool> condition, int milliseconds = 3000)
        {
            Stopwatch clock = Stopwatch.StartNew();
            while (!condition() && clock.ElapsedMilliseconds < milliseconds) Wait(20);
            // The condition is checked once more after the deadline, so one that turns true during
            // the last wait still counts.
            return condition();
        }

        /// <summary>The middle of a row, rowOffset pixels below the top of a section.</summary>
        internal Point Row(int section, int rowOffset)
        {
            // An X of 60 lands inside the rows, clear of the left margin where HitTest at x 5
            // finds nothing.
            return new Point(60, (int)Call("SectionTop", section) + rowOffset);
        }

        internal int HitTest(Point point) { return (int)Call("HitTest", point); }

        internal void Click(Point point)
        {
            // Both handlers get the same arguments, as a press and release at one spot.
            MouseEventArgs e = new MouseEventArgs(MouseButtons.Left, 1, point.X, point.Y, 0);
            Call("OnPaneMouseDown", Form, e);
            Call("OnPaneMouseUp", Form, e);
            // 300 ms of pumping lets any animation or dialog that was started catch up before the
            // test checks.
            Wait(300);
        }

        internal static string Captured(Action action)
        {
            TextWriter console = Console.Out;
            StringWriter captured = new StringWriter();
            // The old writer is restored in finally, so output returns to the console even when
            // the action throws.
            Console.SetOut(captured);
            try { action(); }
            finally { Console.SetOut(console); }
            return captured.ToString();
        }

        public void Dispose()
        {
            dialogWatch.Stop();
            // A test may already have closed the form.
            if (!Form.IsDisposed) Form.Close();
            Form.Dispose();
            Environment.SetEnvironmentVariable("SHELL_STANDIN", null);
        }
    }
}
