/*
 * A license-key dialog form with no behaviour of its own beyond the shared base dialog: it passes
 * the license manager and the expired flag to the base, sets its size and icon from resources, and
 * disposes its component container.
 */
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Peldenor.Core.Security;
using Peldenor.Core.WinForms.Security;
using Peldenor.Bots.Properties;

namespace Peldenor.Bots.Controls
{
    internal class ProductLicenseKeyDialog : ProductLicenseKeyDialogBase
    {
        private IContainer components;

        #region Constructor

        /// <summary>
        /// Lets the form be created without arguments by chaining a null manager and a not-expired
        /// flag to the public constructor.
        /// </summary>
        protected ProductLicenseKeyDialog()
            : this(null, false)
        {
        }

        public ProductLicenseKeyDialog(ProductLicenseManagerBase licenseManager, bool licenseExpired)
            : base(licenseManager, licenseExpired)
        {
            InitializeComponent();
        }

        #endregion

        #region Overriden Dispose

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #endregion

        #region Windows Form Designer Code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ProductLicenseKeyDialog));
            this.SuspendLayout();
            // 
            // ProductLicenseKeyDialog
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(456, 242);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "LicenseKeyDialog";
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

    }
}
