/*
 * Lets the user build a game setup before play: a world chosen from built-in resource worlds or
 * user .world files, and bots grouped into teams in a two-level tree. Top-level nodes are teams,
 * and their children are bot nodes whose Tag holds the BotBase. The constructor loads the setup
 * saved in Settings, or builds a one-bot default, and RefreshControls fills the selectors from it.
 * Edits then live in the tree and the bot objects until UpdateGameSetup copies them back into
 * _gameSetup. Closing with OK validates, updates and positions the bots, then saves the setup to
 * Settings, while any other close reloads Settings; Open and Save move the setup to and from .game
 * files.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Resources;
using System.Windows.Forms;
using Microsoft.DirectX.Direct3D;
using Peldenor.Bots.AI;
using Peldenor.Bots.GameEngine;
using Peldenor.Bots.Properties;
using Peldenor.Core.Runtime.Serialization;
using Peldenor.Core.WinForms;
using Geometry = Microsoft.DirectX.Direct3D.Geometry;

namespace Peldenor.Bots.Controls
{
    internal class GameSetupForm : GameFormBase
    {
        /// <summary>
        /// Used twice by PositionBots: as the farthest a team centre may be from the origin, and as
        /// the half-width of the square every bot position must fall inside (|x| and |z| at most
        /// 45).
        /// </summary>
        private static readonly float _maxDistanceFromWorldOrigin = 45f;

        /// <summary>
        /// Holds the form's title, read once in the constructor, and used as the caption of every
        /// message box shown here.
        /// </summary>
        private readonly string _caption;
        private readonly Color _teamNodeColor = Color.FromKnownColor(KnownColor.ControlText);
        private readonly Color _botNodeColor = Color.FromKnownColor(KnownColor.ControlText);
        /// <summary>
        /// A single cached delegate for SortNodes, so that each rename can queue a sort through
        /// BeginInvoke without building a new delegate.
        /// </summary>
        private readonly MethodInvoker _sortNodesInvoker;
        /// <summary>
        /// Reads and writes whole GameSetup objects as XML files in Open and Save.
        /// </summary>
        private readonly XmlFileSerializer _gameSetupSerializer;

        private GameSetup _gameSetup;
        /// <summary>
        /// The node last pressed with the left button or right-clicked; it is the node that a drag
        /// moves and that DragOver greys out.
        /// </summary>
        private TreeNode _sourceNode;
        /// <summary>
        /// The no-drag zone around the press point. Rectangle.Empty means no drag is pending, and
        /// every path that ends or cancels a drag resets it to that value.
        /// </summary>
        private Rectangle _dragRect;

        private IContainer components;
        private Button btnOK;
        private Button btnCancel;
        private TreeView treeViewBots;
        private Label label2;
        private Label label3;
        private ComboBox cboStartPosition;
        private Label label4;
        private ContextMenuStrip contextMenuStripBots;
        private ToolStripMenuItem addBotToolStripMenuItem;
        private ToolStripMenuItem addTeamToolStripMenuItem;
        private ToolStripMenuItem removeToolStripMenuItem;
        private GroupBox groupBoxBotDetails;
        private Label label6;
        private Label label5;
        private ComboBox comboBoxWorld;
        private Button btnAIBrowse;
        private TextBox txtAI;
        private Button btnBodyBrowse;
        private TextBox txtBody;
        private Button buttonSave;
        private Button buttonOpen;
        private OpenFileDialog openFileDialog1;
        private SaveFileDialog saveFileDialog1;
        private Button btnAIRemove;
        private ToolStripMenuItem renameToolStripMenuItem;
        private ImageList imageListTreeViewBots;

        #region Initialization

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the controls. The tree takes drops, allows label editing and uses the context
        /// menu. The image list keys "Team" and "Bot" are the ImageKey values the node code
        /// assigns, and both file dialogs filter on *.game.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(GameSetupForm));
            this.btnOK = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.treeViewBots = new System.Windows.Forms.TreeView();
            this.contextMenuStripBots = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.addBotToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.addTeamToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.removeToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.renameToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.imageListTreeViewBots = new System.Windows.Forms.ImageList(this.components);
            this.label2 = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.cboStartPosition = new System.Windows.Forms.ComboBox();
            this.label4 = new System.Windows.Forms.Label();
            this.groupBoxBotDetails = new System.Windows.Forms.GroupBox();
            this.btnAIRemove = new System.Windows.Forms.Button();
            this.btnAIBrowse = new System.Windows.Forms.Button();
            this.txtAI = new System.Windows.Forms.TextBox();
            this.label6 = new System.Windows.Forms.Label();
            this.btnBodyBrowse = new System.Windows.Forms.Button();
            this.txtBody = new System.Windows.Forms.TextBox();
            this.label5 = new System.Windows.Forms.Label();
            this.comboBoxWorld = new System.Windows.Forms.ComboBox();
            this.buttonSave = new System.Windows.Forms.Button();
            this.buttonOpen = new System.Windows.Forms.Button();
            this.openFileDialog1 = new System.Windows.Forms.OpenFileDialog();
            this.saveFileDialog1 = new System.Windows.Forms.SaveFileDialog();
            this.contextMenuStripBots.SuspendLayout();
            this.groupBoxBotDetails.SuspendLayout();
            this.SuspendLayout();
            // 
            // btnOK
            // 
            this.btnOK.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnOK.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.btnOK.Location = new System.Drawing.Point(376, 218);
            this.btnOK.Name = "btnOK";
            this.btnOK.Size = new System.Drawing.Size(75, 23);
            this.btnOK.TabIndex = 1;
            this.btnOK.Text = "OK";
            this.btnOK.UseVisualStyleBackColor = true;
            // 
            // btnCancel
            // 
            this.btnCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.Location = new System.Drawing.Point(457, 218);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(75, 23);
            this.btnCancel.TabIndex = 2;
            this.btnCancel.Text = "Cancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            // 
            // treeViewBots
            // 
            this.treeViewBots.AllowDrop = true;
            this.treeViewBots.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)));
            this.treeViewBots.ContextMenuStrip = this.contextMenuStripBots;
            this.treeViewBots.HideSelection = false;
            this.treeViewBots.ImageIndex = 0;
            this.treeViewBots.ImageList = this.imageListTreeViewBots;
            this.treeViewBots.LabelEdit = true;
            this.treeViewBots.Location = new System.Drawing.Point(11, 64);
            this.treeViewBots.Name = "treeViewBots";
            this.treeViewBots.SelectedImageIndex = 0;
            this.treeViewBots.Size = new System.Drawing.Size(194, 177);
            this.treeViewBots.TabIndex = 3;
            this.treeViewBots.QueryContinueDrag += new System.Windows.Forms.QueryContinueDragEventHandler(this.treeViewBots_QueryContinueDrag);
            this.treeViewBots.Validating += new System.ComponentModel.CancelEventHandler(this.treeViewBots_Validating);
            this.treeViewBots.DragDrop += new System.Windows.Forms.DragEventHandler(this.treeViewBots_DragDrop);
            this.treeViewBots.DragOver += new System.Windows.Forms.DragEventHandler(this.treeViewBots_DragOver);
            this.treeViewBots.AfterLabelEdit += new System.Windows.Forms.NodeLabelEditEventHandler(this.treeViewBots_AfterLabelEdit);
            this.treeViewBots.AfterSelect += new System.Windows.Forms.TreeViewEventHandler(this.treeViewBots_AfterSelect);
            this.treeViewBots.MouseUp += new System.Windows.Forms.MouseEventHandler(this.treeViewBots_MouseUp);
            this.treeViewBots.MouseMove += new System.Windows.Forms.MouseEventHandler(this.treeViewBots_MouseMove);
            this.treeViewBots.KeyDown += new System.Windows.Forms.KeyEventHandler(this.treeViewBots_KeyDown);
            this.treeViewBots.MouseDown += new System.Windows.Forms.MouseEventHandler(this.treeViewBots_MouseDown);
            // 
            // contextMenuStripBots
            // 
            this.contextMenuStripBots.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.addBotToolStripMenuItem,
            this.addTeamToolStripMenuItem,
            this.removeToolStripMenuItem,
            this.renameToolStripMenuItem});
            this.contextMenuStripBots.Name = "contextMenuStripBots";
            this.contextMenuStripBots.Size = new System.Drawing.Size(127, 92);
            this.contextMenuStripBots.Opening += new System.ComponentModel.CancelEventHandler(this.contextMenuStripBots_Opening);
            // 
            // addBotToolStripMenuItem
            // 
            this.addBotToolStripMenuItem.Name = "addBotToolStripMenuItem";
            this.addBotToolStripMenuItem.Size = new System.Drawing.Size(126, 22);
            this.addBotToolStripMenuItem.Text = "Add &Bot";
            this.addBotToolStripMenuItem.Click += new System.EventHandler(this.addBotToolStripMenuItem_Click);
            // 
            // addTeamToolStripMenuItem
            // 
            this.addTeamToolStripMenuItem.Name = "addTeamToolStripMenuItem";
            this.addTeamToolStripMenuItem.Size = new System.Drawing.Size(126, 22);
            this.addTeamToolStripMenuItem.Text = "Add &Team";
            this.addTeamToolStripMenuItem.Click += new System.EventHandler(this.addTeamToolStripMenuItem_Click);
            // 
            // removeToolStripMenuItem
            // 
            this.removeToolStripMenuItem.Name = "removeToolStripMenuItem";
            this.removeToolStripMenuItem.Size = new System.Drawing.Size(126, 22);
            this.removeToolStripMenuItem.Text = "Remove";
            this.removeToolStripMenuItem.Click += new System.EventHandler(this.removeToolStripMenuItem_Click);
            // 
            // renameToolStripMenuItem
            // 
            this.renameToolStripMenuItem.Name = "renameToolStripMenuItem";
            this.renameToolStripMenuItem.Size = new System.Drawing.Size(126, 22);
            this.renameToolStripMenuItem.Text = "Re&name";
            this.renameToolStripMenuItem.Click += new System.EventHandler(this.renameToolStripMenuItem_Click);
            // 
            // imageListTreeViewBots
            // 
            this.imageListTreeViewBots.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageListTreeViewBots.ImageStream")));
            this.imageListTreeViewBots.TransparentColor = System.Drawing.Color.Transparent;
            this.imageListTreeViewBots.Images.SetKeyName(0, "Team");
            this.imageListTreeViewBots.Images.SetKeyName(1, "Bot");
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(11, 21);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(51, 13);
            this.label2.TabIndex = 4;
            this.label2.Text = "Location:";
            // 
            // label3
            // 
            this.label3.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(295, 21);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(91, 13);
            this.label3.TabIndex = 8;
            this.label3.Text = "Bot Start Position:";
            this.label3.Visible = false;
            // 
            // cboStartPosition
            // 
            this.cboStartPosition.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.cboStartPosition.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cboStartPosition.FormattingEnabled = true;
            this.cboStartPosition.Location = new System.Drawing.Point(392, 18);
            this.cboStartPosition.Name = "cboStartPosition";
            this.cboStartPosition.Size = new System.Drawing.Size(139, 21);
            this.cboStartPosition.TabIndex = 9;
            this.cboStartPosition.Visible = false;
            this.cboStartPosition.SelectionChangeCommitted += new System.EventHandler(this.cboStartPosition_SelectionChangeCommitted);
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point(11, 48);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(194, 13);
            this.label4.TabIndex = 10;
            this.label4.Text = "Bots - Right-click below to add/remove:";
            // 
            // groupBoxBotDetails
            // 
            this.groupBoxBotDetails.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.groupBoxBotDetails.Controls.Add(this.btnAIRemove);
            this.groupBoxBotDetails.Controls.Add(this.btnAIBrowse);
            this.groupBoxBotDetails.Controls.Add(this.txtAI);
            this.groupBoxBotDetails.Controls.Add(this.label6);
            this.groupBoxBotDetails.Location = new System.Drawing.Point(211, 64);
            this.groupBoxBotDetails.Name = "groupBoxBotDetails";
            this.groupBoxBotDetails.Size = new System.Drawing.Size(320, 51);
            this.groupBoxBotDetails.TabIndex = 11;
            this.groupBoxBotDetails.TabStop = false;
            // 
            // btnAIRemove
            // 
            this.btnAIRemove.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnAIRemove.Image = global::Peldenor.Bots.Properties.Resources.DeleteHS;
            this.btnAIRemove.Location = new System.Drawing.Point(286, 19);
            this.btnAIRemove.Name = "btnAIRemove";
            this.btnAIRemove.Size = new System.Drawing.Size(28, 23);
            this.btnAIRemove.TabIndex = 6;
            this.btnAIRemove.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            this.btnAIRemove.UseVisualStyleBackColor = true;
            this.btnAIRemove.Click += new System.EventHandler(this.btnAIRemove_Click);
            // 
            // btnAIBrowse
            // 
            this.btnAIBrowse.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnAIBrowse.Location = new System.Drawing.Point(252, 19);
            this.btnAIBrowse.Name = "btnAIBrowse";
            this.btnAIBrowse.Size = new System.Drawing.Size(28, 23);
            this.btnAIBrowse.TabIndex = 5;
            this.btnAIBrowse.Text = "...";
            this.btnAIBrowse.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            this.btnAIBrowse.UseVisualStyleBackColor = true;
            this.btnAIBrowse.Click += new System.EventHandler(this.btnAIBrowse_Click);
            // 
            // txtAI
            // 
            this.txtAI.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.txtAI.Location = new System.Drawing.Point(32, 20);
            this.txtAI.Name = "txtAI";
            this.txtAI.ReadOnly = true;
            this.txtAI.Size = new System.Drawing.Size(214, 20);
            this.txtAI.TabIndex = 4;
            // 
            // label6
            // 
            this.label6.AutoSize = true;
            this.label6.Location = new System.Drawing.Point(6, 23);
            this.label6.Name = "label6";
            this.label6.Size = new System.Drawing.Size(20, 13);
            this.label6.TabIndex = 1;
            this.label6.Text = "AI:";
            // 
            // btnBodyBrowse
            // 
            this.btnBodyBrowse.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnBodyBrowse.Location = new System.Drawing.Point(497, 124);
            this.btnBodyBrowse.Name = "btnBodyBrowse";
            this.btnBodyBrowse.Size = new System.Drawing.Size(28, 23);
            this.btnBodyBrowse.TabIndex = 3;
            this.btnBodyBrowse.Text = "...";
            this.btnBodyBrowse.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            this.btnBodyBrowse.UseVisualStyleBackColor = true;
            this.btnBodyBrowse.Visible = false;
            this.btnBodyBrowse.Click += new System.EventHandler(this.btnBodyBrowse_Click);
            // 
            // txtBody
            // 
            this.txtBody.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.txtBody.Location = new System.Drawing.Point(257, 125);
            this.txtBody.Name = "txtBody";
            this.txtBody.ReadOnly = true;
            this.txtBody.Size = new System.Drawing.Size(234, 20);
            this.txtBody.TabIndex = 2;
            this.txtBody.Visible = false;
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.Location = new System.Drawing.Point(217, 128);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(34, 13);
            this.label5.TabIndex = 0;
            this.label5.Text = "Body:";
            this.label5.Visible = false;
            // 
            // comboBoxWorld
            // 
            this.comboBoxWorld.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBoxWorld.FormattingEnabled = true;
            this.comboBoxWorld.Location = new System.Drawing.Point(69, 18);
            this.comboBoxWorld.Name = "comboBoxWorld";
            this.comboBoxWorld.Size = new System.Drawing.Size(178, 21);
            this.comboBoxWorld.TabIndex = 12;
            this.comboBoxWorld.SelectionChangeCommitted += new System.EventHandler(this.comboBoxWorld_SelectionChangeCommitted);
            // 
            // buttonSave
            // 
            this.buttonSave.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.buttonSave.Location = new System.Drawing.Point(211, 217);
            this.buttonSave.Name = "buttonSave";
            this.buttonSave.Size = new System.Drawing.Size(75, 23);
            this.buttonSave.TabIndex = 13;
            this.buttonSave.Text = "Save...";
            this.buttonSave.UseVisualStyleBackColor = true;
            this.buttonSave.Click += new System.EventHandler(this.buttonSave_Click);
            // 
            // buttonOpen
            // 
            this.buttonOpen.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.buttonOpen.Location = new System.Drawing.Point(211, 188);
            this.buttonOpen.Name = "buttonOpen";
            this.buttonOpen.Size = new System.Drawing.Size(75, 23);
            this.buttonOpen.TabIndex = 14;
            this.buttonOpen.Text = "Open...";
            this.buttonOpen.UseVisualStyleBackColor = true;
            this.buttonOpen.Click += new System.EventHandler(this.buttonOpen_Click);
            // 
            // openFileDialog1
            // 
            this.openFileDialog1.DefaultExt = "game";
            this.openFileDialog1.Filter = "Game Setup files (*.game)|*.game";
            this.openFileDialog1.InitialDirectory = global::Peldenor.Bots.Properties.Settings.Default.GamesFolder;
            this.openFileDialog1.Title = "Open Game Setup";
            // 
            // saveFileDialog1
            // 
            this.saveFileDialog1.DefaultExt = "game";
            this.saveFileDialog1.Filter = "Game Setup files (*.game)|*.game";
            this.saveFileDialog1.InitialDirectory = global::Peldenor.Bots.Properties.Settings.Default.GamesFolder;
            this.saveFileDialog1.Title = "Save Game Setup";
            // 
            // GameSetupForm
            // 
            this.AcceptButton = this.btnOK;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new System.Drawing.Size(543, 252);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.buttonSave);
            this.Controls.Add(this.buttonOpen);
            this.Controls.Add(this.comboBoxWorld);
            this.Controls.Add(this.btnBodyBrowse);
            this.Controls.Add(this.cboStartPosition);
            this.Controls.Add(this.groupBoxBotDetails);
            this.Controls.Add(this.txtBody);
            this.Controls.Add(this.label4);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.btnOK);
            this.Controls.Add(this.treeViewBots);
            this.Controls.Add(this.label5);
            this.Name = "GameSetupForm";
            this.Padding = new System.Windows.Forms.Padding(8, 12, 8, 8);
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Game Setup";
            this.contextMenuStripBots.ResumeLayout(false);
            this.groupBoxBotDetails.ResumeLayout(false);
            this.groupBoxBotDetails.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion Initialization

        #region Members

        /// <summary>
        /// The setup being edited. After an OK close it holds the bots in tree order with their new
        /// positions and headings.
        /// </summary>
        internal GameSetup GameSetup
        {
            get { return _gameSetup; }
        }

        /// <summary>
        /// Every context-menu and Delete-key action works on the selected node; the Opening handler
        /// first moves the selection to the node under the cursor.
        /// </summary>
        protected TreeNode ActionNode
        {
            get { return treeViewBots.SelectedNode; }
        }

        #endregion Members

        #region Initialization

        public GameSetupForm()
        {
            // The controls must exist before RefreshControls runs at the end of the constructor.
            this.InitializeComponent();

            Settings settings = Settings.Default;
            // Make sure the games folder exists.
            if (string.IsNullOrEmpty(settings.GamesFolder) || !Directory.Exists(settings.GamesFolder))
            {
                // Falls back to the user games folder when the setting is blank or points to a
                // missing folder. This change is kept only if the form later saves Settings;
                // Cancel reloads them.
                settings.GamesFolder = Game.UserGamesDir;
            }

            _gameSetupSerializer = new XmlFileSerializer();
            _caption = Text;

            // The tree is kept in alphabetical order, and every Sort call below uses this sorter.
            treeViewBots.TreeViewNodeSorter = new AlphaTreeViewNodeSorter();
            _sortNodesInvoker = new MethodInvoker(SortNodes);

            _gameSetup = Settings.Default.GameSetup;
            // A saved setup is used only if it has both a bot list and a world layout. Otherwise a
            // default with a single "Bot 1" on "Team 1" at the origin, no world name and dispersed
            // starts is built.
            if (_gameSetup == null || _gameSetup.Bots == null || _gameSetup.WorldLayout == null)
            {
                List<BotBase> bots = new List<BotBase>();
                StandardBot bot = new StandardBot("Bot 1", "Team 1", null, Vector.Origin, 0);
                bot.Game = Game;
                bots.Add(bot);
                _gameSetup = new GameSetup(string.Empty, string.Empty, null, BotStartPosition.Dispersed, bots);
            }
            else
            {
                // A saved setup is reset before use, so it starts from a fresh state rather than
                // from the values of the last game.
                _gameSetup.Reset();
            }

            RefreshControls();
        }

        #endregion Initialization

        #region GameFormBase Members

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // The base handler runs first, so that the OK work below happens even though it may
            // still cancel the close.
            base.OnFormClosing(e);

            if (DialogResult == DialogResult.OK)
            {
                // ValidateChildren raises treeViewBots_Validating. With no bots anywhere in the
                // tree it fails, and the close is cancelled so the user can add one.
                if (ValidateChildren())
                {
                    // The order matters: UpdateGameSetup rebuilds _gameSetup.Bots from the tree,
                    // and PositionBots then walks that list and places each bot before the setup
                    // is saved.
                    UpdateGameSetup();

                    PositionBots();

                    Settings settings = Settings.Default;
                    settings.GameSetup = _gameSetup;
                    settings.Save();
                }
                else
                {
                    e.Cancel = true;
                }
            }
            else
            {
                // On Cancel or any other result, Settings are reloaded from storage. This drops
                // unsaved in-memory changes such as the games-folder fallback made in the
                // constructor.
                Settings.Default.Reload();
            }
        }

        #endregion GameFormBase Members

        #region Methods

        /// <summary>
        /// Fills all three selectors from _gameSetup; it is called after construction and after a
        /// file is opened.
        /// </summary>
        private void RefreshControls()
        {
            RefreshWorldSelector();
            RefreshStartPositionSelector();
            RefreshBotSelector();
        }

        private void RefreshWorldSelector()
        {
            // The user world files are listed before the combo box is cleared, so an error here
            // leaves the old list in place.
            string[] worldNames = Directory.GetFiles(Game.UserWorldsDir, "*.world");

            comboBoxWorld.BeginUpdate();
            try
            {
                comboBoxWorld.Items.Clear();

                // Load predefined worlds
                ResourceSet worldsResourceSet = WorldResources.ResourceManager.GetResourceSet(
                    CultureInfo.InvariantCulture, true, false);
                // Each key of the world resource set is the name of a built-in world and is listed
                // first. User worlds follow, named by file name without the ".world" extension.
                foreach (System.Collections.DictionaryEntry o in worldsResourceSet)
                {
                    string worldName = (string)o.Key;
                    comboBoxWorld.Items.Add(worldName);
                }

                // Load user worlds
                for (int i = 0; i < worldNames.Length; i++)
                {
                    string worldName = Path.GetFileNameWithoutExtension(worldNames[i]);
                    comboBoxWorld.Items.Add(worldName);
                }

                // The stored name is cut down to a bare file name without extension so it can
                // match a list entry. For example, "Arena.world" is shown as "Arena".
                comboBoxWorld.SelectedItem = Path.GetFileNameWithoutExtension(_gameSetup.WorldLayoutName);
            }
            finally
            {
                comboBoxWorld.EndUpdate();
            }
        }

        private void RefreshStartPositionSelector()
        {
            cboStartPosition.BeginUpdate();
            try
            {
                cboStartPosition.Items.Clear();
                // Lists one display name for each BotStartPosition value. UpdateGameSetup maps the
                // chosen text back with BotStartPositions.GetValue, so names and values must
                // convert both ways.
                foreach (BotStartPosition value in Enum.GetValues(typeof(BotStartPosition)))
                {
                    cboStartPosition.Items.Add(BotStartPositions.GetName(value));
                }
                // Setting Text on a drop-down list picks the item with that text, which selects
                // the saved start position.
                cboStartPosition.Text = BotStartPositions.GetName(_gameSetup.BotStartPosition);
            }
            finally
            {
                cboStartPosition.EndUpdate();
            }
        }

        /// <summary>
        /// Rebuilds the tree from _gameSetup.Bots, grouping bots under one top-level node per team
        /// name. It then selects the first bot in list order, which also fills the details panel
        /// through AfterSelect.
        /// </summary>
        private void RefreshBotSelector()
        {
            TreeNode newNode = null;
            TreeNode teamNode = null;
            TreeNode firstBotNode = null;

            treeViewBots.BeginUpdate();
            try
            {
                treeViewBots.Nodes.Clear();
                treeViewBots.SelectedNode = null;

                // Add bot nodes.
                foreach (BotBase bot in _gameSetup.Bots)
                {
                    // Teams are matched only among top-level nodes and without regard to case.
                    // Bots on "Red" and "red" therefore share one node, named after whichever bot
                    // came first.
                    TreeNode[] teamNodes = FindNodesIgnoreCase(bot.TeamName, false);
                    if (teamNodes.Length == 0)
                    {
                        // No team node found - add one.
                        teamNode = treeViewBots.Nodes.Add(bot.TeamName, bot.TeamName);
                        teamNode.ImageKey = teamNode.SelectedImageKey = "Team";
                    }
                    else
                    {
                        teamNode = teamNodes[0];
                    }

                    newNode = teamNode.Nodes.Add(bot.Name, bot.Name);
                    newNode.ImageKey = newNode.SelectedImageKey = "Bot";
                    newNode.Tag = bot;

                    teamNode.Expand();

                    if (firstBotNode == null)
                    {
                        firstBotNode = newNode;
                    }
                }

                // Sorting is done once after all nodes are added. firstBotNode still refers to the
                // first bot in list order, not in sorted order.
                treeViewBots.Sort();

                // With an empty bot list no nodes are made, so both variables stay null and
                // nothing is selected.
                if (firstBotNode == null && teamNode != null)
                {
                    firstBotNode = teamNode;
                }

                if (firstBotNode != null)
                {
                    treeViewBots.SelectedNode = firstBotNode;
                }
            }
            finally
            {
                treeViewBots.EndUpdate();
            }
        }

        /// <summary>
        /// Only bot nodes have a parent. For a team node, or for no selection, the details group is
        /// hidden, which also keeps the AI buttons from acting on a node without a bot Tag.
        /// </summary>
        private void RefreshSelectedNodeDetails()
        {
            if (treeViewBots.SelectedNode != null && treeViewBots.SelectedNode.Parent != null)
            {
                TreeNode newNode = treeViewBots.SelectedNode;
                BotBase bot = (BotBase)newNode.Tag;
                BotState botState = (BotState)bot.State;

                groupBoxBotDetails.Text = string.Format("{0}", bot.Name);
                txtBody.Text = bot.GetType().FullName;
                // An empty AITypeInfo shows as "<None>", and the remove button is disabled because
                // there is nothing to remove.
                if (bot.AITypeInfo.IsEmpty)
                {
                    txtAI.Text = "<None>";
                    btnAIRemove.Enabled = false;
                }
                else
                {
                    txtAI.Text = bot.AITypeInfo.TypeFullName;
                    btnAIRemove.Enabled = true;
                }
                groupBoxBotDetails.Visible = true;
            }
            else
            {
                groupBoxBotDetails.Visible = false;
            }
        }

        /// <summary>
        /// Picks the lowest free "Team N" name among top-level nodes, ignoring case. With "Team 1"
        /// and "Team 2" present, the loop tests 1 and 2 and settles on "Team 3". Only a tree node
        /// is added; there is no bot object for a team.
        /// </summary>
        private TreeNode AddTeamNode()
        {
            int defNumber = 1;
            string defaultName;
            while ((FindNodesIgnoreCase(defaultName = "Team " + defNumber, false).Length != 0))
            {
                ++defNumber;
            }

            TreeNode newNode = treeViewBots.Nodes.Add(defaultName, defaultName);
            newNode.ForeColor = _teamNodeColor;
            newNode.ImageKey = newNode.SelectedImageKey = "Team";

            treeViewBots.Sort();
            treeViewBots.SelectedNode = newNode;

            return newNode;
        }

        private TreeNode AddBotNode(TreeNode teamNode)
        {
            // When a bot node is passed in, the new bot joins that bot's team.
            if (teamNode.Parent != null)
            {
                teamNode = teamNode.Parent;
            }

            int defNumber = 1;
            string defaultName;
            // Bot names are checked across the whole tree, team nodes included. If "Bot 1" exists
            // anywhere, the new bot becomes "Bot 2" even when it is on a different team.
            while ((FindNodesIgnoreCase(defaultName = "Bot " + defNumber, true).Length != 0))
            {
                ++defNumber;
            }

            TreeNode newNode = teamNode.Nodes.Add(defaultName, defaultName);
            // The bot is made at once and stored on the node. It reaches _gameSetup.Bots only when
            // UpdateGameSetup collects the tree.
            StandardBot bot = new StandardBot(newNode.Text, teamNode.Text, null, Vector.Origin, 0);
            bot.Game = Game;
            newNode.ForeColor = _botNodeColor;
            newNode.ImageKey = newNode.SelectedImageKey = "Bot";
            newNode.Tag = bot;

            treeViewBots.Sort();
            treeViewBots.SelectedNode = newNode;

            return newNode;
        }

        private void RemoveNode(TreeNode node)
        {
            if (node != null)
            {
                bool remove = true;
                // Only a team that still has bots asks for confirmation. An empty team, or a
                // single bot, is removed at once.
                if (node.Parent == null)
                {
                    // This is a team node.
                    if (node.Nodes.Count > 0)
                    {
                        if (MessageBox.Show(this, "Remove this team and all bots on the team?", _caption,
                            MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.No)
                        {
                            remove = false;
                        }
                    }
                }

                if (remove)
                {
                    // Each removed bot is disposed before its node leaves the tree. Because the
                    // bot is no longer in the tree, UpdateGameSetup will not put it back in the
                    // setup.
                    if (node.Parent == null)
                    {
                        // This is a team node.
                        foreach (TreeNode childNode in node.Nodes)
                        {
                            ((BotBase)childNode.Tag).Dispose();
                        }
                    }
                    else
                    {
                        ((BotBase)node.Tag).Dispose();
                    }

                    node.Remove();
                }
            }
        }

        private void SortNodes()
        {
            // Sorting can move or lose the selection, so the selected node is put back afterwards.
            TreeNode selectedNode = treeViewBots.SelectedNode;
            treeViewBots.Sort();
            treeViewBots.SelectedNode = selectedNode;
        }

        private void UpdateGameSetup()
        {
            // The world name is stored without an extension, as it appears in the list. With no
            // world selected, the name is left unset and the default world is used.
            _gameSetup.WorldLayoutName = comboBoxWorld.SelectedItem?.ToString();

            // The chosen text is turned back into the enum value. A text that was never chosen
            // depends on how BotStartPositions.GetValue treats it.
            BotStartPosition botStartPosition = BotStartPositions.GetValue(cboStartPosition.Text);
            _gameSetup.BotStartPosition = botStartPosition;

            int startPosition = (int)BotStartPositions.GetValue(cboStartPosition.Text);

            List<BotBase> bots = new List<BotBase>();
            // Bots are collected in tree order, team by team. Each bot's TeamMemberID is its
            // position within its team: a team showing "Bot 1" and "Bot 2" gives them IDs 0 and 1.
            foreach (TreeNode teamNode in treeViewBots.Nodes)
            {
                for (int index = 0; index < teamNode.Nodes.Count; index++)
                {
                    TreeNode botNode = teamNode.Nodes[index];
                    BotBase bot = (BotBase)botNode.Tag;
                    bot.TeamMemberID = index;
                    bots.Add(bot);
                }
            }
            // The new list replaces the old one, so bots removed from the tree drop out of the
            // setup here.
            _gameSetup.Bots = bots;
        }

        /// <summary>
        /// Spreads the teams evenly around the origin from a random start angle and then places
        /// each bot at random near its team centre. Each bot must stay inside the world square and
        /// keep clear of other bots and world objects.
        /// </summary>
        private void PositionBots()
        {
            BotStartPosition startPosition = _gameSetup.BotStartPosition;

            Random random = new Random();
            float centralWindDirection = (float)random.NextDouble() * 360f;

            // Determine locations for each team.
            for (int teamIndex = 0; teamIndex < treeViewBots.Nodes.Count; teamIndex++)
            {
                TreeNode teamNode = treeViewBots.Nodes[teamIndex];
                string teamName = teamNode.Text;

                float teamMinWorldCenterDistance = 10f;
                float teamMaxWorldCenterDistance = _maxDistanceFromWorldOrigin;
                float teamWorldCenterRangeDistance = teamMaxWorldCenterDistance - teamMinWorldCenterDistance;

                // Teams sit at equal angle steps from the random start. With 4 teams and a start
                // of 30°, the directions are 30°, 120°, 210° and 300°, each taken mod 360. The
                // step 360 / count is an integer division.
                float teamDirection = (centralWindDirection + teamIndex * (360 / treeViewBots.Nodes.Count)) % 360f;
                // The team distance is chosen uniformly between 10 and 45 units from the origin.
                float teamDistance = teamMinWorldCenterDistance + ((float)random.NextDouble() * teamWorldCenterRangeDistance);

                // Sine gives X and cosine gives Z, so 0° points along +Z. For example, a direction
                // of 90° at distance 20 gives a centre of (20, 0, 0).
                float teamPositionX = (float)Math.Sin(Geometry.DegreeToRadian(teamDirection)) * teamDistance;
                float teamPositionZ = (float)Math.Cos(Geometry.DegreeToRadian(teamDirection)) * teamDistance;

                Vector teamPosition = new Vector(teamPositionX, 0f, teamPositionZ);

                float botMinTeamCenterDistance = 2f;
                float botMaxTeamCenterDistance = 15f;
                float botTeamCenterRangeDistance = botMaxTeamCenterDistance - botMinTeamCenterDistance;

                float botMinWorldObjectDistance = 4f;
                float botMinBotDistance = 4f;
                foreach (BotBase bot in _gameSetup.Bots)
                {
                    // Bots are matched to a team by their TeamName and the node text, which
                    // renames and drops keep in step.
                    if (bot.TeamName == teamName)
                    {
                        bool positionUnacceptable;
                        float botPositionX;
                        float botPositionZ;
                        // New candidates are drawn until one passes every check. Each candidate
                        // lies 2 to 15 units from the team centre in a random direction.
                        do
                        {
                            // Create a random bot location near the team location.
                            float botDirection = (float)random.NextDouble() * 360f;
                            float botDistance = botMinTeamCenterDistance +
                                ((float)random.NextDouble() * botTeamCenterRangeDistance);

                            botPositionX = teamPosition.X + (float)Math.Sin(Geometry.DegreeToRadian(botDirection)) * botDistance;
                            botPositionZ = teamPosition.Z + (float)Math.Cos(Geometry.DegreeToRadian(botDirection)) * botDistance;

                            // Validate the location.
                            if (Math.Abs(botPositionX) > _maxDistanceFromWorldOrigin ||
                                Math.Abs(botPositionZ) > _maxDistanceFromWorldOrigin)
                            {
                                // The world boundaries were violated.
                                positionUnacceptable = true;
                            }
                            else
                            {
                                // Make sure the bot's location doesn't overlap another object.
                                positionUnacceptable = false;
                                // Other bots are checked at their current State.Position, which
                                // for bots not yet placed in this pass is their earlier or default
                                // position. Any of them closer than 4 units rejects the candidate.
                                foreach (BotBase otherBot in _gameSetup.Bots)
                                {
                                    if (otherBot != bot)
                                    {
                                        Vector otherPosition = otherBot.State.Position;
                                        float distance = World.GetDistance(otherPosition.X, otherBot.State.Position.Z, botPositionX, botPositionZ);
                                        if (distance < botMinBotDistance)
                                        {
                                            positionUnacceptable = true;
                                            break;
                                        }
                                    }
                                }
                                if (!positionUnacceptable)
                                {
                                    // The world layout's objects must also be at least 4 units
                                    // away. Distances use only X and Z, because every placement is
                                    // at Y = 0.
                                    foreach (ObjectBase obj in _gameSetup.WorldLayout.Objects)
                                    {
                                        if (obj != bot)
                                        {
                                            Vector objPosition = obj.State.Position;
                                            float distance = World.GetDistance(objPosition.X, obj.State.Position.Z, botPositionX, botPositionZ);
                                            if (distance < botMinWorldObjectDistance)
                                            {
                                                positionUnacceptable = true;
                                                break;
                                            }
                                        }
                                    }
                                }
                            }
                        } while (positionUnacceptable);

                        // Assign the bot a heading and position.
                        bot.State.Heading = (float)random.NextDouble() * 360f;
                        bot.State.Position = new Vector(botPositionX, 0f, botPositionZ);
                    }
                }
            }
        }

        /// <summary>
        /// The loaded setup replaces the current one only if deserializing succeeds. On failure the
        /// error is shown and the current setup and controls are left as they were.
        /// </summary>
        private void Open()
        {
            if (openFileDialog1.ShowDialog() == DialogResult.OK)
            {
                Cursor = Cursors.WaitCursor;
                try
                {
                    _gameSetup = _gameSetupSerializer.Deserialize<GameSetup>(openFileDialog1.FileName);
                    // The tree is rebuilt from the loaded setup, and that discards any unsaved
                    // edits in the tree.
                    RefreshControls();
                }
                catch (Exception ex)
                {
                    Game.ShowError(this, "The Open operation failed.", ex);
                }
                finally
                {
                    Cursor = Cursors.Default;
                }
            }
        }

        private void Save()
        {
            if (saveFileDialog1.ShowDialog() == DialogResult.OK)
            {
                Cursor = Cursors.WaitCursor;
                try
                {
                    // The tree and selectors are copied into _gameSetup first, so the file matches
                    // what is on screen. Bots are not positioned when saving.
                    UpdateGameSetup();

                    _gameSetupSerializer.Serialize(_gameSetup, saveFileDialog1.FileName);
                }
                catch (Exception ex)
                {
                    Game.ShowError(this, "The Save operation failed.", ex);
                }
                finally
                {
                    Cursor = Cursors.Default;
                }
            }
        }

        #endregion Methods

        #region Control Events

        private void comboBoxWorld_SelectionChangeCommitted(object sender, EventArgs e)
        {

        }

        private void cboStartPosition_SelectionChangeCommitted(object sender, EventArgs e)
        {

        }

        private void treeViewBots_AfterLabelEdit(object sender, NodeLabelEditEventArgs e)
        {
            // A null label means the edit ended with no change, so nothing is done.
            if (e.Label != null)
            {
                // The control's own edit is always cancelled, and the trimmed name is applied by
                // hand below. A name that was typed as " Bot 1 " is stored as "Bot 1".
                e.CancelEdit = true;

                string newName = e.Label.Trim();
                TreeNode[] matchingNodes = FindNodesIgnoreCase(newName, true);
                // The check covers every node, bots and teams alike, and ignores case. A match
                // that is the edited node itself lets a rename differ only in case.
                if (matchingNodes.Length > 0 && matchingNodes[0] != e.Node)
                {
                    MessageBox.Show(this, string.Format("The name \"{0}\" is already used.", newName), _caption,
                        MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    // Editing restarts on the same node, so the user can pick another name.
                    e.Node.BeginEdit();
                }
                else
                {
                    // Name (the search key) and Text are both updated, so later lookups by
                    // FindNodesIgnoreCase find the new name.
                    e.Node.Name = e.Node.Text = newName;

                    // Renaming a team pushes the new name into every bot under it, which keeps the
                    // team matching in PositionBots working.
                    if (e.Node.Parent == null)
                    {
                        foreach (TreeNode node in e.Node.Nodes)
                        {
                            BotBase bot = (BotBase)node.Tag;
                            bot.TeamName = newName;
                        }
                    }
                    else
                    {
                        BotBase bot = (BotBase)e.Node.Tag;
                        bot.Name = newName;
                    }

                    // The sort is queued rather than run now, so it happens after the label-edit
                    // event has finished.
                    BeginInvoke(_sortNodesInvoker);
                }
            }
        }

        /// <summary>
        /// Returns nodes whose Name equals the key, ignoring case with invariant culture. With
        /// searchAllChildren false only top-level team nodes are checked; with true the whole tree
        /// is walked in order, parent before children.
        /// </summary>
        private TreeNode[] FindNodesIgnoreCase(string key, bool searchAllChildren)
        {
            return FindNodesIgnoreCase(new List<TreeNode>(), key, treeViewBots.Nodes, searchAllChildren).ToArray();
        }

        private List<TreeNode> FindNodesIgnoreCase(List<TreeNode> matchingNodes, string key, TreeNodeCollection nodes,
            bool searchAllChildren)
        {
            foreach (TreeNode node in nodes)
            {
                if (node.Name.Equals(key, StringComparison.InvariantCultureIgnoreCase))
                {
                    matchingNodes.Add(node);
                }

                if (searchAllChildren && node.Nodes.Count > 0)
                {
                    FindNodesIgnoreCase(matchingNodes, key, node.Nodes, true);
                }
            }

            return matchingNodes;
        }

        private void treeViewBots_AfterSelect(object sender, TreeViewEventArgs e)
        {
            RefreshSelectedNodeDetails();
        }

        /// <summary>
        /// Counts bot nodes across all teams, so a tree of empty teams fails just like an empty
        /// tree. Cancelling here makes ValidateChildren in OnFormClosing return false.
        /// </summary>
        private void treeViewBots_Validating(object sender, CancelEventArgs e)
        {
            int botCount = 0;
            foreach (TreeNode teamNode in treeViewBots.Nodes)
            {
                botCount += teamNode.Nodes.Count;
            }
            if (botCount == 0)
            {
                SetError((Control)sender, "There must be at least one bot.");
                e.Cancel = true;
            }
        }

        private void treeViewBots_KeyDown(object sender, KeyEventArgs e)
        {
            switch (e.KeyCode)
            {
                case Keys.Delete:
                    RemoveNode(ActionNode);
                    break;
            }
        }

        private void contextMenuStripBots_Opening(object sender, CancelEventArgs e)
        {
            // A right-click does not select a tree node by itself, so the node under the cursor is
            // selected here. A click on empty space keeps the selection that was there before.
            Point point = treeViewBots.PointToClient(Control.MousePosition);
            TreeNode clickedNode = treeViewBots.GetNodeAt(point);
            if (clickedNode != null)
            {
                treeViewBots.SelectedNode = _sourceNode = clickedNode;
            }

            // Adding a team needs no target, so that item stays enabled. The other items need a
            // selected node to act on.
            addBotToolStripMenuItem.Enabled = (ActionNode != null);
            removeToolStripMenuItem.Enabled = (ActionNode != null);
            renameToolStripMenuItem.Enabled = (ActionNode != null);
        }

        private void addBotToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // ActionNode cannot be null here, because the item is disabled without a selection.
            TreeNode newNode = AddBotNode(ActionNode);
            newNode.Parent.Expand();
            newNode.BeginEdit();
        }

        private void addTeamToolStripMenuItem_Click(object sender, EventArgs e)
        {
            AddTeamNode().BeginEdit();
        }

        private void removeToolStripMenuItem_Click(object sender, EventArgs e)
        {
            RemoveNode(ActionNode);
        }

        private void renameToolStripMenuItem_Click(object sender, EventArgs e)
        {
            ActionNode.BeginEdit();
        }

        /// <summary>
        /// Swaps the selected bot for a new object of the chosen body type, built from the old
        /// bot's creation info and state. Only the node's Tag changes.
        /// </summary>
        private void btnBodyBrowse_Click(object sender, EventArgs e)
        {
            BodyTypeChooser chooser = new BodyTypeChooser();
            if (chooser.ShowDialog() == DialogResult.OK)
            {
                BotBase currBot = (BotBase)treeViewBots.SelectedNode.Tag;
                // The new bot is built from the old bot's creation info and state; the old object
                // is no longer referenced by the node.
                BotBase newBot = (BotBase)chooser.SelectedTypeInfo.CreateInstance(currBot.CreationInfo, currBot.State);
                treeViewBots.SelectedNode.Tag = newBot;

                RefreshSelectedNodeDetails();
            }
        }

        private void btnAIBrowse_Click(object sender, EventArgs e)
        {
            AITypeChooser chooser = new AITypeChooser();
            if (chooser.ShowDialog() == DialogResult.OK)
            {
                BotBase currBot = (BotBase)treeViewBots.SelectedNode.Tag;
                // The chosen AI type is stored on the bot at once, without waiting for OK.
                currBot.AITypeInfo = chooser.SelectedTypeInfo;

                RefreshSelectedNodeDetails();
            }
        }

        private void btnAIRemove_Click(object sender, EventArgs e)
        {
            BotBase currBot = (BotBase)treeViewBots.SelectedNode.Tag;
            // A new, empty TypeInfo clears the AI; RefreshSelectedNodeDetails then shows "<None>".
            currBot.AITypeInfo = new TypeInfo();

            RefreshSelectedNodeDetails();
        }

        private void buttonSave_Click(object sender, EventArgs e)
        {
            Save();
        }

        private void buttonOpen_Click(object sender, EventArgs e)
        {
            Open();
        }

        private void treeViewBots_MouseDown(object sender, MouseEventArgs e)
        {
            // The press records the source node for any node, but only a bot node (one with a
            // parent) arms a drag, because teams cannot be dragged.
            if ((e.Button & MouseButtons.Left) == MouseButtons.Left)
            {
                // Get the node at the current mouse pointer location.
                _sourceNode = treeViewBots.GetNodeAt(e.X, e.Y);

                if (_sourceNode != null && _sourceNode.Parent != null)
                {
                    // Set a drag event using the center of the current node.
                    Size dragSize = SystemInformation.DragSize;
                    // A rectangle of the system drag size, centred on the press point. The drag
                    // starts only once the pointer leaves it, so a plain click or a small jitter
                    // does not start a drag.
                    _dragRect = new Rectangle(new Point(e.X - (dragSize.Width / 2), e.Y - (dragSize.Height / 2)), dragSize);
                }
            }
        }

        private void treeViewBots_MouseMove(object sender, MouseEventArgs e)
        {
            // If the mouse moves outside the rectangle, start the drag.
            if (_dragRect != Rectangle.Empty && !_dragRect.Contains(e.X, e.Y))
            {
                // Proceed with the drag-and-drop, passing in the bot node.
                DoDragDrop(_sourceNode, DragDropEffects.Move);
                // The drag has ended, whether or not a drop took place.
                _dragRect = Rectangle.Empty;
            }
        }

        /// <summary>
        /// Releasing the button without leaving the rectangle disarms the pending drag.
        /// </summary>
        private void treeViewBots_MouseUp(object sender, MouseEventArgs e)
        {
            _dragRect = Rectangle.Empty;
        }

        private void treeViewBots_DragOver(object sender, DragEventArgs e)
        {
            // Default mouse drag pointer is "NO".
            e.Effect = DragDropEffects.None;

            // Moving is allowed only over a top-level team node. Any other spot keeps the "no
            // drop" effect, which DragDrop checks again.
            if (e.Data.GetDataPresent(typeof(TreeNode)))
            {
                Point point = treeViewBots.PointToClient(new Point(e.X, e.Y));
                TreeNode targetNode = treeViewBots.GetNodeAt(point);

                // Drop the node onto the target node only if the target is a team node.
                if (targetNode != null && targetNode.Parent == null)
                {
                    // Set the drag-and-drop effects - allow the move.
                    e.Effect = DragDropEffects.Move;

                    // The dragged node is greyed while it is over a valid target, and the drop
                    // restores its usual color.
                    _sourceNode.ForeColor = Color.Gray;
                }
            }
        }

        private void treeViewBots_DragDrop(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(typeof(TreeNode)))
            {
                TreeNode sourceNode = (TreeNode)e.Data.GetData(typeof(TreeNode));
                Point point = treeViewBots.PointToClient(new Point(e.X, e.Y));
                TreeNode targetNode = treeViewBots.GetNodeAt(point);

                if (targetNode != null && targetNode.Parent == null)
                {
                    // The node is detached and added under the target team; dropping onto its own
                    // team moves it to the end of that team's nodes.
                    if (e.Effect == DragDropEffects.Move)
                    {
                        // Remove the node from its current location.
                        sourceNode.Remove();

                        // Add the node at its new target location.
                        targetNode.Nodes.Add(sourceNode);
                        sourceNode.ForeColor = _botNodeColor;

                        targetNode.Expand();

                        // Assign a new team name.
                        BotBase bot = (BotBase)sourceNode.Tag;
                        // The bot's team name follows the node, so UpdateGameSetup and
                        // PositionBots treat it as a member of the new team.
                        bot.TeamName = targetNode.Text;
                    }
                }
            }

            // Clear the location.
            _dragRect = Rectangle.Empty;
        }

        /// <summary>
        /// Pressing Escape during a drag cancels it and clears the pending drag rectangle.
        /// </summary>
        private void treeViewBots_QueryContinueDrag(object sender, QueryContinueDragEventArgs e)
        {
            // Cancel the drag if Escape is pressed.
            if (e.EscapePressed == true)
            {
                // Stop dragging information.
                _dragRect = Rectangle.Empty;
                e.Action = DragAction.Cancel;
            }
        }

        #endregion Control Events
    }
}
