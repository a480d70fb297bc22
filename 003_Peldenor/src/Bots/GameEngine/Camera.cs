using System;
using System.Windows.Forms;
using System.Collections.Generic;
using Peldenor.Core.Diagnostics;
using Peldenor.Bots.Controls;
using Peldenor.Bots.AI;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using D3D = Microsoft.DirectX.Direct3D;

namespace Peldenor.Bots.GameEngine
{
	/// <summary>
	/// A class which hold data about a camera. The camera can be attached such that
	/// it copies the position and orientation of another game object.
	/// </summary>
	[Serializable]
	public class Camera
	{
		/// <summary>
		/// Hold data about the viewport.
		/// </summary>
		[NonSerialized]
		private ViewScreen _viewScreen;
				
		/// <summary>
		/// Holds reference to the game object.
		/// </summary>
		private Peldenor.Bots.GameEngine.Game _game;
		
		/// <summary>
		/// Holds the game object.
		/// </summary>
		private ObjectBase _obj;

		/// <summary>
		/// Position of the camera.
		/// </summary>
		private Vector _position;

		/// <summary>
		/// Heading of the camera.
		/// </summary>
		private float _heading;

		/// <summary>
		/// Pitch of the camera.
		/// </summary>
		private float _pitch;

		/// <summary>
		/// FieldOfView angle of the camera.
		/// </summary>
		private float _fieldOfView;

		/// <summary>
		/// Holds the orientation of the camera.
		/// </summary>
		private CameraOrientationBase _orientation;

		/// <summary>
		/// Array of Vector3's which hold direction from the object's position
		/// to the 8 corners of the camera's frustum.
		/// </summary>
		internal static readonly Vector3[] AbsFrustumCorners = new Vector3[]
			{
				new Vector3(-1,-1,0),
				new Vector3(1,-1,0),
				new Vector3(-1,1,0),
				new Vector3(1,1,0),
				new Vector3(-1,-1,1),
				new Vector3(1,-1,1),
				new Vector3(-1,1,1),
				new Vector3(1,1,1),
			};

		/// <summary>
		/// Holds target the camera is looking at.
		/// </summary>
		private Vector3 _target;

		/// <summary>
		/// Aspect ratio of the scene.
		/// </summary>
		private float _aspectRatio = 4.0f/3.0f;

		/// <summary>
		/// Far plane distance of the camera.
		/// </summary>
		private float _range = 150.0f;

		/// <summary>
		/// Matrix used to project the 3D scene onto a 2D surface.
		/// </summary>
		private Matrix _projectionMatrix;

		/// <summary>
		/// Matrix which defines the position of the camera in the 3D world. 
		/// This matrix represents the world-view-transformation-matrix.
		/// </summary>
		private Matrix _lookAtMatrix;

		/// <summary>
		/// Holds direction that is “up” (from the Camera´s perspective).
		/// </summary>
		private Vector3 _upVector = new Vector3(0, 1, 0);

		/// <summary>
		/// Holds a matrix which transforms points of the viewing frustum.
		/// </summary>
		private Matrix _frustumMatrix;
		
		/// <summary>
		/// Filled by ComputeFrustum; until it runs every plane is zero and the frustum tests accept
		/// everything.
		/// </summary>
		private readonly Plane[] _frustumPlanes = new Plane[6];

		private Vector3[] _frustumCorners;

		private float _fieldOfViewYRadians;
		
		/// <summary>
		/// Gets the aspect ratio of the scene.
		/// </summary>
		internal float AspectRatio
		{
			get { return _aspectRatio; }
		}

		/// <summary>
		/// Gets or sets the ViewScreen associated to this camera
		/// </summary>
		internal ViewScreen ViewScreen
		{
			get { return _viewScreen; }
			set
			{
				// Moves the Resize handler to the new screen and applies its size at once.
				if (_viewScreen != value)
				{
					if (_viewScreen != null)
					{
						_viewScreen.Resize -= 
							new EventHandler(_viewScreen_Resize);
					}
					_viewScreen = value;
					if (_viewScreen != null)
					{
						_viewScreen.Resize += new EventHandler(_viewScreen_Resize);
						_viewScreen_Resize(_viewScreen, EventArgs.Empty);
					}
				}
			}
		}

