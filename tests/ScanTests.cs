/*
 * Tests the Auto screen's scan against WMI files: which devices end up listed, the empty case,
 * stopping a scan, the download click, rescanning, and Auto's private filter helpers called
 * directly by reflection. Results are read from Auto's private _displayPrinters and _scanResults
 * lists.
 */
using System.IO;
using System.Linq;
using System.Management;
using System.Windows.Forms;
using Xunit;

namespace PrinterManager.Tests
{
    public class ScanTests
    {
        /// <summary>
        /// Appended to most machines so the spooler row of the diagnostics passes.
        /// </summary>
        private const string Spooler = "[Win32_Service]\nName=Spooler\nState=Running\nStartMode=Auto\n";

        // Kept: a USB printer (PnP status OK), a USB printer with a bad status but a USB controller
        // link, a nameless printer (model repaired from the name, shown as 未知型号), an installed
        // printer whose name holds its model. Dropped: the same model as "… Series", a network
        // adapter of printer class, USB 打印支持 (blacklist), "HP" (too short), "404-11" (symbols
        // only), a printer with a bad status and no link, an offline installed printer, and
        // Microsoft Print to PDF (virtual).
        private const string SeveralDevices = @"
[Win32_PnPEntity]
Name=HP LaserJet Pro M404n
DeviceID=USBPRINT\HPLASERJET\1
HardwareID=USBPRINT\HPLaserJet_Pro_M404n1F4D
Status=OK
[Win32_PnPEntity]
Name=HP LaserJet Pro M404n Series
DeviceID=SWD\PRINTENUM\2
PNPClass=Printer
Status=OK
[Win32_PnPEntity]
Name=Realtek Network Adapter
DeviceID=PCI\VEN_10EC\3
PNPClass=Printer
Status=OK
[Win32_PnPEntity]
Name=USB 打印支持
DeviceID=USB\VID_03F0&PID_2B17\4
Service=usbprint
Status=OK
[Win32_PnPEntity]
Name=HP
DeviceID=USBPRINT\HP\5
HardwareID=USBPRINT\HP
Status=OK
[Win32_PnPEntity]
Name=404-11
DeviceID=USBPRINT\40411\6
HardwareID=USBPRINT\40411
Status=OK
[Win32_PnPEntity]
Name=Epson L3150 Printer
DeviceID=USBPRINT\EPSONL3150\7
HardwareID=USBPRINT\EPSONL3150
Status=Error
[Win32_PnPEntity]
Name=Canon LBP2900
DeviceID=USB\VID_04A9&PID_2676\8
HardwareID=USBPRINT\CanonLBP2900287A
Status=Unknown
[Win32_PnPEntity]
DeviceID=USBPRINT\NONAME\9
HardwareID=USBPRINT\NONAME
Status=OK
[Win32_USBControllerDevice]
Dependent=\\PC\root\cimv2:Win32_PnPEntity.DeviceID=""USB\\VID_04A9&PID_2676\\8""
[Win32_Printer]
Name=Brother HL-L2350DW 打印机
WorkOffline=False
[Win32_Printer]
Name=Xerox B210 Printer
WorkOffline=True
[Win32_Printer]
Name=Microsoft Print to PDF
WorkOffline=False
" + Spooler;

        /// <summary>
        /// Builds Auto's private nested MyUSBPrinter with Name and Model set, so private methods
        /// can be fed directly.
        /// </summary>
        private static object NewPrinter(Auto auto, string name, string model)
        {
            var printer = System.Activator.CreateInstance(auto.GetType().GetNestedType("MyUSBPrinter", System.Reflection.BindingFlags.NonPublic));
            printer.GetType().GetProperty("Name").SetValue(printer, name);
            printer.GetType().GetProperty("Model").SetValue(printer, model);
            return printer;
        }

