using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

using Peldenor.Bots.AI;
using Peldenor.Bots.GameEngine;
using Peldenor.Bots.Controls;

namespace Peldenor.Bots.WorldDesigner
{
    /// <summary>
    /// A viewscreen for the world designer.
    /// </summary>
		public class WorldDesignerViewScreen : ViewScreen
		{
      /// <summary>
      /// Get the main form of the world designer. 
      /// </summary>
      /// <value>the main form of the world designer</value>
			public MainForm MainForm
			{
				get { return (MainForm)Peldenor.Bots.GameEngine.Game.MainForm; }
			}

      /// <summary>
      /// Is true if the objects have been added to the object list.
      /// It is used in <see cref="OnDragEnter"/>, <see cref="OnDragOver"/>,  
      /// <see cref="OnDragLeave"/>, <see cref="OnDragDrop"/>, 
      /// <see cref="OnQueryContinueDrag"/> or <see cref="EndDrag"/>.
      /// </summary>
      private bool _selectedObjectsAdded;
      
      /// <summary>
      /// The drag and drop start vector. 
      /// </summary>
      private Vector _dragStartVector;
      
      /// <summary>
      /// Holds the point where the right mouse button was clicked. 
      /// </summary>
      private Point _rightClickPoint;
      
      /// <summary>
      /// A rectangle used when the left mouse button is depressed and when the 
      /// mouse is moved more than the system drag size
      /// Its value is set in <see cref="OnMouseDown"/>. 
      /// </summary>
      private Rectangle _dragRect = Rectangle.Empty;

      /// <summary>
      /// The components container of the viewscreen.
      /// </summary>
      private IContainer components;

      /// <summary>
      /// The tooltip of the viewscreen.
      /// </summary>
      private ToolTip toolTip1;

      /// <summary>
      /// Creates a new world designer viewscreen.
      /// </summary>
      public WorldDesignerViewScreen()
      {
        InitializeComponent();
      }

      #region Event Handler Overrides

      /// <summary>
      /// Overridden. Select or deselect an object by pressing left or right button or move an object.
      /// </summary>
      /// <inheritdoc /> 
      protected override void OnMouseDown(MouseEventArgs e)
      {
        base.OnMouseDown(e);

        // Design-time guard: the view can be hosted by the forms designer, where no game or
        // selection exists and every handler below would touch live state.
        if (!DesignMode)
        {
          bool isLeftDown = (e.Button & MouseButtons.Left) == MouseButtons.Left;
          bool isRightDown = (e.Button & MouseButtons.Right) == MouseButtons.Right;

          if (isLeftDown || isRightDown)
          {
            ObjectBase obj = GetObjectAt(e.Location);

            if (obj != null
                && !(obj is IndestructibleObjectBase))
            {
              // Without Ctrl, or with no group yet, a click replaces the selection; clicking an
              // already selected object keeps the group so a multi-selection can be dragged as a
              // whole.
              if (SelectedObjectGroup.Current == null
                  || ((ModifierKeys & Keys.Control) != Keys.Control))
              {
                if (!obj.Selected)
                {
                  if (SelectedObjectGroup.Current != null)
                  {
                    // The old group is disposed before the new one is assigned, so no two groups
                    // are live at once.
                    SelectedObjectGroup.Current.Dispose();
                  }

                  SelectedObjectGroup.Current = new SelectedObjectGroup(obj);
                }
              }
              else if (!obj.Selected)
              {
                // Ctrl with an existing group toggles the clicked object's membership instead of
                // replacing the group.
                SelectedObjectGroup.Current.AddObject(obj);
              }
              else
              {
                SelectedObjectGroup.Current.RemoveObject(obj);
              }

              if (isLeftDown)
              {
                // Checked after the toggle above, so a Ctrl-click that just removed the object
                // does not start a drag.
                if (obj.Selected)
                {
                  Vector dragPoint = obj.State.Position;
                  SelectedObjectGroup.Current.DragPoint = dragPoint;
                  
                  // The objects are still in the object list at this point, so the drag handlers
                  // must not add them a second time.
                  _selectedObjectsAdded = true;

                  // calculate the drag rect based on the system drag size and 
                  // drag move to position
                  Point pt = PointToScreen(WorldToClient(dragPoint));
                  // The rectangle is centred on the drag point, not the click, because the cursor
                  // is moved there next; a drag begins only once the mouse leaves this box.
                  _dragRect = new Rectangle(
                    new Point(pt.X - SystemInformation.DragSize.Width / 2,
                              pt.Y - SystemInformation.DragSize.Height / 2),
                    SystemInformation.DragSize);

                  // Snapping the cursor to the drag point keeps the objects from jumping by the
                  // offset between click and object on the first drag move.
                  Cursor.Position = pt;
                }
              }

              MainForm.RefreshViewScreens();
            }
            else if (SelectedObjectGroup.Current != null)
            {
              // Clicking empty ground or an indestructible object clears the selection.
              SelectedObjectGroup.Current.Dispose();
              SelectedObjectGroup.Current = null;
              MainForm.RefreshViewScreens();
            }

            if (isRightDown)
            {
              // Remembered so the click handler can tell a plain right click from one that moved
              // between press and release.
              _rightClickPoint = e.Location;
            }
            else
            {
              // Point.Empty marks "no right press"; a later left click then cannot match it.
              _rightClickPoint = Point.Empty;
            }
          }
        }
      }

