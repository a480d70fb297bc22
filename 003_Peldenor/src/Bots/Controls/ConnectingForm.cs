/*
 * Runs the connection attempt on a background engine thread started when the form shows, so the
 * dialog stays responsive; the thread reports its outcome back to the UI thread, and Cancel only
 * raises a flag the attempt watches.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using Peldenor.Bots.GameEngine;
using Peldenor.Bots.Properties;
using Peldenor.Core.Diagnostics;

namespace Peldenor.Bots.Controls
{
    /// <summary>
    /// Connects to Game.Host and Game.Port as an observer while it shows. It closes with OK once
    /// connected, with Abort and a Message when the attempt fails, and with Cancel when the user
    /// gives up.
    /// </summary>
    internal class ConnectingForm : GameFormBase
    {
        private string _message = string.Empty;

        private Label labelMessage;
        private Button btnCancel;

        internal ConnectingForm()
        {
            InitializeComponent();
        }

        internal string Message
        {
            get { return _message; }
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);

            // Read here on the UI thread before the worker starts; the delegate uses these copies.
            Game game = Game;
            string observerName = Settings.Default.ObserverName;
            Thread connectThread = Game.CreateEngineThread("Connect", delegate()
            {
                DialogResult result;
                try
                {
                    game.Connect(observerName);
                    // A canceled attempt can return without throwing, so the flag picks Cancel
                    // over OK.
                    result = Game.ConnectCanceled ? DialogResult.Cancel : DialogResult.OK;
                }
                catch (Exception ex)
                {
                    Tracer.WriteWarning("Connecting failed: {0}", ex.Message);
                    // Set before the form closes, so a caller that sees Abort can read Message.
                    _message = ex.Message;
                    result = DialogResult.Abort;
                }
                // BeginInvoke hands the result to the UI thread, where setting DialogResult closes
                // the dialog.
                BeginInvoke(new MethodInvoker(delegate() { DialogResult = result; }));
            });
            connectThread.IsBackground = true;
            connectThread.Start();
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            // Game.Connect polls this flag and returns without connecting.
            Game.ConnectCanceled = true;
            // The form stays open until the worker reports Cancel; disabling stops repeat clicks.
            btnCancel.Enabled = false;
        }

        private void InitializeComponent()
        {
            this.labelMessage = new System.Windows.Forms.Label();
            this.btnCancel = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // labelMessage
            // 
            this.labelMessage.Location = new System.Drawing.Point(11, 12);
            this.labelMessage.Name = "labelMessage";
            this.labelMessage.Size = new System.Drawing.Size(264, 40);
            this.labelMessage.TabIndex = 0;
            this.labelMessage.Text = string.Format("Connecting to {0}:{1}...", Game.Host, Game.Port);
            // 
            // btnCancel
            // 
            this.btnCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnCancel.Location = new System.Drawing.Point(200, 60);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(75, 23);
            this.btnCancel.TabIndex = 1;
            this.btnCancel.Text = "Cancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
            // 
            // ConnectingForm
            // 
            this.ClientSize = new System.Drawing.Size(286, 94);
            this.ControlBox = false;
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.labelMessage);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Name = "ConnectingForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Connecting";
            this.ResumeLayout(false);
        }
    }
}