        [Fact]
        public void ScanListsTheConnectedUniquePrintersTheFiltersKeep()
        {
            using (var machine = new Machine(SeveralDevices))
            {
                machine.Start();
                machine.Scan();

                // The completion time label appears only once a scan has finished.
                Assert.StartsWith("扫描完成时间: ", machine.Find("扫描完成时间").Text);
                Assert.True(Machine.Get<PictureBox>(machine.Auto, "pictureBox1").Visible);
                // _displayPrinters may fill after the result screen appears, so it is waited for
                // rather than read once.
                Machine.WaitFor(() => machine.DrawnModels().Length > 0);
                // PnP printers come first in file order, then the installed one, whose model drops
                // the trailing 打印机: Brother HL-L2350DW 打印机 gives Brother HL-L2350DW.
                Assert.Equal(new[] { "HP LaserJet Pro M404n", "Canon LBP2900", "未知型号", "Brother HL-L2350DW" },
                    machine.DrawnModels());

                // The layout settles on the height Paint measured (15 + 40 + 3 × 35 + 8 + 15 + 40 +
                // 4 × 35 + 12 + 20 + 10), with 重新检测 right below the drawing.
                var pictureBox = Machine.Get<PictureBox>(machine.Auto, "pictureBox1");
                Machine.Pump(500);
                // Step by step: 15 + 40 + 105 = 160, then + 8 + 15 + 40 = 223, + 140 = 363, + 12 +
                // 20 + 10 = 405; 3 × 35 matches the three diagnostic rows and 4 × 35 the four
                // printers.
                Assert.Equal(405, pictureBox.Height);
                Assert.Equal(pictureBox.Bottom + 10, machine.Find("重新检测").Top);
            }
        }

        [Fact]
        public void ScanWithNoValidPrinterSaysSo()
        {
            // The only device is a virtual printer, which is skipped, leaving nothing to list.
            using (var machine = new Machine("[Win32_Printer]\nName=Microsoft Print to PDF\n" + Spooler))
            {
                machine.Start();
                machine.Scan();

                Assert.NotNull(machine.Find("未找到任何有效打印机设备"));
                Assert.False(Machine.Get<PictureBox>(machine.Auto, "pictureBox1").Visible);
            }
        }

        [Fact]
        public void StopScanBringsTheStartScreenBackAndDropsTheLateResult()
        {
            using (var machine = new Machine(SeveralDevices))
            {
                machine.Start();
                machine.Click("开始扫描");
                // The start button turns into 停止扫描 once the scan is under way.
                Machine.WaitFor(() => machine.Find("停止扫描") != null);
                Assert.NotNull(machine.Find("正在扫描中"));
                Assert.NotNull(Machine.Get<ProgressBar>(machine.Auto, "progressBar"));

                machine.Click("停止扫描");
                // Checked with no pumping after the click, so the click handler itself must bring
                // the start screen back.
                Assert.NotNull(machine.Find("开始扫描"));
                Assert.Null(machine.Find("停止扫描"));

                // This gives the cancelled scan's late result time to arrive; it must not reach
                // the screen.
                Machine.Pump(4000);
                Assert.NotNull(machine.Find("开始扫描"));
                Assert.Null(machine.Find("扫描完成时间"));
                Assert.False(Machine.Get<PictureBox>(machine.Auto, "pictureBox1").Visible);
            }
        }

        [Fact]
        public void StopAnswersWhileTheDeviceQueryIsStillReading()
        {
            using (var machine = new Machine(SeveralDevices))
            {
                // The machine file becomes a pipe, so the scan's first WMI query waits until the
                // writer fills it four seconds on.
                File.Delete(machine.WmiFile);
                // The file is deleted first because mkfifo does not replace an existing path;
                // opening a named pipe for reading blocks until a writer opens it, so the WMI read
                // hangs.
                System.Diagnostics.Process.Start("mkfifo", machine.WmiFile).WaitForExit();
                machine.Start();
                var writer = new System.Threading.Thread(() =>
                {
                    System.Threading.Thread.Sleep(4000);
                    File.WriteAllText(machine.WmiFile, SeveralDevices);
                });
                writer.Start();

                machine.Click("开始扫描");
                Machine.Pump(1500);
                machine.Click("停止扫描");
                // If 停止扫描 had waited for the query, the writer thread would already have finished.
                Assert.True(writer.IsAlive, "停止扫描 was answered only after the query");
                Assert.NotNull(machine.Find("开始扫描"));

                writer.Join();
                // The stuck query now completes, and its result must still be dropped.
                Machine.Pump(1000);
                Assert.NotNull(machine.Find("开始扫描"));
                Assert.Null(machine.Find("扫描完成时间"));
            }
        }

