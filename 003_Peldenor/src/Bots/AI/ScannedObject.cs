using System;
using System.Collections.Generic;
using Microsoft.DirectX.Direct3D;
using Peldenor.Bots.GameEngine;
using Microsoft.DirectX;
using VPoint=System.Drawing.Point;
using VPointF=System.Drawing.PointF;

namespace Peldenor.Bots.AI
{
    /// <summary>
    /// A scanned object (not a robot body, since all visible)
    /// </summary>
    [Serializable]
    public sealed class ScannedObject
    {
        /// <summary>
        /// Creates a scanned object from its scanned points
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="scannedPoints"></param>
        internal ScannedObject(ObjectBase obj, List<Vector3> scannedPoints)
        {
            _obj = obj;
            _scannedPoints = scannedPoints;
        }

        /// <summary>
        /// Calculates the position and surface area from the scanned points of this object
        /// </summary>
        internal void Init()
        {
            // Calculating from world space to window space
            Viewport viewport = World.Device.Viewport;
            // Every scanned world point is projected into window coordinates so the points can be
            // binned on a screen grid.
            Vector3[] viewPoints = new Vector3[_scannedPoints.Count];
            int i;
            for (i = 0; i < _scannedPoints.Count; i++)
            {
                viewPoints[i] = Vector3.Project(_scannedPoints[i], viewport, World.Device.Transform.Projection,
                                                World.Device.Transform.View, Matrix.Identity);
            }
            int width = viewport.Width;
            int height = viewport.Height;

            // Size of a grid cell in window space
            float widthDraw = width/75f;
            float heightDraw = height/75f;

            // Updating the points collection
            Dictionary<VPointF, Vector3> points =
                new Dictionary<VPointF, Vector3>(_scannedPoints.Count);
            for (float y = 0; y < height; y += heightDraw)
            {
                for (float x = 0; x < width; x += widthDraw)
                {
                    VPointF point = new VPointF(x, y);
                    for (int j = 0; j < _scannedPoints.Count; j++)
                    {
                        Vector3 res = viewPoints[j];
                        // A point falls in a cell when it lies within one cell size of the cell
                        // corner, so one point can land in up to four neighbouring cells.
                        if (Math.Abs(res.X - x) <= widthDraw && Math.Abs(res.Y - y) <= heightDraw)
                        {
                            Vector3 ptTmp;
                            if (!points.TryGetValue(point, out ptTmp))
                            {
                                points[point] = res;
                            }
                            else
                            {
                                // Each further point in a cell moves the stored value halfway
                                // toward it, so later points weigh more than a true mean would.
                                points[point] = (ptTmp - res)*0.5f + res;
                            }
                        }
                    }
                }
            }

            // Finding out the average position of the object
            Vector3 avgPosition = Vector3.Empty;
            // Picks the binned point with the smallest summed distance to all the others, a medoid
            // that resists outliers; with no points the position stays at the origin.
            float avgTotalDistance = float.MaxValue;
            foreach (Vector3 pt in points.Values)
            {
                float totalDistance = 0;
                foreach (Vector3 otherPt in points.Values)
                {
                    Vector3 v = otherPt - pt;
                    float len = v.Length();
                    totalDistance += len;
                }
                if (totalDistance < avgTotalDistance)
                {
                    avgPosition = pt;
                    avgTotalDistance = totalDistance;
                }
            }

            // The chosen point is in window space and must be taken back to world space with the
            // same matrices used for projecting.
            avgPosition.Unproject(World.Device.Viewport, World.Device.Transform.Projection,
                                  World.Device.Transform.View, Matrix.Identity);
            _position = new Vector(avgPosition);
            // With 16 points this gives sqrt((16 - 8 - 1) * SurfacePointArea), which is sqrt(7 *
            // SurfacePointArea); below about 6 points the factor goes negative and the result is
            // NaN.
            _surfaceArea = (float)Math.Sqrt((_scannedPoints.Count - 2f*(float)Math.Sqrt(_scannedPoints.Count) - 1f)
                * _obj.SurfacePointArea);
        }

        /// <summary>
        /// The game we're running
        /// </summary>
        internal Game Game
        {
            get { return Obj.Game; }
        }

        /// <summary>
        /// The world we're in
        /// </summary>
        internal World World
        {
            get { return Game.World; }
        }

        /// <summary>
        /// The object we've scanned
        /// </summary>
        internal ObjectBase Obj
        {
            get { return _obj; }
        }

        private ObjectBase _obj;
        private Vector _position = Vector.Empty;
        private float _surfaceArea = -1;
        private ScannedObjectType _objectType;

        /// <summary>
        /// Position of this object
        /// </summary>
        public Vector Position
        {
            get { return _position; }
        }

        /// <summary>
        /// Surface area of this object
        /// </summary>
        public float SurfaceArea
        {
            get { return _surfaceArea; }
        }

        /// <summary>
        /// The type of this object
        /// </summary>
        public ScannedObjectType ObjectType
        {
            get { return _objectType; }
            internal set { _objectType = value; }
        }

        /// <summary>
        /// The raw points only feed Init; Position and SurfaceArea are what get serialized.
        /// </summary>
        [NonSerialized]
        private List<Vector3> _scannedPoints;
    }
}