      /// <summary> 
      /// Overridden. Show the object editing context menu 
      /// when the object is right mouse button clicked. 
      /// </summary>
      /// <inheritdoc />
      protected override void OnMouseClick(MouseEventArgs e)
      {
        base.OnMouseClick(e);
        // The menu opens only when the release happens where the press did and a selection exists.
        if (!DesignMode
            && (e.Button & MouseButtons.Right) == MouseButtons.Right
            && _rightClickPoint == e.Location
            && SelectedObjectGroup.Current != null)
        {
          ObjectBase obj = GetObjectAt(e.Location);

          if (obj != null
              && !(obj is IndestructibleObjectBase))
          {
            this.MainForm.ObjEditControl.Show(PointToScreen(e.Location));
          }
        }
      }

      /// <summary> 
      /// Overridden. Do drag and drop if the mouse moves beyond the drag rect. 
      /// </summary>
      /// <inheritdoc /> 
      protected override void OnMouseMove(MouseEventArgs e)
      {
        base.OnMouseMove(e);

        // An empty rectangle means no left press on a selected object is pending, so plain moves
        // do nothing.
        if (!DesignMode && _dragRect != Rectangle.Empty)
        {
          if ((e.Button & MouseButtons.Left) == MouseButtons.Left)
          {
            Point pt = PointToScreen(e.Location);

            if (!_dragRect.Contains(pt) && SelectedObjectGroup.Current != null)
            {
              // Saved before the drag starts so Escape can put the objects back there.
              _dragStartVector = SelectedObjectGroup.Current.DragPoint;
              // DoDragDrop blocks until the drag ends, and the drag events below run meanwhile.
              DoDragDrop(SelectedObjectGroup.Current, DragDropEffects.Move);
            }
          }
          else
          {
            // Button released without leaving the box: the pending drag is dropped.
            _dragRect = Rectangle.Empty;
          }
        }
      }

      /// <summary>
      /// Overridden. Move the selected objects to the drop position 
      /// and add them to the object list.
      /// </summary>
      protected override void OnDragEnter(DragEventArgs e)
      {
        base.OnDragEnter(e);

        if (!DesignMode && SelectedObjectGroup.Current != null)
        {
          if (e.Data.GetDataPresent(SelectedObjectGroup.Current.GetType()))
          {
            Vector v = ClientToWorldAtGround(PointToClient(new Point(e.X, e.Y)));

            if (v != Vector.Empty)
            {
              SelectedObjectGroup.Current.MoveTo(v);
              MainForm.AddObjects(SelectedObjectGroup.Current);
              _selectedObjectsAdded = true;

              MainForm.RefreshViewScreens();
            }
          }
        }
      }