		/// <summary>
		/// Gets the game object.
		/// </summary>
		internal Game Game
		{
			get
			{
				if (_game == null)
				{
					_game = Obj.Game;
				}
				return _game;
			}
		}

		/// <summary>
		/// Gets world level in which the viewport is currently working in.
		/// </summary>
		internal World World
		{
			get { return Game.World; }
		}

		/// <summary>
		/// Gets game object.
		/// </summary>
		internal ObjectBase Obj
		{
			get { return _obj; }
			set
			{
				// On detaching, the current tracked pose is copied into the fields so the camera
				// stays where it was.
				if (value == null)
				{
					_position = Position;
					_heading = Heading;
					_pitch = Pitch;
				}
				_obj = value;
				if (_orientation != null)
				{
					_orientation.Obj = value;
				}
			}
		}

		/// <summary>
		/// Gets or sets the position of the camera.
		/// </summary>
		public Vector Position
		{
			get
			{
				// An attached camera reads its pose from the orientation; the stored fields are
				// used only when detached.
				if (_obj == null)
				{
					return _position;
				}
				else
				{
					return Orientation.Position;
				}
			}
			set { _position = value; }
		}

		/// <summary>
		/// Gets or sets the heading of the camera.
		/// </summary>
		public float Heading
		{
			get
			{
				if (_obj == null)
				{
					return _heading;
				}
				else
				{
					return Orientation.Heading;
				}
			}
			// The setter only writes the stored field, which has no effect while an object is
			// attached.
			set
			{
				_heading =
					Peldenor.Bots.AI.Geometry.NormalizeHeading(value);
			}
		}

		/// <summary>
		/// Gets or sets the pitch of the camera.
		/// </summary>
		public float Pitch 
		{ 
			get
			{
				if (_obj == null)
				{
					return _pitch;
				}
				else
				{
					return Orientation.Pitch;
				}
			}
			set
			{
				_pitch = value;
			}
		}

		/// <summary>
		/// Gets or sets the maximum visibility range.
		/// </summary>
		public float Range
		{
			get { return _range; }
			set { _range = value; }
		}

		/// <summary>
		/// Gets or sets the field of view angle of the camera.
		/// </summary>
		public float FieldOfView
		{
			get { return _fieldOfView; }
			set
			{
				// The radian value is recomputed only when the angle changes; UpdateView uses it.
				if (_fieldOfView != value)
				{
					_fieldOfView = value;
					_fieldOfViewYRadians = 
						Microsoft.DirectX.Direct3D.Geometry.DegreeToRadian(_fieldOfView);
				}
			}
		}
		
		internal CameraOrientationBase Orientation
		{
			get { return _orientation; }
			set { _orientation = value; }
		}

		internal Vector3 Target
		{
			get { return _target; }
		}
		
		internal Vector3 UpVector
		{
			get { return _upVector; }
			set { _upVector = value; }
		}

		internal Matrix ProjectionMatrix
		{
			get { return _projectionMatrix; }
		}

		internal Matrix LookAtMatrix
		{
			get { return _lookAtMatrix; }
		}

		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="game">The game object.</param>
		/// <param name="viewScreen">Viewport.</param>
		/// <param name="position">Starting position.</param>
		/// <param name="heading">Starting heading(angle between North and sensor).</param>
		/// <param name="pitch">Starting pitch.</param>
		public Camera(Game game, ViewScreen viewScreen, Vector position, 
			float heading, float pitch) : this(null, null)
		{
			_game = game;
			_position = position;
			_heading = heading;
			_pitch = pitch;
			this.ViewScreen = viewScreen;
		}

		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="obj">The game object to attach the camera to.</param>
		/// <param name="orientation">Orientation of the game object.</param>
		internal Camera(ObjectBase obj, CameraOrientationBase orientation)
		{
			_obj = obj;
			if (_obj != null)
			{
				_position = _obj.State.Position;
				_heading = _obj.State.Heading;
			}
			_orientation = orientation;
			FieldOfView = 45.0f;
		}

