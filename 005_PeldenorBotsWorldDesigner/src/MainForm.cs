using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Xml.Serialization;

using Peldenor.Bots.AI;
using Peldenor.Bots.GameEngine;
using Peldenor.Bots.Controls;

namespace Peldenor.Bots.WorldDesigner
{
  /// <summary>
  /// The main window of the world designer: the object palette, the view of the world and the
  /// menu that makes, opens and saves .world files.
  /// </summary>
  public class MainForm : Form, IMainForm
  {
    private readonly string _caption;
    private readonly XmlSerializer _serializer = new XmlSerializer(typeof(CustomWorldLayout));
    private readonly ObjEditControl _objEditControl = new ObjEditControl();
    private Game _game;
    private string _fileName;
    private bool _hasChanges;

    /// <summary>
    /// Creates the main form with a new world.
    /// </summary>
    public MainForm()
    {
      // Set first, because the view screen reads the main form while it is laid out.
      Game.MainForm = this;
      InitializeComponent();
      _caption = Text;

      foreach (string name in ResourceLoader.GetWorldObjectNames())
      {
        listViewObjects.Items.Add(name);
      }

      NewWorld();
    }

    #region IMainForm Members

    public ViewScreen MainViewScreen
    {
      get { return viewScreen; }
    }

    public Game Game
    {
      get { return _game; }
    }

    #endregion

    /// <summary>
    /// Gets the world being designed.
    /// </summary>
    public World World
    {
      get { return viewScreen.World; }
    }

    /// <summary>
    /// Gets the popup that edits the selected objects.
    /// </summary>
    public ObjEditControl ObjEditControl
    {
      get { return _objEditControl; }
    }

    /// <summary>
    /// Gets or sets whether the world has changes that are not saved; an asterisk in the caption
    /// shows it.
    /// </summary>
    public bool HasChanges
    {
      get { return _hasChanges; }
      set
      {
        _hasChanges = value;
        Text = string.Format("{0} - {1}{2}", _caption,
          _fileName == null ? "Untitled" : Path.GetFileNameWithoutExtension(_fileName), _hasChanges ? "*" : "");
      }
    }

    /// <summary>
    /// Redraws the view of the world.
    /// </summary>
    public void RefreshViewScreens()
    {
      viewScreen.Refresh();
    }

    /// <summary>
    /// Puts the objects of the group into the world.
    /// </summary>
    public void AddObjects(SelectedObjectGroup group)
    {
      foreach (ObjectBase obj in group.Objects)
      {
        World.Objects[obj.ObjectID] = obj;
      }
      HasChanges = true;
    }

    /// <summary>
    /// Takes the objects of the group out of the world; the group itself stays as it is.
    /// </summary>
    public void RemoveObjects(SelectedObjectGroup group)
    {
      foreach (ObjectBase obj in group.Objects)
      {
        World.Objects.Remove(obj.ObjectID);
      }
      HasChanges = true;
    }

    /// <summary>
    /// Makes an object of the palette with the given mesh, ready to be added to the world.
    /// </summary>
    public ObjectBase CreateObject(string meshName, Vector position)
    {
      // The engine's obstacle types are internal, so the type is found by name; the mesh name
      // picks a tree or a wall, and any other mesh becomes a rock.
      string typeName = meshName.StartsWith("Tree") ? "TreeMedium" : meshName.StartsWith("Wall") ? "Wall" : "Rock";
      Type type = typeof(Ground).Assembly.GetType("Peldenor.Bots.GameEngine." + typeName);
      ObjectBase obj = (ObjectBase)Activator.CreateInstance(type, meshName, null, position, 0f);
      obj.Init(_game);
      return obj;
    }

    /// <summary>
    /// Starts a new world with the ground and the outer walls.
    /// </summary>
    public void NewWorld()
    {
      LoadWorld(new CustomWorldLayout(true), null);
    }

