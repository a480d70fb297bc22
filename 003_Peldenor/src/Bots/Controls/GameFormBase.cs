using System;
using System.Windows.Forms;
using Peldenor.Bots.GameEngine;

namespace Peldenor.Bots.Controls
{
    /// <summary>
    /// Base of the viewer's dialogs: gives them the main form's game and shows field errors.
    /// </summary>
    internal class GameFormBase : Form
    {
        private readonly ErrorProvider _errorProvider = new ErrorProvider();

        internal GameFormBase()
        {
            _errorProvider.ContainerControl = this;
        }

        internal Game Game
        {
            get { return Game.MainForm.Game; }
        }

        /// <summary>
        /// Shows the message beside the control until the control next validates.
        /// </summary>
        protected void SetError(Control control, string message)
        {
            control.Validated -= HandleControlValidated;
            control.Validated += HandleControlValidated;
            _errorProvider.SetError(control, message);
        }

        private void HandleControlValidated(object sender, EventArgs e)
        {
            _errorProvider.SetError((Control)sender, string.Empty);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _errorProvider.Dispose();
            }

            base.Dispose(disposing);
        }
    }
}
