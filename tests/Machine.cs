/*
 * Runs the real Windows Forms UI in-process for tests. Each Machine has its own temporary folder
 * for the WMI file and spool folder and points PRINTERMANAGER_WMI and systemroot at it, so it has
 * to be built before Start opens the window. Auto's private members are reached by reflection, and
 * waiting pumps the message loop instead of blocking, so timers and work posted to the UI thread
 * keep running.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

// Windows Forms under Mono wants one thread.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PrinterManager.Tests
{
    /// <summary>
    /// One test's machine: a WMI file for the stand-ins, a systemroot with its spool folder, and
    /// the printer key in Mono's registry; then the program's main window started on it, with
    /// every message box answered OK and its text kept.
    /// </summary>
    internal sealed class Machine : IDisposable
    {
        private const string PrintersKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Print\Printers";
        private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;
        /// <summary>
        /// A fresh folder per instance keeps tests apart; Dispose deletes it with everything in it.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "pm-test-" + Guid.NewGuid().ToString("N"));
        private System.Windows.Forms.Timer _boxCloser;

        public readonly List<string> Messages = new List<string>();
        public Form_Main Main;

        static Machine()
        {
            // One registry store per test run, set before any Machine touches Registry; all
            // Machines share it, which is why the constructor resets the Printers key.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH",
                Path.Combine(Path.GetTempPath(), "pm-test-registry-" + Guid.NewGuid().ToString("N")));
        }

        public Machine(string wmi, bool pendingJob = false, bool registryKey = true)
        {
            Directory.CreateDirectory(SpoolFolder);
            File.WriteAllText(WmiFile, wmi);
            if (pendingJob)
            {
                File.WriteAllText(Path.Combine(SpoolFolder, "00001.spl"), "job");
                File.WriteAllText(Path.Combine(SpoolFolder, "00001.shd"), "shadow");
            }
            // The final false means an absent key is not an error.
            Registry.LocalMachine.DeleteSubKeyTree(PrintersKey, false);
            if (registryKey) Registry.LocalMachine.CreateSubKey(PrintersKey + @"\HP LaserJet Pro M404n").Dispose();
            // The System.Management classes in stubs read PRINTERMANAGER_WMI on every query, and
            // SpoolFolder lies under this systemroot.
            Environment.SetEnvironmentVariable("PRINTERMANAGER_WMI", WmiFile);
            Environment.SetEnvironmentVariable("systemroot", Path.Combine(_root, "systemroot"));
        }

        public string WmiFile => Path.Combine(_root, "machine.txt");
        public string SpoolFolder => Path.Combine(_root, "systemroot", "system32", "spool", "printers");
        public Auto Auto => Get<Auto>(Main, "_auto");

        public Form_Main Start()
        {
            // Work posted back to the UI thread then runs on the test thread whenever Pump
            // processes messages.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            Main = new Form_Main();
            Main.Show();
            _boxCloser = new System.Windows.Forms.Timer { Interval = 100 };
            // MessageBox.Show is modal, but its own loop still dispatches this timer, so each box
            // is read and closed from inside it; under Mono the box is a MessageBoxForm holding
            // its text in msgbox_text.
            _boxCloser.Tick += (s, e) =>
            {
                foreach (var box in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm").ToList())
                {
                    Messages.Add((string)box.GetType().GetField("msgbox_text", Private).GetValue(box));
                    box.Close();
                }
            };
            _boxCloser.Start();
            Pump(300);
            return Main;
        }

        /// <summary>开始扫描, then waits for the result screen.</summary>
        public void Scan()
        {
            Click("开始扫描");
            // The scan counts as finished when lblResult shows and _scanCts is null again.
            WaitFor(() => Get<Label>(Auto, "lblResult").Visible && Get<object>(Auto, "_scanCts") == null);
        }

        /// <summary>
        /// A misspelled member name gives a NullReferenceException here, not a compile error.
        /// </summary>
        public static T Get<T>(object owner, string field) => (T)owner.GetType().GetField(field, Private).GetValue(owner);

        public static object Call(object owner, string method, params object[] args) =>
            owner.GetType().GetMethod(method, Private).Invoke(owner, args);

        public static object Prop(object item, string property) => item.GetType().GetProperty(property).GetValue(item);

        /// <summary>The models the result screen drew, in its order.</summary>
        public string[] DrawnModels() =>
            Get<IList>(Auto, "_displayPrinters").Cast<object>().Select(p => (string)Prop(p, "Model")).ToArray();

        /// <summary>The diagnostic rows, true where a row is ✓.</summary>
        public bool[] Rows() =>
            Get<IList>(Auto, "_diagnosticResults").Cast<object>().Select(r => (bool)Prop(r, "IsNormal")).ToArray();

        public Control Find(string text) => Find(Main, text);

        private static Control Find(Control parent, string text)
        {
            foreach (Control child in parent.Controls)
            {
                // Visible is false for anything inside a hidden parent, so controls of a hidden
                // screen never match.
                if (child.Visible && child.Text.StartsWith(text)) return child;
                var found = Find(child, text);
                if (found != null) return found;
            }
            return null;
        }

        public void Click(string text) => ((Button)Find(text)).PerformClick();

        /// <summary>开始扫描 sits in the middle of its panel.</summary>
        public bool StartButtonCentred()
        {
            var button = Find("开始扫描");
            // Within one pixel to allow for integer halving: a 120-wide button at Left 413 in a
            // 947-wide parent gives 413 + 60 = 473 = 947 / 2.
            return Math.Abs(button.Left + button.Width / 2 - button.Parent.Width / 2) <= 1;
        }

        /// <summary>A click on the result screen's drawing, at a point of pictureBox1.</summary>
        public void ClickResult(int x, int y)
        {
            var pictureBox = Get<PictureBox>(Auto, "pictureBox1");
            // OnMouseClick is protected, so reflection is used to raise MouseClick at the point
            // without real mouse input.
            typeof(Control).GetMethod("OnMouseClick", Private)
                .Invoke(pictureBox, new object[] { new MouseEventArgs(MouseButtons.Left, 1, x, y, 0) });
        }

        /// <summary>A click on the 修复 of diagnostic row i, where the click handler looks for it.</summary>
        public void ClickFix(int row) => ClickResult(Get<PictureBox>(Auto, "pictureBox1").Width - 30, 60 + 35 * row);

        /// <summary>
        /// Timers, paints and posted work run during the wait; DoEvents is called about every 10
        /// ms.
        /// </summary>
        public static void Pump(int milliseconds)
        {
            var end = DateTime.Now.AddMilliseconds(milliseconds);
            while (DateTime.Now < end)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        public static void WaitFor(Func<bool> condition, int seconds = 20)
        {
            var end = DateTime.Now.AddSeconds(seconds);
            while (!condition() && DateTime.Now < end)
                Pump(50);
            // The condition is checked once more after the deadline, so one met at the last moment
            // still passes.
            Assert.True(condition(), "timed out");
        }

        public void Dispose()
        {
            _boxCloser?.Dispose();
            // Pump lets the messages queued by the disposal run before the folder is deleted.
            Main?.Dispose();
            Pump(100);
            Directory.Delete(_root, true);
        }
    }
}