    /// <summary>
    /// Opens a .world file, read as game setup reads it.
    /// </summary>
    public void OpenWorld(string fileName)
    {
      using (StreamReader reader = new StreamReader(fileName))
      {
        LoadWorld((CustomWorldLayout)_serializer.Deserialize(reader), fileName);
      }
    }

    /// <summary>
    /// Saves the world to a .world file.
    /// </summary>
    public void SaveWorld(string fileName)
    {
      CustomWorldLayout layout = new CustomWorldLayout(new List<ObjectBase>(World.Objects.Values));
      using (StreamWriter writer = new StreamWriter(fileName))
      {
        _serializer.Serialize(writer, layout);
      }
      _fileName = fileName;
      HasChanges = false;
    }

    /// <summary>
    /// Shows the layout in a world of a new game; a world is measured only when it is first
    /// shown, so each layout gets its own.
    /// </summary>
    private void LoadWorld(CustomWorldLayout layout, string fileName)
    {
      ClearSelection();
      Game oldGame = _game;
      _game = new Game();
      viewScreen.Game = _game;
      viewScreen.Camera = new Camera(_game, viewScreen, new Vector(0, 40, -60), 0, -35);
      viewScreen.World = new World(_game, layout);
      if (oldGame != null)
      {
        oldGame.Dispose();
      }
      _fileName = fileName;
      HasChanges = false;
    }

    /// <summary>
    /// Deselects the selected objects, if any, and leaves nothing selected.
    /// </summary>
    public void ClearSelection()
    {
      if (SelectedObjectGroup.Current != null)
      {
        SelectedObjectGroup.Current.Dispose();
        SelectedObjectGroup.Current = null;
      }
    }

    /// <summary>
    /// Asks to save unsaved changes; returns false if the user cancels.
    /// </summary>
    private bool ConfirmDiscard()
    {
      if (!HasChanges)
      {
        return true;
      }

      switch (MessageBox.Show(this, "Save the changes to the world?", _caption,
        MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question))
      {
        case DialogResult.Yes:
          return Save(false);
        case DialogResult.No:
          return true;
        default:
          return false;
      }
    }

    private bool Save(bool saveAs)
    {
      if (saveAs || _fileName == null)
      {
        if (saveFileDialog1.ShowDialog(this) != DialogResult.OK)
        {
          return false;
        }
        _fileName = saveFileDialog1.FileName;
      }
      SaveWorld(_fileName);
      return true;
    }

    protected override void OnLoad(EventArgs e)
    {
      base.OnLoad(e);
      viewScreen.On = true;
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
      base.OnFormClosing(e);
      e.Cancel = !ConfirmDiscard();
    }

    //
    // Control Events
    //

    private void newToolStripMenuItem_Click(object sender, EventArgs e)
    {
      if (ConfirmDiscard())
      {
        NewWorld();
      }
    }