      /// <summary>
      /// Overridden. Check if drag and drop is supported.
      /// </summary>
      protected override void OnDragOver(DragEventArgs e)
      {
        base.OnDragOver (e);
        
        if (!DesignMode)
        {
          // Refused by default; only a drag of the current group's type is accepted.
          e.Effect = DragDropEffects.None;

          if (SelectedObjectGroup.Current != null
              && e.Data.GetDataPresent(SelectedObjectGroup.Current.GetType()))
          {
            e.Effect = DragDropEffects.Move;

            Vector v = ClientToWorldAtGround(PointToClient(new Point(e.X, e.Y)));

            if (v != Vector.Empty)
            {
              SelectedObjectGroup.Current.MoveTo(v);

              // Adds the objects again if an earlier drag leave removed them.
              if (!_selectedObjectsAdded)
              {
                MainForm.AddObjects(SelectedObjectGroup.Current);
                _selectedObjectsAdded = true;
              }

              MainForm.HasChanges = true;
              MainForm.RefreshViewScreens();
            }
          }
        }
      }

      /// <summary>
      /// Overridden. Remove the objects from the object list and 
      /// the viewcreen when the drag leaves the viewscreen. 
      /// </summary>
      protected override void OnDragLeave(EventArgs e)
      {
        base.OnDragLeave(e);
        if (!DesignMode)
        {
          // Removed so the objects disappear while the cursor is outside; a re-entry adds them
          // back.
          MainForm.RemoveObjects(SelectedObjectGroup.Current);
          _selectedObjectsAdded = false;
          MainForm.RefreshViewScreens();
        }
      }

      /// <summary>
      /// Overridden. Ends the drag and drop. 
      /// </summary>
      /// <inheritdoc />
      protected override void OnDragDrop(DragEventArgs e)
      {
        base.OnDragDrop(e);
        if (!DesignMode)
        {
          EndDrag();
        }
      }

      /// <summary>
      /// Overridden. Cancel the drag and drop if the escape key was pressed. 
      /// </summary>
      /// <inheritdoc />
      protected override void OnQueryContinueDrag(QueryContinueDragEventArgs e)
      {
        base.OnQueryContinueDrag(e);
        if (!DesignMode && e.EscapePressed)
        {
          // Inside a drag started here, Escape restores the start position and drops, so the
          // objects stay in the list where they began.
          if (_dragRect != Rectangle.Empty)
          {
            // Put the objects back where the drag started. 
            SelectedObjectGroup.Current.MoveTo(_dragStartVector);
            if (!_selectedObjectsAdded)
            {
              MainForm.AddObjects(SelectedObjectGroup.Current);
              _selectedObjectsAdded = true;
            }
            e.Action = DragAction.Drop;
          }
          else
          {
            // Without a pending drag from this view, the drag is cancelled outright.
            e.Action = DragAction.Cancel;
          }

          EndDrag();
        }
      }

      #endregion

      /// <summary>
      /// Used to clean up after drag and drop and redraw the screen.
      /// </summary>
			private void EndDrag()
			{
				// Reset so the next press starts with a fresh flag and no pending drag rectangle.
				_selectedObjectsAdded = false;
        _dragRect = Rectangle.Empty;
				MainForm.RefreshViewScreens();
			}

      /// <summary>
      /// Overridden. Dispose the components.
      /// </summary>
      /// <inheritdoc />
      protected override void Dispose(bool disposing)
      {
        // Disposes the container holding the tooltip before the base disposal.
        if (disposing && components != null)
        {
          components.Dispose();
        }
        base.Dispose(disposing);
      }

      /// <summary>
      /// Initialize the components of the viewscreen.
      /// </summary>
      private void InitializeComponent()
      {
        components = new Container();
        toolTip1 = new ToolTip(components);
        SuspendLayout();
        AllowDrop = true;
        AutoScaleDimensions = new SizeF(6F, 13F);
        Name = "WorldDesignerViewScreen";
        ResumeLayout(false);
      }

		}
} 
