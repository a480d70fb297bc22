/*
 * A modal popup edits the objects of SelectedObjectGroup.Current. Show fills the fields from the
 * first object, opens over the main form and acts on the button pressed. OnFormClosing holds OK
 * back until every field parses, so Show parses without checks. OK moves the group and sets one
 * heading on all of its objects; Remove takes the group out of the world.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

using Peldenor.Bots.AI;
using Peldenor.Bots.GameEngine;

namespace Peldenor.Bots.WorldDesigner
{
  /// <summary>
  /// A popup that edits the name, position and heading of the selected objects, or removes them.
  /// </summary>
  public class ObjEditControl : Form
  {
    private MainForm MainForm
    {
      get { return (MainForm)Peldenor.Bots.GameEngine.Game.MainForm; }
    }

    /// <summary>
    /// Creates the popup.
    /// </summary>
    public ObjEditControl()
    {
      InitializeComponent();
    }

    /// <summary>
    /// Shows the popup at a screen point for the current selection and applies what the user
    /// enters. The fields show the first selected object; the name is edited only when one object
    /// is selected, and a new position moves the whole group.
    /// </summary>
    public void Show(Point location)
    {
      SelectedObjectGroup group = SelectedObjectGroup.Current;
      // Needs a current group with at least one object.
      ObjectBase obj = group.Objects[0];
      textBoxName.Text = obj.Name;
      textBoxName.Enabled = group.Objects.Count == 1;
      textBoxX.Text = obj.State.Position.X.ToString(CultureInfo.CurrentCulture);
      textBoxZ.Text = obj.State.Position.Z.ToString(CultureInfo.CurrentCulture);
      textBoxHeading.Text = obj.State.Heading.ToString(CultureInfo.CurrentCulture);
      Location = location;

      // Cancel, Escape or closing the window changes nothing, though the views still refresh
      // below.
      switch (ShowDialog(MainForm))
      {
        case DialogResult.OK:
          // Anchoring the drag point at the first object makes MoveTo shift every object by the
          // new X/Z minus the old. An object at (2,5,3) with X 4 and Z 1 moves by (2,0,-2) and
          // keeps its height.
          group.DragPoint = obj.State.Position;
          group.MoveTo(new Vector(float.Parse(textBoxX.Text), obj.State.Position.Y, float.Parse(textBoxZ.Text)));
          float heading = float.Parse(textBoxHeading.Text);
          foreach (ObjectBase o in group.Objects)
          {
            o.State.Heading = heading;
          }
          // Renaming comes last, so the rebuilt object gets the position and heading just set.
          if (textBoxName.Enabled && textBoxName.Text != obj.Name)
          {
            Rename(group, obj, textBoxName.Text);
          }
          MainForm.HasChanges = true;
          break;
        case DialogResult.Abort:
          MainForm.RemoveObjects(group);
          MainForm.ClearSelection();
          break;
      }
      MainForm.RefreshViewScreens();
    }

    /// <summary>
    /// The engine sets an object's name only from its creation info, so the object is made again
    /// from the renamed info; it keeps the object ID, so it takes the place of the old one in the
    /// world.
    /// </summary>
    private void Rename(SelectedObjectGroup group, ObjectBase obj, string name)
    {
      obj.CreationInfo.Name = name;
      // The object's type needs a public constructor taking its creation info and state.
      ObjectBase renamed = (ObjectBase)Activator.CreateInstance(obj.GetType(), obj.CreationInfo, obj.State);
      renamed.Init(MainForm.Game);
      group.RemoveObject(obj);
      group.AddObject(renamed);
      MainForm.AddObjects(group);
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
      base.OnFormClosing(e);

      float value;
      // Only OK is checked, so Remove and Cancel close without parsing.
      if (DialogResult == DialogResult.OK
          && (!float.TryParse(textBoxX.Text, out value)
              || !float.TryParse(textBoxZ.Text, out value)
              || !float.TryParse(textBoxHeading.Text, out value)
              || textBoxName.Text.Trim().Length == 0))
      {
        // The popup stays open until every field holds a value.
        MessageBox.Show(this, "Enter a name and numbers for the position and the heading.", Text,
          MessageBoxButtons.OK, MessageBoxIcon.Warning);
        e.Cancel = true;
      }
    }

    //
    // Designer Generated Code
    //

    private Label labelName;
    private TextBox textBoxName;
    private Label labelX;
    private TextBox textBoxX;
    private Label labelZ;
    private TextBox textBoxZ;
    private Label labelHeading;
    private TextBox textBoxHeading;
    private Button btnOK;
    private Button btnRemove;
    private Button btnCancel;

    /// <summary>
    /// Each button's DialogResult ends ShowDialog with OK, Abort or Cancel. Enter presses OK and
    /// Escape presses Cancel. The manual start position lets Show place the popup.
    /// </summary>
    private void InitializeComponent()
    {
      this.labelName = new System.Windows.Forms.Label();
      this.textBoxName = new System.Windows.Forms.TextBox();
      this.labelX = new System.Windows.Forms.Label();
      this.textBoxX = new System.Windows.Forms.TextBox();
      this.labelZ = new System.Windows.Forms.Label();
      this.textBoxZ = new System.Windows.Forms.TextBox();
      this.labelHeading = new System.Windows.Forms.Label();
      this.textBoxHeading = new System.Windows.Forms.TextBox();
      this.btnOK = new System.Windows.Forms.Button();
      this.btnRemove = new System.Windows.Forms.Button();
      this.btnCancel = new System.Windows.Forms.Button();
      this.SuspendLayout();
      // 
      // labelName
      // 
      this.labelName.AutoSize = true;
      this.labelName.Location = new System.Drawing.Point(11, 15);
      this.labelName.Name = "labelName";
      this.labelName.Text = "Name:";
      // 
      // textBoxName
      // 
      this.textBoxName.Location = new System.Drawing.Point(70, 12);
      this.textBoxName.Name = "textBoxName";
      this.textBoxName.Size = new System.Drawing.Size(160, 20);
      this.textBoxName.TabIndex = 0;
      // 
      // labelX
      // 
      this.labelX.AutoSize = true;
      this.labelX.Location = new System.Drawing.Point(11, 41);
      this.labelX.Name = "labelX";
      this.labelX.Text = "X:";
      // 
      // textBoxX
      // 
      this.textBoxX.Location = new System.Drawing.Point(70, 38);
      this.textBoxX.Name = "textBoxX";
      this.textBoxX.Size = new System.Drawing.Size(60, 20);
      this.textBoxX.TabIndex = 1;
      // 
      // labelZ
      // 
      this.labelZ.AutoSize = true;
      this.labelZ.Location = new System.Drawing.Point(140, 41);
      this.labelZ.Name = "labelZ";
      this.labelZ.Text = "Z:";
      // 
      // textBoxZ
      // 
      this.textBoxZ.Location = new System.Drawing.Point(170, 38);
      this.textBoxZ.Name = "textBoxZ";
      this.textBoxZ.Size = new System.Drawing.Size(60, 20);
      this.textBoxZ.TabIndex = 2;
      // 
      // labelHeading
      // 
      this.labelHeading.AutoSize = true;
      this.labelHeading.Location = new System.Drawing.Point(11, 67);
      this.labelHeading.Name = "labelHeading";
      this.labelHeading.Text = "Heading:";
      // 
      // textBoxHeading
      // 
      this.textBoxHeading.Location = new System.Drawing.Point(70, 64);
      this.textBoxHeading.Name = "textBoxHeading";
      this.textBoxHeading.Size = new System.Drawing.Size(60, 20);
      this.textBoxHeading.TabIndex = 3;
      // 
      // btnOK
      // 
      this.btnOK.DialogResult = System.Windows.Forms.DialogResult.OK;
      this.btnOK.Location = new System.Drawing.Point(11, 96);
      this.btnOK.Name = "btnOK";
      this.btnOK.Size = new System.Drawing.Size(70, 23);
      this.btnOK.TabIndex = 4;
      this.btnOK.Text = "OK";
      this.btnOK.UseVisualStyleBackColor = true;
      // 
      // btnRemove
      // 
      this.btnRemove.DialogResult = System.Windows.Forms.DialogResult.Abort;
      this.btnRemove.Location = new System.Drawing.Point(85, 96);
      this.btnRemove.Name = "btnRemove";
      this.btnRemove.Size = new System.Drawing.Size(70, 23);
      this.btnRemove.TabIndex = 5;
      this.btnRemove.Text = "Remove";
      this.btnRemove.UseVisualStyleBackColor = true;
      // 
      // btnCancel
      // 
      this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
      this.btnCancel.Location = new System.Drawing.Point(160, 96);
      this.btnCancel.Name = "btnCancel";
      this.btnCancel.Size = new System.Drawing.Size(70, 23);
      this.btnCancel.TabIndex = 6;
      this.btnCancel.Text = "Cancel";
      this.btnCancel.UseVisualStyleBackColor = true;
      // 
      // ObjEditControl
      // 
      this.AcceptButton = this.btnOK;
      this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
      this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
      this.CancelButton = this.btnCancel;
      this.ClientSize = new System.Drawing.Size(242, 130);
      this.Controls.Add(this.labelName);
      this.Controls.Add(this.textBoxName);
      this.Controls.Add(this.labelX);
      this.Controls.Add(this.textBoxX);
      this.Controls.Add(this.labelZ);
      this.Controls.Add(this.textBoxZ);
      this.Controls.Add(this.labelHeading);
      this.Controls.Add(this.textBoxHeading);
      this.Controls.Add(this.btnOK);
      this.Controls.Add(this.btnRemove);
      this.Controls.Add(this.btnCancel);
      this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
      this.Name = "ObjEditControl";
      this.ShowInTaskbar = false;
      this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
      this.Text = "Edit Object";
      this.ResumeLayout(false);
      this.PerformLayout();
    }
  }
}