    private void openToolStripMenuItem_Click(object sender, EventArgs e)
    {
      if (ConfirmDiscard() && openFileDialog1.ShowDialog(this) == DialogResult.OK)
      {
        try
        {
          OpenWorld(openFileDialog1.FileName);
        }
        catch (Exception ex)
        {
          MessageBox.Show(this, "The world could not be opened:\n\n" + ex.Message, _caption,
            MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
      }
    }

    private void saveToolStripMenuItem_Click(object sender, EventArgs e)
    {
      Save(false);
    }

    private void saveAsToolStripMenuItem_Click(object sender, EventArgs e)
    {
      Save(true);
    }

    private void exitToolStripMenuItem_Click(object sender, EventArgs e)
    {
      Close();
    }

    private void removeToolStripMenuItem_Click(object sender, EventArgs e)
    {
      if (SelectedObjectGroup.Current != null)
      {
        RemoveObjects(SelectedObjectGroup.Current);
        ClearSelection();
        RefreshViewScreens();
      }
    }

    private void listViewObjects_ItemDrag(object sender, ItemDragEventArgs e)
    {
      // The new object becomes the selection, and the view screen's drag handlers put it into the
      // world where it is dropped.
      ObjectBase obj = CreateObject(((ListViewItem)e.Item).Text, Vector.Origin);
      ClearSelection();
      SelectedObjectGroup.Current = new SelectedObjectGroup(obj);
      SelectedObjectGroup.Current.DragPoint = obj.State.Position;
      listViewObjects.DoDragDrop(SelectedObjectGroup.Current, DragDropEffects.Move);

      if (!World.Objects.ContainsKey(obj.ObjectID))
      {
        ClearSelection();
      }
    }

    private void listViewObjects_ItemActivate(object sender, EventArgs e)
    {
      // A double click puts the object on the ground in the middle of the view, or at the
      // origin if the view does not show the ground there.
      Vector position = viewScreen.ClientToWorldAtGround(
        new Point(viewScreen.ClientSize.Width / 2, viewScreen.ClientSize.Height / 2));
      ObjectBase obj = CreateObject(listViewObjects.SelectedItems[0].Text,
        position == Vector.Empty ? Vector.Origin : position);
      ClearSelection();
      SelectedObjectGroup.Current = new SelectedObjectGroup(obj);
      AddObjects(SelectedObjectGroup.Current);
      RefreshViewScreens();
    }

    //
    // Designer Generated Code
    //

    private MenuStrip menuStrip1;
    private ToolStripMenuItem fileToolStripMenuItem;
    private ToolStripMenuItem newToolStripMenuItem;
    private ToolStripMenuItem openToolStripMenuItem;
    private ToolStripMenuItem saveToolStripMenuItem;
    private ToolStripMenuItem saveAsToolStripMenuItem;
    private ToolStripMenuItem exitToolStripMenuItem;
    private ToolStripMenuItem editToolStripMenuItem;
    private ToolStripMenuItem removeToolStripMenuItem;
    private ListView listViewObjects;
    private WorldDesignerViewScreen viewScreen;
    private OpenFileDialog openFileDialog1;
    private SaveFileDialog saveFileDialog1;

    private void InitializeComponent()
    {
      this.menuStrip1 = new System.Windows.Forms.MenuStrip();
      this.fileToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
      this.newToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
      this.openToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
      this.saveToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
      this.saveAsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
      this.exitToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
      this.editToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
      this.removeToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
      this.listViewObjects = new System.Windows.Forms.ListView();
      this.viewScreen = new Peldenor.Bots.WorldDesigner.WorldDesignerViewScreen();
      this.openFileDialog1 = new System.Windows.Forms.OpenFileDialog();
      this.saveFileDialog1 = new System.Windows.Forms.SaveFileDialog();
      this.menuStrip1.SuspendLayout();
      this.SuspendLayout();
      // 
      // menuStrip1
      // 
      this.menuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
        this.fileToolStripMenuItem,
        this.editToolStripMenuItem});
      this.menuStrip1.Name = "menuStrip1";
      this.menuStrip1.TabIndex = 0;
      // 
      // fileToolStripMenuItem
      // 
      this.fileToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
        this.newToolStripMenuItem,
        this.openToolStripMenuItem,
        this.saveToolStripMenuItem,
        this.saveAsToolStripMenuItem,
        this.exitToolStripMenuItem});
      this.fileToolStripMenuItem.Name = "fileToolStripMenuItem";
      this.fileToolStripMenuItem.Text = "&File";
      // 
      // newToolStripMenuItem
      // 
      this.newToolStripMenuItem.Name = "newToolStripMenuItem";
      this.newToolStripMenuItem.ShortcutKeys = System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.N;
      this.newToolStripMenuItem.Text = "&New";
      this.newToolStripMenuItem.Click += new System.EventHandler(this.newToolStripMenuItem_Click);
      // 
      // openToolStripMenuItem
      // 
      this.openToolStripMenuItem.Name = "openToolStripMenuItem";
      this.openToolStripMenuItem.ShortcutKeys = System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.O;
      this.openToolStripMenuItem.Text = "&Open...";
      this.openToolStripMenuItem.Click += new System.EventHandler(this.openToolStripMenuItem_Click);
      // 
      // saveToolStripMenuItem
      // 
      this.saveToolStripMenuItem.Name = "saveToolStripMenuItem";
      this.saveToolStripMenuItem.ShortcutKeys = System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.S;
      this.saveToolStripMenuItem.Text = "&Save";
      this.saveToolStripMenuItem.Click += new System.EventHandler(this.saveToolStripMenuItem_Click);
      // 
      // saveAsToolStripMenuItem
      // 
      this.saveAsToolStripMenuItem.Name = "saveAsToolStripMenuItem";
      this.saveAsToolStripMenuItem.Text = "Save &As...";
      this.saveAsToolStripMenuItem.Click += new System.EventHandler(this.saveAsToolStripMenuItem_Click);
      // 
      // exitToolStripMenuItem
      // 
      this.exitToolStripMenuItem.Name = "exitToolStripMenuItem";
      this.exitToolStripMenuItem.Text = "E&xit";
      this.exitToolStripMenuItem.Click += new System.EventHandler(this.exitToolStripMenuItem_Click);
      // 
      // editToolStripMenuItem
      // 
      this.editToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
        this.removeToolStripMenuItem});
      this.editToolStripMenuItem.Name = "editToolStripMenuItem";
      this.editToolStripMenuItem.Text = "&Edit";
      // 
      // removeToolStripMenuItem
      // 
      this.removeToolStripMenuItem.Name = "removeToolStripMenuItem";
      this.removeToolStripMenuItem.ShortcutKeys = System.Windows.Forms.Keys.Delete;
      this.removeToolStripMenuItem.Text = "&Remove";
      this.removeToolStripMenuItem.Click += new System.EventHandler(this.removeToolStripMenuItem_Click);
      // 
      // listViewObjects
      // 
      this.listViewObjects.Dock = System.Windows.Forms.DockStyle.Left;
      this.listViewObjects.MultiSelect = false;
      this.listViewObjects.Name = "listViewObjects";
      this.listViewObjects.Size = new System.Drawing.Size(160, 576);
      this.listViewObjects.TabIndex = 1;
      this.listViewObjects.View = System.Windows.Forms.View.List;
      this.listViewObjects.ItemActivate += new System.EventHandler(this.listViewObjects_ItemActivate);
      this.listViewObjects.ItemDrag += new System.Windows.Forms.ItemDragEventHandler(this.listViewObjects_ItemDrag);
      // 
      // viewScreen
      // 
      this.viewScreen.Dock = System.Windows.Forms.DockStyle.Fill;
      this.viewScreen.Name = "viewScreen";
      this.viewScreen.TabIndex = 2;
      // 
      // openFileDialog1
      // 
      this.openFileDialog1.DefaultExt = "world";
      this.openFileDialog1.Filter = "World files (*.world)|*.world";
      this.openFileDialog1.InitialDirectory = Peldenor.Bots.GameEngine.Game.UserWorldsDir;
      this.openFileDialog1.Title = "Open World";
      // 
      // saveFileDialog1
      // 
      this.saveFileDialog1.DefaultExt = "world";
      this.saveFileDialog1.Filter = "World files (*.world)|*.world";
      this.saveFileDialog1.InitialDirectory = Peldenor.Bots.GameEngine.Game.UserWorldsDir;
      this.saveFileDialog1.Title = "Save World";
      // 
      // MainForm
      // 
      this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
      this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
      this.ClientSize = new System.Drawing.Size(800, 600);
      this.Controls.Add(this.viewScreen);
      this.Controls.Add(this.listViewObjects);
      this.Controls.Add(this.menuStrip1);
      this.MainMenuStrip = this.menuStrip1;
      this.Name = "MainForm";
      this.Text = "Bots World Designer";
      this.menuStrip1.ResumeLayout(false);
      this.menuStrip1.PerformLayout();
      this.ResumeLayout(false);
      this.PerformLayout();
    }
  }
}