        [Fact]
        public void DownloadOpensTheSearchScreenWithTheModel()
        {
            using (var machine = new Machine(SeveralDevices))
            {
                machine.Start();
                machine.Scan();
                Machine.WaitFor(() => machine.DrawnModels().Length > 0);
                // DownloadArea is each drawn row's clickable rectangle; the clicks land 5 and 10
                // pixels inside its top-left corner.
                var rows = Machine.Get<System.Collections.IList>(machine.Auto, "_displayPrinters").Cast<object>()
                    .Select(p => (System.Drawing.Rectangle)Machine.Prop(p, "DownloadArea")).ToArray();

                // Row 2 is the nameless device shown as 未知型号: clicking it runs no search, only
                // shows a message asking for a keyword, and Auto stays on screen.
                machine.ClickResult(rows[2].X + 5, rows[2].Y + 10);
                Machine.WaitFor(() => machine.Messages.Count == 1);
                Assert.Equal("未识别到有效打印机型号，请手动输入搜索关键词", machine.Messages[0]);
                Assert.True(machine.Auto.Visible);

                // Row 1, Canon LBP2900, opens a Search with that model in its box and hides Auto.
                machine.ClickResult(rows[1].X + 5, rows[1].Y + 10);
                Machine.Pump(200);
                Assert.False(machine.Auto.Visible);
                Assert.IsType<Search>(((TextBox)machine.Find("Canon LBP2900")).Parent);
            }
        }

        [Fact]
        public void ScanAgainBringsTheStartScreenBackAndClearsTheResults()
        {
            using (var machine = new Machine(SeveralDevices))
            {
                machine.Start();
                machine.Scan();
                machine.Click("重新检测");

                int left = machine.Find("开始扫描").Left;
                machine.Main.Width -= 200;
                // After 重新检测, the start screen must follow a narrower window and stay centred.
                Machine.WaitFor(() => machine.Find("开始扫描").Left < left && machine.StartButtonCentred());
                Assert.Null(machine.Find("扫描完成时间"));
                // Both the raw results and the drawn list are emptied.
                Assert.Empty(Machine.Get<System.Collections.IList>(machine.Auto, "_scanResults"));
                Assert.Empty(machine.DrawnModels());
            }
        }

