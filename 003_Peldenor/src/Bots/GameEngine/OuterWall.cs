using System.Collections.Generic;
using System.Drawing;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using System.Runtime.Remoting;
using System.Threading;

using Peldenor.Bots.AI;

namespace Peldenor.Bots.GameEngine
{
    /// <summary>
    /// Represents a single OuterWall (indestructible object that the bots cannot
    /// crawl over).
    /// </summary>
    public class OuterWall : IndestructibleObjectBase
    {
        /// <summary>
        /// The wall box is 1 unit thick and 3 high. Collision uses half the thickness for the inner
        /// face and the full thickness for the stuck point.
        /// </summary>
        private static readonly float _wallThickness = 1;
        private static readonly float _halfWallThickness = _wallThickness / 2;
        private static readonly float _wallHeight = 3;

        bool _isNorth, _isSouth, _isWest, _isEast;

        internal static float WallThickness
        {
            get { return OuterWall._wallThickness; }
        }
        internal static float WallHeight
        {
            get { return OuterWall._wallHeight; }
        }

        internal override Cull CullMode
        {
            get { return Cull.None; }
        }

        internal override bool UseDiffuseColorAsAmbient
        {
            get { return false; }
        }

        internal override ObjectMeshSides SurfacePointSides
        {
            get { return ObjectMeshSides.Front; }
        }

        internal override ObjectMeshSides CollisionPointSides
        {
            get { return ObjectMeshSides.None; }
        }

        /// <summary>
        /// This is the distance tolerance between a collision point and its projected stuck point.
        /// A point closer than this counts as embedded in the wall.
        /// </summary>
        protected override float MinDistanceBeforeCollision
        {
            get { return 0.04f; }
        }

        internal OuterWall(string meshFileNamePattern, string textureFileNamePattern, string name,
            Vector position, float heading)
            : base(meshFileNamePattern, textureFileNamePattern, name, position, heading)
        {
            this.Name = name;
            ObjectType = ScannedObjectType.OuterWall;
            FinishInit();
        }

        public OuterWall(ObjectCreationInfo creationInfo, IObjectState state)
            : base(creationInfo, state)
        {
            FinishInit();
        }

        private void FinishInit()
        {
            SurfacePointDist = new Vector3(2F, 2F, 2F);
            // The side is picked from the position alone, in priority order: any Z > 0 is north
            // and any Z < 0 is south. Only walls exactly on Z = 0 are sorted by X into west or
            // east.
            if (State.Position.Z > 0)
                _isNorth = true;
            else if (State.Position.Z < 0)
                _isSouth = true;
            else if (State.Position.X < 0)
                _isWest = true;
            else
                _isEast = true;
        }

        internal override void Load(Device device)
        {
            base.Load(device);
        }

        internal override List<AnimationFrame> CreateFrames()
        {
            return new List<AnimationFrame>(FrameCount) { new AnimationFrame(this, 0, 500) };
        }
        internal override Mesh CreateMesh(out ExtendedMaterial[] materials, out Microsoft.DirectX.Direct3D.Texture texture)
        {
            // The mesh length depends on the world bounds, so the world must be sized before any
            // wall is loaded.
            if (Game.World.BoundingVector == default(Vector))
                throw new GameEngineException("World bounds weren't initialized.");

            // Build a slightly longer box than the world bounding vectors (because
            // otherwise tanks could roll right off the edge).
            Vector worldBnd = Game.World.BoundingVector;
            // For example, with bounds X = 50 the wall is 2*50 + 2*1 = 102 long, overhanging each
            // end by one thickness so the corners close.
            float longLength = 2 * worldBnd.X + 2 * _wallThickness;
            Mesh wallMesh = Mesh.Box(Device, longLength, _wallHeight, _wallThickness);
            // Clone into system memory with 32 bit indices and a PositionNormal
            // vertex format.
            wallMesh = wallMesh.Clone(MeshFlags.Use32Bit | MeshFlags.SystemMemory | MeshFlags.SoftwareProcessing, VertexFormats.PositionNormal, Device);

            // Since the center of the Box is 0,0,0, move the mesh up to be on y=0 plane.
            CustomVertex.PositionNormal[] verts = (CustomVertex.PositionNormal[])wallMesh.LockVertexBuffer(typeof(CustomVertex.PositionNormal), LockFlags.None, wallMesh.NumberVertices);
            try
            {
                int count = verts.Length;
                for (int i = 0; i < count; i++)
                {
                    CustomVertex.PositionNormal curVert = verts[i];
                    // Mesh.Box is centered on the origin. Raising every vertex by half the height
                    // (1.5) puts the base on y = 0 and the top at y = 3.
                    Vector3 transPos = Vector3.TransformCoordinate(curVert.Position, Matrix.Translation(0, _wallHeight / 2, 0));
                    curVert.Position = transPos;
                    curVert.X = transPos.X; curVert.Y = transPos.Y; curVert.Z = transPos.Z;
                    verts[i] = curVert;
                }
                wallMesh.SetVertexBufferData(verts, LockFlags.None);
            }
            finally
            {
                // Unlocking in finally keeps the buffer from staying locked if the vertex rewrite
                // throws.
                wallMesh.UnlockVertexBuffer();
            }

            // Create material(s).
            ExtendedMaterial extMat = new ExtendedMaterial();
            Material mat = new Material();
            mat.Ambient = Color.White;
            extMat.Material3D = mat;
            materials = new ExtendedMaterial[] { extMat };

            // Create texture.
            Bitmap bmp = new Bitmap(1, 1);
            bmp.SetPixel(0, 0, Color.DarkGoldenrod);
            texture = Microsoft.DirectX.Direct3D.Texture.FromBitmap(Device, bmp, Usage.None, Pool.Managed);

            return wallMesh;
        }

