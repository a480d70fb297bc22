/*
 * License manager for this product. It reads and stores the license key in a per-user registry
 * value named after the product, and it builds the license-key URL from a resource format. When
 * the base class requests a key, it asks the user for one through the license dialog.
 */
using System;
using System.Reflection;
using System.Web;
using System.Windows.Forms;
using Microsoft.Win32;
using Peldenor.Bots.Controls;
using Peldenor.Bots.Properties;
using Peldenor.Core.Security;

namespace Peldenor.Bots.GameEngine
{
    sealed class ProductLicenseManager : ProductLicenseManagerBase
    {
        #region Private Constants

        private const string _regKeyPath = @"Software\Peldenor Technical Systems\Licenses";

        #endregion

        #region Private Fields

        private Uri _licenseKeyUrl;

        #endregion

        #region Overriden Properties

        public override string ProductName
        {
            get { return Game.ProductName; }
        }

        public override Assembly ProductMainAssembly
        {
            get { return Assembly.GetExecutingAssembly(); }
        }

        public override Uri LicenseKeyUrl
        {
            get
            {
                // Built once and cached; the product segment is URL-encoded into the resource
                // format, and with a debugger attached the host is swapped for a local one.
                if (_licenseKeyUrl == null)
                {
                    string url = String.Format(Resources.LicenseKeyUrlFormat, HttpUtility.UrlEncode("Bots"));
                    if (System.Diagnostics.Debugger.IsAttached)
                        url = url.Replace("licenses.example", "localhost:8077/Peldenor");
                    _licenseKeyUrl = new Uri(url);
                }
                return _licenseKeyUrl;
            }
        }

        public override string SupportEmail
        {
            get { return Resources.LicenseSupportEmail; }
        }

        protected override string Key
        {
            // Returns an empty string when the registry key or the value is missing; the key
            // handle is closed in every path.
            get
            {
                RegistryKey key = null;
                try
                {
                    key = Registry.CurrentUser.OpenSubKey(_regKeyPath);
                    if (key != null)
                        return (key.GetValue(ProductName) ?? String.Empty).ToString();
                }
                finally
                {
                    if (key != null) key.Close();
                }
                return String.Empty;
            }
            set
            {
                RegistryKey key = null;
                try
                {
                    // CreateSubKey opens the key or creates it if absent; a null result is turned
                    // into an exception instead of dropping the key without notice.
                    key = Registry.CurrentUser.CreateSubKey(_regKeyPath);
                    if (key != null)
                        key.SetValue(ProductName, (value ?? String.Empty).ToString());
                    else
                        throw new ApplicationException("Failed to create registry subkey for license.");
                }
                finally
                {
                    if (key != null) key.Close();
                }
            }
        }

        #endregion

        public ProductLicenseManager()
        {
        }

        protected override string GetKeyFromUser(bool expired)
        {
            ProductLicenseKeyDialog form = new ProductLicenseKeyDialog(this, expired);
            // The entered key is saved to the registry and returned only on OK; a cancelled dialog
            // yields null.
            if (form.ShowDialog() == DialogResult.OK)
            {
                Key = form.LicenseKey;
                return form.LicenseKey;
            }
            else
                return null;
        }
    }
}
