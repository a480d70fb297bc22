using System;
using System.Reflection;
using System.Windows.Forms;
using Peldenor.Bots.GameEngine;

namespace Peldenor.Bots.Controls
{
    /// <summary>
    /// Shows the product name, version, company and copyright of the engine.
    /// </summary>
    internal class AboutBox : Form
    {
        private Label labelInfo;
        private Button btnOK;

        internal AboutBox()
        {
            InitializeComponent();

            Assembly asm = typeof(Game).Assembly;
            object[] copyright = asm.GetCustomAttributes(typeof(AssemblyCopyrightAttribute), false);
            Text = string.Format("About {0}", Game.ProductName);
            labelInfo.Text = string.Format("{0}\r\nVersion {1}\r\n{2}\r\n{3}",
                Game.ProductName, asm.GetName().Version,
                Game.CompanyName,
                copyright.Length > 0 ? ((AssemblyCopyrightAttribute)copyright[0]).Copyright : string.Empty);
        }

        private void InitializeComponent()
        {
            this.labelInfo = new System.Windows.Forms.Label();
            this.btnOK = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // labelInfo
            // 
            this.labelInfo.Location = new System.Drawing.Point(11, 12);
            this.labelInfo.Name = "labelInfo";
            this.labelInfo.Size = new System.Drawing.Size(300, 70);
            this.labelInfo.TabIndex = 0;
            // 
            // btnOK
            // 
            this.btnOK.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.btnOK.Location = new System.Drawing.Point(236, 90);
            this.btnOK.Name = "btnOK";
            this.btnOK.Size = new System.Drawing.Size(75, 23);
            this.btnOK.TabIndex = 1;
            this.btnOK.Text = "OK";
            this.btnOK.UseVisualStyleBackColor = true;
            // 
            // AboutBox
            // 
            this.AcceptButton = this.btnOK;
            this.CancelButton = this.btnOK;
            this.ClientSize = new System.Drawing.Size(322, 124);
            this.Controls.Add(this.btnOK);
            this.Controls.Add(this.labelInfo);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "AboutBox";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.ResumeLayout(false);
        }
    }
}
