/*
 * Shows the given types in a list box by full name, preselects the first one and returns the
 * choice as a TypeInfo when the dialog closes with OK, by the OK button, the Enter key or a double
 * click.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Peldenor.Bots.GameEngine;

namespace Peldenor.Bots.Controls
{
    /// <summary>
    /// A dialog that lists types by full name and returns the chosen one.
    /// </summary>
    internal abstract class TypeChooserBase : GameFormBase
    {
        private Label labelPrompt;
        private ListBox listBoxTypes;
        private Button btnOK;
        private Button btnCancel;

        protected TypeChooserBase(string caption, string prompt, List<Type> types)
        {
            InitializeComponent();

            Text = caption;
            labelPrompt.Text = prompt;
            listBoxTypes.DisplayMember = "FullName";
            foreach (Type type in types)
            {
                listBoxTypes.Items.Add(type);
            }
            if (listBoxTypes.Items.Count > 0)
            {
                listBoxTypes.SelectedIndex = 0;
            }
            // With no types, OK stays disabled and nothing is selected.
            btnOK.Enabled = listBoxTypes.Items.Count > 0;
        }

        internal TypeInfo SelectedTypeInfo
        {
            get { return new TypeInfo((Type)listBoxTypes.SelectedItem); }
        }

        private void listBoxTypes_DoubleClick(object sender, EventArgs e)
        {
            // Closes the dialog as OK only when an item is selected; with an empty list the dialog
            // stays open.
            if (listBoxTypes.SelectedItem != null)
            {
                DialogResult = DialogResult.OK;
            }
        }

        private void InitializeComponent()
        {
            this.labelPrompt = new System.Windows.Forms.Label();
            this.listBoxTypes = new System.Windows.Forms.ListBox();
            this.btnOK = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // labelPrompt
            // 
            this.labelPrompt.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.labelPrompt.Location = new System.Drawing.Point(11, 12);
            this.labelPrompt.Name = "labelPrompt";
            this.labelPrompt.Size = new System.Drawing.Size(370, 30);
            this.labelPrompt.TabIndex = 0;
            // 
            // listBoxTypes
            // 
            this.listBoxTypes.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.listBoxTypes.Location = new System.Drawing.Point(11, 45);
            this.listBoxTypes.Name = "listBoxTypes";
            this.listBoxTypes.Size = new System.Drawing.Size(370, 160);
            this.listBoxTypes.TabIndex = 1;
            this.listBoxTypes.DoubleClick += new System.EventHandler(this.listBoxTypes_DoubleClick);
            // 
            // btnOK
            // 
            this.btnOK.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnOK.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.btnOK.Location = new System.Drawing.Point(225, 215);
            this.btnOK.Name = "btnOK";
            this.btnOK.Size = new System.Drawing.Size(75, 23);
            this.btnOK.TabIndex = 2;
            this.btnOK.Text = "OK";
            this.btnOK.UseVisualStyleBackColor = true;
            // 
            // btnCancel
            // 
            this.btnCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.Location = new System.Drawing.Point(306, 215);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(75, 23);
            this.btnCancel.TabIndex = 3;
            this.btnCancel.Text = "Cancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            // 
            // TypeChooserBase
            // 
            this.AcceptButton = this.btnOK;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new System.Drawing.Size(392, 250);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.btnOK);
            this.Controls.Add(this.listBoxTypes);
            this.Controls.Add(this.labelPrompt);
            this.MinimizeBox = false;
            this.Name = "TypeChooserBase";
            this.Padding = new System.Windows.Forms.Padding(8, 12, 8, 8);
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.ResumeLayout(false);
        }
    }
}
