/*
 * Tests the main window: opening on Auto with its start screen laid out and centred, switching
 * between the kept Auto and a throwaway Search, and the log line Auto.Logger writes.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Xunit;

namespace PrinterManager.Tests
{
    public class MainWindowTests
    {
        [Fact]
        public void MainWindowOpensOnTheAutomaticSearchScreen()
        {
            using (var machine = new Machine(""))
            {
                var main = machine.Start();
                Assert.Same(main, machine.Auto.ParentMainForm);
                Assert.True(machine.Auto.Visible);
                using (var screen = new Bitmap(1, 1))
                using (var graphics = Graphics.FromImage(screen))
                {
                    // One screen pixel at (90, 90) inside PicScan must be grey 230, 230, 230, so
                    // the window has to be drawn on screen for real.
                    graphics.CopyFromScreen(Machine.Get<PictureBox>(machine.Auto, "PicScan").PointToScreen(new Point(90, 90)), Point.Empty, screen.Size);
                    Assert.Equal(Color.FromArgb(230, 230, 230).ToArgb(), screen.GetPixel(0, 0).ToArgb());
                }
                Assert.NotNull(machine.Find("自动搜索打印机"));
                Assert.NotNull(machine.Find("能够自动识别电脑连接的大多数常用打印机型号"));
                Assert.NotNull(machine.Find("如未能识别到打印机型号或未能找到驱动"));

                Assert.True(machine.StartButtonCentred());
                main.Width += 200;
                // Widening by 200 must move the start button right and centre it again.
                Machine.WaitFor(() => machine.Find("开始扫描").Left > 400 && machine.StartButtonCentred());
            }
        }

        [Fact]
        public void OpenChildFormSwitchesToTheSearchScreenAndBack()
        {
            using (var machine = new Machine(""))
            {
                var main = machine.Start();
                main.OpenChildForm("search", "HP LaserJet M404n");
                Machine.Pump(200);
                Assert.False(machine.Auto.Visible);
                var keyword = (TextBox)machine.Find("HP LaserJet M404n");
                // The keyword box is found by its text, which shows that the keyword reached the
                // new Search.
                Assert.IsType<Search>(keyword.Parent);

                main.OpenChildForm("auto", null);
                Machine.Pump(200);
                Assert.True(machine.Auto.Visible);
                // Switching back disposed the Search instead of hiding it.
                Assert.True(keyword.IsDisposed);
                Assert.NotNull(machine.Find("开始扫描"));
            }
        }

        [Fact]
        public void LoggerAppendsTheLineToTheDaysLogFile()
        {
            string message = "测试日志 " + Guid.NewGuid();
            Auto.Logger.Warn(message);

            // One file per day under the application data folder, named by the current date.
            string logFile = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "PrinterManager", "Logs", $"PrinterDebug_{DateTime.Now:yyyyMMdd}.log");
            // Each line is date, time, level and message separated by " | ".
            Assert.Contains(File.ReadAllLines(logFile), line =>
                Regex.IsMatch(line, @"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d \| WARN \| " + Regex.Escape(message) + "$"));
        }
    }
}
