/*
 * Asks for a licence key and enforces OK in OnFormClosing: the trimmed text goes to the licence
 * manager's IsKeyValid, and only a passing key is stored. A failing key keeps the form open, shows
 * the reason in red and selects the text for retyping. The constructor picks the prompt by whether
 * the licence expired, and fills the title and link from the manager when one is given.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using Peldenor.Core.Security;
using Peldenor.Core.WinForms.Properties;

namespace Peldenor.Core.WinForms.Security
{
	/// <summary>
	/// Asks for a licence key. OK keeps the dialog open until the key passes the licence
	/// manager's own check; a wrong or expired key shows why it was refused and is not kept.
	/// Cancel leaves LicenseKey empty.
	/// </summary>
	internal class ProductLicenseKeyDialogBase : Form
	{
		readonly ProductLicenseManagerBase _licenseManager;
		/// <summary>
		/// Stays empty unless a key passes, so cancelling or closing the window yields an empty
		/// LicenseKey.
		/// </summary>
		string _licenseKey = string.Empty;

		PictureBox pictureBoxKeys;
		Label labelText;
		TextBox textBoxKey;
		Label labelError;
		LinkLabel linkLabelGetKey;
		Button btnOK;
		Button btnCancel;

		public ProductLicenseKeyDialogBase(ProductLicenseManagerBase licenseManager, bool licenseExpired)
		{
			_licenseManager = licenseManager;

			InitializeComponent();

			labelText.Text = licenseExpired ? Resources.LicenseExpiredText : Resources.LicenseEnterKeyText;
			pictureBoxKeys.Image = Resources.keys;
			// The designer passes no manager, so there is nothing to name or link to.
			if ( licenseManager != null )
			{
				Text = licenseManager.ProductName + " - License Key";
				linkLabelGetKey.Text = string.Format("Get a key at {0} (support: {1})", licenseManager.LicenseKeyUrl, licenseManager.SupportEmail);
			}
		}

		/// <summary>
		/// The key entered, once it has passed the check; empty otherwise.
		/// </summary>
		public string LicenseKey
		{
			get { return _licenseKey; }
		}

		protected override void OnFormClosing(FormClosingEventArgs e)
		{
			base.OnFormClosing(e);

			// Any result other than OK closes at once without a check.
			if ( DialogResult != DialogResult.OK )
			{
				return;
			}

			// Trimmed so spaces or line breaks around a pasted key in the multiline box do not
			// fail the check.
			string key = textBoxKey.Text.Trim();
			bool expired;
			if ( _licenseManager.IsKeyValid(key, out expired) )
			{
				_licenseKey = key;
			}
			else
			{
				labelError.Text = expired ? Resources.LicenseValidationKeyExpiredText : Resources.LicenseValidationInvalidKeyText;
				textBoxKey.Focus();
				textBoxKey.SelectAll();
				// Cancelling the close keeps the dialog up, so ShowDialog returns only once a key
				// passes or the user cancels.
				e.Cancel = true;
			}
		}

		void linkLabelGetKey_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
		{
			Process.Start(_licenseManager.LicenseKeyUrl.ToString());
		}

		void InitializeComponent()
		{
			this.pictureBoxKeys = new System.Windows.Forms.PictureBox();
			this.labelText = new System.Windows.Forms.Label();
			this.textBoxKey = new System.Windows.Forms.TextBox();
			this.labelError = new System.Windows.Forms.Label();
			this.linkLabelGetKey = new System.Windows.Forms.LinkLabel();
			this.btnOK = new System.Windows.Forms.Button();
			this.btnCancel = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// pictureBoxKeys
			// 
			this.pictureBoxKeys.Location = new System.Drawing.Point(12, 12);
			this.pictureBoxKeys.Name = "pictureBoxKeys";
			this.pictureBoxKeys.Size = new System.Drawing.Size(48, 48);
			this.pictureBoxKeys.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
			this.pictureBoxKeys.TabStop = false;
			// 
			// labelText
			// 
			this.labelText.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
						| System.Windows.Forms.AnchorStyles.Right)));
			this.labelText.Location = new System.Drawing.Point(72, 12);
			this.labelText.Name = "labelText";
			this.labelText.Size = new System.Drawing.Size(372, 60);
			this.labelText.TabIndex = 0;
			// 
			// textBoxKey
			// 
			this.textBoxKey.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
						| System.Windows.Forms.AnchorStyles.Left)
						| System.Windows.Forms.AnchorStyles.Right)));
			this.textBoxKey.Location = new System.Drawing.Point(12, 78);
			this.textBoxKey.Multiline = true;
			this.textBoxKey.Name = "textBoxKey";
			this.textBoxKey.Size = new System.Drawing.Size(432, 70);
			this.textBoxKey.TabIndex = 1;
			// 
			// labelError
			// 
			this.labelError.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)
						| System.Windows.Forms.AnchorStyles.Right)));
			this.labelError.ForeColor = System.Drawing.Color.Red;
			this.labelError.Location = new System.Drawing.Point(12, 154);
			this.labelError.Name = "labelError";
			this.labelError.Size = new System.Drawing.Size(432, 30);
			this.labelError.TabIndex = 2;
			// 
			// linkLabelGetKey
			// 
			this.linkLabelGetKey.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)
						| System.Windows.Forms.AnchorStyles.Right)));
			this.linkLabelGetKey.Location = new System.Drawing.Point(12, 186);
			this.linkLabelGetKey.Name = "linkLabelGetKey";
			this.linkLabelGetKey.Size = new System.Drawing.Size(432, 17);
			this.linkLabelGetKey.TabIndex = 3;
			this.linkLabelGetKey.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.linkLabelGetKey_LinkClicked);
			// 
			// btnOK
			// 
			this.btnOK.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.btnOK.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.btnOK.Location = new System.Drawing.Point(288, 208);
			this.btnOK.Name = "btnOK";
			this.btnOK.Size = new System.Drawing.Size(75, 23);
			this.btnOK.TabIndex = 4;
			this.btnOK.Text = "OK";
			this.btnOK.UseVisualStyleBackColor = true;
			// 
			// btnCancel
			// 
			this.btnCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.btnCancel.Location = new System.Drawing.Point(369, 208);
			this.btnCancel.Name = "btnCancel";
			this.btnCancel.Size = new System.Drawing.Size(75, 23);
			this.btnCancel.TabIndex = 5;
			this.btnCancel.Text = "Cancel";
			this.btnCancel.UseVisualStyleBackColor = true;
			// 
			// ProductLicenseKeyDialogBase
			// 
			this.AcceptButton = this.btnOK;
			this.CancelButton = this.btnCancel;
			this.ClientSize = new System.Drawing.Size(456, 242);
			this.Controls.Add(this.btnCancel);
			this.Controls.Add(this.btnOK);
			this.Controls.Add(this.linkLabelGetKey);
			this.Controls.Add(this.labelError);
			this.Controls.Add(this.textBoxKey);
			this.Controls.Add(this.labelText);
			this.Controls.Add(this.pictureBoxKeys);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "ProductLicenseKeyDialogBase";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "License Key";
			this.ResumeLayout(false);
			this.PerformLayout();
		}
	}
}
