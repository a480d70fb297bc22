/*
 * Runs the modal dialog that collects the host, port and observer name before a new game
 * connection is made. Each text box is bound two-way to a user setting, so edits reach the
 * settings at once. Cancel reloads the settings to undo those edits. OK runs every Validating
 * handler, saves the settings and tears down any current viewing, connection, hosting and shared
 * game state. It then shows a ConnectingForm to make the new connection. If that connection fails,
 * the previous host and port are restored and the dialog stays open so the user can try again.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;

using Peldenor.Bots.GameEngine;
using Peldenor.Bots.Properties;
using Peldenor.Core.Diagnostics;

namespace Peldenor.Bots.Controls
{
    internal class ConnectForm : GameFormBase
    {
        private ConnectingForm _connectingForm;

        internal ConnectForm()
        {
            InitializeComponent();

            // Starts as Cancel, so any close that does not come through the OK button is handled
            // as a cancel by OnFormClosing.
            DialogResult = DialogResult.Cancel;
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            base.OnFormClosing(e);

            if (DialogResult != DialogResult.OK)
            {
                // The bindings use OnPropertyChanged, so typing has already changed
                // Settings.Default in memory. Reload throws those edits away.
                Settings.Default.Reload();

                return;
            }

            // ValidateChildren runs the Validating handlers below. If any of them fails, the close
            // is cancelled and the dialog stays open.
            if (!ValidateChildren())
            {
                e.Cancel = true;

                return;
            }

            // Settings are saved before the connection attempt, so they are kept even when that
            // attempt fails and the dialog stays open.
            Settings.Default.Save();
            Cursor = Cursors.WaitCursor;

            // The teardown order matters: viewing, then the server connection, then hosting, then
            // shared state. Whether we were hosting is read before hosting stops, so the host
            // still disposes the game state it shared.
            try
            {
                // Close local view screen connection.
                ((MainForm)Game.MainForm).StopViewing();

                // Close any existing connection to a game server.
                Game.Disconnect(false);

                // Close hosting connection, if any.
                bool hosting = Game.GameHost.Hosting;
                if (hosting)
                {
                    Game.GameHost.StopHosting();
                }

                // Close any local shared game state.
                if (Game.HasGameState)
                {
                    // If we're the host, do some cleanup of our own.
                    if (hosting)
                    {
                        Game.GameState.Dispose(Game.GameHost.HostKey);
                    }

                    Game.GameState = null;
                }

                string prevHostName = Game.Host;
                int prevPort = Game.Port;
                Game.Host = textBoxHost.Text;
                // Convert.ToInt32 depends on textBoxPort_Validating having already accepted the
                // text as an integer from 0 to 65535.
                Game.Port = Convert.ToInt32(textBoxPort.Text);

                _connectingForm = new ConnectingForm();

                // Blocks until ConnectingForm closes. OK means connected. Abort means an error
                // whose text is in Message. Any other result only keeps this dialog open.
                DialogResult dialogResult = _connectingForm.ShowDialog(this);

                // If we didn't connect, restore the previous connection settings.
                if (dialogResult != DialogResult.OK)
                {
                    Game.Host = prevHostName;
                    Game.Port = prevPort;

                    if (dialogResult == DialogResult.Abort)
                    {
                        SetError(textBoxHost, _connectingForm.Message);
                    }

                    // Cancelling the close keeps this dialog open with the restored host and port,
                    // ready for another attempt.
                    e.Cancel = true;
                }
            }
            catch (Exception ex)
            {
                Tracer.WriteError(ex.ToString());
                // Any exception during teardown or connecting is logged and keeps the dialog open.
                // The finally block still resets the cursor.
                e.Cancel = true;
            }
            finally
            {
                Cursor = Cursors.Default;
            }
        }

        //
        // Field Validation
        //

        private void textBoxHost_Validating(object sender, CancelEventArgs e)
        {
            // The trimmed text is written back, so the bound setting never keeps surrounding
            // spaces. For example, "  myhost " becomes "myhost".
            string host = textBoxHost.Text = textBoxHost.Text.Trim();

            switch (host)
            {
                case "":
                    SetError((Control)sender, "This is required.");
                    e.Cancel = true;

                    return;
                default:
                    return;
            }
        }

        private void textBoxPort_Validating(object sender, CancelEventArgs e)
        {
            string port = textBoxPort.Text = textBoxPort.Text.Trim();

            switch (port)
            {
                case "":
                    SetError((Control)sender, "This is required.");
                    e.Cancel = true;

                    return;
                default:
                    int portNum;

                    // For example, "70000" parses but is above 65535, "-1" is below 0 and "8a"
                    // does not parse, so all three are rejected. MaxLength 5 keeps the text to
                    // five characters.
                    if (!int.TryParse(port, out portNum) || portNum < 0 || portNum > 65535)
                    {
                        SetError((Control)sender, "Invalid port.");
                        e.Cancel = true;
                    }

                    return;
            }
        }

        private void buttonUseDefaultPort_Click(object sender, EventArgs e)
        {
            // Setting Text also updates the bound ClientPort setting through the data binding.
            textBoxPort.Text = Settings.Default.DefaultClientPort;
        }

        private void textBoxObserverName_Validating(object sender, CancelEventArgs e)
        {
            string observerName = textBoxObserverName.Text = textBoxObserverName.Text.Trim();

            string message;
            // The rules and the error message both come from MainForm.IsValidObserverName.
            if (!MainForm.IsValidObserverName(observerName, out message))
            {
                SetError((Control)sender, message);
                e.Cancel = true;
            }
        }

        //
        // Dispose Pattern
        //

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        //
        // Designer Generated Code
        //

        private IContainer components;
        private Label label1;
        private Button btnOK;
        private TextBox textBoxPort;
        private TextBox textBoxHost;
        private Label label2;
        private Button btnCancel;
        private Label label3;
        private TextBox textBoxObserverName;
        private GroupBox groupBox1;
        private Button buttonUseDefaultPort;

        /// <summary>
        /// Each text box is bound to a Settings property and has its own Validating handler. btnOK
        /// returns DialogResult.OK and is the AcceptButton, while btnCancel is the CancelButton.
        /// ControlBox is false, so the dialog has no title-bar close box.
        /// </summary>
        private void InitializeComponent()
        {
            this.label1 = new System.Windows.Forms.Label();
            this.btnOK = new System.Windows.Forms.Button();
            this.label2 = new System.Windows.Forms.Label();
            this.btnCancel = new System.Windows.Forms.Button();
            this.label3 = new System.Windows.Forms.Label();
            this.textBoxHost = new System.Windows.Forms.TextBox();
            this.textBoxPort = new System.Windows.Forms.TextBox();
            this.textBoxObserverName = new System.Windows.Forms.TextBox();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.buttonUseDefaultPort = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(68, 47);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(29, 13);
            this.label1.TabIndex = 0;
            this.label1.Text = "Port:";
            // 
            // btnOK
            // 
            this.btnOK.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnOK.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.btnOK.Location = new System.Drawing.Point(119, 126);
            this.btnOK.Name = "btnOK";
            this.btnOK.Size = new System.Drawing.Size(75, 23);
            this.btnOK.TabIndex = 4;
            this.btnOK.Text = "Connect";
            this.btnOK.UseVisualStyleBackColor = true;
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(11, 21);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(86, 13);
            this.label2.TabIndex = 2;
            this.label2.Text = "Host name or IP:";
            // 
            // btnCancel
            // 
            this.btnCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.Location = new System.Drawing.Point(200, 126);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(75, 23);
            this.btnCancel.TabIndex = 5;
            this.btnCancel.Text = "Cancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(11, 92);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(97, 13);
            this.label3.TabIndex = 5;
            this.label3.Text = "Your name or alias:";
            // 
            // textBoxHost
            // 
            this.textBoxHost.DataBindings.Add(new System.Windows.Forms.Binding("Text", global::Peldenor.Bots.Properties.Settings.Default, "Host", true, System.Windows.Forms.DataSourceUpdateMode.OnPropertyChanged));
            this.textBoxHost.Location = new System.Drawing.Point(103, 18);
            this.textBoxHost.MaxLength = 256;
            this.textBoxHost.Name = "textBoxHost";
            this.textBoxHost.Size = new System.Drawing.Size(172, 20);
            this.textBoxHost.TabIndex = 0;
            this.textBoxHost.Text = global::Peldenor.Bots.Properties.Settings.Default.Host;
            this.textBoxHost.Validating += new System.ComponentModel.CancelEventHandler(this.textBoxHost_Validating);
            // 
            // textBoxPort
            // 
            this.textBoxPort.DataBindings.Add(new System.Windows.Forms.Binding("Text", global::Peldenor.Bots.Properties.Settings.Default, "ClientPort", true, System.Windows.Forms.DataSourceUpdateMode.OnPropertyChanged));
            this.textBoxPort.Location = new System.Drawing.Point(103, 44);
            this.textBoxPort.MaxLength = 5;
            this.textBoxPort.Name = "textBoxPort";
            this.textBoxPort.Size = new System.Drawing.Size(54, 20);
            this.textBoxPort.TabIndex = 1;
            this.textBoxPort.Text = global::Peldenor.Bots.Properties.Settings.Default.ClientPort;
            this.textBoxPort.Validating += new System.ComponentModel.CancelEventHandler(this.textBoxPort_Validating);
            // 
            // textBoxObserverName
            // 
            this.textBoxObserverName.DataBindings.Add(new System.Windows.Forms.Binding("Text", global::Peldenor.Bots.Properties.Settings.Default, "ObserverName", true, System.Windows.Forms.DataSourceUpdateMode.OnPropertyChanged));
            this.textBoxObserverName.Location = new System.Drawing.Point(114, 89);
            this.textBoxObserverName.MaxLength = 20;
            this.textBoxObserverName.Name = "textBoxObserverName";
            this.textBoxObserverName.Size = new System.Drawing.Size(161, 20);
            this.textBoxObserverName.TabIndex = 3;
            this.textBoxObserverName.Text = global::Peldenor.Bots.Properties.Settings.Default.ObserverName;
            this.textBoxObserverName.Validating += new System.ComponentModel.CancelEventHandler(this.textBoxObserverName_Validating);
            // 
            // groupBox1
            // 
            this.groupBox1.Location = new System.Drawing.Point(14, 76);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(263, 2);
            this.groupBox1.TabIndex = 6;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "groupBox1";
            // 
            // buttonUseDefaultPort
            // 
            this.buttonUseDefaultPort.Location = new System.Drawing.Point(163, 44);
            this.buttonUseDefaultPort.Name = "buttonUseDefaultPort";
            this.buttonUseDefaultPort.Size = new System.Drawing.Size(77, 21);
            this.buttonUseDefaultPort.TabIndex = 2;
            this.buttonUseDefaultPort.Text = "Use Default";
            this.buttonUseDefaultPort.UseVisualStyleBackColor = true;
            this.buttonUseDefaultPort.Click += new System.EventHandler(this.buttonUseDefaultPort_Click);
            // 
            // ConnectForm
            // 
            this.AcceptButton = this.btnOK;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new System.Drawing.Size(286, 160);
            this.ControlBox = false;
            this.Controls.Add(this.buttonUseDefaultPort);
            this.Controls.Add(this.groupBox1);
            this.Controls.Add(this.textBoxObserverName);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.textBoxHost);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.textBoxPort);
            this.Controls.Add(this.btnOK);
            this.Controls.Add(this.label1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Name = "ConnectForm";
            this.Padding = new System.Windows.Forms.Padding(8, 12, 8, 8);
            this.Text = "Connect";
            this.ResumeLayout(false);
            this.PerformLayout();

        }
    }
}
