/*
 * A rock obstacle with a Constitution of 3 that takes collision points from all sides of its mesh.
 */
using Peldenor.Bots.AI;

namespace Peldenor.Bots.GameEngine
{
    internal class Rock : ObjectBase
    {
        #region Internal properties

        internal override ObjectMeshSides CollisionPointSides
        {
            get { return ObjectMeshSides.All; }
        }

        internal override float Constitution
        {
            get { return 3.0f; }
        }

        #endregion Internal properties

        #region Public constructors

        public Rock(string meshFileNamePattern, string textureFileNamePattern, Vector position, float heading)
            : base(meshFileNamePattern, textureFileNamePattern, "rock", position, heading)
        {
            // Only the new-object constructor sets ObjectType. The other constructor hands
            // everything to the base class.
            ObjectType = ScannedObjectType.Rock;
        }

        public Rock(ObjectCreationInfo creationInfo, IObjectState state)
            : base(creationInfo, state)
        {
        }

        #endregion Public constructors
    }
}