		/// <summary>
		/// Tests weather this camera can see a game object(passed in as argument). At least
		/// one of the target game object's surface points must be visible within the 
		/// camera's viewing frustum.
		/// </summary>
		/// <param name="targetObj">The game object to test visibility with.</param>
		/// <param name="scannedObj"></param>
		/// <returns>True if the twwo objects can see each other.</returns>
		internal bool CanSee(ObjectBase targetObj, out ScannedObject scannedObj)
		{
			// A cheap sphere test against the frustum runs before checking each surface point.
			if ((targetObj.SurfacePointSides != ObjectMeshSides.None) 
				&& IsInViewFrustum(targetObj))
			{
				Vector3[] pointPositions;
								
				// Apply robots matrix
				pointPositions = 
					Vector3.TransformCoordinate(targetObj.MeshInfo.SurfacePoints,
					targetObj.TransformedMatrix);
				
				//For each surface point
				List<Vector3> visiblePoints = new List<Vector3>();
				for (int i = 0; i < pointPositions.Length; ++i)
				{
					Vector3 point = pointPositions[i];
					if (IsInViewFrustum(point))
					{
						// can scan now
						bool visible = true;
						// Any one is hitting me?
						//now check for collisions
						foreach(ObjectBase otherObj in World.Objects.Values)
						{
							// Projectiles never block sight; the object carrying the camera is
							// skipped.
							if ((otherObj != Obj) && !(otherObj is ProjectileBase) 
								&& IsInViewFrustum(otherObj))
							{
								// Transform our surface point position to the other matrix
								// model space.
								Matrix o_inv = Matrix.Invert(otherObj.TransformedMatrix);
								
								Vector3 other_scanner_pos = 
									Vector3.TransformCoordinate(Position.Vector3, o_inv);
								Vector3 transformedPoint = Vector3.TransformCoordinate(
									point, o_inv);
								Vector3 otherDir = transformedPoint - other_scanner_pos;
								//due to a lack of better functions, do the old octtree/polygon mesh collision
								IntersectInformation intersect;
								if (otherObj.MeshInfo.Mesh.Intersect(
									other_scanner_pos, otherDir, out intersect))
								{
									// A hit counts as blocking only if it lies more than 0.5 units
									// short of the point, so a target's own surface or near
									// neighbours do not hide it.
									float distanceFactor = 0.5f;
									Vector3 intersectPoint = otherObj.MeshInfo.GetIntersectPoint(intersect);
									intersectPoint.TransformCoordinate(otherObj.TransformedMatrix);
									// calculate offset of 0.5. otherwise wrong results will 
									// appear for objects that are to close to each other
									if (otherDir.Length() - (intersectPoint - Position.Vector3).Length()
										> distanceFactor)
									{
										//there is an obstacle between us.
										visible = false;
										break;
									}
								}
							}
						}
						if (visible)
						{
							visiblePoints.Add(point);
						}
					}
				}

				// An object is visible when at least one surface point is unblocked.
				if (visiblePoints.Count == 0)
				{
					scannedObj = null;
					return false;
				}
				else
				{
					scannedObj = new ScannedObject(targetObj, visiblePoints);
					return true;
				}
			}

			scannedObj = null;

			return false;
		}

		/// <summary>
		/// Updates camera's viewing matrix based on it's current position.
		/// Projection matrix will need to be updated if the screen size changes.
		/// </summary>
		internal void UpdateView()
		{
			// calculate the attributes of the camera matrix based on heading and pitch
			float headRads =
				Microsoft.DirectX.Direct3D.Geometry.DegreeToRadian(this.Heading);
			// Pitch is measured from the horizon, so 90 minus pitch gives the angle from straight
			// up; pitch 0 gives a level target.
			float pitchRads = 
				Microsoft.DirectX.Direct3D.Geometry.DegreeToRadian(90 - this.Pitch);

			// The target lies one unit from the camera: heading 0 looks along +Z, heading 90 along
			// +X.
			_target = new Vector3(
				Position.X + (float)Math.Sin(headRads) * (float)Math.Sin(pitchRads),
				Position.Y + (float)(Math.Cos(pitchRads)),
				Position.Z + (float)Math.Sin(pitchRads) * (float)Math.Cos(headRads));

			_lookAtMatrix =
				Matrix.LookAtLH(Position.Vector3, _target, UpVector);

			// The near plane is fixed at 0.05; Range sets the far plane.
			_projectionMatrix = 
				Matrix.PerspectiveFovLH(_fieldOfViewYRadians, _aspectRatio, 0.05f, _range);
		}

