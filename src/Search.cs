/*
 * A borderless form with a label and a keyword box; the constructor fills the box with the
 * keyword, or leaves it empty when that is null.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace PrinterManager
{
    /// <summary>
    /// The manual search screen (手动搜索), borderless like Auto. Its keyword box is filled with the
    /// keyword handed in; the driver catalogue it would query is not part of this program.
    /// </summary>
    public class Search : Form
    {
        private Label lblKeyword;
        private TextBox txtKeyword;

        public Search(string keyword)
        {
            InitializeComponent();
            txtKeyword.Text = keyword ?? "";
        }

        private void InitializeComponent()
        {
            this.lblKeyword = new System.Windows.Forms.Label();
            this.txtKeyword = new System.Windows.Forms.TextBox();
            this.SuspendLayout();
            // 
            // lblKeyword
            // 
            this.lblKeyword.AutoSize = true;
            this.lblKeyword.Font = new System.Drawing.Font("Microsoft YaHei UI", 12F);
            this.lblKeyword.Location = new System.Drawing.Point(50, 40);
            this.lblKeyword.Name = "lblKeyword";
            this.lblKeyword.Text = "请输入打印机型号：";
            // 
            // txtKeyword
            // 
            this.txtKeyword.Font = new System.Drawing.Font("Microsoft YaHei UI", 12F);
            this.txtKeyword.Location = new System.Drawing.Point(50, 80);
            this.txtKeyword.Name = "txtKeyword";
            this.txtKeyword.Size = new System.Drawing.Size(500, 30);
            // 
            // Search
            // 
            this.BackColor = System.Drawing.Color.White;
            this.ClientSize = new System.Drawing.Size(947, 600);
            this.Controls.Add(this.txtKeyword);
            this.Controls.Add(this.lblKeyword);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Name = "Search";
            this.Text = "手动搜索";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