        /// <summary>
        /// Checks for collisions between the passed in object and this wall.
        /// </summary>
        /// <param name="otherObjProposedState">Proposed state of the other object.</param>
        /// <param name="otherObj">Must be of same type as this object because the
        /// passed in instance is used to check if collisions would occur (sides may
        /// not match for other obj type).</param>
        /// <param name="handled"></param>
        /// <returns></returns>
        internal override bool WouldCollide(IObjectState otherObjProposedState, ObjectBase otherObj, out bool handled)
        {
            // Objects with no collision points cannot collide with this object.
            if (otherObj.CollisionPointSides == ObjectMeshSides.None)
                goto NoCollision;
            // In order: check if other obj is beyond inside faces of the walls...
            if (_isNorth && otherObjProposedState.Position.Z + otherObj.MeshInfo.Radius > State.Position.Z - _halfWallThickness)
                goto PossibleCollision;
            // Each test fires only for the wall's own side and compares the object's
            // bounding-sphere edge with the wall's inner face, which is at half the thickness from
            // the center.
            if (_isSouth && otherObjProposedState.Position.Z - otherObj.MeshInfo.Radius < State.Position.Z + _halfWallThickness)
                goto PossibleCollision;
            if (_isWest && otherObjProposedState.Position.X - otherObj.MeshInfo.Radius < State.Position.X + _halfWallThickness)
                goto PossibleCollision;
            if (_isEast && otherObjProposedState.Position.X + otherObj.MeshInfo.Radius > State.Position.X - _halfWallThickness)
                goto PossibleCollision;
            else
                goto NoCollision;

            // A collision might have occurred.  Perform proper checks.
        PossibleCollision:
            // Do a height check first, because it's far less expensive, and quick
            // to dismiss.
            if (otherObjProposedState.Position.Y - otherObj.MeshInfo.Radius < _wallHeight)
            {
                // Check if any of the extreme points on the other obj's bound
                // volume are beyond the inside face of the wall.
                Matrix objMatrix = otherObj.GetTransformedMatrix(otherObjProposedState);
                // The first point found embedded triggers the collision response, and the
                // remaining points are not checked.
                foreach (Vector3 point in Vector3.TransformCoordinate(otherObj.MeshInfo.CollisionPoints, objMatrix))
                {
                    Vector3 newStuckPoint = point;
                    // The point is projected onto the plane one full thickness inside the wall
                    // center and then measured against it, so points near or beyond that plane count.
                    if (_isNorth)
                        newStuckPoint.Z = State.Position.Z - _wallThickness;
                    else if (_isSouth)
                        newStuckPoint.Z = State.Position.Z + _wallThickness;
                    else if (_isWest)
                        newStuckPoint.X = State.Position.X + _wallThickness;
                    else
                        newStuckPoint.X = State.Position.X - _wallThickness;
                    // The point is stuck in the wall if it's close enough to it.
                    float distToObj = (newStuckPoint - point).Length();
                    bool beyondPlane = _isNorth ? point.Z > newStuckPoint.Z : _isSouth ? point.Z < newStuckPoint.Z
                        : _isWest ? point.X < newStuckPoint.X : point.X > newStuckPoint.X;
                    if (beyondPlane || distToObj < MinDistanceBeforeCollision)
                    {
                        handled = RespondToCollision(otherObj, newStuckPoint, point, false);
                        return true;
                    }
                }
                // Release (for java client sake, if an exception occurred all would
                // be lost...
                Thread.Sleep(0);
            }

        NoCollision:
            handled = false;
            return false;
        }
    }
}
