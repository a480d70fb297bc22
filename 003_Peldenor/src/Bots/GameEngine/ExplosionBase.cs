/*
 * Defines objects that play their animation once and are then removed, with infinite constitution
 * and no collision sides. Objects built from a name, mesh and texture patterns, a position and a
 * heading are tagged as explosions in ObjectType.
 */
using Peldenor.Bots.AI;

namespace Peldenor.Bots.GameEngine
{
    /// <summary>
    /// An explosion: plays its frames once and then leaves the world. Nothing collides with it
    /// and nothing damages it.
    /// </summary>
    public abstract class ExplosionBase : ObjectBase
    {
        internal override float Constitution
        {
            // An infinite constitution makes any hit add no damage.
            get { return float.PositiveInfinity; }
        }

        internal override ObjectMeshSides CollisionPointSides
        {
            get { return ObjectMeshSides.None; }
        }

        internal override bool RepeatsAnim
        {
            get { return false; }
        }

        internal override bool DestroysAfterAnim
        {
            get { return true; }
        }

        internal ExplosionBase(string meshFileNamePattern, string textureFileNamePattern, string name,
            Vector position, float heading)
            : base(meshFileNamePattern, textureFileNamePattern, name, position, heading)
        {
            ObjectType = ScannedObjectType.Explosion;
        }

        public ExplosionBase(ObjectCreationInfo creationInfo, IObjectState state)
            : base(creationInfo, state)
        {
        }
    }
}
