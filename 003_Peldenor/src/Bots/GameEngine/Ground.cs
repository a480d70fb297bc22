/*
 * Ground is an indestructible scene object that uses its diffuse color as ambient, takes surface
 * and collision points from no mesh side, and casts no shadow.
 */
using Peldenor.Bots.AI;

namespace Peldenor.Bots.GameEngine
{
    public class Ground : IndestructibleObjectBase
    {
        internal override bool UseDiffuseColorAsAmbient
        {
            get { return true; }
        }

        internal override ObjectMeshSides SurfacePointSides
        {
            get { return ObjectMeshSides.None; }
        }

        internal override ObjectMeshSides CollisionPointSides
        {
            get { return ObjectMeshSides.None; }
        }

        internal override bool HasShadow
        {
            get { return false; }
        }


        /// <summary>
        /// Fixes the name to "ground", the position to the origin and the heading to 0, so only the
        /// mesh and texture patterns vary between instances.
        /// </summary>
        internal Ground(string meshFileNamePattern, string textureFileNamePattern)
            : base(meshFileNamePattern, textureFileNamePattern, "ground", Vector.Origin, 0)
        {
        }

        public Ground(ObjectCreationInfo creationInfo, IObjectState state)
            : base(creationInfo, state)
        {
        }
    }
}