		/// <summary>
		/// Requires UpdateView first; unprojects the clip-space cube corners to world space to
		/// build six inward-facing planes.
		/// </summary>
		internal void ComputeFrustum()
		{
			_frustumMatrix = Matrix.Multiply(_lookAtMatrix,  _projectionMatrix);
			_frustumMatrix.Invert();

			// Unproject camera frustum edge points.
			_frustumCorners = Vector3.TransformCoordinate(AbsFrustumCorners, 
				_frustumMatrix);
					
			// Set up frustum planes. Frustum planes are pointing inward.

			// Near plane: Points 0,1,2
			_frustumPlanes[0] = 
				Plane.FromPoints(_frustumCorners[0], 
				_frustumCorners[1], _frustumCorners[2]);
			
			// Far plane: Points 6,5,7
			_frustumPlanes[1] = 
				Plane.FromPoints(_frustumCorners[6],
				_frustumCorners[7], _frustumCorners[5]);
			
			// Left plane. Points 2,6,4
			_frustumPlanes[2] = 
				Plane.FromPoints(_frustumCorners[2],
				_frustumCorners[6], _frustumCorners[4]);
			
			// Right plane. Points 7,3,5
			_frustumPlanes[3] = 
				Plane.FromPoints(_frustumCorners[7],
				_frustumCorners[3], _frustumCorners[5]);
			
			// Top plane. Points 2,3,6
			_frustumPlanes[4] = 
				Plane.FromPoints(_frustumCorners[2],
				_frustumCorners[3], _frustumCorners[6]);
			
			// Bottom plane. Points 1,0,4
			_frustumPlanes[5] = 
				Plane.FromPoints(_frustumCorners[1],
				_frustumCorners[0], _frustumCorners[4]);
		}

		/// <summary>
		/// Same direction as UpdateView computes, but as a unit vector without the camera position.
		/// </summary>
		internal Vector3 GetLookAtVector()
		{
			// calculate the attributes of the camera matrix based on heading and pitch
			float headRads =
				Microsoft.DirectX.Direct3D.Geometry.DegreeToRadian(this.Heading);
			float pitchRads = 
				Microsoft.DirectX.Direct3D.Geometry.DegreeToRadian(90 - this.Pitch);

			Vector3 target = new Vector3(
				(float)Math.Sin(headRads) * (float)Math.Sin(pitchRads),
				(float)(Math.Cos(pitchRads)),
				(float)Math.Sin(pitchRads) * (float)Math.Cos(headRads));

			return target;
		}

		internal bool IsInViewFrustum(ObjectBase obj)
		{
			Vector3 objCenter = obj.GetCenter();
            foreach (Plane plane in _frustumPlanes)
			{
				// The plane equation gives a signed distance; an object is outside only when its
				// whole bounding sphere lies behind some plane.
				if ((plane.A * objCenter.X + plane.B * objCenter.Y
					+ plane.C * objCenter.Z + plane.D)
                    <= -obj.MeshInfo.Radius)
				{
					return false;
				}
			}
			return true;
		}

		internal bool IsInViewFrustum(Vector3 point)
		{
			foreach (Plane plane in _frustumPlanes)
			{
				// Points up to 0.1 units outside a plane still count as inside.
				if ((plane.A * point.X + plane.B * point.Y
					+ plane.C * point.Z + plane.D) <= -0.1f)
				{
					return false;
				}
			}
			return true;
		}

		private void _viewScreen_Resize(object sender, EventArgs e)
		{
			// A minimized window has a zero client height, so the aspect ratio is not updated
			// then.
			if (Peldenor.Bots.GameEngine.Game.MainForm.WindowState
				!= FormWindowState.Minimized)
			{
				_aspectRatio = (float)_viewScreen.ClientSize.Width / (float)_viewScreen.ClientSize.Height;

				// Update camera parameter.
				this.UpdateView();

				_viewScreen.Invalidate();
			}
		}
	}
}
