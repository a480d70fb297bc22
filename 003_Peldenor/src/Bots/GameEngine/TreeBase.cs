using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using Peldenor.Bots.AI;

namespace Peldenor.Bots.GameEngine
{
    /// <summary>
    /// Base class for tree obstacles. Collision is tested only against a vertical trunk cylinder of
    /// radius TrunkRadius, ignoring trunk height.
    /// </summary>
    internal abstract class TreeBase : ObjectBase
    {
        #region Protected Properties

        // There might be more than one tree mesh resource files.  For each different scenario, 
        // we'll have different characteristics for tree collision for e.g. the radius of the trunk.
        // Child classes should override this property which we use when checking for collisions.
        protected abstract float TrunkRadius { get; }

        #endregion

        #region Private Fields

        private readonly float _minDistanceBeforeCollision = 0.15f;
        /// <summary>
        /// TrunkRadius plus the 0.15 margin, set in FinishInit; a collision point closer than this
        /// to the trunk axis counts as a hit.
        /// </summary>
        private float _minDistFromCenterBeforeCollision;
        /// <summary>
        /// Y is float.MinValue so the center never matches a real height; collision code replaces Y
        /// with the other object's height before measuring.
        /// </summary>
        private readonly Vector3 _meshCenter = new Vector3(0, float.MinValue, 0);

        private Vector3 _significantArea;

        #endregion

        #region Overriden Properties

        protected override float MinDistanceBeforeCollision
        {
            get { return _minDistanceBeforeCollision; }
        }

        internal override Cull CullMode
        {
            get { return Cull.None; }
        }

        internal override ObjectMeshSides CollisionPointSides
        {
            get { return ObjectMeshSides.None; }
        }

        internal override Vector3 MeshCenter
        {
            get { return _meshCenter; }
        }

        internal override Vector3 SignificantArea
        {
            get { return _significantArea; }
        }

        #endregion

        public TreeBase(string meshFileNamePattern, string textureFileNamePattern, string name,
            Vector position, float heading)
            : base(meshFileNamePattern, textureFileNamePattern, name, position, heading)
        {
            ObjectType = ScannedObjectType.Tree;

            // Both constructors must end here because the derived fields depend on the abstract
            // TrunkRadius, which only the subclass supplies.
            FinishInit();
        }

        public TreeBase(ObjectCreationInfo creationInfo, IObjectState state)
            : base(creationInfo, state)
        {
            FinishInit();
        }

        private void FinishInit()
        {
            // For example, a trunk radius of 0.3 gives a hit distance of 0.45 from the trunk axis.
            _minDistFromCenterBeforeCollision = TrunkRadius + MinDistanceBeforeCollision;

            // Define points close to trunk's surface for collisions
            SurfacePointDist = new Vector3(TrunkRadius * 0.6f, 0.67f, TrunkRadius * 0.6f);

            // Unbounded in Y so the area spans the whole height; X and Z extend 0.1 past the
            // trunk.
            _significantArea = new Vector3(TrunkRadius + 0.1f, float.MaxValue, TrunkRadius + 0.1f);
        }

        #region Overriden Methods

        /// <summary>
        /// Only objects that declare collision point sides are tested; trees themselves declare
        /// none, so two trees never test each other. A hit is reported at the first collision point
        /// inside the margin.
        /// </summary>
        internal override bool WouldCollide(IObjectState otherObjProposedState, ObjectBase otherObj, out bool handled)
        {
            if (otherObj.CollisionPointSides == ObjectMeshSides.None)
            {
                handled = false;
            }
            else
            {
                Vector tempPos = State.Position;
                Vector3 myCenter = tempPos.Vector3;
                // Flattening to the other object's center height makes the distance below a
                // horizontal one.
                myCenter.Y = otherObj.MeshInfo.Center.Y;

                // Check if the other object's (extended) bounding box intersects with the tree's trunk area
                // (doesn't take the trunk's height into consideration)
                Vector3 vecToCenter = otherObj.GetCenter() - myCenter;
                float dist = vecToCenter.Length();
                // Cheap bounding-sphere rejection before transforming every collision point.
                if (dist < TrunkRadius + otherObj.MeshInfo.Radius)
                {
                    // Transform the object's relative collision points into absolute coordinates
                    Matrix transformMatrix = otherObj.GetTransformedMatrix(otherObjProposedState);
                    // Points are transformed with the proposed state, so the test applies to where
                    // the object would be, not where it is.
                    Vector3[] transformedPts = Vector3.TransformCoordinate(otherObj.MeshInfo.CollisionPoints,
                        transformMatrix);
                    for (int i = 0; i < transformedPts.Length; i++)
                    {
                        Vector3 transformedPt = transformedPts[i];

                        // Check if a collision point is inside or very close to the tree's trunk area.
                        // Create a temporary Vector3 with the center's Y value of the (horizontal)
                        // collision point of the other object.
                        myCenter.Y = transformedPt.Y;
                        dist = Vector3.Subtract(myCenter, transformedPt).Length();
                        if (dist < _minDistFromCenterBeforeCollision)
                        {
                            handled = RespondToCollision(otherObj, myCenter, transformedPts[i], false);
                            return true;
                        }
                    }
                }
                handled = false;
            }
            return false;
        }

        #endregion
    }
}
