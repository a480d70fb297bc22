/*
 * Drives the licence key dialog through its own controls. Inside the Shown handler the test types
 * a key and clicks OK, then posts a callback that records the dialog's state and clicks Cancel.
 * ShowDialog runs a modal message loop, so all the assertions wait until it returns.
 */
using System;
using System.Text;
using System.Windows.Forms;
using Peldenor.Bots.Controls;
using Peldenor.Bots.GameEngine;
using Peldenor.Core.WinForms.Properties;
using Xunit;

namespace Peldenor.Bots.Tests.Viewer
{
    /// <summary>
    /// The licence key dialog the viewer shows before its main window.
    /// </summary>
    public class LicenseKeyDialogTests
    {
        [Fact]
        public void KeyWithForeignSignatureIsRefusedAndCancelGivesNoKey()
        {
            // A key of the right form for this product, signed by someone other than the maker.
            string data = Convert.ToBase64String(Encoding.UTF8.GetBytes("Product=" + Game.ProductName + ";User=Tester;IssueDate=1/1/2020"));
            // The key is the base64 product data, then ";sig=", then a base64 signature block of
            // 128 bytes.
            string key = data + ";sig=" + Convert.ToBase64String(new byte[128]);
            // These are filled in by the UI callbacks and only asserted after ShowDialog returns.
            string shownError = null;
            bool openAfterOK = false;

            using (var dialog = new ProductLicenseKeyDialog(new ProductLicenseManager(), false))
            {
                dialog.Shown += delegate
                {
                    Find<TextBox>(dialog, "textBoxKey").Text = key;
                    Find<Button>(dialog, "btnOK").PerformClick();
                    // BeginInvoke queues this callback behind the OK click. The dialog's reaction
                    // to OK is therefore complete when the test reads whether it stayed open and
                    // what error text it shows.
                    dialog.BeginInvoke(new MethodInvoker(delegate
                    {
                        openAfterOK = dialog.Visible;
                        shownError = Find<Label>(dialog, "labelError").Text;
                        Find<Button>(dialog, "btnCancel").PerformClick();
                    }));
                };

                Assert.Equal(DialogResult.Cancel, dialog.ShowDialog());
                Assert.True(openAfterOK);
                Assert.Equal(Resources.LicenseValidationInvalidKeyText, shownError);
                // A refused key, followed by Cancel, leaves the dialog with an empty key rather
                // than null.
                Assert.Equal(string.Empty, dialog.LicenseKey);
            }
        }

        /// <summary>
        /// Searches nested child controls as well and takes the first match. It throws if no
        /// control has that name.
        /// </summary>
        private static T Find<T>(Control parent, string name) where T : Control
        {
            return (T)parent.Controls.Find(name, true)[0];
        }
    }
}
