using System;
using System.Collections.Generic;
using Peldenor.Bots.AI;

namespace Peldenor.Bots.GameEngine
{
    /// <summary>
    /// Provides the ability to layout a world with individual objects
    /// </summary>
    [Serializable]
    public sealed class CustomWorldLayout : WorldLayoutBase
    {
        /// <summary>
        /// Create a new custom world layout
        /// </summary>
        public CustomWorldLayout()
        {
        }

        /// <summary>
        /// Create a new custom world layout.  If true, it adds ground and walls.
        /// </summary>
        /// <param name="addRequiredObjects"></param>
        public CustomWorldLayout(bool addRequiredObjects)
            : this()
        {
            // The walls stand 50.5 units from the centre on each axis, each turned to face inward
            // toward the arena.
            if (addRequiredObjects)
            {
                Objects.Add(new Ground("GroundGreen01.x", "GroundGreen01_Texture.jpg"));
                Objects.Add(new OuterWall("OuterWall", null, "North wall", new Vector(0, 0, 50.5f), 180.0f));
                Objects.Add(new OuterWall("OuterWall", null, "South wall", new Vector(0, 0, -50.5f), 0.0f));
                Objects.Add(new OuterWall("OuterWall", null, "West wall", new Vector(-50.5f, 0, 0), 90.0f));
                Objects.Add(new OuterWall("OuterWall", null, "East wall", new Vector(50.5f, 0, 0), 270.0f));
            }
        }

        /// <summary>
        /// Allows for serialization/deserialization
        /// </summary>
        /// <param name="objects"></param>
        public CustomWorldLayout(List<ObjectBase> objects)
            : base(objects)
        {
        }
    }
}
