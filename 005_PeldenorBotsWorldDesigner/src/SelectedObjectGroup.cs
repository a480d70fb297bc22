using System;
using System.Collections.Generic;

using Peldenor.Bots.AI;
using Peldenor.Bots.GameEngine;

namespace Peldenor.Bots.WorldDesigner
{
  /// <summary>
  /// The objects selected in the world designer; they are dragged, edited and removed together.
  /// </summary>
  public class SelectedObjectGroup : IDisposable
  {
    /// <summary>
    /// Gets or sets the group selected now, or null if nothing is selected.
    /// </summary>
    public static SelectedObjectGroup Current { get; set; }

    private readonly List<ObjectBase> _objects = new List<ObjectBase>();

    /// <summary>
    /// Gets the selected objects.
    /// </summary>
    public List<ObjectBase> Objects
    {
      get { return _objects; }
    }

    /// <summary>
    /// Gets or sets the point that follows the mouse while the group is dragged.
    /// </summary>
    public Vector DragPoint { get; set; }

    /// <summary>
    /// Creates a group that holds the given object.
    /// </summary>
    public SelectedObjectGroup(ObjectBase obj)
    {
      AddObject(obj);
    }

    /// <summary>
    /// Selects the object and adds it to the group.
    /// </summary>
    public void AddObject(ObjectBase obj)
    {
      obj.Selected = true;
      _objects.Add(obj);
    }

    /// <summary>
    /// Deselects the object and takes it out of the group.
    /// </summary>
    public void RemoveObject(ObjectBase obj)
    {
      obj.Selected = false;
      _objects.Remove(obj);
    }

    /// <summary>
    /// Moves the group on the ground so the drag point lands on the given point; heights stay.
    /// </summary>
    public void MoveTo(Vector v)
    {
      Vector offset = v - DragPoint;
      offset.Y = 0;
      foreach (ObjectBase obj in _objects)
      {
        obj.State.Position = obj.State.Position + offset;
      }
      DragPoint = DragPoint + offset;
    }

    /// <summary>
    /// Deselects every object of the group.
    /// </summary>
    public void Dispose()
    {
      foreach (ObjectBase obj in _objects)
      {
        obj.Selected = false;
      }
      _objects.Clear();
    }
  }
}
