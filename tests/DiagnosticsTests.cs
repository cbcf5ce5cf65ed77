/*
 * Checks the Auto screen's three diagnostic rows against fake machines, and the 修复 fixes of the
 * first two rows. Each test builds a Machine, scans, clicks a row's fix at its drawn position,
 * waits for the message box text the Machine captures, and then checks the WMI file, the spool
 * folder and the rows again.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace PrinterManager.Tests
{
    public class DiagnosticsTests
    {
        private const string Printer =
            "[Win32_PnPEntity]\nName=HP LaserJet Pro M404n\nDeviceID=USBPRINT\\HP\\1\nHardwareID=USBPRINT\\HP\nStatus=OK\n";
        /// <summary>
        /// A Disabled start mode makes ServiceController refuse Start, so this spooler can only be
        /// fixed by changing the start mode first.
        /// </summary>
        private const string StoppedSpooler = "[Win32_Service]\nName=Spooler\nState=Stopped\nStartMode=Disabled\n";
        private const string RunningSpooler = "[Win32_Service]\nName=Spooler\nState=Running\nStartMode=Auto\n";

        /// <summary>
        /// True while any open form has the title 正在修复, the window the jobs fix is expected to show
        /// while it runs.
        /// </summary>
        private static bool FixDialogOpen() => Application.OpenForms.Cast<Form>().Any(f => f.Text == "正在修复");

        [Fact]
        public void DiagnosticsReflectTheMachine()
        {
            using (var machine = new Machine(Printer + StoppedSpooler, pendingJob: true, registryKey: false))
            {
                machine.Start();
                machine.Scan();
                var rows = Machine.Get<System.Collections.IList>(machine.Auto, "_diagnosticResults").Cast<object>();
                Assert.Equal(new[] { "检查打印服务 (Spooler)", "检查是否有未完成的打印任务", "检查打印机相关注册表项" },
                    rows.Select(r => Machine.Prop(r, "Description")));
                // A stopped spooler, two spool files and a missing printer key fail all three
                // rows.
                Assert.Equal(new[] { false, false, false }, machine.Rows());
            }
            using (var machine = new Machine(Printer + RunningSpooler))
            {
                machine.Start();
                machine.Scan();
                // The defaults, with no spool files and the printer key present, pass them all.
                Assert.Equal(new[] { true, true, true }, machine.Rows());
            }
        }

        [Fact]
        public void FixSetsTheSpoolerToAutoAndStartsIt()
        {
            using (var machine = new Machine(Printer + StoppedSpooler))
            {
                machine.Start();
                machine.Scan();
                machine.ClickFix(0);

                Machine.WaitFor(() => machine.Messages.Count == 1);
                Assert.Equal("打印服务已设置为自动启动并成功启动", machine.Messages[0]);
                string wmi = File.ReadAllText(machine.WmiFile);
                // The file holds the WMI writes, with Auto as the stored spelling of the automatic
                // start mode.
                Assert.Contains("StartMode=Auto", wmi);
                Assert.Contains("State=Running", wmi);
                Assert.Equal(new[] { true, true, true }, machine.Rows());
            }
        }

        [Fact]
        public void FixClearsThePendingJobsAndRestartsTheSpooler()
        {
            using (var machine = new Machine(Printer + RunningSpooler, pendingJob: true))
            {
                machine.Start();
                machine.Scan();
                // A file added after the scan must go too, so the fix has to empty the folder as
                // it finds it then.
                File.WriteAllText(Path.Combine(machine.SpoolFolder, "FP00001.tmp"), "temp");
                machine.ClickFix(1);
                Assert.True(FixDialogOpen());

                Machine.WaitFor(() => machine.Messages.Count == 1);
                Assert.Equal("未完成的打印任务已清除，打印服务已重启", machine.Messages[0]);
                Assert.Empty(Directory.GetFiles(machine.SpoolFolder));
                Assert.Contains("State=Running", File.ReadAllText(machine.WmiFile));
                Assert.Equal(new[] { true, true, true }, machine.Rows());
                Machine.WaitFor(() => !FixDialogOpen());
            }
        }

        [Fact]
        public void FixesFailWithoutASpoolerServiceAndLeaveTheMachineAsItWas()
        {
            // With no Win32_Service instance, ServiceController's lookup throws, so both fixes
            // fail.
            using (var machine = new Machine(Printer, pendingJob: true))
            {
                machine.Start();
                machine.Scan();
                machine.ClickFix(0);
                Machine.WaitFor(() => machine.Messages.Count == 1);
                // Row 1 is clicked only after row 0's message has arrived, so the two texts come
                // in a known order.
                machine.ClickFix(1);
                Machine.WaitFor(() => machine.Messages.Count == 2);

                Assert.StartsWith("启动打印服务或设置启动类型失败", machine.Messages[0]);
                Assert.StartsWith("清除打印任务失败", machine.Messages[1]);
                Machine.WaitFor(() => !FixDialogOpen());
                // Both spool files are left, and only the registry row passes.
                Assert.Equal(2, Directory.GetFiles(machine.SpoolFolder).Length);
                Assert.Equal(new[] { false, false, true }, machine.Rows());
            }
        }
    }
}
