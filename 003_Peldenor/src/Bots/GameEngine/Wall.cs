/*
 * Wall is an ObjectBase that takes collision points from every mesh side and has a fixed
 * Constitution of 10.
 */
using Peldenor.Bots.AI;

namespace Peldenor.Bots.GameEngine
{
    class Wall : ObjectBase
    {
        internal override ObjectMeshSides CollisionPointSides
        {
            get { return ObjectMeshSides.All; }
        }

        internal override float Constitution
        {
            get { return 10; }
        }

        public Wall(string meshFileNamePattern, string textureFileNamePattern, Vector position, float heading)
            : base(meshFileNamePattern, "Granite01_Texture", "wall", position, heading)
        {
            // Only this constructor assigns ObjectType; the constructor taking creation info and
            // state does not set it here.
            ObjectType = ScannedObjectType.Wall;
        }

        public Wall(ObjectCreationInfo creationInfo, IObjectState state)
            : base(creationInfo, state)
        {
        }
    }
}
