using Peldenor.Bots.AI;

namespace Peldenor.Bots.GameEngine
{
    /// <summary>
    /// An object that no damage can wear down, such as the ground and the outer walls.
    /// </summary>
    public abstract class IndestructibleObjectBase : ObjectBase
    {
        /// <summary>
        /// Infinite, so every hit adds no damage.
        /// </summary>
        internal override float Constitution
        {
            get { return float.PositiveInfinity; }
        }

        internal IndestructibleObjectBase(string meshFileNamePattern, string textureFileNamePattern, string name,
            Vector position, float heading)
            : base(meshFileNamePattern, textureFileNamePattern, name, position, heading)
        {
        }

        public IndestructibleObjectBase(ObjectCreationInfo creationInfo, IObjectState state)
            : base(creationInfo, state)
        {
        }
    }
}
