/*
 * Presents a form that scans the computer for printers and reports what it finds. Pressing the
 * start button swaps the shared panel to a progress view and runs ScanPrintersAsync, which
 * collects Plug and Play devices and installed printers through WMI. ApplyCoreFixes then cleans,
 * filters, checks and deduplicates that list, and RunDiagnostics checks the print spooler, its job
 * folder and the printer registry key. The result view draws everything onto pictureBox1 in its
 * Paint handler, which also records the download hit areas that the mouse handlers test. Repair
 * links run the spooler repairs and then rerun the diagnostics, while download links hand the
 * model to the parent form.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.Http;
using System.Reflection;
using System.Security;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Text.RegularExpressions;

namespace PrinterManager
{
    public class Auto : Form
    {
        // 临时日志类（放在这里直接使用，无需创建单独文件）
        public static class Logger
        {
            /// <summary>
            /// Logs go under the current user's roaming application data folder, in
            /// PrinterManager\Logs. The path is rebuilt on each read, so it follows the environment
            /// at the time of the call.
            /// </summary>
            public static string LogDirectory => Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "PrinterManager", "Logs");

            /// <summary>
            /// Serializes writers so that lines from the thread-pool work in the scan and lines
            /// from the UI thread are not interleaved within one append.
            /// </summary>
            private static object _lockObj = new object();

            /// <summary>
            /// Creates the log folder once, when the class is first used. A failure is swallowed
            /// here, and each later append then fails quietly inside Log instead.
            /// </summary>
            static Logger()
            {
                try
                {
                    if (!Directory.Exists(LogDirectory))
                        Directory.CreateDirectory(LogDirectory);
                }
                catch { }
            }

            public static void Debug(string message) => Log("DEBUG", message);
            public static void Info(string message) => Log("INFO", message);
            public static void Warn(string message) => Log("WARN", message);
            /// <summary>
            /// Flattens the exception into the message text. With no exception, both the message
            /// part and the stack part read 无, so the call still yields a single line.
            /// </summary>
            public static void Error(string message, Exception ex = null) =>
                Log("ERROR", $"{message} | 异常：{ex?.Message ?? "无"} | 堆栈：{ex?.StackTrace ?? "无"}");

            /// <summary>
            /// Writes one line per call: time, level and message, separated by bars. Any I/O error
            /// is dropped, so a logging failure does not reach the caller.
            /// </summary>
            private static void Log(string level, string message)
            {
                try
                {
                    lock (_lockObj)
                    {
                        // One file per calendar day. The date in the name comes from the local
                        // clock at each write, so a run that crosses midnight continues in a new
                        // file.
                        string logPath = Path.Combine(LogDirectory,
                            $"PrinterDebug_{DateTime.Now:yyyyMMdd}.log");
                        File.AppendAllText(logPath,
                            $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} | {level} | {message}{Environment.NewLine}");
                    }
                }
                catch { }
            }
        }

        private PictureBox PicScan;
        private PictureBox PicScanload;
        private Label lblauto;
        private Label lblauto1;
        private Label lblauto2;
        private Label lblload1;
        private Button btnStartScan;
        private Button btnStopScan;
        private ProgressBar progressBar;
        private Label lblResult;
        private ToolTip _repairToolTip;
        private Panel mainPanel;
        private Label lblScanLog;

        public Form_Main ParentMainForm { get; set; }

        /// <summary>
        /// Rows drawn by the last paint of pictureBox1, each with its download rectangle. Mouse hit
        /// tests read this list, so it stays empty until a paint has happened.
        /// </summary>
        private List<PrinterDisplayModel> _displayPrinters = new List<PrinterDisplayModel>();
        /// <summary>
        /// Spooler, job and registry checks shown at the top of the result view. RunDiagnostics
        /// rebuilds the list after a scan and after each repair.
        /// </summary>
        private List<DiagnosticResult> _diagnosticResults = new List<DiagnosticResult>();
        /// <summary>
        /// Printers that survived ApplyCoreFixes. The result view draws one row per entry and sizes
        /// itself from the count.
        /// </summary>
        private List<MyUSBPrinter> _scanResults = new List<MyUSBPrinter>();
        /// <summary>
        /// Folder where the spooler keeps queued job files. The diagnostics look here for .spl and
        /// .shd files, and the job repair empties it.
        /// </summary>
        private string _spoolerJobsPath = Path.Combine(Environment.GetEnvironmentVariable("systemroot"), "system32\\spool\\printers");
        /// <summary>
        /// Exists only while a scan runs. The start handler creates it, the stop handler cancels
        /// it, and the start handler's finally block disposes it and sets the field back to null.
        /// </summary>
        private CancellationTokenSource _scanCts;

        /// <summary>
        /// True while the scanning view is shown. OnResize uses it to pick the layout, and the
        /// start handler uses it to tell a real failure from a scan the user has already stopped.
        /// </summary>
        private bool _isScanning = false;
        /// <summary>
        /// Set once the Load handler has built the panel. Resize events before that are ignored,
        /// because the layout methods need the panel's child controls.
        /// </summary>
        private bool _isFormLoaded = false;
        /// <summary>
        /// Raised only while a layout pass queued by the Paint handler runs. During that pass the
        /// height Paint measured is kept, and no further pass is queued.
        /// </summary>
        private bool _isUpdatingLayout = false;
        private PictureBox pictureBox1;   // 保留诊断界面的 pictureBox1
        private Button btnRestart;        // 重新检测按钮
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// The designer controls are created first, so the event hookups below can find them. Any
        /// exception is shown and logged rather than thrown, so the form is still returned even
        /// when set up only in part.
        /// </summary>
        public Auto()
        {
            try
            {
                InitializeComponent();

                this.AutoScaleMode = AutoScaleMode.Dpi;
                this.DoubleBuffered = true;
                this.Font = new System.Drawing.Font("Microsoft YaHei UI", 9F);

                this.Load += Auto_Load;

                // 绑定 pictureBox1 事件（诊断结果绘制、鼠标交互）
                if (pictureBox1 != null)
                {
                    pictureBox1.Paint += PictureBox1_Paint;
                    pictureBox1.MouseClick += PictureBox1_MouseClick;
                    pictureBox1.MouseMove += PictureBox1_MouseMove;
                    pictureBox1.Cursor = Cursors.Hand;
                }

                // 绑定重新检测按钮
                if (btnRestart != null)
                {
                    btnRestart.Click += BtnRestart_Click;
                }

                // One tooltip is shared by all hover targets on pictureBox1. MouseMove shows it or
                // hides it as the pointer enters or leaves a repair area or a download area.
                _repairToolTip = new ToolTip
                {
                    InitialDelay = 500,
                    ReshowDelay = 100,
                    ShowAlways = true,
                    UseAnimation = true,
                    UseFading = true
                };

                EnsureLogDirectoryExists();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"初始化失败: {ex.Message}", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Logger.Error("初始化失败", ex);
            }
        }

        /// <summary>
        /// _isFormLoaded is set only after InitializeUI returns, so resize events that arrive
        /// before the panel exists are ignored.
        /// </summary>
        private void Auto_Load(object sender, EventArgs e)
        {
            try
            {
                InitializeUI();
                _isFormLoaded = true;
            }
            catch (Exception ex)
            {
                MessageBox.Show($"界面加载失败: {ex.Message}", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Logger.Error("界面加载失败", ex);
            }
        }

        private void EnsureLogDirectoryExists()
        {
            try
            {
                // 确保日志目录存在
                string logDirectory = Logger.LogDirectory;
                if (!string.IsNullOrEmpty(logDirectory) && !Directory.Exists(logDirectory))
                {
                    Directory.CreateDirectory(logDirectory);
                }
                
            }
            catch (Exception ex)
            {
                Logger.Error("确保日志目录存在失败", ex);
            }
        }

        /// <summary>
        /// Builds the single panel that hosts every view. The start, scanning and result views each
        /// clear and refill this panel instead of opening new forms.
        /// </summary>
        private void InitializeUI()
        {
            try
            {
                // 隐藏诊断界面控件（如果已初始化）
                if (pictureBox1 != null) pictureBox1.Visible = false;
                if (btnRestart != null) btnRestart.Visible = false;

                // The padding does not move the children here, because every layout method places
                // controls by absolute Location, computed from the panel's width and height.
                mainPanel = new Panel
                {
                    Dock = DockStyle.Fill,
                    BackColor = Color.White,
                    AutoScroll = false,
                    Padding = new Padding(20)
                };
                this.Controls.Add(mainPanel);
                // Brought to the front so it covers the designer's pictureBox1 and btnRestart.
                // Those controls stay on the form until ShowResultUI moves them into this panel.
                mainPanel.BringToFront();

                // Fresh lists are assigned, so any data left from a previous load is dropped
                // before the first view appears.
                _scanResults = new List<MyUSBPrinter>();
                _diagnosticResults = new List<DiagnosticResult>();
                _displayPrinters = new List<PrinterDisplayModel>();

                ShowInitialScanUI();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"界面初始化失败: {ex.Message}", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Logger.Error("界面初始化失败", ex);
            }
        }

        /// <summary>
        /// Rebuilds the start view from newly created controls on each call: from Load, after a
        /// stop, after a cancelled or failed scan, and from the restart button.
        /// </summary>
        private void ShowInitialScanUI()
        {
            try
            {
                // Clearing also takes pictureBox1 and btnRestart out of the panel when a result
                // view had moved them in. ShowResultUI sets their Parent again when it needs them.
                mainPanel.Controls.Clear();
                mainPanel.AutoScroll = false;
                // Cleared before anything else, so OnResize stops picking the scanning layout even
                // if building the view below fails.
                _isScanning = false;
                if (pictureBox1 != null) pictureBox1.Visible = false;

                PicScan = new PictureBox
                {
                    Size = new Size(180, 180),
                    SizeMode = PictureBoxSizeMode.Zoom,
                    Image = LoadImageFromResources("AutoSearch")
                };
                mainPanel.Controls.Add(PicScan);

                lblauto = new Label
                {
                    Text = "自动搜索打印机",
                    Font = new Font("Microsoft YaHei UI", 16, FontStyle.Bold),
                    AutoSize = true,
                    ForeColor = Color.Black,
                    TextAlign = ContentAlignment.MiddleCenter
                };
                mainPanel.Controls.Add(lblauto);

                lblauto1 = new Label
                {
                    Text = "能够自动识别电脑连接的大多数常用打印机型号",
                    Font = new Font("Microsoft YaHei UI", 10),
                    AutoSize = true,
                    ForeColor = Color.Gray,
                    TextAlign = ContentAlignment.MiddleCenter
                };
                mainPanel.Controls.Add(lblauto1);

                lblauto2 = new Label
                {
                    Text = "如未能识别到打印机型号或未能找到驱动，请切换到手动搜索模式",
                    Font = new Font("Microsoft YaHei UI", 9),
                    AutoSize = true,
                    ForeColor = Color.Gray,
                    TextAlign = ContentAlignment.MiddleCenter
                };
                mainPanel.Controls.Add(lblauto2);

                // 开始扫描按钮 - 位置将由 UpdateLayout() 确定
                btnStartScan = new Button
                {
                    Text = "开始扫描",
                    Font = new Font("Microsoft YaHei UI", 12, FontStyle.Bold),
                    BackColor = Color.FromArgb(59, 114, 194),
                    ForeColor = Color.White,
                    FlatStyle = FlatStyle.Flat,
                    Size = new Size(180, 50),
                    Padding = new Padding(10, 5, 10, 5),
                    Cursor = Cursors.Hand,
                    UseVisualStyleBackColor = false
                };
                btnStartScan.FlatAppearance.BorderSize = 0;
                btnStartScan.Click += BtnStartScan_Click;
                mainPanel.Controls.Add(btnStartScan);

                // 结果标签（初始隐藏）
                lblResult = new Label
                {
                    Font = new Font("Microsoft YaHei UI", 12),
                    AutoSize = true,
                    ForeColor = Color.Black,
                    Visible = false,
                    TextAlign = ContentAlignment.MiddleCenter
                };
                mainPanel.Controls.Add(lblResult);

                // 立即调用布局更新，使按钮立刻上移
                UpdateLayout();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"初始界面显示失败: {ex.Message}", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Logger.Error("初始界面显示失败", ex);
            }
        }

        /// <summary>
        /// Builds the progress view: a loading image, status text, a progress bar from 0 to 100,
        /// the live log label and the stop button. The progressBar and lblScanLog fields are
        /// captured by the progress callbacks in the start handler.
        /// </summary>
        private void ShowScanningUI()
        {
            try
            {
                mainPanel.Controls.Clear();
                mainPanel.AutoScroll = false;

                _isScanning = true;

                // 创建加载图标
                PicScanload = new PictureBox
                {
                    Size = new Size(120, 120),
                    SizeMode = PictureBoxSizeMode.Zoom,
                    WaitOnLoad = false
                };

                // 加载 GIF 图
                string gifPath = Path.Combine(Application.StartupPath, "Resources", "Loading.gif");
                // A missing or unreadable GIF falls back to a drawn 120 by 120 grey placeholder,
                // so the box gets an image of its own size in either case.
                if (File.Exists(gifPath))
                {
                    try
                    {
                        PicScanload.Image = Image.FromFile(gifPath);
                    }
                    catch
                    {
                        PicScanload.Image = CreateLoadingPlaceholder();
                    }
                }
                else
                {
                    PicScanload.Image = CreateLoadingPlaceholder();
                }

                mainPanel.Controls.Add(PicScanload);

                // 扫描提示文本
                lblload1 = new Label
                {
                    Text = "正在扫描中，请稍等...",
                    Font = new Font("Microsoft YaHei UI", 11),
                    AutoSize = true,
                    ForeColor = Color.Black,
                    TextAlign = ContentAlignment.MiddleCenter
                };
                mainPanel.Controls.Add(lblload1);

                // 进度条
                progressBar = new ProgressBar
                {
                    Style = ProgressBarStyle.Continuous,
                    Maximum = 100,
                    Value = 0,
                    Size = new Size(300, 25),
                    ForeColor = Color.FromArgb(59, 114, 194)
                };
                mainPanel.Controls.Add(progressBar);

                // 扫描日志标签
                lblScanLog = new Label
                {
                    Text = "准备开始扫描...",
                    Font = new Font("Microsoft YaHei UI", 9),
                    AutoSize = true,
                    ForeColor = Color.DarkGray,
                    TextAlign = ContentAlignment.MiddleCenter
                };
                mainPanel.Controls.Add(lblScanLog);

                // 停止扫描按钮
                btnStopScan = new Button
                {
                    Text = "停止扫描",
                    Font = new Font("Microsoft YaHei UI", 11, FontStyle.Bold),
                    BackColor = Color.FromArgb(220, 53, 69),
                    ForeColor = Color.White,
                    FlatStyle = FlatStyle.Flat,
                    Size = new Size(180, 50),
                    Padding = new Padding(10, 5, 10, 5),
                    Cursor = Cursors.Hand,
                    UseVisualStyleBackColor = false
                };
                btnStopScan.FlatAppearance.BorderSize = 0;
                btnStopScan.Click += BtnStopScan_Click;
                mainPanel.Controls.Add(btnStopScan);

                // 调用专门用于扫描状态的布局更新方法
                UpdateScanningLayout();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"扫描界面显示失败: {ex.Message}", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Logger.Error("扫描界面显示失败", ex);
            }
        }
        /// <summary>
        /// Switches to the result view by moving the designer's pictureBox1 and btnRestart into the
        /// panel. On the first result they still sit on the form, and on later results a
        /// Controls.Clear has taken them out of the panel again. The label created here gets its
        /// text later, from DisplayScanResults.
        /// </summary>
        private void ShowResultUI()
        {
            try
            {
                _isScanning = false;
                mainPanel.Controls.Clear();
                mainPanel.AutoScroll = false; // 结果界面不依赖滚动

                // 结果标签
                lblResult = new Label
                {
                    Font = new Font("Microsoft YaHei UI", 12),
                    AutoSize = true,
                    ForeColor = Color.Black,
                    TextAlign = ContentAlignment.MiddleCenter
                };
                mainPanel.Controls.Add(lblResult);

                // 诊断结果绘制区域 (pictureBox1)
                if (pictureBox1 != null)
                {
                    // Setting Parent adds the control to the panel's collection. BringToFront
                    // keeps it above the label if the two overlap.
                    pictureBox1.Parent = mainPanel;
                    pictureBox1.Visible = true;
                    pictureBox1.BringToFront();
                }

                // 重新检测按钮 (btnRestart)
                if (btnRestart != null)
                {
                    btnRestart.Parent = mainPanel;
                    btnRestart.Visible = true;
                    btnRestart.BringToFront();
                    btnRestart.Size = new Size(140, 40);
                    btnRestart.Font = new Font("Microsoft YaHei UI", 12, FontStyle.Bold);
                    btnRestart.BackColor = Color.FromArgb(59, 114, 194);
                    btnRestart.ForeColor = Color.White;
                    btnRestart.FlatStyle = FlatStyle.Flat;
                    btnRestart.FlatAppearance.BorderSize = 0;
                    btnRestart.Text = "重新检测";
                    // 避免重复绑定事件
                    btnRestart.Click -= BtnRestart_Click;
                    btnRestart.Click += BtnRestart_Click;
                    btnRestart.UseVisualStyleBackColor = false;
                }


                // 更新布局：先布局标签，再让 pictureBox1 和 btnRestart 处于各自父控件
                UpdateResultLayout();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"结果界面显示失败: {ex.Message}", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Logger.Error("结果界面显示失败", ex);
            }
        }
        /// <summary>
        /// Stacks the start view in the middle of the panel. The block height is the sum of the
        /// fixed image and button heights, the current label heights and the gaps between them.
        /// Each control is then placed one gap below the one above it.
        /// </summary>
        private void UpdateLayout()
        {
            try
            {
                if (mainPanel == null) return;

                int panelWidth = mainPanel.Width;
                int panelHeight = mainPanel.Height;
                // Each control is centred horizontally by subtracting half its own width from this
                // value.
                int centerX = panelWidth / 2;

                // 1. 计算内容块的总高度 (核心内容块)
                // 核心内容块: PicScan(180) + 间距(15) + lblauto + 间距(8) + lblauto1 + 间距(5) + lblauto2 + 间距(15) + btnStartScan(50)
                int contentHeight = 180 + 15 + lblauto.Height + 8 + lblauto1.Height + 5 + lblauto2.Height + 15 + 50;

                // 2. 计算起始 Y 坐标，使内容块垂直居中
                // 起始 Y = (面板高度 - 内容块总高度) / 2
                // 我们额外给一些上边距，防止按钮太靠近顶部
                int startY = Math.Max(20, (panelHeight - contentHeight) / 2);

                // 应用 startY 作为内容块的起始垂直位置
                if (PicScan != null)
                    PicScan.Location = new Point(centerX - PicScan.Width / 2, startY);
                // Each position depends on the Bottom of the control above, so these statements
                // must stay in top-to-bottom order. Example: a 560-pixel panel with label heights
                // of 30, 20 and 17 gives a block of 180+15+30+8+20+5+17+15+50 = 340, so startY =
                // (560-340)/2 = 110. A panel shorter than the block pins startY at 20, and the
                // lower controls are clipped.
                if (lblauto != null && PicScan != null)
                    lblauto.Location = new Point(centerX - lblauto.Width / 2, PicScan.Bottom + 15);
                if (lblauto1 != null && lblauto != null)
                    lblauto1.Location = new Point(centerX - lblauto1.Width / 2, lblauto.Bottom + 8);
                if (lblauto2 != null && lblauto1 != null)
                    lblauto2.Location = new Point(centerX - lblauto2.Width / 2, lblauto1.Bottom + 5);

                if (btnStartScan != null && lblauto2 != null)
                    btnStartScan.Location = new Point(
                        centerX - btnStartScan.Width / 2,
                        lblauto2.Bottom + 15);

                // 3. 确保按钮可见
                if (btnStartScan != null)
                {
                    btnStartScan.Visible = true;
                    btnStartScan.BringToFront(); // 确保它在所有控件之上
                }
            }
            catch (Exception ex)
            {
                Logger.Error("布局更新失败", ex);
            }
        }
        /// <summary>
        /// Uses the same centring scheme as UpdateLayout, for the scanning view. The block is 120
        /// for the image, 25 for the bar and 50 for the button, plus the two label heights and 57
        /// pixels of gaps.
        /// </summary>
        private void UpdateScanningLayout()
        {
            try
            {
                if (mainPanel == null) return;
                int panelWidth = mainPanel.Width;
                int panelHeight = mainPanel.Height;
                int centerX = panelWidth / 2;

                // 计算扫描界面内容块高度：PicScanload(120) + 间距(12) + lblload1 + 间距(12) + progressBar(25) + 间距(8) + lblScanLog + 间距(25) + btnStopScan(50)
                int contentHeight = 120 + 12 + lblload1.Height + 12 + 25 + 8 + lblScanLog.Height + 25 + 50;
                // Halving the free space centres the block, and a panel shorter than the block
                // holds the top at 20 pixels. Example: a 600-pixel panel with two 20-pixel labels
                // gives a block of 120+12+20+12+25+8+20+25+50 = 292, so startY is 154.
                int startY = Math.Max(20, (panelHeight - contentHeight) / 2);

                if (PicScanload != null)
                    PicScanload.Location = new Point(centerX - PicScanload.Width / 2, startY);
                if (lblload1 != null && PicScanload != null)
                    lblload1.Location = new Point(centerX - lblload1.Width / 2, PicScanload.Bottom + 12);
                if (progressBar != null && lblload1 != null)
                    progressBar.Location = new Point(centerX - progressBar.Width / 2, lblload1.Bottom + 12);
                if (lblScanLog != null && progressBar != null)
                    lblScanLog.Location = new Point(centerX - lblScanLog.Width / 2, progressBar.Bottom + 8);
                if (btnStopScan != null && lblScanLog != null)
                    btnStopScan.Location = new Point(centerX - btnStopScan.Width / 2, lblScanLog.Bottom + 25);

                if (btnStopScan != null)
                {
                    btnStopScan.Visible = true;
                    btnStopScan.BringToFront();
                }
            }
            catch (Exception ex)
            {
                Logger.Error("扫描布局更新失败", ex);
            }
        }
        /// <summary>
        /// Stacks the result view from the top instead of centring it: the label if shown, then
        /// pictureBox1, then the button, each below the last. It is called after the view is built,
        /// from OnResize, and from the pass queued by the Paint handler.
        /// </summary>
        private void UpdateResultLayout()
        {
            try
            {
                if (mainPanel == null) return;

                int panelWidth = mainPanel.Width;
                int centerX = panelWidth / 2;
                // currentY is the running top edge. Each visible control advances it by its height
                // plus a gap, and hidden controls take no space.
                int currentY = 10; // 顶部预留空间

                // 1. 定位结果标签
                if (lblResult != null && lblResult.Visible)
                {
                    lblResult.Location = new Point(centerX - lblResult.Width / 2, currentY);
                    currentY += lblResult.Height + 10;
                }

                // 2. 定位 pictureBox1 (诊断结果绘制区)
                if (pictureBox1 != null && pictureBox1.Visible)
                {
                    // 根据诊断结果数量动态计算高度
                    int contentHeight = CalculateResultHeight();
                    // The estimate from CalculateResultHeight is clamped, so 325 becomes 350 and
                    // 610 becomes 500. Paint later replaces this value with the height it actually
                    // drew.
                    int height = Math.Max(350, Math.Min(500, contentHeight)); // 限制高度在350-500之间
                    // A pass queued by the Paint handler keeps the height that Paint measured.
                    if (!_isUpdatingLayout) pictureBox1.Height = height;
                    pictureBox1.Width = Math.Min(700, mainPanel.Width - 40); // 限制宽度
                    pictureBox1.Location = new Point(centerX - pictureBox1.Width / 2, currentY);
                    // Example: a 350-pixel box under a 20-pixel label. The label sits at 10,
                    // currentY becomes 10+20+10 = 40 for the box top, then 40+350+20 = 410, so the
                    // button lands at 400.
                    currentY += pictureBox1.Height + 20;
                }

                // 3. 定位 btnRestart "重新检测"按钮
                if (btnRestart != null && btnRestart.Visible)
                {
                    // Pulling back by 10 pixels leaves the button 10 pixels below the box. When
                    // the box is hidden because nothing was found, the button sits directly on the
                    // label's bottom edge.
                    btnRestart.Location = new Point(
                        centerX - btnRestart.Width / 2,
                        currentY - 10  // 调整一下紧凑度
                    );

                    // 确保也可见并被提到最前
                    btnRestart.Visible = true;
                    btnRestart.BringToFront();
                }

                // 更新mainPanel的滚动条
                mainPanel.AutoScroll = false;
                // Scrolling stays off, so content taller than the panel is clipped rather than
                // made scrollable.
                mainPanel.AutoScrollMinSize = new Size(0, 0);
                mainPanel.Invalidate();
            }
            catch (Exception ex)
            {
                Logger.Error("结果布局更新失败", ex);
            }
        }
        /// <summary>
        /// Estimates the drawn height before any paint: 80 for the header area, 35 per diagnostic
        /// row, 35 per printer row and 70 for the footer. With three diagnostics and two printers
        /// this is 80+105+70+70 = 325.
        /// </summary>
        private int CalculateResultHeight()
        {
            try
            {
                // 基础高度
                int baseHeight = 80; // 标题 + 间距

                // 诊断结果高度
                int diagnosticHeight = _diagnosticResults.Count * 35;

                // 打印机列表高度
                int printerHeight = _scanResults.Count * 35;

                // 底部高度
                int bottomHeight = 70;

                return baseHeight + diagnosticHeight + printerHeight + bottomHeight;
            }
            catch
            {
                return 350; // 默认高度
            }
        }

        /// <summary>
        /// Only the AutoSearch image is read from the assembly's embedded resources. Any other name
        /// is looked up in a Resources folder beside the executable, trying .png, .gif, .bmp, .jpg
        /// and .jpeg in that order. The fallbacks return a 100 by 100 placeholder showing the name,
        /// rather than null.
        /// </summary>
        private Image LoadImageFromResources(string imageName)
        {
            try
            {
                if (imageName.Equals("AutoSearch", StringComparison.OrdinalIgnoreCase))
                    return LoadEmbeddedImage("AutoSearch.png");

                string appPath = Application.StartupPath;
                string resourcesPath = Path.Combine(appPath, "Resources");

                // A missing folder is created for later use, and the placeholder is returned at
                // once, since the new folder holds no file yet.
                if (!Directory.Exists(resourcesPath))
                {
                    Directory.CreateDirectory(resourcesPath);
                    return CreatePlaceholderImage(imageName, 100, 100);
                }

                string[] extensions = { ".png", ".gif", ".bmp", ".jpg", ".jpeg" };
                foreach (var ext in extensions)
                {
                    string filePath = Path.Combine(resourcesPath, imageName + ext);
                    if (File.Exists(filePath))
                    {
                        // A file that fails to load is logged, and the loop moves on to the next
                        // extension instead of giving up.
                        try { return Image.FromFile(filePath); }
                        catch (Exception fileEx) { Logger.Error($"加载图片文件失败: {filePath}", fileEx); }
                    }
                }

                return CreatePlaceholderImage(imageName, 100, 100);
            }
            catch (Exception ex)
            {
                Logger.Error($"加载图片失败: {imageName}", ex);
                return CreatePlaceholderImage(imageName, 100, 100);
            }
        }

        private Image LoadEmbeddedImage(string resourceName)
        {
            try
            {
                var assembly = Assembly.GetExecutingAssembly();
                var resourceNames = assembly.GetManifestResourceNames();
                // Manifest resource names carry the default namespace and folder as dotted
                // prefixes, so the match is made by suffix, ignoring case.
                var resourceKey = resourceNames.FirstOrDefault(name =>
                    name.EndsWith(resourceName, StringComparison.OrdinalIgnoreCase) ||
                    name.EndsWith("." + resourceName, StringComparison.OrdinalIgnoreCase) ||
                    name.EndsWith(".Resources." + resourceName, StringComparison.OrdinalIgnoreCase));

                if (resourceKey != null)
                {
                    using (var stream = assembly.GetManifestResourceStream(resourceKey))
                    {
                        // The image is copied, because the stream is disposed when this using
                        // block ends and Image.FromStream needs it for the image's lifetime.
                        if (stream != null) using (var image = Image.FromStream(stream)) return new Bitmap(image);
                    }
                }

                // When no name matched, or the stream was null, the Resources folder is tried with
                // every ".png" removed from the name, so AutoSearch.png becomes AutoSearch.
                return LoadImageFromExternalFile(resourceName.Replace(".png", ""));
            }
            catch (Exception ex)
            {
                Logger.Error($"加载嵌入资源图片失败: {resourceName}", ex);
                return LoadImageFromExternalFile(resourceName.Replace(".png", ""));
            }
        }

        /// <summary>
        /// Looks in the Resources folder beside the executable, creating the folder if needed.
        /// Unlike LoadImageFromResources, a file that exists but fails to load is not skipped: the
        /// exception goes to the catch, and the placeholder is returned without trying the later
        /// extensions.
        /// </summary>
        private Image LoadImageFromExternalFile(string imageName)
        {
            try
            {
                string appPath = Application.StartupPath;
                string resourcesPath = Path.Combine(appPath, "Resources");

                if (!Directory.Exists(resourcesPath))
                    Directory.CreateDirectory(resourcesPath);

                string[] extensions = { ".png", ".gif", ".bmp", ".jpg", ".jpeg" };
                foreach (var ext in extensions)
                {
                    string filePath = Path.Combine(resourcesPath, imageName + ext);
                    if (File.Exists(filePath)) return Image.FromFile(filePath);
                }

                return CreatePlaceholderImage(imageName, 100, 100);
            }
            catch (Exception ex)
            {
                Logger.Error($"从外部文件加载图片失败: {imageName}", ex);
                return CreatePlaceholderImage(imageName, 100, 100);
            }
        }

        /// <summary>
        /// Sized 120 by 120 to match PicScanload, with the text drawn at a fixed offset.
        /// </summary>
        private Image CreateLoadingPlaceholder()
        {
            var bmp = new Bitmap(120, 120);
            using (var g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.LightGray);
                using (var font = new Font("Microsoft YaHei UI", 9))
                using (var brush = new SolidBrush(Color.Black))
                {
                    g.DrawString("加载中...", font, brush, new PointF(35, 50));
                }
            }
            return bmp;
        }

        /// <summary>
        /// Centres the text by measuring it. A 60 by 17 measurement in a 100 by 100 bitmap is drawn
        /// at (20, 41.5).
        /// </summary>
        private Image CreatePlaceholderImage(string text, int width, int height)
        {
            var bmp = new Bitmap(width, height);
            using (var g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.LightGray);
                using (var font = new Font("Microsoft YaHei UI", 9))
                using (var brush = new SolidBrush(Color.Black))
                {
                    var size = g.MeasureString(text, font);
                    g.DrawString(text, font, brush,
                        new PointF((width - size.Width) / 2, (height - size.Height) / 2));
                }
            }
            return bmp;
        }

        /// <summary>
        /// The layout is deferred with BeginInvoke, so it runs after the resize has finished and
        /// the docked panel has taken its new size.
        /// </summary>
        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);

            if (!_isFormLoaded) return;

            if (this.IsHandleCreated && !this.IsDisposed)
            {
                // The state picks the layout: the scanning view first, then the result view when
                // the drawing box is shown, and otherwise the start view.
                this.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        if (_isScanning) UpdateScanningLayout();
                        else if (pictureBox1 != null && pictureBox1.Visible) UpdateResultLayout();
                        else UpdateLayout();
                    }
                    catch (Exception updateEx)
                    {
                        Logger.Error("OnResize布局更新失败", updateEx);
                    }
                }));
            }
        }

        /// <summary>
        /// Runs a whole scan from the UI thread. It swaps in the scanning view and awaits
        /// ScanPrintersAsync with progress callbacks. Unless the scan was cancelled, it then runs
        /// the cleanup stages and the diagnostics before showing the results. As an async void
        /// event handler, it must catch every exception itself.
        /// </summary>
        private async void BtnStartScan_Click(object sender, EventArgs e)
        {
            try
            {
                if (btnStartScan != null)
                {
                    btnStartScan.Enabled = false;
                    btnStartScan.Text = "扫描中...";
                }

                ShowScanningUI();

                // A new source is made for each scan. The stop button cancels it, and the finally
                // block disposes it and clears the field, so a later stop press finds nothing to
                // cancel.
                _scanCts = new CancellationTokenSource();
                var cancellationToken = _scanCts.Token;

                // A Progress<T> created on the UI thread posts each report back to that thread, so
                // the callbacks may touch controls. Reports that arrive after cancellation are
                // ignored, because the start view has replaced these controls by then.
                var progress = new Progress<int>(value =>
                {
                    if (progressBar != null && !cancellationToken.IsCancellationRequested)
                        progressBar.Value = value;
                });

                // The label is AutoSize, so its width changes with each message. Its X position is
                // recomputed to keep it centred, while its Y stays where UpdateScanningLayout put
                // it.
                var logProgress = new Progress<string>(message =>
                {
                    if (lblScanLog != null && !cancellationToken.IsCancellationRequested)
                    {
                        lblScanLog.Text = message;
                        if (mainPanel != null)
                        {
                            int centerX = mainPanel.Width / 2;
                            lblScanLog.Location = new Point(
                                centerX - lblScanLog.Width / 2,
                                lblScanLog.Location.Y);
                        }
                    }
                });

                // Control returns here on the UI thread once the scan finishes, is cancelled or
                // fails.
                var printers = await ScanPrintersAsync(progress, logProgress, cancellationToken);

                // When the user has stopped the scan, the start view is already showing, so the
                // results are dropped rather than drawn over it.
                if (!cancellationToken.IsCancellationRequested)
                {
                    // The order matters. The cleaned list becomes _scanResults before
                    // RunDiagnostics and ShowResultUI run, and DisplayScanResults then stores it
                    // again and triggers the first paint.
                    _scanResults = ApplyCoreFixes(printers ?? new List<MyUSBPrinter>());
                    _diagnosticResults = RunDiagnostics();

                    ShowResultUI();
                    DisplayScanResults(_scanResults);
                }
            }
            catch (TaskCanceledException)
            {
                // Reached when a Task.Delay or Task.Run in the scan sees the cancelled token.
                Logger.Info("扫描被用户取消");
                ShowInitialScanUI();
            }
            catch (Exception ex)
            {
                // The stop handler's call to ShowInitialScanUI has already cleared _isScanning. So
                // a failure from a scan the user stopped ends here silently, including a
                // cancellation that ScanPrintersAsync wrapped. A failure during an active scan
                // shows a message and returns to the start view.
                if (!_isScanning) return;
                MessageBox.Show($"扫描出错: {ex.Message}", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Logger.Error("扫描异常", ex);
                ShowInitialScanUI();
            }
            finally
            {
                // Runs on every outcome. After a stop, the field refers to the button created by
                // the new start view, which is already enabled.
                _scanCts?.Dispose();
                _scanCts = null;

                if (btnStartScan != null)
                {
                    btnStartScan.Enabled = true;
                    btnStartScan.Text = "开始扫描";
                }
            }
        }

        /// <summary>
        /// Cancels the token and returns to the start view at once, without waiting for the scan to
        /// unwind. The awaiting start handler then sees the cancellation, finds _isScanning
        /// cleared, and does not show results.
        /// </summary>
        private void BtnStopScan_Click(object sender, EventArgs e)
        {
            try
            {
                if (_scanCts != null && !_scanCts.IsCancellationRequested)
                {
                    _scanCts.Cancel();
                    Logger.Info("用户请求停止扫描");
                }

                if (btnStopScan != null)
                {
                    btnStopScan.Enabled = false;
                    btnStopScan.Text = "正在停止...";
                }

                ShowInitialScanUI();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"停止扫描失败: {ex.Message}", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Logger.Error("停止扫描失败", ex);
                ShowInitialScanUI();
            }
        }

        /// <summary>
        /// Drops all scan and diagnostic data before returning to the start view. The lists are
        /// cleared in place, so every holder of these lists sees them empty.
        /// </summary>
        private void BtnRestart_Click(object sender, EventArgs e)
        {
            try
            {
                _scanResults.Clear();
                _diagnosticResults.Clear();
                _displayPrinters.Clear();
                ShowInitialScanUI();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"重新检测失败: {ex.Message}", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Logger.Error("重新检测失败", ex);
            }
        }

        /// <summary>
        /// Cleans the raw scan list in four stages, each taking the previous stage's output. First,
        /// blank models are filled from the device name and standardized keys are computed. Next,
        /// blacklisted, too short or symbol-only entries are removed. Then only printers that pass
        /// the connection check are kept. Last, the first printer for each key is kept.
        /// FixEmptyModels must run first, because the later stages read Model and
        /// StandardizedModel.
        /// </summary>
        private List<MyUSBPrinter> ApplyCoreFixes(List<MyUSBPrinter> printers)
        {
            if (printers == null || printers.Count == 0)
                return new List<MyUSBPrinter>();

            Logger.Info($"开始应用核心修复，原始数量: {printers.Count}");

            var fixedPrinters = FixEmptyModels(printers);
            var filteredPrinters = FilterInvalidModels(fixedPrinters);
            var connectedPrinters = FilterConnectedPrinters(filteredPrinters);
            var finalPrinters = DeduplicateByStandardizedModel(connectedPrinters);

            Logger.Info($"核心修复完成，最终数量: {finalPrinters.Count}");
            return finalPrinters;
        }

        /// <summary>
        /// Drops a printer when its model or name contains any blacklist word, ignoring case.
        /// Otherwise it drops one whose trimmed model has fewer than three characters, and then one
        /// whose model is only digits, hyphens, underscores and dots. Only the first matching
        /// reason is logged.
        /// </summary>
        private List<MyUSBPrinter> FilterInvalidModels(List<MyUSBPrinter> printers)
        {
            var filtered = new List<MyUSBPrinter>();
            var blacklist = new[] {
                "Microsoft", "连接", "默认", "Default", "虚拟", "Virtual",
                "传真", "Fax", "打印支持", "Print Support", "通用", "class",
                "Not Connected", "Disconnected", "IPP", "USB 打印支持",
                "USB打印支持", "USB Print Support", "没有连接", "未连接", "无连接"
            };

            foreach (var printer in printers)
            {
                var model = printer.Model ?? "";
                var name = printer.Name ?? "";
                bool shouldKeep = true;

                foreach (var blackWord in blacklist)
                {
                    // A match in the name alone is enough, so a printer is dropped when its device
                    // name carries one of these words, whatever its model says.
                    if (model.IndexOf(blackWord, StringComparison.OrdinalIgnoreCase) >= 0 ||
                        name.IndexOf(blackWord, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        shouldKeep = false;
                        Logger.Info($"过滤无效打印机型号: {printer.Name} -> {printer.Model} (关键词: {blackWord})");
                        break;
                    }
                }

                // Example: a model of "M1" has two characters and is dropped here. "1020" passes
                // this test but is caught by the symbol check below.
                if (shouldKeep && model.Trim().Length < 3)
                {
                    shouldKeep = false;
                    Logger.Info($"过滤过短型号: {printer.Name} -> {printer.Model}");
                }

                if (shouldKeep && IsModelOnlyContainsCommonSymbols(model))
                {
                    shouldKeep = false;
                    Logger.Info($"过滤纯符号型号: {printer.Name} -> {printer.Model}");
                }

                if (shouldKeep)
                {
                    filtered.Add(printer);
                }
            }

            Logger.Info($"无效型号过滤完成: {printers.Count} -> {filtered.Count}");
            return filtered;
        }

        /// <summary>
        /// Whitespace is removed before matching, so "12 34-5" becomes "1234-5" and counts as
        /// having no letters. Blank or null input also counts as symbols only.
        /// </summary>
        private bool IsModelOnlyContainsCommonSymbols(string model)
        {
            if (string.IsNullOrWhiteSpace(model)) return true;

            var normalized = Regex.Replace(model, @"\s", "");
            if (Regex.IsMatch(normalized, @"^[0-9\-_\.]+$"))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Changes each printer in place and returns them in a new list. OriginalModel keeps the
        /// model as scanned, with null becoming empty. A blank or 未知型号 model is rebuilt from the
        /// name, and every printer gets a StandardizedModel for deduplication.
        /// </summary>
        private List<MyUSBPrinter> FixEmptyModels(List<MyUSBPrinter> printers)
        {
            var fixedPrinters = new List<MyUSBPrinter>();

            foreach (var printer in printers)
            {
                // Recorded before any rewrite, so the result view can show the scanned text rather
                // than the rebuilt one.
                printer.OriginalModel = printer.Model ?? "";

                if (string.IsNullOrWhiteSpace(printer.Model) || printer.Model == "未知型号")
                {
                    printer.Model = ExtractModelFromName(printer.Name);
                    Logger.Info($"修复空型号: {printer.Name} -> {printer.Model}");
                }

                printer.StandardizedModel = GenerateStandardizedModel(printer.Model);
                fixedPrinters.Add(printer);
            }

            return fixedPrinters;
        }

        /// <summary>
        /// Strips driver and printer words, and any parenthesised parts, from a device name.
        /// Example: "HP LaserJet 1020 (USB 打印支持)" loses "USB 打印支持" and becomes "HP LaserJet 1020
        /// ()". The bracket rule then leaves "HP LaserJet 1020".
        /// </summary>
        private string ExtractModelFromName(string deviceName)
        {
            if (string.IsNullOrWhiteSpace(deviceName)) return "未知型号";

            var cleaned = deviceName.Trim();
            var excludeWords = new[] {
                "USB 打印支持", "USB Print Support", "驱动程序", "Driver",
                "打印机", "Printer", "系列", "Series", "打印支持"
            };

            foreach (var word in excludeWords)
            {
                // Replace is ordinal and case-sensitive, so a lower-case "printer" survives. The
                // list order matters: the longer phrases that contain 打印支持 must be removed before
                // 打印支持 on its own.
                cleaned = cleaned.Replace(word, "").Trim();
            }

            // The first pattern removes each bracketed group together with the spaces before it.
            // The second collapses the remaining runs of whitespace to one space.
            cleaned = Regex.Replace(cleaned, @"\s*\([^)]*\)", "").Trim();
            cleaned = Regex.Replace(cleaned, @"\s+", " ").Trim();

            return string.IsNullOrWhiteSpace(cleaned) ? "未知型号" : cleaned;
        }

        /// <summary>
        /// Builds the comparison key: lower case, letters and digits only, with series removed and
        /// promax shortened to pro. Example: "X Pro Max Series" becomes "xpromaxseries", then
        /// "xpromax", then "xpro". A blank model gives "unknown".
        /// </summary>
        private string GenerateStandardizedModel(string model)
        {
            if (string.IsNullOrWhiteSpace(model)) return "unknown";

            var standardized = model.ToLowerInvariant();
            // Only ASCII letters and digits survive. A model with none of them, such as 未知型号,
            // yields an empty key, so all such printers share one key in deduplication.
            standardized = Regex.Replace(standardized, @"[^a-z0-9]", "");
            standardized = standardized.Replace("series", "");
            standardized = Regex.Replace(standardized, @"plus\+", "plus");
            // pro(max)? matches every "pro" but only changes one followed by "max": "promax"
            // becomes "pro", and a plain "pro" is unchanged.
            standardized = Regex.Replace(standardized, @"pro(max)?", "pro");

            return standardized;
        }

        /// <summary>
        /// Runs CheckIfPrinterConnected on every printer, overwriting any IsConnected value set
        /// during the scan. Printers that pass are kept in their original order.
        /// </summary>
        private List<MyUSBPrinter> FilterConnectedPrinters(List<MyUSBPrinter> printers)
        {
            var connectedPrinters = new List<MyUSBPrinter>();

            foreach (var printer in printers)
            {
                bool isConnected = CheckIfPrinterConnected(printer);
                printer.IsConnected = isConnected;

                if (isConnected)
                {
                    connectedPrinters.Add(printer);
                    Logger.Info($"保留已连接打印机: {printer.Name} -> {printer.Model}");
                }
                else
                {
                    Logger.Info($"过滤未连接打印机: {printer.Name}");
                }
            }

            return connectedPrinters;
        }

        /// <summary>
        /// Keeps the first printer seen for each standardized key and drops the rest, preserving
        /// order. Example: "HP LaserJet-1020" and "hp laserjet 1020" both map to "hplaserjet1020",
        /// so only the first survives.
        /// </summary>
        private List<MyUSBPrinter> DeduplicateByStandardizedModel(List<MyUSBPrinter> printers)
        {
            var uniquePrinters = new List<MyUSBPrinter>();
            var seenStandardizedModels = new HashSet<string>();

            foreach (var printer in printers)
            {
                var standardizedModel = printer.StandardizedModel;

                if (!seenStandardizedModels.Contains(standardizedModel))
                {
                    seenStandardizedModels.Add(standardizedModel);
                    uniquePrinters.Add(printer);
                    Logger.Info($"保留唯一打印机: {printer.Model} (标准化: {standardizedModel})");
                }
                else
                {
                    Logger.Info($"过滤重复打印机: {printer.Model} (标准化: {standardizedModel})");
                }
            }

            return uniquePrinters;
        }

        /// <summary>
        /// Tries three WMI checks in turn and returns true on the first one that passes. First, the
        /// Plug and Play entity for the device ID reports OK or Degraded. Next, an installed
        /// printer whose name contains the model is not set to work offline. Last, for USB device
        /// IDs, a USB controller association names the device. Any WMI failure is logged and read
        /// as not connected.
        /// </summary>
        private bool CheckIfPrinterConnected(MyUSBPrinter printer)
        {
            if (printer == null) return false;

            try
            {
                string deviceId = printer.DeviceID ?? "";
                if (!string.IsNullOrEmpty(deviceId))
                {
                    // WQL string literals need backslashes and single quotes escaped with a
                    // backslash, so the device ID is escaped before it goes inside the quotes.
                    string wmiQuery = $"SELECT * FROM Win32_PnPEntity WHERE DeviceID = '{deviceId.Replace("\\", "\\\\").Replace("'", "\\'")}'";
                    using (var searcher = new ManagementObjectSearcher(wmiQuery))
                    using (var collection = searcher.Get())
                    {
                        foreach (ManagementObject obj in collection)
                        {
                            string status = obj["Status"]?.ToString();
                            // Degraded still counts as present. Any other status, or no matching
                            // entity, falls through to the next check.
                            if (status == "OK" || status == "Degraded")
                            {
                                return true;
                            }
                        }
                    }
                }

                // Runs for every printer, with or without a device ID, so installed printers that
                // were found only by name can still pass.
                using (var printerSearcher = new ManagementObjectSearcher("SELECT * FROM Win32_Printer"))
                using (var collection = printerSearcher.Get())
                {
                    foreach (ManagementObject printerObj in collection)
                    {
                        string printerName = printerObj["Name"]?.ToString() ?? "";
                        bool workOffline = (bool)(printerObj["WorkOffline"] ?? false);
                        string status = printerObj["PrinterStatus"]?.ToString() ?? "";

                        // The name test is ordinal and case-sensitive.
                        if (printerName.Contains(printer.Model) && !workOffline)
                        {
                            return true;
                        }
                    }
                }

                // The USB controller association is only searched for USB device IDs. Each
                // Dependent value is a WMI object path that embeds the device ID with each
                // backslash doubled, so a substring test of the escaped ID is enough.
                if (deviceId.Contains("USB\\"))
                {
                    using (var usbSearcher = new ManagementObjectSearcher("SELECT * FROM Win32_USBControllerDevice"))
                    using (var collection = usbSearcher.Get())
                    {
                        foreach (ManagementObject usbObj in collection)
                        {
                            string dependent = usbObj["Dependent"]?.ToString() ?? "";
                            if (dependent.Contains(deviceId.Replace("\\", "\\\\")))
                            {
                                return true;
                            }
                        }
                    }
                }

                return false;
            }
            catch (Exception ex)
            {
                Logger.Error($"检查打印机连接状态失败: {printer.Name}", ex);
                return false;
            }
        }

        /// <summary>
        /// Gathers candidate printers in stages, reporting 10, 30, 40, 50, 70, 90 and 100 percent
        /// along the way. The Task.Delay pauses do no work besides waiting, and they all observe
        /// the token, so a stop takes effect during them. Plug and Play devices that pass
        /// IsPrinterDevice become printers named from their WMI Name. Installed printers whose
        /// model is not already listed are added after them.
        /// </summary>
        private async Task<List<MyUSBPrinter>> ScanPrintersAsync(IProgress<int> progress, IProgress<string> logProgress, CancellationToken cancellationToken)
        {
            try
            {
                logProgress.Report("正在查询系统设备（WMI）...");
                progress.Report(10);
                await Task.Delay(600, cancellationToken);

                List<ManagementObject> allDevices = new List<ManagementObject>();
                // The WMI queries run on a worker thread, so the form and 停止扫描 stay responsive.
                await Task.Run(() =>
                {
                    using (var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_PnPEntity"))
                    using (var collection = searcher.Get())
                    {
                        foreach (ManagementObject device in collection)
                        {
                            cancellationToken.ThrowIfCancellationRequested();
                            allDevices.Add(device);
                        }
                    }
                }, cancellationToken);
                // The token is also passed to Task.Run, so a cancellation thrown inside the
                // delegate ends the task as cancelled. The await then rethrows it as a
                // TaskCanceledException, which reaches the start handler's cancel branch.
                progress.Report(30);

                logProgress.Report($"已查询到{allDevices.Count}个系统设备，正在筛选打印机...");
                await Task.Delay(700, cancellationToken);

                // The code after the awaited delay runs on the UI thread, so the diagnostics are
                // read there and stored in _diagnosticResults.
                _diagnosticResults = RunDiagnostics();
                progress.Report(40);

                logProgress.Report("正在筛选打印机设备...");
                var printerDevices = new List<ManagementObject>();
                foreach (var device in allDevices)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // Filtering runs on the UI thread between the awaits.
                    // ThrowIfCancellationRequested here raises an OperationCanceledException,
                    // which the general catch below wraps instead of rethrowing it as a
                    // cancellation.
                    if (IsPrinterDevice(device))
                        printerDevices.Add(device);
                }
                progress.Report(50);

                logProgress.Report($"已筛选到{printerDevices.Count}台打印机设备，正在解析型号...");
                await Task.Delay(900, cancellationToken);

                var printersList = new List<MyUSBPrinter>();
                foreach (var device in printerDevices)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    try
                    {
                        // Model comes from the cleaned device name, and HardwareIDs keeps the raw
                        // IDs. IsConnected starts false; FilterConnectedPrinters sets it later.
                        var printer = new MyUSBPrinter
                        {
                            Name = device["Name"]?.ToString() ?? "未知名称",
                            DeviceID = device["DeviceID"]?.ToString() ?? "",
                            HardwareIDs = GetHardwareIDs(device),
                            Model = GetPrinterModel(device),
                            IsConnected = false
                        };
                        printersList.Add(printer);
                    }
                    catch (Exception ex)
                    {
                        Logger.Error($"处理打印机设备信息失败: {ex.Message}");
                    }
                    finally
                    {
                        // Each printer device is disposed once read, whether or not building its
                        // entry succeeded.
                        device.Dispose();
                    }
                }
                progress.Report(70);

                // 直接添加已安装的打印机
                logProgress.Report("正在检查已安装的打印机...");
                // Installed printers are read on the thread pool. This call is not given the
                // token, so a stop is only noticed after it returns.
                var installedPrinters = await Task.Run(() => GetInstalledPrinters());
                foreach (var installedPrinter in installedPrinters)
                {
                    // An installed printer is added only when no scanned entry has exactly the
                    // same Model string, compared ordinally and case-sensitively. Its connection
                    // is checked on the thread pool before it is added.
                    if (!printersList.Any(p => p.Model == installedPrinter.Model))
                    {
                        // 检查打印机是否已连接
                        installedPrinter.IsConnected = await Task.Run(() => CheckIfPrinterConnected(installedPrinter));
                        printersList.Add(installedPrinter);
                    }
                }
                progress.Report(90);

                logProgress.Report("正在整理扫描结果...");
                await Task.Delay(900, cancellationToken);
                progress.Report(100);

                logProgress.Report($"扫描完成，共识别{printersList.Count}台打印机设备");
                await Task.Delay(300, cancellationToken);

                return printersList;
            }
            catch (TaskCanceledException)
            {
                // Rethrown unchanged, so the start handler treats it as a user cancellation rather
                // than a scan failure.
                throw;
            }
            catch (Exception ex)
            {
                // Every other exception is logged and wrapped with a generic message. The original
                // stays available as InnerException.
                var msg = "扫描设备失败";
                Logger.Error(msg, ex);
                throw new Exception(msg, ex);
            }
        }

        // 获取已安装的打印机
        private List<MyUSBPrinter> GetInstalledPrinters()
        {
            // Builds an entry for every Win32_Printer except those that IsSystemVirtualPrinter
            // rejects. The model is the name with trailing driver and printer words removed. A
            // failure on one printer is logged and the loop continues; a failure of the query
            // returns whatever was collected so far.
            var installedPrinters = new List<MyUSBPrinter>();
            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_Printer"))
                using (var collection = searcher.Get())
                {
                    foreach (ManagementObject printerObj in collection)
                    {
                        try
                        {
                            var name = printerObj["Name"]?.ToString() ?? "";
                            var driverName = printerObj["DriverName"]?.ToString() ?? "";
                            
                            // 跳过系统虚拟打印机
                            if (IsSystemVirtualPrinter(name))
                                continue;

                            var printer = new MyUSBPrinter
                            {
                                Name = name,
                                DriverName = driverName,
                                Model = ExtractModelFromPrinterName(name),
                                IsConnected = false  // 先标记为未连接，后续会更新
                            };
                            
                            installedPrinters.Add(printer);
                        }
                        catch (Exception ex)
                        {
                            Logger.Error($"处理已安装打印机信息失败", ex);
                        }
                        finally
                        {
                            // The WMI object is disposed even when the entry is skipped by
                            // continue or fails, since finally runs in both cases.
                            printerObj.Dispose();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error("获取已安装打印机失败", ex);
            }
            
            return installedPrinters;
        }

        private string ExtractModelFromPrinterName(string printerName)
        {
            if (string.IsNullOrWhiteSpace(printerName)) return "未知型号";
            
            // 清理打印机名称，提取型号
            return CleanPrinterName(printerName);
        }

        /// <summary>
        /// One candidate printer as it moves through the scan and cleanup stages. Model is the
        /// working model that the filters read, OriginalModel is the value before FixEmptyModels
        /// rewrote it, and StandardizedModel is the deduplication key.
        /// </summary>
        private class MyUSBPrinter
        {
            public string Name { get; set; }
            public string DeviceID { get; set; }
            public string Model { get; set; }
            public List<string> HardwareIDs { get; set; } = new List<string>();
            public string StandardizedModel { get; set; }
            public bool IsConnected { get; set; }
            public string DriverName { get; set; } // 驱动程序名
            public string OriginalModel { get; set; } // 原始型号
        }

        // 清理打印机名称中的常见后缀
        private string CleanPrinterName(string printerName)
        {
            if (string.IsNullOrWhiteSpace(printerName)) return "未知型号";
            
            var cleaned = printerName.Trim();
            
            // 移除常见后缀
            var suffixes = new[] { "驱动", "Driver", "在", "on", "打印机", "Printer" };
            // Each suffix is tested once, in list order, with a case-sensitive EndsWith. So "X
            // Printer Driver" loses Driver and then Printer, leaving "X", while "X Driver Printer"
            // loses only Printer and becomes "X Driver".
            foreach (var suffix in suffixes)
            {
                if (cleaned.EndsWith(suffix))
                {
                    cleaned = cleaned.Substring(0, cleaned.Length - suffix.Length).Trim();
                }
            }
            
            return cleaned;
        }

        /// <summary>
        /// Treats a name as virtual when it contains any listed word, ignoring case. A blank name
        /// also counts as virtual, so such printers are not added.
        /// </summary>
        private bool IsSystemVirtualPrinter(string printerName)
        {
            if (string.IsNullOrWhiteSpace(printerName)) return true;
            
            var virtualPrinters = new[] {
                "Microsoft XPS", "Microsoft Print to PDF", "OneNote", "Fax",
                "发送至 OneNote", "Adobe PDF", "Foxit", "PDF", "XPS",
                "IPP", "Virtual", "打印支持"
            };
            
            return virtualPrinters.Any(vp => 
                printerName.IndexOf(vp, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// The Plug and Play device's Name, passed through CleanPrinterName, serves as the model. A
        /// failure reading it gives 未知型号, which FixEmptyModels later rebuilds from the name.
        /// </summary>
        private string GetPrinterModel(ManagementObject device)
        {
            try
            {
                var name = device["Name"]?.ToString() ?? "";
                return CleanPrinterName(name);
            }
            catch (Exception ex)
            {
                Logger.Error($"解析打印机型号失败", ex);
                return "未知型号";
            }
        }

        /// <summary>
        /// Decides from the WMI device properties whether a Plug and Play device is a printer.
        /// Exclusion words in the name or description override every other test. After that, any
        /// one of three tests is enough: a USBPRINT hardware ID, a USBPRINT service or a
        /// printer-like description; a printer device class, or a network printer name without
        /// Adapter; or a Bluetooth-enumerated device whose IDs mention PRINT.
        /// </summary>
        private bool IsPrinterDevice(ManagementObject device)
        {
            var hwIDs = device["HardwareID"] as string[] ?? new string[0];
            var description = device["Description"]?.ToString() ?? "";
            var service = device["Service"]?.ToString() ?? "";
            var className = device["PNPClass"]?.ToString() ?? "";
            var name = device["Name"]?.ToString() ?? "";
            var deviceID = device["DeviceID"]?.ToString() ?? "";

            // 1. 首先检查是否是网络适配器（需要排除）
            var networkKeywords = new[] {
                "Network Adapter", "网络适配器", "Miniport", "NDIS", "虚拟网络",
                "Kernel Debug", "监视器", "声卡", "显卡", "Bluetooth", "蓝牙",
                "Audio", "音频", "Camera", "摄像头"
            };
            
            // Matches are substrings, ignoring case. A device named "USB Audio Device", for
            // example, is rejected here even if a later test would have passed.
            if (networkKeywords.Any(keyword => 
                name.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0 ||
                description.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0))
                return false;

            // 2. 基于USB打印支持的检查
            bool isUsbPrint = hwIDs.Any(id => id?.IndexOf("USBPRINT", StringComparison.OrdinalIgnoreCase) >= 0) ||
                              service.IndexOf("USBPRINT", StringComparison.OrdinalIgnoreCase) >= 0 ||
                              description.IndexOf("Printer", StringComparison.OrdinalIgnoreCase) >= 0 ||
                              description.IndexOf("打印支持", StringComparison.OrdinalIgnoreCase) >= 0;

            // 3. 基于设备类和名称的检查
            bool isPrinterClass = (className.IndexOf("Printer", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                  name.IndexOf("网络打印机", StringComparison.OrdinalIgnoreCase) >= 0) &&
                                  name.IndexOf("Adapter", StringComparison.OrdinalIgnoreCase) < 0;

            // 4. 基于蓝牙打印机的检查
            bool isBluetoothPrinter = hwIDs.Any(id => id?.IndexOf("BTHENUM", StringComparison.OrdinalIgnoreCase) >= 0) && 
                                     hwIDs.Any(id => id?.IndexOf("PRINT", StringComparison.OrdinalIgnoreCase) >= 0);

            return isUsbPrint || isPrinterClass || isBluetoothPrinter;
        }

        /// <summary>
        /// Copies the non-empty hardware IDs. A missing or non-array property yields an empty list.
        /// </summary>
        private List<string> GetHardwareIDs(ManagementObject device)
        {
            var ids = new List<string>();
            var hwIDs = device["HardwareID"] as string[];
            if (hwIDs != null) ids.AddRange(hwIDs.Where(id => !string.IsNullOrEmpty(id)));
            return ids;
        }

        /// <summary>
        /// Runs three independent checks, each in its own try, so one failure does not stop the
        /// others: whether the Spooler service is running, whether the spool folder holds .spl or
        /// .shd job files, and whether the printers registry key has subkeys. A failed check keeps
        /// its default of false. That reads as spooler stopped (repairable), no pending jobs
        /// (normal) and no registry entries (not normal, no repair).
        /// </summary>
        private List<DiagnosticResult> RunDiagnostics()
        {
            var results = new List<DiagnosticResult>();

            try
            {
                bool isSpoolerRunning = false;
                try
                {
                    using (var sc = new ServiceController("Spooler"))
                    {
                        isSpoolerRunning = sc.Status == ServiceControllerStatus.Running;
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error("检查打印服务状态失败", ex);
                }

                // A repair is offered only when the spooler is not running. FixAction wraps
                // StartSpoolerServiceAsync, so the click handler can await it.
                results.Add(new DiagnosticResult
                {
                    Description = "检查打印服务 (Spooler)",
                    IsNormal = isSpoolerRunning,
                    CanFix = !isSpoolerRunning,
                    FixAction = () => StartSpoolerServiceAsync()
                });

                bool hasPendingJobs = false;
                try
                {
                    if (Directory.Exists(_spoolerJobsPath))
                    {
                        // Only the top level of the folder is searched, and either file type alone
                        // marks jobs as pending.
                        var spoolFiles = Directory.GetFiles(_spoolerJobsPath, "*.spl", SearchOption.TopDirectoryOnly);
                        var shdFiles = Directory.GetFiles(_spoolerJobsPath, "*.shd", SearchOption.TopDirectoryOnly);
                        hasPendingJobs = spoolFiles.Length > 0 || shdFiles.Length > 0;
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error("检查打印任务失败", ex);
                }

                results.Add(new DiagnosticResult
                {
                    Description = "检查是否有未完成的打印任务",
                    IsNormal = !hasPendingJobs,
                    CanFix = hasPendingJobs,
                    FixAction = () => ShowFixProgressDialog()
                });

                bool hasRegistryEntries = false;
                try
                {
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey(
                        @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Print\Printers"))
                    {
                        // A missing key gives null and is read as no entries.
                        hasRegistryEntries = key != null && key.SubKeyCount > 0;
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error("检查打印机注册表项失败", ex);
                }

                // This check has no repair: CanFix is false and FixAction is null, so the click
                // handler does not treat its row as a repair button.
                results.Add(new DiagnosticResult
                {
                    Description = "检查打印机相关注册表项",
                    IsNormal = hasRegistryEntries,
                    CanFix = false,
                    FixAction = null
                });
            }
            catch (Exception ex)
            {
                Logger.Error("执行诊断失败", ex);
            }

            return results;
        }

        /// <summary>
        /// Sets the spooler's start mode to automatic through WMI, then starts it and waits up to
        /// 10 seconds for it to run. WaitForStatus throws if the time runs out, which lands in the
        /// catch and shows the failure message. The service work runs on the thread pool, and the
        /// message boxes run on the UI thread after each await.
        /// </summary>
        private async Task StartSpoolerServiceAsync()
        {
            try
            {
                await Task.Run(() =>
                {
                    using (var searcher = new ManagementObjectSearcher(@"root\CIMV2", "SELECT * FROM Win32_Service WHERE Name='Spooler'"))
                    {
                        foreach (ManagementObject service in searcher.Get())
                        {
                            // The start mode is changed to automatic through WMI because
                            // ServiceController cannot change it; ChangeStartMode takes "Automatic",
                            // while StartMode reads "Auto". Only the first matching service is used.
                            if (service["StartMode"] != null && service["StartMode"].ToString() != "Auto")
                            {
                                object[] args = { "Automatic" };
                                service.InvokeMethod("ChangeStartMode", args);
                            }
                            break;
                        }
                    }
                });

                using (var sc = new ServiceController("Spooler"))
                {
                    if (sc.Status != ServiceControllerStatus.Running)
                    {
                        await Task.Run(() =>
                        {
                            sc.Start();
                            sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(10));
                        });

                        MessageBox.Show("打印服务已设置为自动启动并成功启动", "修复成功",
                            MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                    else
                    {
                        MessageBox.Show("打印服务已处于运行状态", "提示",
                            MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"启动打印服务或设置启动类型失败: {ex.Message}", "修复失败",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                Logger.Error("启动打印服务失败", ex);
            }

            // Runs after success and failure alike, so the diagnostic rows show the service state
            // after the attempt.
            RefreshDiagnosticsAndUI();
        }

        /// <summary>
        /// Clears the queue in a fixed order. The spooler is stopped so the job files are not in
        /// use, the printfilterpipelinesvc processes are ended, every file in the spool folder is
        /// deleted, and the service is started again. The progress text ends with 完成 or 失败, which
        /// the dialog uses to close itself.
        /// </summary>
        private async Task ClearPendingPrintJobsAsync(IProgress<string> progress)
        {
            try
            {
                progress.Report("正在准备清除打印任务...");

                // One ServiceController is reused for both the stop and the restart.
                using (var sc = new ServiceController("Spooler"))
                {
                    if (sc.Status == ServiceControllerStatus.Running)
                    {
                        progress.Report("正在停止打印服务...");
                        await Task.Run(() =>
                        {
                            sc.Stop();
                            sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(10));
                        });
                    }

                    progress.Report("正在结束相关进程...");
                    await Task.Run(() =>
                    {
                        // Each process is killed and given up to 5 seconds to exit. A failure on
                        // one does not stop the others.
                        var processes = Process.GetProcessesByName("printfilterpipelinesvc");
                        foreach (var process in processes)
                        {
                            try
                            {
                                process.Kill();
                                process.WaitForExit(5000);
                            }
                            catch (Exception ex)
                            {
                                Logger.Warn($"结束打印过滤器进程失败: {ex.Message}");
                            }
                        }
                    });

                    progress.Report("正在清除打印任务文件...");
                    if (Directory.Exists(_spoolerJobsPath))
                    {
                        await Task.Run(() =>
                        {
                            // Every file in the folder is removed, not only .spl and .shd files.
                            var files = Directory.GetFiles(_spoolerJobsPath);
                            foreach (var file in files)
                            {
                                try
                                {
                                    // File.Delete cannot remove a read-only file, so the
                                    // attributes are reset first. A file that still fails is
                                    // logged and skipped.
                                    File.SetAttributes(file, FileAttributes.Normal);
                                    File.Delete(file);
                                }
                                catch (Exception ex)
                                {
                                    Logger.Warn($"删除打印任务文件 {file} 失败: {ex.Message}");
                                }
                            }
                        });
                    }

                    progress.Report("正在重启打印服务...");
                    // The service is started even if it was not running at the beginning. A start
                    // that does not reach Running within 10 seconds throws into the catch, which
                    // reports 失败.
                    await Task.Run(() =>
                    {
                        sc.Start();
                        sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(10));
                    });
                }

                progress.Report("完成");
                MessageBox.Show("未完成的打印任务已清除，打印服务已重启", "修复成功",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                progress.Report("失败");
                MessageBox.Show($"清除打印任务失败: {ex.Message}", "修复失败",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                Logger.Error("清除打印任务失败", ex);
            }
        }

        /// <summary>
        /// Shows a modeless progress window owned by this form while ClearPendingPrintJobsAsync
        /// runs, then refreshes the diagnostics. Because the work is awaited, the UI thread stays
        /// free and the window repaints as status text arrives.
        /// </summary>
        private async Task ShowFixProgressDialog()
        {
            var progressForm = new Form
            {
                Text = "正在修复",
                Size = new Size(300, 150),
                StartPosition = FormStartPosition.CenterParent,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false,
                MinimizeBox = false
            };

            var progressLabel = new Label
            {
                Dock = DockStyle.Top,
                Padding = new Padding(10),
                Text = "准备开始修复..."
            };

            var progressBar = new ProgressBar
            {
                Dock = DockStyle.Top,
                Style = ProgressBarStyle.Marquee,
                Height = 30
            };

            // With Dock set to Top, the control added last is docked first, so the label ends up
            // above the bar.
            progressForm.Controls.Add(progressBar);
            progressForm.Controls.Add(progressLabel);
            progressForm.Show(this);

            // Each status is posted to the UI thread and shown in the label. The final 完成 or 失败
            // status closes the window.
            var progress = new Progress<string>(status =>
            {
                progressLabel.Text = status;
                if (status == "完成" || status == "失败")
                    progressForm.Close();
            });

            await ClearPendingPrintJobsAsync(progress);
            // Mono ignores Close on a form that the result message box has disabled, so the
            // dialog is closed again once that box is gone.
            progressForm.Close();
            RefreshDiagnosticsAndUI();
        }

        /// <summary>
        /// Reruns the checks and clears the stored hit areas. The invalidated box repaints and
        /// rebuilds both from the new results, so the repair rows match the current service state.
        /// </summary>
        private void RefreshDiagnosticsAndUI()
        {
            try
            {
                _diagnosticResults = RunDiagnostics();
                _displayPrinters.Clear();
                if (pictureBox1 != null && pictureBox1.Visible)
                    pictureBox1.Invalidate();
            }
            catch (Exception ex)
            {
                Logger.Error("刷新诊断界面失败", ex);
            }
        }

        /// <summary>
        /// Stores the final list and sets the time stamp. An empty list replaces the text with a
        /// not-found message and hides pictureBox1, so UpdateResultLayout then places the restart
        /// button right under the label.
        /// </summary>
        private void DisplayScanResults(List<MyUSBPrinter> printers)
        {
            try
            {
                _scanResults = printers ?? new List<MyUSBPrinter>();

                if (lblResult != null)
                {
                    // Shown for a non-empty result. The empty case below overwrites this text.
                    lblResult.Text = $"扫描完成时间: {DateTime.Now:yyyy-MM-dd HH:mm:ss}";
                    lblResult.Visible = true;
                }

                if (_scanResults.Count == 0)
                {
                    if (lblResult != null) lblResult.Text = "未找到任何有效打印机设备";
                    if (pictureBox1 != null) pictureBox1.Visible = false;
                }
                else
                {
                    if (pictureBox1 != null) pictureBox1.Visible = true;
                }

                // 确保重绘
                if (pictureBox1 != null) pictureBox1.Invalidate();

                // 立即更新布局
                UpdateResultLayout();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"显示扫描结果失败: {ex.Message}", "错误",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                Logger.Error("显示扫描结果失败", ex);
            }
        }
        /// <summary>
        /// Draws the whole result view. A diagnostics section with one 35-pixel row per check comes
        /// first, then a divider, then one row per printer with a download link at the right, and
        /// finally a count line. While drawing, it refills _displayPrinters with each link's
        /// rectangle, so hit testing follows the last paint. At the end the box height is set to
        /// what was drawn.
        /// </summary>
        private void PictureBox1_Paint(object sender, PaintEventArgs e)
        {
            var pb = sender as PictureBox;
            if (pb == null) return;

            try
            {
                var g = e.Graphics;
                g.Clear(Color.White);
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

                // 字体与画刷定义
                var titleFont = new Font("Microsoft YaHei UI", 13, FontStyle.Bold);
                var contentFont = new Font("Microsoft YaHei UI", 10);
                var smallFont = new Font("Microsoft YaHei UI", 9);
                var normalBrush = new SolidBrush(Color.Green);
                var errorBrush = new SolidBrush(Color.Red);
                var darkBrush = Brushes.Black;
                var blueBrush = new SolidBrush(Color.FromArgb(0, 102, 204));
                var linePen = new Pen(Color.LightGray, 1);

                // 边距设置
                int topMargin = 15;
                int lineHeight = 35;
                int rightMargin = 20;
                int leftMargin = 20;

                int currentY = topMargin;

                // 绘制诊断结果标题
                string diagnosticTitle = "诊断结果：";
                g.DrawString(diagnosticTitle, titleFont, darkBrush, new PointF(leftMargin, currentY));
                currentY += 40;
                foreach (var result in _diagnosticResults)
                {
                    var statusText = result.IsNormal ? "✓" : "✗";
                    var statusBrush = result.IsNormal ? normalBrush : errorBrush;
                    var fixText = result.IsNormal ? "正常" : "修复";

                    g.DrawString(statusText, contentFont, statusBrush, new PointF(leftMargin, currentY));
                    var desc = result.Description;
                    // Descriptions longer than 25 characters are cut to their first 22 plus "...",
                    // so a row shows at most 25 characters.
                    if (desc.Length > 25)
                        desc = desc.Substring(0, 22) + "...";
                    g.DrawString(desc, contentFont, darkBrush, new PointF(leftMargin + 20, currentY));

                    var fixSize = g.MeasureString(fixText, contentFont);
                    // Right-aligned: the status word ends 20 pixels from the box's right edge. The
                    // same arithmetic places the download link below.
                    float fixX = pb.Width - fixSize.Width - rightMargin;
                    g.DrawString(fixText, contentFont, statusBrush, new PointF(fixX, currentY));

                    currentY += lineHeight;
                }

                currentY += 8;
                g.DrawLine(linePen, new PointF(leftMargin, currentY), new PointF(pb.Width - rightMargin, currentY));
                currentY += 15;

                string scanTitle = "检测到以下打印机设备：";
                g.DrawString(scanTitle, titleFont, darkBrush, new PointF(leftMargin, currentY));
                currentY += 40;
                // Cleared on each paint, so the list holds exactly one entry per printer row
                // drawn.
                _displayPrinters.Clear();
                foreach (var printer in _scanResults)
                {
                    // Numbers come from the list's count, so rows are numbered 1, 2, 3 in drawing
                    // order.
                    int printerNumber = _displayPrinters.Count + 1;

                    // 优先显示原始型号
                    string displayModel = !string.IsNullOrWhiteSpace(printer.OriginalModel) ? printer.OriginalModel : printer.Model;
                    // The shown model falls back from OriginalModel to Model, and then to 未知型号.
                    // Text longer than 35 characters is cut to 32 plus "...", and the download
                    // link later passes this shortened text to the search form.
                    if (string.IsNullOrWhiteSpace(displayModel))
                        displayModel = "未知型号";

                    // 限制显示长度
                    if (displayModel.Length > 35)
                        displayModel = displayModel.Substring(0, 32) + "...";

                    // 只显示型号
                    var printerText = $"{printerNumber}. 型号: {displayModel}";
                    var downloadText = "下载";

                    g.DrawString(printerText, contentFont, darkBrush, new PointF(leftMargin, currentY));

                    var downloadSize = g.MeasureString(downloadText, contentFont);
                    float downloadX = pb.Width - downloadSize.Width - rightMargin;
                    // The hit area is the measured text widened by 5 pixels on each side. It
                    // starts 2 pixels above the row and is one full row high.
                    var downloadArea = new Rectangle((int)downloadX - 5, currentY - 2,
                        (int)downloadSize.Width + 10, lineHeight);

                    g.DrawString(downloadText, contentFont, blueBrush, new PointF(downloadX, currentY));

                    _displayPrinters.Add(new PrinterDisplayModel
                    {
                        Printer = printer,
                        Name = printer.Name,
                        Model = displayModel,
                        DownloadArea = downloadArea
                    });

                    currentY += lineHeight;
                }
                if (_scanResults.Count > 0)
                {
                    currentY += 12;
                    string countText = $"共发现 {_scanResults.Count} 台打印机设备";
                    var countSize = g.MeasureString(countText, smallFont);
                    g.DrawString(countText, smallFont, Brushes.Gray,
                        new PointF((pb.Width - countSize.Width) / 2, currentY));
                    currentY += 20;
                }

                // 计算并调整高度
                int finalHeight = currentY + 10;

                // Setting Height raises another paint. That paint measures the same height, so
                // this condition fails and the cycle stops. Example with three diagnostics and two
                // printers: 15+40+105+8+15+40+70+12+20 = 325, so the height becomes 335.
                if (pb.Height != finalHeight && finalHeight > 100 && !_isUpdatingLayout)
                {
                    pb.Height = finalHeight;
                    if (this.IsHandleCreated && !this.IsDisposed)
                    {
                        // BeginInvoke runs the layout after this paint has returned rather than
                        // inside it. The flag is set only for the duration of the call.
                        this.BeginInvoke(new Action(() =>
                        {
                            if (!_isUpdatingLayout)
                            {
                                _isUpdatingLayout = true;
                                UpdateResultLayout();
                                _isUpdatingLayout = false;
                            }
                        }));
                    }
                }

                // The fonts, brushes and pen are made on every paint, so they are released here.
                titleFont.Dispose();
                contentFont.Dispose();
                smallFont.Dispose();
                normalBrush.Dispose();
                errorBrush.Dispose();
                blueBrush.Dispose();
                linePen.Dispose();
            }
            catch (Exception ex)
            {
                Logger.Error("绘制界面失败", ex);
                // On any drawing failure, the error text is painted in red at the top left, over
                // whatever was already drawn.
                e.Graphics.DrawString(
                    $"显示错误: {ex.Message}",
                    new Font("Microsoft YaHei UI", 9),
                    Brushes.Red,
                    new PointF(10, 10));
            }
        }
        /// <summary>
        /// Computes a repair area for each diagnostic row by its index, with rows starting 45
        /// pixels down (15 + 30). It then tests the download rectangles stored by the last paint.
        /// Over a repair area the tooltip gives the repair time; over a download area it names the
        /// model; otherwise the tooltip is hidden.
        /// </summary>
        private void PictureBox1_MouseMove(object sender, MouseEventArgs e)
        {
            try
            {
                if (pictureBox1 == null) return;

                bool overClickableElement = false;
                string tooltipText = "";
                var contentFont = new Font("Microsoft YaHei UI", 10);
                int topMargin = 15;
                int lineHeight = 35;
                int currentY = topMargin + 30;

                using (var g = pictureBox1.CreateGraphics())
                {
                    // 检查诊断结果的修复按钮
                    for (int i = 0; i < _diagnosticResults.Count; i++)
                    {
                        var result = _diagnosticResults[i];
                        if (!result.IsNormal && result.CanFix)
                        {
                            // Row i starts at 45 + 35·i. Rows that are normal or cannot be
                            // repaired still occupy their slot, so later rows keep their
                            // positions; the second row's area starts at 78 (80 minus 2).
                            int yPos = currentY + i * lineHeight;
                            string statusText = "修复";
                            var statusSize = g.MeasureString(statusText, contentFont);
                            float statusX = pictureBox1.Width - statusSize.Width - 20;

                            var fixArea = new Rectangle(
                                (int)statusX - 5,
                                yPos - 2,
                                (int)statusSize.Width + 10,
                                lineHeight);

                            if (fixArea.Contains(e.Location))
                            {
                                overClickableElement = true;
                                tooltipText = "此过程需要1-2分钟";
                                break;
                            }
                        }
                    }

                    // 检查打印机下载区域
                    foreach (var displayModel in _displayPrinters)
                    {
                        // Download areas come from the last paint, so they are current only if the
                        // box has been painted since the results changed.
                        if (displayModel.DownloadArea.Contains(e.Location))
                        {
                            overClickableElement = true;
                            tooltipText = $"下载 {displayModel.Model} 的驱动程序";
                            break;
                        }
                    }
                }

                // The tooltip is shown 10 pixels right of and below the pointer, and hidden as
                // soon as no area is hit.
                if (overClickableElement)
                    _repairToolTip.Show(tooltipText, pictureBox1, e.X + 10, e.Y + 10);
                else
                    _repairToolTip.Hide(pictureBox1);
            }
            catch (Exception ex)
            {
                Logger.Error("鼠标移动事件错误", ex);
            }
        }

        /// <summary>
        /// Tests the same index-based repair areas as MouseMove, then the download areas from the
        /// last paint. The first match acts and returns. Only rows that are not normal, are
        /// repairable and have a FixAction respond to clicks.
        /// </summary>
        private async void PictureBox1_MouseClick(object sender, MouseEventArgs e)
        {
            try
            {
                if (pictureBox1 == null) return;

                var contentFont = new Font("Microsoft YaHei UI", 10);
                int topMargin = 15;
                int lineHeight = 35;
                int currentY = topMargin + 30;

                using (var g = pictureBox1.CreateGraphics())
                {
                    // 1. 检查诊断修复按钮
                    for (int i = 0; i < _diagnosticResults.Count; i++)
                    {
                        var result = _diagnosticResults[i];
                        if (!result.IsNormal && result.CanFix && result.FixAction != null)
                        {
                            int yPos = currentY + i * lineHeight;
                            string statusText = "修复";
                            var statusSize = g.MeasureString(statusText, contentFont);
                            float statusX = pictureBox1.Width - statusSize.Width - 20;

                            var fixArea = new Rectangle(
                                (int)statusX - 5,
                                yPos - 2,
                                (int)statusSize.Width + 10,
                                lineHeight);

                            if (fixArea.Contains(e.Location))
                            {
                                // Awaited here, so any exception that escapes the repair reaches
                                // this method's catch and is logged.
                                await result.FixAction();
                                return;
                            }
                        }
                    }
                }

                // 2. 检查打印机下载链接
                foreach (var displayModel in _displayPrinters)
                {
                    if (displayModel.DownloadArea.Contains(e.Location))
                    {
                        // Passes the displayed model text, which may be the shortened form ending
                        // in "...".
                        OpenSearchForm(displayModel.Model);
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error("鼠标点击事件错误", ex);
            }
        }
        /// <summary>
        /// A non-empty model other than 未知型号 is forwarded only when a parent form is set. 未知型号
        /// shows a hint instead. No parent form with a valid model, or an empty model, does
        /// nothing.
        /// </summary>
        private void OpenSearchForm(string printerModel)
        {
            try
            {
                // 优先使用父窗体的打开方法
                if (ParentMainForm != null && !string.IsNullOrEmpty(printerModel) && printerModel != "未知型号")
                {
                    ParentMainForm.OpenChildForm("search", printerModel);
                }
                else if (printerModel == "未知型号")
                {
                    MessageBox.Show("未识别到有效打印机型号，请手动输入搜索关键词",
                        "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"打开搜索表单失败: {ex.Message}", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Logger.Error("打开搜索表单失败", ex);
            }
        }

        /// <summary>
        /// Cancels a scan that is still running before disposing its source. It also disposes the
        /// images of the start and scanning views, the tooltip, and the panel, whose child controls
        /// are disposed with it.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }

            // 释放图片资源
            PicScan?.Image?.Dispose();
            PicScanload?.Image?.Dispose();

            // 释放其他资源
            _scanCts?.Cancel();
            _scanCts?.Dispose();
            _repairToolTip?.Dispose();
            mainPanel?.Dispose();

            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer setup: creates pictureBox1 and btnRestart hidden, sizes the borderless form to
        /// 947 by 600, and loads the form icon from the resource file. The panel built on Load is
        /// laid over these controls.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Auto));
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            this.btnRestart = new System.Windows.Forms.Button();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            this.SuspendLayout();
            // 
            // pictureBox1
            // 
            this.pictureBox1.Location = new System.Drawing.Point(50, 5);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new System.Drawing.Size(850, 530);
            this.pictureBox1.TabIndex = 0;
            this.pictureBox1.TabStop = false;
            this.pictureBox1.Visible = false;
            // 
            // btnRestart
            // 
            this.btnRestart.BackColor = System.Drawing.Color.FromArgb(59, 114, 194);
            this.btnRestart.FlatAppearance.BorderSize = 0;
            this.btnRestart.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnRestart.Font = new System.Drawing.Font("微软雅黑", 10F);
            this.btnRestart.ForeColor = System.Drawing.Color.White;
            this.btnRestart.Location = new System.Drawing.Point(807, 540);
            this.btnRestart.Name = "btnRestart";
            this.btnRestart.Size = new System.Drawing.Size(120, 35);
            this.btnRestart.TabIndex = 1;
            this.btnRestart.Text = "重新检测";
            this.btnRestart.UseVisualStyleBackColor = false;
            this.btnRestart.Visible = false;
            this.btnRestart.Click += new System.EventHandler(this.BtnRestart_Click);
            // 
            // Auto
            // 
            this.BackColor = System.Drawing.Color.White;
            this.ClientSize = new System.Drawing.Size(947, 600);
            this.Controls.Add(this.btnRestart);
            this.Controls.Add(this.pictureBox1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "Auto";
            this.Text = "自动扫描";
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            this.ResumeLayout(false);

        }

        /// <summary>
        /// One drawn printer row: the printer, its name, the shown model text, and the rectangle of
        /// its download link in pictureBox1 coordinates.
        /// </summary>
        private class PrinterDisplayModel
        {
            public MyUSBPrinter Printer { get; set; }
            public string Name { get; set; }
            public string Model { get; set; }
            public Rectangle DownloadArea { get; set; }
        }

        /// <summary>
        /// One diagnostic row. IsNormal picks the tick or cross and its colour. A repair is offered
        /// only when the row is not normal, CanFix is true and FixAction is set. FixAction returns
        /// a Task so that the click handler can await the repair.
        /// </summary>
        private class DiagnosticResult
        {
            public string Description { get; set; }
            public bool IsNormal { get; set; }
            public bool CanFix { get; set; }
            public Func<Task> FixAction { get; set; }
        }

    }
}
