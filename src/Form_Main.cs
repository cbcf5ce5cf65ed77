/*
 * Hosts the program's screens in one window: the constructor builds the controls and opens the
 * automatic screen, and the two top buttons call the public OpenChildForm. That method keeps one
 * Auto for the window's life, given this window as ParentMainForm, embeds the chosen form in
 * panelContent, and turns any failure into an error box plus a log entry.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace PrinterManager
{
    /// <summary>
    /// The main window. Below the two mode buttons, the content area holds one borderless child
    /// screen at a time: Auto, or the search screen.
    /// </summary>
    public class Form_Main : Form
    {
        private Panel panelTop;
        private Button btnAuto;
        private Button btnSearch;
        private Panel panelContent;
        private Auto _auto;

        public Form_Main()
        {
            InitializeComponent();
            OpenChildForm("auto", null);
        }

        /// <summary>
        /// "auto" shows the one Auto screen, so its results stay while another screen is shown.
        /// "search" shows a new search screen with the keyword in its box.
        /// </summary>
        public void OpenChildForm(string formName, string keyword)
        {
            try
            {
                Form child;
                if (formName == "auto")
                    child = _auto ?? (_auto = new Auto { ParentMainForm = this });
                else if (formName == "search")
                    child = new Search(keyword);
                else
                    return;

                // ToList copies the matches first, because disposing a form removes it from
                // panelContent.Controls while the loop is still running.
                foreach (var old in panelContent.Controls.OfType<Form>().Where(f => f != child).ToList())
                {
                    if (old == _auto) old.Hide();
                    else old.Dispose();
                }

                // WinForms throws if a top-level form is added to another control's Controls.
                child.TopLevel = false;
                child.Dock = DockStyle.Fill;
                panelContent.Controls.Add(child);
                child.Show();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"打开页面失败: {ex.Message}", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Auto.Logger.Error("打开页面失败", ex);
            }
        }

        private void InitializeComponent()
        {
            this.panelTop = new System.Windows.Forms.Panel();
            this.btnAuto = new System.Windows.Forms.Button();
            this.btnSearch = new System.Windows.Forms.Button();
            this.panelContent = new System.Windows.Forms.Panel();
            this.panelTop.SuspendLayout();
            this.SuspendLayout();
            // 
            // panelTop
            // 
            this.panelTop.BackColor = System.Drawing.Color.FromArgb(59, 114, 194);
            this.panelTop.Controls.Add(this.btnSearch);
            this.panelTop.Controls.Add(this.btnAuto);
            this.panelTop.Dock = System.Windows.Forms.DockStyle.Top;
            this.panelTop.Name = "panelTop";
            this.panelTop.Size = new System.Drawing.Size(947, 50);
            // 
            // btnAuto
            // 
            this.btnAuto.FlatAppearance.BorderSize = 0;
            this.btnAuto.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnAuto.Font = new System.Drawing.Font("Microsoft YaHei UI", 11F, System.Drawing.FontStyle.Bold);
            this.btnAuto.ForeColor = System.Drawing.Color.White;
            this.btnAuto.Location = new System.Drawing.Point(20, 5);
            this.btnAuto.Name = "btnAuto";
            this.btnAuto.Size = new System.Drawing.Size(120, 40);
            this.btnAuto.Text = "自动搜索";
            this.btnAuto.Click += (s, e) => OpenChildForm("auto", null);
            // 
            // btnSearch
            // 
            this.btnSearch.FlatAppearance.BorderSize = 0;
            this.btnSearch.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnSearch.Font = new System.Drawing.Font("Microsoft YaHei UI", 11F, System.Drawing.FontStyle.Bold);
            this.btnSearch.ForeColor = System.Drawing.Color.White;
            this.btnSearch.Location = new System.Drawing.Point(150, 5);
            this.btnSearch.Name = "btnSearch";
            this.btnSearch.Size = new System.Drawing.Size(120, 40);
            this.btnSearch.Text = "手动搜索";
            this.btnSearch.Click += (s, e) => OpenChildForm("search", null);
            // 
            // panelContent
            // 
            this.panelContent.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panelContent.Name = "panelContent";
            // 
            // Form_Main
            // 
            this.BackColor = System.Drawing.Color.White;
            this.ClientSize = new System.Drawing.Size(947, 650);
            this.Controls.Add(this.panelContent);
            this.Controls.Add(this.panelTop);
            this.Font = new System.Drawing.Font("Microsoft YaHei UI", 9F);
            this.Name = "Form_Main";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "打印机管理";
            this.panelTop.ResumeLayout(false);
            this.ResumeLayout(false);
        }
    }
}