        [Fact]
        public void IsPrinterDeviceAcceptsUsbPrintPrinterClassAndBluetoothPrintersOnly()
        {
            using (var machine = new Machine(@"
[Win32_PnPEntity]
Name=Lexmark MS310
Description=Generic Printer
[Win32_PnPEntity]
Name=办公室网络打印机
[Win32_PnPEntity]
Name=HP OfficeJet 200 Mobile
HardwareID=BTHENUM\{00001126-0000-1000-8000-00805F9B34FB}_VID&0001004c
HardwareID=BTHENUM\PRINTER
[Win32_PnPEntity]
Name=Printer Port Adapter
PNPClass=Printer
[Win32_PnPEntity]
Name=USB Camera
HardwareID=USBPRINT\CAMERA
[Win32_PnPEntity]
Name=Keyboard Device
HardwareID=BTHENUM\{00001124-0000-1000-8000-00805F9B34FB}
"))
            {
                // An Auto is created without showing it, only to call its private IsPrinterDevice
                // on each instance the searcher returns.
                var auto = new Auto();
                var accepted = new ManagementObjectSearcher("SELECT * FROM Win32_PnPEntity").Get().Cast<ManagementObject>()
                    .Where(d => (bool)Machine.Call(auto, "IsPrinterDevice", d)).Select(d => d["Name"]).ToArray();
                auto.Dispose();

                // Only the first three pass: a Description naming a printer, a name with 打印机, and
                // a Bluetooth device whose second HardwareID entry is BTHENUM\PRINTER. The
                // printer-class adapter, the USBPRINT camera and the Bluetooth keyboard are
                // rejected.
                Assert.Equal(new[] { "Lexmark MS310", "办公室网络打印机", "HP OfficeJet 200 Mobile" }, accepted);
            }
        }

        [Fact]
        public void PrinterNamesAreCleanedAndVirtualPrintersSkipped()
        {
            using (new Machine(""))
            {
                var auto = new Auto();
                // A trailing Printer Driver or on is removed, while Ricoh's trailing lowercase
                // printer stays and only the outer spaces go; a blank name gives 未知型号.
                Assert.Equal("HP M404", Machine.Call(auto, "CleanPrinterName", "HP M404 Printer Driver"));
                Assert.Equal("Canon LBP2900", Machine.Call(auto, "CleanPrinterName", "Canon LBP2900 on"));
                Assert.Equal("Ricoh SP 150 printer", Machine.Call(auto, "CleanPrinterName", " Ricoh SP 150 printer "));
                Assert.Equal("未知型号", Machine.Call(auto, "CleanPrinterName", " "));

                // The empty name and an IPP driver name count as virtual as well.
                foreach (var name in new[] { "Adobe PDF", "发送至 OneNote 2016", "Fax", "", "HP Universal IPP" })
                    Assert.True((bool)Machine.Call(auto, "IsSystemVirtualPrinter", name), name);
                Assert.False((bool)Machine.Call(auto, "IsSystemVirtualPrinter", "HP LaserJet Pro M404n"));
                auto.Dispose();
            }
        }

        [Fact]
        public void InvalidModelsAreDroppedAndVariantsShareOneStandardizedKey()
        {
            using (new Machine(""))
            {
                var auto = new Auto();
                // The list is typed with MyUSBPrinter itself, since a reflected call does not
                // convert a list of object.
                var printers = (System.Collections.IList)System.Activator.CreateInstance(
                    typeof(System.Collections.Generic.List<>).MakeGenericType(NewPrinter(auto, "", "").GetType()));
                printers.Add(NewPrinter(auto, "Samsung ML-2160 (Default)", "Samsung ML-2160"));
                printers.Add(NewPrinter(auto, "Brother Classic", "Brother Classic"));
                printers.Add(NewPrinter(auto, "x", " ab "));
                printers.Add(NewPrinter(auto, "y", "12 - 3.4_5"));
                printers.Add(NewPrinter(auto, "Kyocera FS-1040", "Kyocera FS-1040"));
                // Only Kyocera FS-1040 should pass; the other four inputs are a name carrying
                // (Default), a model with no digits, a two-letter model padded with spaces, and a
                // model of digits and symbols only.
                var kept = ((System.Collections.IList)Machine.Call(auto, "FilterInvalidModels", printers)).Cast<object>()
                    .Select(p => (string)Machine.Prop(p, "Model"));
                Assert.Equal(new[] { "Kyocera FS-1040" }, kept);

                // Both spellings of the HP model reduce to one lowercase key with spaces, the
                // hyphen and the trailing Series gone; Canon ProMax 100 gives canonpro100, and a
                // blank model gives unknown.
                Assert.Equal("hplaserjetprom404n", Machine.Call(auto, "GenerateStandardizedModel", "HP LaserJet Pro M404n Series"));
                Assert.Equal("hplaserjetprom404n", Machine.Call(auto, "GenerateStandardizedModel", "hp laserjet PRO-M404n"));
                Assert.Equal("canonpro100", Machine.Call(auto, "GenerateStandardizedModel", "Canon ProMax 100"));
                Assert.Equal("unknown", Machine.Call(auto, "GenerateStandardizedModel", " "));
                auto.Dispose();
            }
        }
    }
}
