/*
 * Hosts a Direct3D view of a game world inside a WinForms control: it renders the world from a
 * camera, draws a position and heading HUD, and moves a DirectSound 3D listener with the camera. A
 * one-shot thread-pool timer refreshes local game state and invalidates the control, and OnPaint
 * then renders. Rendering runs under a static paint lock, which the World and On setters, device
 * reset and Dispose also take. The Direct3D device, HUD font and sprites are static and shared by
 * every instance, and a satellite screen skips the HUD, the listener update, camera travel and
 * disposal of those shared resources. Mouse input drives picking by ray/mesh intersection, hover
 * tooltips after a 500 ms delay, and right-drag camera travel that hides the cursor and pins it in
 * place.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using Peldenor.Bots.AI;
using Peldenor.Bots.GameEngine;
using Peldenor.Core.Diagnostics;
using Geometry = Microsoft.DirectX.Direct3D.Geometry;

namespace Peldenor.Bots.Controls
{
	public class ViewScreen : System.Windows.Forms.UserControl
	{
		#region Private constants

		/// <summary>
		/// HUD text origin in client pixels; the heading label's location is derived from it in the
		/// static constructor.
		/// </summary>
		private static Point _hudPositionLocation = new Point(10, 4);
		private static Point _hudHeadingLocation;
		/// <summary>
		/// Screen position of the cursor at the last travel step; Point.Empty means no right-drag
		/// travel is under way, which OnMouseMove tests to decide whether to start one.
		/// </summary>
		private Point _lastMouseScreenPos = Point.Empty;
		/// <summary>
		/// Remembers cursor visibility so ShowCursor calls Cursor.Show or Cursor.Hide only on a
		/// real change, keeping those calls balanced.
		/// </summary>
		private bool _cursorShown = true;

		#endregion

		#region Private members

		/// <summary>
		/// One-shot timer created disabled (-1, -1); the On setter arms it and its own callback
		/// re-arms it with due time _refreshFrequency and no period, so ticks cannot overlap.
		/// </summary>
		private readonly System.Threading.Timer _refreshLocalStateTimer;
		private readonly MethodInvoker _refreshInvoker;
		/// <summary>
		/// One-shot hover timer, re-armed for 500 ms whenever the cursor leaves _objTipDragRect and
		/// cancelled on mouse leave.
		/// </summary>
		private readonly System.Threading.Timer _mouseTimer;
		private readonly MethodInvoker _mouseHoverInvoker;
		/// <summary>
		/// Drag-size rectangle centred where hover timing last restarted; small moves inside it
		/// neither hide the tooltip nor restart the timer, and a hover only fires if the cursor is
		/// still inside.
		/// </summary>
		private Rectangle _objTipDragRect;
		/// <summary>
		/// Drag-size rectangle around the right-button press point; travel begins only once the
		/// cursor moves out of it.
		/// </summary>
		private Rectangle _travelDragRect;
		/// <summary>
		/// X/Z travel limits: the world bounding vector shrunk by 0.1 per axis, with its negation
		/// in _cameraBoundingVectorNeg; both are set on device reset.
		/// </summary>
		private Vector _cameraBoundingVectorPos;
		private Vector _cameraBoundingVectorNeg;
		private bool _refreshLocalStateEnabled = true;
		private int _refreshFrequency = 200;
		/// <summary>
		/// Screen point where travel began; the cursor is put back here after every travel step and
		/// in StopTravel.
		/// </summary>
		private Point _mouseDownScreenPos;
		/// <summary>
		/// Set once the shared device has been reset to present to this main screen's handle; it is
		/// cleared on device loss, on turning On, and on a new world, so OnPaint checks the handle
		/// again.
		/// </summary>
		private bool _hasResetDeviceForMainViewScreen = false;
		/// <summary>
		/// Kept so TryResetDevice can reset the device with the parameters it was created with.
		/// </summary>
		private PresentParameters _presentParams;
		private System.ComponentModel.IContainer components;

		#endregion

		#region Private static fields

		/// <summary>
		/// Shared by every instance; each InitDevice call replaces it.
		/// </summary>
		private static Device _device;
		private static Microsoft.DirectX.Direct3D.Font _hudFont;
		private static Sprite _hudPositionSprite;
		private static Sprite _hudHeadingSprite;
		/// <summary>
		/// Cleared by DeviceLost and set by DeviceReset; while it is false, OnPaint calls
		/// TryResetDevice before rendering.
		/// </summary>
		private static bool _deviceReady;
		private static bool _initialized;
		/// <summary>
		/// Static, because all instances share one device, so painting on one screen is serialised
		/// against device reset and disposal on any other.
		/// </summary>
		private readonly static object _paintLockSync = new object();

		#endregion

		static ViewScreen()
		{
			// Point is a struct, so this copies the value and Offset moves only the heading
			// location, giving (150, 4).
			_hudHeadingLocation = _hudPositionLocation;
			_hudHeadingLocation.Offset(140, 0);
		}

		#region Public static properties

		[Browsable(false)]
		public static bool Initialized
		{
			get { return _initialized; }
		}

		#endregion

		#region Public properties

		private Game _game;

		public Game Game
		{
			get { return _game; }
			set { _game = value; }
		}

		private World _world;

		[Browsable(false)]
		public World World
		{
			get { return _world; }
			// Holds the paint lock and the exclusive world lock while binding; assigning the
			// current world does nothing. The first world also becomes Game.World when that is
			// null, and with an existing device the world prepares itself on it and a main screen
			// must redo its window reset before its next paint.
			set
			{
				if (_world != value)
				{
					lock (_paintLockSync)
					{
						Game.AcquireWorldLock(true);
						try
						{
							_world = value;
							if (Game.World == null)
								Game.World = _world;
							if (_world != null && _device != null)
							{
								if (!IsSatellite)
									_hasResetDeviceForMainViewScreen = false;
								_world.InitDevice(_device);
							}
						}
						finally
						{
							Game.ReleaseWorldLock(true);
						}
					}
				}
			}
		}

		private bool _isSatellite = false;

		public bool IsSatellite
		{
			get { return _isSatellite; }
			set { _isSatellite = value; }
		}

		[DefaultValue(true)]
		public bool RefreshLocalStateEnabled
		{
			get { return _refreshLocalStateEnabled; }
			set { _refreshLocalStateEnabled = value; }
		}

		[Description("Gets or sets how often to refresh the scene, in milliseconds. Set to -1 to disable periodic refreshing."),
		DefaultValue(200)]
		public int RefreshFrequency
		{
			get { return _refreshFrequency; }
			set { _refreshFrequency = value; }
		}

		private bool _showLabels;

		public bool ShowLabels
		{
			get { return _showLabels; }
			set { _showLabels = value; }
		}

		private Camera _camera;

		[Browsable(false)]
		public Camera Camera
		{
			get { return _camera; }
			set { _camera = value; }
		}

		private bool _on;

		[Browsable(false)]
		public bool On
		{
			get { return _on; }
			// Turning on sets Opaque and AllPaintingInWmPaint so WinForms does no background
			// painting over Direct3D output. It creates the device when none is initialised or the
			// world lacks one, then arms the refresh timer. Turning off clears those styles and
			// queues Invalidate, through BeginInvoke off the UI thread, so the control repaints
			// normally.
			set
			{
				lock (_paintLockSync)
				{
					_on = value;
					SetStyle(ControlStyles.Opaque | ControlStyles.AllPaintingInWmPaint, _on);
					if (_on)
					{
						_hasResetDeviceForMainViewScreen = false;
						if (World != null)
						{
							if (!_initialized || World.Device == null)
								InitDevice();
						}
						// With a frequency of -1 this is Change(-1, -1), which leaves the timer
						// disabled.
						_refreshLocalStateTimer.Change(_refreshFrequency, -1);
					}
					else
					{
						if (InvokeRequired)
							BeginInvoke(_refreshInvoker);
						else
							_refreshInvoker();
					}
				}
			}
		}

		#endregion

		#region Protected static properties

		protected static Microsoft.DirectX.DirectSound.Device SoundDevice
		{
			get { return GameEngine.SoundEffectBase.SoundDevice; }
		}

		#endregion

		#region Internal properties

		private Microsoft.DirectX.DirectSound.Listener3DOrientation _listener3dOrientation;
		private Microsoft.DirectX.DirectSound.Listener3D _listener3d;
		internal Microsoft.DirectX.DirectSound.Listener3D Listener3d
		{
			get
			{
				// Built on first use: a primary buffer with 3D control on the shared sound device,
				// rolloff 0.1, facing along the camera look and up vectors; Camera must already be
				// set.
				if (_listener3d == null)
				{
					var b = new Microsoft.DirectX.DirectSound.BufferDescription();
					b.PrimaryBuffer = true;
					b.Control3D = true;
					var sb = new Microsoft.DirectX.DirectSound.Buffer(b, SoundDevice);
					_listener3d = new Microsoft.DirectX.DirectSound.Listener3D(sb);
					_listener3d.RolloffFactor = 0.1f;
					_listener3dOrientation = new Microsoft.DirectX.DirectSound.Listener3DOrientation(
						Camera.GetLookAtVector(), Camera.UpVector);
					// Render updates this stored orientation's Front and Top each frame and
					// assigns it back.
					_listener3d.Orientation = _listener3dOrientation;
				}
				return _listener3d;
			}
		}

		#endregion

		#region Public properties

		private bool _autoObjectToolTip = true;

		[DefaultValue(true)]
		public bool AutoObjectToolTip
		{
			get { return _autoObjectToolTip; }
			set { _autoObjectToolTip = value; }
		}

		private ToolTip _objectToolTip;

		public ToolTip ObjectToolTip
		{
			get
			{
				if (_objectToolTip == null)
					_objectToolTip = new ToolTip();
				return _objectToolTip;
			}
			set
			{
				// A replaced tooltip is disposed, and Dispose also disposes the current one, so
				// the control owns whatever tooltip is assigned.
				if (_objectToolTip != value)
				{
					if (_objectToolTip != null)
						_objectToolTip.Dispose();
					_objectToolTip = value;
				}
			}
		}

		#endregion

		#region Public events

		private event EventHandler<ViewScreenEventArgs> _objectPicked;

		public event EventHandler<ViewScreenEventArgs> ObjectPicked
		{
			add { _objectPicked += value; }
			remove { _objectPicked -= value; }
		}

		private event EventHandler<ViewScreenEventArgs> _objectMouseHover;

		public event EventHandler<ViewScreenEventArgs> ObjectMouseHover
		{
			add { _objectMouseHover += value; }
			remove { _objectMouseHover -= value; }
		}

		#endregion

		#region Internal properties

		private Viewport _viewport;

		[Browsable(false)]
		internal Viewport Viewport
		{
			get
			{
				// Width 0 marks the cache as stale (the default struct or one reset by OnResize),
				// so it is rebuilt from the client size with depth 0 to 1; a 400x300 client gives
				// a 400x300 viewport.
				if (_viewport.Width == 0)
				{
					_viewport = new Viewport();
					_viewport.Width = ClientSize.Width;
					_viewport.Height = ClientSize.Height;
					_viewport.MinZ = 0.0f;
					_viewport.MaxZ = 1.0f;
				}
				return _viewport;
			}
		}

		#endregion

		public ViewScreen()
		{
			InitializeComponent();

			// Both timers start disabled, and each invoker delegate is created once and reused on
			// every Invoke or BeginInvoke.
			_refreshLocalStateTimer = new System.Threading.Timer(this.HandleRefreshLocalStateTimerCallback, null, -1, -1);
			_refreshInvoker = Invalidate;

			_mouseTimer = new System.Threading.Timer(this.HandleMouseTimerCallback, null, -1, -1);
			_mouseHoverInvoker = HandleMouseHover;
		}

		#region Base class overrides

		/// <summary>
		/// Layout runs only while a main form exists and is not minimized, but the viewport is
		/// always cleared so the next Project or Unproject uses the new size.
		/// </summary>
		protected override void OnResize(EventArgs e)
		{
			if (Game.MainForm != null && Game.MainForm.WindowState != FormWindowState.Minimized)
				base.OnResize(e);
			_viewport = new Viewport();
		}

		#endregion

		#region Device management

		/// <summary>
		/// Uses Game.World when no world is set yet. It builds a windowed hardware device bound to
		/// this control, with software vertex processing, discard swapping, a 16-bit auto depth
		/// buffer and a lockable back buffer. DirectX failures are logged and rethrown as
		/// GameEngineException.
		/// </summary>
		public void InitDevice()
		{
			if (_world == null)
				_world = Game.World;
			try
			{
				_presentParams = new PresentParameters();
				_presentParams.Windowed = true;
				_presentParams.SwapEffect = SwapEffect.Discard;
				_presentParams.EnableAutoDepthStencil = true;
				_presentParams.AutoDepthStencilFormat = DepthFormat.D16;
				_presentParams.PresentFlag = PresentFlag.LockableBackBuffer;

				_device = new Device(0, DeviceType.Hardware, this, CreateFlags.SoftwareVertexProcessing, _presentParams);
			}
			catch (DirectXException ex)
			{
				Tracer.WriteError(ex.Message);
				throw new GameEngineException("Direct3D initialization failed.", ex);
			}

			// The handlers are attached before the direct call below, which runs the reset logic
			// now so world resources, camera bounds and HUD resources exist before the first
			// paint.
			_device.DeviceLost += _device_DeviceLost;
			_device.DeviceReset += _device_DeviceReset;
			_device_DeviceReset(_device, EventArgs.Empty);
		}

		/// <summary>
		/// Copies pixels from the desktop at this control's screen position, so any window lying
		/// over it is captured too; returns null when no device exists.
		/// </summary>
		public Bitmap GetSnapshot(Point location, Size size)
		{
			if (_device != null)
			{
				Point screenLocation = PointToScreen(location);
				var snapshot = new Bitmap(size.Width, size.Height);
				using (Graphics g = Graphics.FromImage(snapshot))
				{
					g.CopyFromScreen(screenLocation, new Point(0, 0), size);
				}
				return snapshot;
			}
			return null;
		}

		#endregion

		#region Misc. methods

		/// <summary>
		/// Lazily creates a camera at the origin, then points both the camera and the orientation
		/// at obj.
		/// </summary>
		public void StartTrackingObject(ObjectBase obj, CameraOrientationBase orientation)
		{
			if (_camera == null)
				_camera = new Camera(Game, this, Vector.Origin, 0, 0);
			_camera.Obj = obj;
			orientation.Obj = obj;
			_camera.Orientation = orientation;
		}

		public void StopTrackingObject()
		{
			Camera.Obj = null;
		}

		#endregion

		#region Private methods

		private void _device_DeviceLost(object sender, EventArgs e)
		{
			Tracer.WriteVerbose("Device lost.");
			_deviceReady = false;
			_hasResetDeviceForMainViewScreen = false;
		}

		/// <summary>
		/// Runs for a new device and after every Reset, under the paint lock and the exclusive
		/// world lock. World bounds (100, 50, 100) give travel limits (99.9, 49.9, 99.9) and
		/// (-99.9, -49.9, -99.9). The HUD sprites and font are recreated for the device.
		/// </summary>
		private void _device_DeviceReset(object sender, EventArgs e)
		{
			lock (_paintLockSync)
			{
				Tracer.WriteVerbose("Device reset (or created).");
				Device device = (Device)sender;
				Game.AcquireWorldLock(true);
				try
				{
					World.InitDevice(device);
					_cameraBoundingVectorPos = World.BoundingVector - new Vector(0.1f, 0.1f, 0.1f);
					_cameraBoundingVectorNeg = Vector.Origin - _cameraBoundingVectorPos;
					_hudPositionSprite = new Sprite(device);
					_hudHeadingSprite = new Sprite(device);
					_hudFont = new Microsoft.DirectX.Direct3D.Font(device, Font);
					_initialized = _deviceReady = true;
				}
				finally
				{
					Game.ReleaseWorldLock(true);
				}
			}
		}

		/// <summary>
		/// Resets only when the cooperative-level status is the one in the comment below; a
		/// successful Reset raises DeviceReset, whose handler sets _deviceReady again. Any other
		/// status leaves the device alone and returns false.
		/// </summary>
		private bool TryResetDevice()
		{
			int retval;
			_device.CheckCooperativeLevel(out retval);
			Tracer.WriteInfo("Need to reset device; coop-level status = {0}", retval);
			if (retval == -2005530519)	// = D3DERR_DEVICENOTRESET
			{
				_device.Reset(_presentParams);
				return true;
			}
			else
			{
				Tracer.WriteInfo("Device can't be reset at this time.");
				return false;
			}
		}

		/// <summary>
		/// Clears to light gray, renders the world from the camera, draws the HUD and presents to
		/// this control. On a main screen it then moves the sound listener to the camera.
		/// Exceptions are logged, not rethrown, so one failed frame does not stop later paints.
		/// </summary>
		private void Render()
		{
			try
			{
				// The device is shared between screens, so it is pointed at this control before
				// each frame.
				_device.PresentationParameters.DeviceWindow = this;

				_device.Clear(ClearFlags.Target | ClearFlags.ZBuffer, Color.LightGray, 1.0F, 0);

				_device.BeginScene();

				World.Render(_camera, this);

				if (!IsSatellite)
					RenderHUD();

				_device.EndScene();

				_device.Present(this);

				if (!IsSatellite)
				{
					Listener3d.Position = Camera.Position.Vector3;
					_listener3dOrientation.Front = Camera.GetLookAtVector();
					_listener3dOrientation.Top = Camera.UpVector;
					Listener3d.Orientation = _listener3dOrientation;
				}
			}
			catch (DeviceLostException ex)
			{
				Tracer.WriteWarning(ex.Message);
			}
			catch (Exception ex)
			{
				Tracer.WriteError(ex.Message);
			}
		}

		/// <summary>
		/// Begins two sprites and ends them in reverse order; a heading of 45.5 shows as "Heading:
		/// 45.50" and 0 as "Heading: 0.00".
		/// </summary>
		private void RenderHUD()
		{
			_hudPositionSprite.Begin(SpriteFlags.None);
			_hudHeadingSprite.Begin(SpriteFlags.None);

			_hudFont.DrawText(_hudPositionSprite, _camera.Position.GroundDisplayValue, _hudPositionLocation,
							 Color.Black);
			_hudFont.DrawText(_hudHeadingSprite, String.Format("Heading: {0:##0.00}", _camera.Heading), _hudHeadingLocation,
							 Color.Black);

			_hudHeadingSprite.End();
			_hudPositionSprite.End();
		}

		#endregion

		#region Event handlers

		/// <summary>
		/// Runs on a thread-pool thread. Game state is refreshed only when this screen shows the
		/// game's own world. Invoke then waits until Invalidate has run on the UI thread, and only
		/// after that is the timer re-armed. A disposal or shutdown exception skips the re-arm, so
		/// the timer stops.
		/// </summary>
		private void HandleRefreshLocalStateTimerCallback(object state)
		{
			try
			{
				if (On && !IsDisposed)
				{
					if (Game.HasGameState && RefreshLocalStateEnabled && _world == _game.World)
					{
						Game.RefreshLocalState();
					}
					Invoke(_refreshInvoker);
					if (_refreshFrequency != -1)
						_refreshLocalStateTimer.Change(_refreshFrequency, -1);
				}
			}
			catch (ObjectDisposedException)
			{
				// ignore this exception for purpose of not spamming responses.
			}
			catch (InvalidOperationException)
			{
				// ignore b/c (I *think*) it's only because main form is shutting down
			}
		}

		#endregion

		#region Mouse/view-geometry methods

		public ObjectBase GetObjectAt(Point pos)
		{
			Vector clickPoint;
			return GetObjectAt(pos, out clickPoint);
		}

		/// <summary>
		/// For each object inside the view frustum, the screen point is unprojected at depth 0 and
		/// 1 through the object's TransformedMatrix, giving a ray in the mesh's own space. The
		/// nearest hit by distance wins, and its point is mapped back through TranslatedMatrix.
		/// With no world, device or camera, or no hit, it returns null and Vector.Empty.
		/// </summary>
		public ObjectBase GetObjectAt(Point pos, out Vector clickPoint)
		{
			ObjectBase rval = null;
			clickPoint = Vector.Empty;
			if (World != null && _device != null && _camera != null)
			{
				Vector3 nearVec = new Vector3(pos.X, pos.Y, 0);
				Vector3 farVec = new Vector3(pos.X, pos.Y, 1);

				// Starting at Single.MaxValue lets the first hit always win.
				float rayLength = Single.MaxValue;

				Game.AcquireWorldLock(false);
				try
				{
					foreach (ObjectBase obj in World.Objects.Values)
					{
						if (_camera.IsInViewFrustum(obj) == false)
							continue;
						Vector3 near = Vector3.Unproject(nearVec, Viewport, _camera.ProjectionMatrix,
														 _camera.LookAtMatrix, obj.TransformedMatrix);
						Vector3 far = Vector3.Unproject(farVec, Viewport, _camera.ProjectionMatrix,
														_camera.LookAtMatrix, obj.TransformedMatrix);
						Vector3 ray = far - near;
						IntersectInformation info;
						if (obj.MeshInfo.Mesh.Intersect(near, ray, out info))
						{
							if (info.Dist < rayLength)
							{
								rval = obj;
								rayLength = info.Dist;
								clickPoint = new Vector(obj.MeshInfo.GetIntersectPoint(info));
								clickPoint.Vector3.TransformCoordinate(obj.TranslatedMatrix);
							}
						}
					}
				}
				finally
				{
					Game.ReleaseWorldLock(false);
				}
			}
			return rval;
		}

		/// <summary>
		/// Updates the camera view, then tests only the first Ground object found. It returns
		/// Vector.Empty when that ground is outside the frustum or the ray misses it. Camera and
		/// World must be set.
		/// </summary>
		public Vector ClientToWorldAtGround(Point pos)
		{
			Vector3 nearVec = new Vector3(pos.X, pos.Y, 0);
			Vector3 farVec = new Vector3(pos.X, pos.Y, 1);

			_camera.UpdateView();

			Game.AcquireWorldLock(false);
			try
			{
				Vector rval = Vector.Empty;
				foreach (ObjectBase obj in World.Objects.Values)
				{
					if (obj is Ground)
					{
						if (_camera.IsInViewFrustum(obj) == false)
							break;
						// remove View matrix to get intersection point independent of device view setting
						Vector3 near = Vector3.Unproject(nearVec, Viewport, _camera.ProjectionMatrix, _camera.LookAtMatrix, obj.TransformedMatrix);
						Vector3 far = Vector3.Unproject(farVec, Viewport, _camera.ProjectionMatrix, _camera.LookAtMatrix, obj.TransformedMatrix);
						Vector3 ray = far - near;
						IntersectInformation info;
						if (obj.MeshInfo.Mesh.Intersect(near, ray, out info) == false)
							break;
						Vector3 intersect = obj.MeshInfo.GetIntersectPoint(info);
						intersect.TransformCoordinate(obj.TranslatedMatrix);
						rval = new Vector(intersect);
						break;
					}
				}
				return rval;
			}
			finally
			{
				Game.ReleaseWorldLock(false);
			}
		}

		/// <summary>
		/// Projects with an identity world matrix and rounds to whole pixels; Math.Round rounds
		/// halves to even, so (120.5, 80.6) gives (120, 81).
		/// </summary>
		public Point WorldToClient(Vector pos)
		{
			Vector3 rval = Vector3.Project(pos.Vector3, Viewport, _camera.ProjectionMatrix, _camera.LookAtMatrix, Matrix.Identity);
			return new Point((int)Math.Round(rval.X), (int)Math.Round(rval.Y));
		}

		internal Point WorldToClient(Vector3 pos)
		{
			Vector3 rval = Vector3.Project(pos, Viewport, _camera.ProjectionMatrix, _camera.LookAtMatrix, Matrix.Identity);
			return new Point((int)Math.Round(rval.X), (int)Math.Round(rval.Y));
		}

		#endregion

		#region Mouse timer handling

		/// <summary>
		/// Runs on a thread-pool thread; BeginInvoke moves the hover check to the UI thread without
		/// blocking.
		/// </summary>
		private void HandleMouseTimerCallback(object state)
		{
			try
			{
				BeginInvoke(_mouseHoverInvoker);
			}
			catch (ObjectDisposedException)
			{
				// the control was closed before the hover delay elapsed
			}
			catch (InvalidOperationException)
			{
				// the window handle no longer exists
			}
		}

		/// <summary>
		/// Hides any shown tooltip, picks at the cursor, then reads the cursor again since picking
		/// takes time. Only a non-ground object with the cursor still inside the hover rectangle
		/// shows a 5-second tooltip and raises ObjectMouseHover. The tooltip sits 15 px right of
		/// and below the cursor in main-form coordinates.
		/// </summary>
		private void HandleMouseHover()
		{
			ObjectToolTip.Hide(Game.MainForm);
			Point clientLocation = PointToClient(Control.MousePosition);
			ObjectBase o = GetObjectAt(clientLocation);
			clientLocation = PointToClient(Control.MousePosition);
			if (o != null && !(o is Ground) && _objTipDragRect.Contains(clientLocation))
			{
				if (AutoObjectToolTip)
				{
					clientLocation = Game.MainForm.PointToClient(PointToScreen(clientLocation));
					clientLocation.Offset(15, 15);
					ObjectToolTip.Show(o.Name, Game.MainForm, clientLocation, 5000);
				}
				OnObjectMouseHover(new ViewScreenEventArgs(o));
			}
		}

		#endregion

		#region Event firing methods

		protected virtual void OnObjectPicked(ViewScreenEventArgs e)
		{
			if (_objectPicked != null)
				_objectPicked(this, e);
		}

		protected virtual void OnObjectMouseHover(ViewScreenEventArgs e)
		{
			if (_objectMouseHover != null)
				_objectMouseHover(this, e);
		}

		#endregion

		#region Event overrides

		#region Paint

		/// <summary>
		/// Renders only when On, World is set and Game.World has a device; if either is missing the
		/// screen turns itself Off. Without initialisation or a camera it returns but stays On.
		/// Rendering errors are logged and the screen stays On.
		/// </summary>
		protected override void OnPaint(PaintEventArgs e)
		{
			lock (_paintLockSync)
			{
				base.OnPaint(e);
				if (!IsDisposed && On == true)
				{
					if (World != null && Game.World.Device != null)
					{
						try
						{
							if (_initialized && _camera != null)
							{
								if (_deviceReady || TryResetDevice())
								{
									// A main screen resets the shared device once to present to
									// its own handle, because satellites render through the same
									// device.
									if (!_hasResetDeviceForMainViewScreen && !IsSatellite &&
										_device.PresentationParameters.DeviceWindowHandle != this.Handle)
									{
										_device.PresentationParameters.DeviceWindowHandle = this.Handle;
										Tracer.WriteVerbose("Resetting device for main viewscreen.");
										_device.Reset(_device.PresentationParameters);
										_hasResetDeviceForMainViewScreen = true;
									}
									Render();
								}
							}
							return;
						}
						catch (DeviceLostException ex)
						{
							Tracer.WriteInfo(ex.Message);
							return;
						}
						catch (Exception ex)
						{
							Tracer.WriteError(ex.Message);
							return;
						}
					}
					On = false;
				}
			}
		}

		#endregion

		#region Mouse

		/// <summary>
		/// A left click raises ObjectPicked for any non-ground object under the cursor. On a main
		/// screen a right press sets the travel start rectangle, and any other button ends travel.
		/// </summary>
		protected override void OnMouseDown(MouseEventArgs e)
		{
			base.OnMouseDown(e);
			if (!On)
				return;
			if ((e.Button & MouseButtons.Left) == MouseButtons.Left)
			{
				ObjectBase o = GetObjectAt(e.Location);
				if (o != null && !(o is Ground))
					OnObjectPicked(new ViewScreenEventArgs(o));
			}
			if (!_isSatellite)
			{
				if ((e.Button & MouseButtons.Right) == MouseButtons.Right)
				{
					_travelDragRect = new Rectangle(new Point(e.X - SystemInformation.DragSize.Width / 2,
															 e.Y - SystemInformation.DragSize.Height / 2), SystemInformation.DragSize);
				}
				else
					StopTravel();
			}
		}

		/// <summary>
		/// Right-drag on a main screen moves the camera: dx turns it by 0.25 degrees per pixel, or
		/// strafes 0.1 units per pixel with Ctrl held, and dy moves it 0.1 units per pixel along
		/// the heading. Moving with no right button ends travel and restarts hover timing.
		/// </summary>
		protected override void OnMouseMove(MouseEventArgs e)
		{
			base.OnMouseMove(e);
			if (!On)
				return;
			if ((e.Button & MouseButtons.Right) == MouseButtons.Right)
			{
				if (!_isSatellite)
				{
					if (_lastMouseScreenPos == Point.Empty)
					{
						if (!_travelDragRect.Contains(e.Location))
						{
							StopTrackingObject();
							_mouseDownScreenPos = _lastMouseScreenPos = PointToScreen(e.Location);
							Capture = true;
							ShowCursor(false);
						}
						else
							StopTravel();
						return;
					}

					Point newScreenPos = PointToScreen(e.Location);
					int dx = newScreenPos.X - _lastMouseScreenPos.X;
					int dy = newScreenPos.Y - _lastMouseScreenPos.Y;
					Vector camPos = Camera.Position;
					float px = 0;
					float pz = 0;
					if ((Control.ModifierKeys & Keys.Control) == Keys.Control)
					{
						// With heading 0 and dx 10, the strafe heading is 90 and r is 1, so px
						// gains 1 and pz gains 0.
						float strafeHeading = (Camera.Heading + 90) % 360;
						float r = dx * 0.1f;
						px += (float)Math.Sin(Geometry.DegreeToRadian(strafeHeading)) * r;
						pz += (float)Math.Cos(Geometry.DegreeToRadian(strafeHeading)) * r;
					}
					else
					{
						// With heading 90 and dx 8 this gives 92; C# % keeps the sign, so heading
						// 10 with dx -80 gives -10.
						Camera.Heading = (Camera.Heading + dx * 0.25f) % 360;
					}
					// With dy 10, r2 is -1, so at heading 0 the camera moves 1 unit toward
					// negative Z.
					float r2 = dy * -0.1f;
					px += (float) Math.Sin(Geometry.DegreeToRadian(Camera.Heading)) * r2;
					pz += (float) Math.Cos(Geometry.DegreeToRadian(Camera.Heading)) * r2;

					// X and Z are clamped into the travel limits, and Y is restored so travel
					// never changes height.
					Vector newPos = new Vector(camPos.X + px, 0, camPos.Z + pz);
					newPos.Minimize(_cameraBoundingVectorPos);
					newPos.Maximize(_cameraBoundingVectorNeg);
					newPos.Y = camPos.Y;

					Camera.Position = newPos;

					// move the mouse back to where it was... make it appear the mouse stayed still.
					Cursor.Position = _mouseDownScreenPos;
					// Reading the position back keeps the next delta measured from the pinned
					// point.
					_lastMouseScreenPos = Cursor.Position;

					Refresh();
				}
			}
			else
			{
				StopTravel();
				if (!_objTipDragRect.Contains(e.Location))
				{
					ObjectToolTip.Hide(Game.MainForm);
					_objTipDragRect = new Rectangle(new Point(e.Location.X - SystemInformation.DragSize.Width / 2,
						e.Location.Y - SystemInformation.DragSize.Height / 2), SystemInformation.DragSize);
					// Hover is checked 500 ms after the cursor settles into the new rectangle.
					_mouseTimer.Change(500, -1);
				}
			}
		}

		protected override void OnMouseUp(MouseEventArgs e)
		{
			base.OnMouseUp(e);
			if (!DesignMode && !_isSatellite)
				StopTravel();
		}

		protected override void OnMouseLeave(EventArgs e)
		{
			base.OnMouseLeave(e);
			if (!DesignMode)
			{
				ObjectToolTip.Hide(Game.MainForm);
				// Emptying the rectangle makes the next move re-arm the hover timer.
				_objTipDragRect = Rectangle.Empty;
				_mouseTimer.Change(-1, -1);
			}
		}

		/// <summary>
		/// Ends travel: clears the drag marker, returns the cursor to where travel began, shows it
		/// again and releases mouse capture.
		/// </summary>
		private void StopTravel()
		{
			if (!DesignMode)
			{
				_lastMouseScreenPos = Point.Empty;
				// restore mouse position
				if (_mouseDownScreenPos != Point.Empty)
					Cursor.Position = _mouseDownScreenPos;
				_mouseDownScreenPos = Point.Empty;
				ShowCursor(true);
				Capture = false;
			}
		}

		private void ShowCursor(bool state)
		{
			if (state)
			{
				if (!_cursorShown)
					Cursor.Show();
			}
			else if (_cursorShown)
				Cursor.Hide();
			_cursorShown = state;
		}

		#endregion

		#region Dispose

		/// <summary>
		/// Runs under the paint lock so disposal cannot overlap a paint on any screen.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			lock (_paintLockSync)
			{
				if (disposing)
				{
					if (components != null)
					{
						components.Dispose();
					}
					// on non-main viewscreens, mouse cursor was never auto-hidden.
					if (!_isSatellite)
						StopTravel();
					if (_objectToolTip != null)
						_objectToolTip.Dispose();
					// These sprites and the font are static and shared by every screen, so only
					// the main screen disposes them.
					if (!_isSatellite)
					{
						if (_hudPositionSprite != null)
							_hudPositionSprite.Dispose();
						if (_hudHeadingSprite != null)
							_hudHeadingSprite.Dispose();
						if (_hudFont != null)
							_hudFont.Dispose();
					}
				}
				base.Dispose(disposing);
			}
		}

		#endregion

		#endregion

		#region Component Designer generated code

		/// <summary>
		/// Designer defaults: a 400x300 control with a 100x100 minimum, no margin and a fixed
		/// single border.
		/// </summary>
		private void InitializeComponent()
		{
			this.SuspendLayout();
			// 
			// ViewScreen
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.BackColor = System.Drawing.Color.DarkGray;
			this.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.Margin = new System.Windows.Forms.Padding(0);
			this.MinimumSize = new System.Drawing.Size(100, 100);
			this.Name = "ViewScreen";
			this.Size = new System.Drawing.Size(400, 300);
			this.ResumeLayout(false);
		}

		#endregion
	}

}
