using System;

namespace Peldenor.Bots.GameEngine
{
    /// <summary>
    /// Sides of a mesh that surface and collision points are taken from.
    /// </summary>
    [Flags]
    public enum ObjectMeshSides
    {
        None = 0,
        NoSide = None,
        Front = 1,
        Back = 2,
        Left = 4,
        Right = 8,
        Top = 16,
        Bottom = 32,
        AllExceptBottom = Front | Back | Left | Right | Top,
        All = AllExceptBottom | Bottom
    }
}
