/*
 * Defines the base for objects placed in the game world. It keeps each object's state in step with
 * the host's shared game state, draws its mesh with a shadow and a selection marker, tests moves
 * for collisions with other objects, and steps multi-frame animations on a timer. State changes
 * follow one path: LockState waits on a per-object named mutex and can fetch a fresh copy from the
 * host. The caller then edits the state, and UnlockState checks moved states for collisions,
 * pushes the result to the host and releases the mutex. Each LockState must be paired with an
 * UnlockState on the same thread. Once SetStateFinal runs, the object no longer takes lock
 * ownership and its animation timer is stopped.
 */
using System;
using System.Threading;
using Microsoft.DirectX;
using D = Microsoft.DirectX.Direct3D;
using Peldenor.Bots.AI;
using Peldenor.Core.Diagnostics;
using Peldenor.Bots.Controls;
using System.Drawing;
using System.Collections.Generic;

namespace Peldenor.Bots.GameEngine
{

    /// <summary>
    /// Instances order by Name through CompareTo; they are also reached across remoting boundaries
    /// through the marshal-by-ref base.
    /// </summary>
    public abstract class ObjectBase : GameMarshalByRefObject, IComparable<ObjectBase>
    {

        
        #region Local state that's used internally to the GameEngine.
        //
        //------------------------------------------------------------

        // Key used to access the host's game state.
        private const int GameStateKey = 2135042439;

        /// <summary>
        /// The device the current frames were built for; Load rebuilds the frames when it is given
        /// a different device.
        /// </summary>
        internal D.Device Device;

        // One mutual-exclusion mechanism is used to manage all sorts of locks,
        // but, to avoid deadlock within a single thread, the same object is used to track
        // if the caller tries to lock the same object twice; or release the state when it is not locked.
        [NonSerialized]
        private Thread _stateLockOwnerThread;

        /// <summary>
        /// One-shot timer: it is created with an infinite period, and HandleAnimTimerCallback
        /// rearms it after each frame with that frame's duration.
        /// </summary>
        [NonSerialized]
        private Timer _animTimer;

        // Set while responding to a collision, so that nested collision checks don't respond again.
        private bool _respondingToCollision;

        // Animation sequence for the object.
        private Animation _anim;

        /// <summary>
        /// Created together with the sprite in LabelSprite, and disposed together with it in
        /// Dispose.
        /// </summary>
        private Microsoft.DirectX.Direct3D.Font _labelFont;

        /// <summary>
        /// A 100 by 100 pixel box; RenderLabel moves its location on every draw.
        /// </summary>
        private Rectangle _labelRect;

        private D.Sprite _labelSprite;

        private bool _selected;
        /// <summary>
        /// These patterns come from a constructor or the creation info; MakeDestroyed replaces them
        /// with the rubble mesh and no texture.
        /// </summary>
        internal string MeshFileNamePattern;
        internal string TextureFileNamePattern;

        /// <summary>
        /// Volatile because the animation timer thread polls it while the object is Paused.
        /// </summary>
        private volatile ObjectMechanicalState _mechanicalState;

        /// <summary>
        /// Shown code only ever sets this to true. After that, LockState no longer takes ownership
        /// and UnlockState no longer pushes to the host.
        /// </summary>
        private volatile bool _stateFinal;

        /// <summary>
        /// Load skips rebuilding while this is set; ReceiveDamage clears it to force a reload with
        /// the rubble mesh.
        /// </summary>
        private bool _loaded;


        /// <summary>
        /// Serializes Load, so two threads can't stop, rebuild and restart the frames at the same
        /// time.
        /// </summary>
        private readonly object _loadLockSync = new object();

        private readonly object _stateLockSync = new object();

        /// <summary>
        /// The number of radians around the Y axis a model is rotated to turn it around.
        /// </summary>
        private static readonly float _oppositeHeadingRadians = D.Geometry.DegreeToRadian(180f);

        /// <summary>
        /// float.MinValue is a sentinel that forces the first read of the matching matrix property
        /// to compute the matrix.
        /// </summary>
        private float _lastHeadingForTransformedMatrix = float.MinValue;
        private float _lastHeadingForTranslatedMatrix = float.MinValue;

        /// <summary>
        /// Zero until something sets it; Init reads it to compute SurfacePointArea.
        /// </summary>
        private Vector3 _surfacePointDist = new Vector3(0, 0, 0);

        /// <summary>
        /// Divisor for incoming body damage in ReceiveDamage. A larger value means less damage per
        /// hit.
        /// </summary>
        internal abstract float Constitution
        {
            get;
        }

        #endregion

        #region Basic functionality
        //
        //------------------------------------------------------------
        
        /// <summary>
        /// Waits for an exclusive lock on the object state, then gets the state from the host; throws if the host doesn't have it.
        /// </summary>
        /// <param name="game">Game</param>
        /// <param name="objectID">ID of the object.</param>
        /// <returns>Current state of the object.</returns>
        ///
        internal static IObjectState LockState(Game game, Guid objectID)
        {
            // The mutex is acquired even when it was abandoned, so that case is only logged and
            // the method carries on.
            try
            {
                // GetMutex returns a new handle to the same named mutex, and UnlockState releases
                // through another handle. Ownership belongs to the thread, so both calls must run
                // on the same thread.
                GetMutex(objectID).WaitOne();
            }
            catch (AbandonedMutexException amException)
            {
                Tracer.WriteWarning(amException.Message);
            }
            try
            {
                // A null result is turned into KeyNotFoundException, so a missing state and an
                // absent key share one handler.
                IObjectState newState = game.GameState.GetObjectState(GameStateKey, objectID);
                if (newState == null)
                {
                    throw new KeyNotFoundException();
                }
                return newState;
            }
            catch (KeyNotFoundException ex)
            {
                // The failure is rethrown as HostConnectionException; the animation timer callback
                // catches that type and ignores it.
                string error = string.Format("Can't get object state with ID {0} (host probably quit).", objectID);
                HostConnectionException serverGoneException = new HostConnectionException(error, ex);
                Tracer.WriteInfo(serverGoneException.Message);
                throw serverGoneException;
            }
        }

        /// <summary>
        /// Sends the state to the host and releases the state lock.
        /// </summary>
        /// <param name="game">Game</param>
        /// <param name="objectID">ID the object</param>
        /// <param name="state">New state of the object.</param>
        internal static void UnlockState(Game game, Guid objectID, IObjectState state)
        {
            try
            {
                // A state with an empty ID isn't sent, but the finally block still releases the
                // mutex.
                if (state.ObjectID != Guid.Empty)
                {
                    game.GameState.UpdateObjectState(GameStateKey, state, game.ConnectionID);
                }
            }
            finally
            {
                GetMutex(objectID).ReleaseMutex();
            }
        }

        /// <summary>
        /// The name is a fixed prefix plus the GUID text, so every handle opened for one object ID
        /// refers to the same named system mutex. Passing false means opening the handle doesn't
        /// acquire it.
        /// </summary>
        internal static Mutex GetMutex(Guid objectID)
        {
            string stringID = "BotsObjectMutex_" + objectID;
            return new Mutex(false, stringID);
        }

        /// <summary>
        /// Built lazily on first use, so Device must already be set by Load; the getter also
        /// creates the bold 8.25-point sans-serif label font.
        /// </summary>
        protected D.Sprite LabelSprite
        {
            get 
            {
                if (_labelSprite == null)
                {
                    _labelSprite = new D.Sprite(Device);
                    _labelFont = new D.Font(Device, new System.Drawing.Font(System.Drawing.FontFamily.GenericSansSerif, 8.25f, System.Drawing.FontStyle.Bold));
                    _labelRect = new Rectangle(0, 0, 100, 100);
                }
                return _labelSprite; 
            }
        }

        public bool Selected
        {
            get { return _selected; }
            set { _selected = value; }
        }

        internal ObjectMechanicalState MechanicalState
        {
            get { return _mechanicalState; }
            set { _mechanicalState = value; }
        }
        
        /// <summary>
        /// Read-only here; only SetStateFinal changes it.
        /// </summary>
        internal bool StateFinal
        {
            get { return _stateFinal; }
        }

        internal bool Loaded
        {
            get { return _loaded; }
            set { _loaded = value; }
        }

        /// <summary>
        /// Reads and writes go to the current animation frame, so the value changes as the
        /// animation advances.
        /// </summary>
        internal ObjectMeshInfo MeshInfo
        {
            get { return _anim.Current.MeshInfo; }
            set { _anim.Current.MeshInfo = value; }
        }

        #endregion

        #region Global Information.
        //
        //------------------------------------------------------------

        private Game _game;

        /// <summary>
        /// XmlIgnore keeps this out of XML serialization, as with ObjectID and Name.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public Game Game
        {
            get { return _game; }
            set { _game = value; }
        }

        private Guid _objectID;

        [System.Xml.Serialization.XmlIgnore]
        public Guid ObjectID
        {
            get { return _objectID; }
            set { _objectID = value; }
        }

        #endregion

        #region State Information.
        //
        //------------------------------------------------------------

        private IObjectState _state;

        public virtual IObjectState State
        {
            get { return _state; }
            set { _state = value; }
        }

        private IObjectState _lastState;

        /// <summary>
        /// UnlockState sets this to the last state it pushed, and a CollisionException restores
        /// _state from it.
        /// </summary>
        internal virtual IObjectState LastState
        {
            get
            {
                if (_lastState == null)
                {   // To keep from diff always being true when thend of last state comparison isn't in the states anymore.
                    _lastState = State;
                }
                return _lastState;
            }
            set
            {
                _lastState = value;
            }
        }

        private IObjectState _tempState;

        /// <summary>
        /// Created in FinishInit for the final object ID. It is the same named mutex the static
        /// LockState and UnlockState use, so the static and instance paths exclude each other.
        /// </summary>
        private Mutex _stateSyncMutex;

        protected Mutex StateSyncMutex
        {
            get { return _stateSyncMutex; }
        }

        private Vector _lastPosForTransformedMatrix;

        private Matrix _transformedMatrix;

        /// <summary>
        /// Cached matrix that rotates by heading plus 180 degrees and then translates; it is
        /// rebuilt only when the position or heading changes.
        /// </summary>
        internal Matrix TransformedMatrix
        {
            get
            {
                if ((State.Position != _lastPosForTransformedMatrix) ||
                    (State.Heading != _lastHeadingForTransformedMatrix) ||
                    (_lastHeadingForTransformedMatrix == float.MinValue)) // float.MinValue is only here in case it just happens to have the same 
                {                                                        // position and heading as default(float) would (i.e. 0, 0, 0)
                    _transformedMatrix = GetTransformedMatrix();
                    _lastPosForTransformedMatrix = State.Position;
                    _lastHeadingForTransformedMatrix = State.Heading;
                }
                return _transformedMatrix;
            }
        }

        private Vector _lastPosForTranslatedMatrix;

        private Matrix _translatedMatrix;

        /// <summary>
        /// Same caching scheme as TransformedMatrix, but the matrix always uses a fixed 180-degree
        /// turn, so only the position changes its value.
        /// </summary>
        internal Matrix TranslatedMatrix
        {
            get
            {
                if ((State.Position != _lastPosForTranslatedMatrix) ||
                    (State.Heading != _lastHeadingForTranslatedMatrix) ||
                    (_lastHeadingForTranslatedMatrix == float.MinValue))  // float.MinValue is only here in case it just happens to have the same 
                {  
                    _translatedMatrix = GetTranslatedMatrix();
                    _lastPosForTranslatedMatrix = State.Position;
                    _lastHeadingForTranslatedMatrix = State.Heading;
                }
                return _translatedMatrix;
            }
        }

        //
        //------------------------------------------------------------
        #endregion

        #region Animation
        //
        //------------------------------------------------------------
        private List<AnimationFrame> _frames;

        /// <summary>
        /// Built on first read; Load replaces it whenever it reloads.
        /// </summary>
        internal List<AnimationFrame> Frames
        {
            get
            {
                if (_frames == null)
                {
                    _frames = CreateFrames();
                }
                return _frames;
            }
        }

        #endregion

        #region Info about the object.
        //
        //------------------------------------------------------------

        private static readonly Vector3 _unboundedArea = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
        /// <summary>
        /// Every component is float.MinValue; MeshCenter returns this unless a subclass overrides
        /// it.
        /// </summary>
        private static readonly Vector3 _meshCenter = new Vector3(float.MinValue, float.MinValue, float.MinValue);
        

        private ScannedObjectType _objectType;

        protected internal virtual ScannedObjectType ObjectType
        {
            get
            {
                return _objectType;
            }
            protected set
            {
                _objectType = value;
            }
        }

        private string _name;

        [System.Xml.Serialization.XmlIgnore]
        public virtual string Name
        {
            get
            {

                return _name;
            }
            internal set
            {
                _name = value;
            }
        }

        /// <summary>
        /// Point in a matrix (relative to an object's center point)
        /// which defines an area surrounding the mesh that the engine
        /// will talk a bot can "see" when scanning, i.e. how far away
        /// the engine will say can bot can see an object, and return
        /// that object in scans.  The point defines a perpendicular 
        /// line along each plane crossing the object's center that 
        /// delineates the maximum boundary of the object's area 
        /// relative to its center. This helps make for more natural
        /// and performant scan results and can be adjusted to favor
        /// objects with suffciently small meshes more than others of
        /// the same orientation.
        /// </summary>
        internal virtual Vector3 SignificantArea
        {
            // The default is float.MaxValue on each axis, which puts no limit on the area.
            get
            {
                return _unboundedArea;
            }
        }

        /// <summary>
        /// With the default of 1, Start creates no animation timer.
        /// </summary>
        internal virtual int FrameCount
        {
            get { return 1; }
        }

        internal virtual bool RepeatsAnim
        {
            get { return true; }
        }

        /// <summary>
        /// When true, the timer callback calls MakeExtinct once the state reaches the last frame,
        /// instead of advancing.
        /// </summary>
        internal virtual bool DestroysAfterAnim
        {
            get { return false; }
        }

        /// <summary>
        /// Applied for the main mesh only; the shadow and selection passes switch culling off.
        /// </summary>
        internal virtual D.Cull CullMode
        {
            get { return D.Cull.CounterClockwise; }
        }

        internal virtual bool UseDiffuseColorAsAmbient
        {
            get { return false; }
        }

        internal virtual ObjectMeshSides SurfacePointSides
        {
            get { return ObjectMeshSides.AllExceptBottom; }
        }

        /// <summary>
        /// If either object reports NoSide, WouldCollide skips the test and reports no collision.
        /// </summary>
        internal virtual ObjectMeshSides CollisionPointSides
        {
            get { return ObjectMeshSides.AllExceptBottom; }
        }

        internal Vector3 SurfacePointDist
        {
            get { return _surfacePointDist; }
            set { _surfacePointDist = value; }
        }

        /// <summary>
        /// Set in Init from SurfacePointDist.
        /// </summary>
        private float _surfacePointArea;

        internal float SurfacePointArea
        {
            get { return _surfacePointArea; }
        }

        internal virtual Vector3 MeshCenter
        {
            get { return _meshCenter; }
        }

        /// <summary>
        /// How close an object can be to another before the 
        /// engine will treat it as a collision.
        /// </summary>
        protected virtual float MinDistanceBeforeCollision
        {
            // Distance between transformed collision points below which WouldCollide reports a
            // hit. RespondToCollision also scales it by 1.2 to get its push step, giving 0.18.
            get { return 0.15f; }
        }

        private bool _hasShadow = true;

        internal virtual bool HasShadow
        {
            get { return _hasShadow; }
            set { _hasShadow = value; }
        }

        private ObjectCreationInfo _creationInfo;

        /// <summary>
        /// If no creation info was supplied, one is built lazily from this object's current values.
        /// </summary>
        public virtual ObjectCreationInfo CreationInfo
        {
            get
            {
                if (_creationInfo == null)
                {
                    _creationInfo = new ObjectCreationInfo(this);
                }
                return _creationInfo;
            }
        }

        private volatile bool _isDisposed;
        
        #endregion
        
        #region Constructors
        //
        //------------------------------------------------------------

        public ObjectBase()
        {
            // Every instance starts with a fresh ID; the other constructors may then replace it.
            _objectID = Guid.NewGuid();
        }

        internal ObjectBase(string meshFileNamePattern, string textureFileNamePattern, string name, Vector position, float heading)
            : this()
        {
            this.MeshFileNamePattern = meshFileNamePattern;
            this.TextureFileNamePattern = textureFileNamePattern;
            this.Name = name;
            _objectID = Guid.NewGuid();
            // The state is created with the object's ID, so state and object match from the start.
            this.State = new ObjectState(this.ObjectID, position, heading);
            FinishInit();
        }

        public ObjectBase(ObjectCreationInfo creationInfo, IObjectState objState)
            : this()
        {
            // The supplied state is kept, but InitFromCreationInfo overwrites its ObjectID and
            // CreationInfoID.
            this.State = objState;
            InitFromCreationInfo(creationInfo);
            FinishInit();
        }

        private void FinishInit()
        {
            // Bots start Paused while other objects run at once; the animation callback waits as
            // long as the state stays Paused.
            _mechanicalState = this is BotBase ? ObjectMechanicalState.Paused : ObjectMechanicalState.Running;
            _anim = new Animation(this);
            // This must run after the ID is final, because the mutex name is built from it.
            _stateSyncMutex = GetMutex(_objectID);
        }

        /// <summary>
        /// Gives the object subclasses a chance to apply global changes to 
        /// all instances known to the engine; i.e. used by the local world
        /// when it receives notice that CreationInfo has changed for an object.
        /// </summary>
        internal virtual void InitFromCreationInfo(ObjectCreationInfo creationInfo)
        {
            // An empty ID in the creation info gets a fresh one, which the creation info keeps
            // too, since the game state files the object's creation info and state by their IDs.
            if (creationInfo.ObjectID == Guid.Empty)
                ObjectID = creationInfo.ObjectID = Guid.NewGuid();
            else
                ObjectID = creationInfo.ObjectID;
            // The state carries the same ID and creation-info version, so UnlockState's version
            // comparison starts out equal.
            State.ObjectID = ObjectID;
            State.CreationInfoID = creationInfo.CreationInfoID;
            Name = creationInfo.Name;
            MeshFileNamePattern = creationInfo.MeshFileNamePattern;
            TextureFileNamePattern = creationInfo.TextureFileNamePattern;
            HasShadow = creationInfo.HasShadow;
            ObjectType = creationInfo.ObjectType;
            // Keeping the given instance makes CreationInfo return it, rather than building a new
            // one from this object.
            _creationInfo = creationInfo;
        }

        //
        //------------------------------------------------------------
        #endregion

        #region Load/Initialize and Render

        public void Init(Game game)
        {
            // Game must be set before Load, because Load reads Game.World.Device and Start reads
            // Game.GameHost.
            _game = game;
            Load(Game.World.Device);
            // Square root of the mean horizontal extent times the height. For example, a distance
            // of (2, 3, 4) gives (2 + 4) / 2 = 3, then 3 × 3 = 9, and the square root is 3.
            _surfacePointArea = (float)Math.Sqrt(((SurfacePointDist.X + SurfacePointDist.Z) / 2) * (SurfacePointDist.Y));
        }

        internal virtual void Load(D.Device device)
        {
            lock (_loadLockSync)
            {
                // Rebuilds only on the first load or a device change. The timer is stopped before
                // the frames are replaced and restarted afterwards, so no callback runs against
                // frames that are being rebuilt.
                if (!_loaded || (Device != device))
                {
                    Device = device;
                    Stop();
                    _frames = CreateFrames();
                    Start();
                    _loaded = true;
                }
            }
        }

        internal virtual List<AnimationFrame> CreateFrames()
        {
            // One frame per index from 0 to FrameCount minus 1, each with the same third argument
            // of 500.
            List<AnimationFrame> frames = new List<AnimationFrame>(FrameCount);
            for (int i = 0; i < FrameCount; i++)
            {
                frames.Add(new AnimationFrame(this, i, 500));
            }
            return frames;
        }

        /// <summary>
        /// The base has no mesh: it returns null for the mesh and both out values; subclasses
        /// supply the real ones.
        /// </summary>
        internal virtual D.Mesh CreateMesh(out D.ExtendedMaterial[] materials, out D.Texture texture)
        {
            materials = null;
            texture = null;
            return null;
        }

        internal virtual void Render(D.Device device, ViewScreen viewScreen)
        {
            // Drawing runs in three passes: the mesh itself, then a flattened shadow, then the
            // selection marker. Each pass sets its own cull mode, world matrix, material and
            // texture.
            device.RenderState.CullMode = CullMode;
            device.Transform.World = TransformedMatrix;

            // Subset i is drawn with material i and texture i, so the two arrays must line up with
            // the mesh's subsets.
            for (int i = 0; i < MeshInfo.MeshMaterials.Length; i++)
            {
                device.Material = MeshInfo.MeshMaterials[i];
                device.SetTexture(0, MeshInfo.MeshTextures[i]);
                MeshInfo.Mesh.DrawSubset(i);
            }

            if (HasShadow)
            {
                // In satellite view, shadows are skipped for every object except trees.
                if (!viewScreen.IsSatellite || (this is TreeBase))
                {
                    device.RenderState.CullMode = D.Cull.None;
                    // Direct3D uses row vectors, so these transforms apply from left to right:
                    // shadow scale, then the object's placement, then the shadow projection, then
                    // its offset.
                    device.Transform.World = World.ShadowScaleMatrix * TransformedMatrix * World.ShadowMatrix * World.ShadowMatrixTranslation;

                    device.Material = World.ShadowMaterial;
                    // Clearing the texture leaves only the flat shadow material on the projected
                    // mesh.
                    device.SetTexture(0, null);

                    for (int i = 0; i < MeshInfo.MeshMaterials.Length; i++)
                    {
                        MeshInfo.Mesh.DrawSubset(i);
                    }
                }
            }

            if (Selected)
            {
                device.RenderState.CullMode = D.Cull.None;
                // The world matrix is reset because the shadow pass replaced it.
                device.Transform.World = TransformedMatrix;
                device.Material = ObjectMeshInfo.SelectionMaterial;
                device.SetTexture(0, MeshInfo.SelectionTexture);
                MeshInfo.SelectionMesh.DrawSubset(0);
            }
        }

        /// <summary>
        /// Places the name above the mesh: the center is raised by the mesh radius plus 0.1,
        /// converted to client coordinates, then moved 50 pixels left, which is half the
        /// rectangle's width.
        /// </summary>
        protected virtual void RenderLabel(ViewScreen viewScreen)
        {
            Vector3 center = GetCenter();
            center.Y += MeshInfo.Radius + 0.1f;
            Point clientLoc = viewScreen.WorldToClient(center);
            clientLoc.Offset(-50, 0);
            _labelRect.Location = clientLoc;
            // Reading LabelSprite here creates _labelFont on first use, before the next line uses
            // it.
            LabelSprite.Begin(0);
            _labelFont.DrawText(LabelSprite, Name, _labelRect, D.DrawTextFormat.WordBreak | D.DrawTextFormat.Center, Color.Black);
            LabelSprite.End();
        }

        /// <summary>
        /// The mesh center is relative to the object's position, so the two are added.
        /// </summary>
        internal Vector3 GetCenter()
        {
            return State.Position.Vector3 + MeshInfo.Center;
        }

        private Matrix GetTransformedMatrix()
        {
            return GetTransformedMatrix(State);
        }

        internal Matrix GetTransformedMatrix(IObjectState state)
        {
            // The heading is in degrees. Adding 180 turns the model around; for example, a heading
            // of 90 rotates by 270 degrees. Rotation comes before translation, so the model spins
            // about its own origin.
            return Matrix.RotationY(D.Geometry.DegreeToRadian(state.Heading + 180)) * Matrix.Translation(state.Position.Vector3);
        }

        private Matrix GetTranslatedMatrix()
        {
            return GetTranslatedMatrix(State);
        }

        internal Matrix GetTranslatedMatrix(IObjectState state)
        {
            // Always turns the model by 180 degrees and ignores the state's heading.
            return Matrix.RotationY(_oppositeHeadingRadians) * Matrix.Translation(state.Position.Vector3);
        }


        /// <summary>
        /// Takes the mesh's bounding box, keeps the largest absolute extent on each axis, then adds
        /// the absolute position. For example, min (-1, 0, -2) and max (3, 1, 1) give (3, 1, 2);
        /// adding position (-5, 0, 2) gives (8, 1, 4).
        /// </summary>
        internal Vector3 GetOutermostVector()
        {

            using (D.VertexBuffer vb = MeshInfo.Mesh.VertexBuffer)
            {
                Vector3 min, max;
                // Passing 0, 0, 0 to Lock locks the whole vertex buffer, so the box covers every
                // vertex.
                using (GraphicsStream vertexStream = vb.Lock(0, 0, 0))
                {
                    D.Geometry.ComputeBoundingBox(vertexStream, MeshInfo.Mesh.NumberVertices, MeshInfo.Mesh.VertexFormat, out min, out max);
                }
                vb.Unlock();

                Vector3 result = new Vector3(Math.Max(Math.Abs(min.X), Math.Abs(max.X)),
                                             Math.Max(Math.Abs(min.Y), Math.Abs(max.Y)),
                                             Math.Max(Math.Abs(min.Z), Math.Abs(max.Z)));
                Vector3 stateV = State.Position.Vector3;
                stateV.X = Math.Abs(stateV.X);
                stateV.Y = Math.Abs(stateV.Y);
                stateV.Z = Math.Abs(stateV.Z);
                result.Add(stateV);
                return result;
            }
        }
        #endregion

        #region Collision detection and response
        //
        //------------------------------------------------------------
        // These methods are only supposed to be called from the host thread.

        internal virtual void CheckForCollision(IObjectState proposedState)
        {
            // The local state is refreshed first so the test uses current positions. The world
            // lock is held for the whole loop and released in finally even when a collision is
            // thrown.
            Game.RefreshLocalState();
            Game.AcquireWorldLock(false);
            try
            {
                foreach (ObjectBase obj in Game.World.Objects.Values)
                {
                    bool handled;
                    // Rubble, this object and unloaded objects are skipped. Each remaining object
                    // runs the test itself, with this object as the mover, so a response pushes
                    // this object's current State. The first collision that isn't flagged as
                    // handled throws.
                    if (!(obj.ObjectType == ScannedObjectType.Rubble) &&
                         (this != obj) &&
                         Loaded && obj.Loaded &&
                         obj.WouldCollide(proposedState, this, out handled) &&
                         !handled)
                    {
                        throw new CollisionException("Collided with " + obj.Name + ".");
                    }
                }
            }
            finally
            {
                Game.ReleaseWorldLock(false);
            }
        }

        /// <summary>
        /// Determines whether another object, in its proposed state, would collide with this object.
        /// </summary>
        /// <param name="otherObjProposedState">proposed state of the other object</param>
        /// <param name="otherObj">object being checked</param>
        /// <param name="handled">whether the collision was handled</param>
        /// <returns>boolean</returns>
        internal virtual bool WouldCollide(IObjectState otherObjProposedState, ObjectBase otherObj, out bool handled)
        {
            // First a cheap sphere test on mesh centers and radii; the point-by-point test runs
            // only when the spheres overlap.
            if (CollisionPointSides != ObjectMeshSides.NoSide && otherObj.CollisionPointSides != ObjectMeshSides.NoSide)
            {
                Vector3 otherObjProposedLoc = otherObjProposedState.Position.Vector3 + otherObj.MeshInfo.Center;
                float distance = (otherObjProposedLoc - (State.Position.Vector3 + MeshInfo.Center)).Length();

                if (distance < MeshInfo.Radius + otherObj.MeshInfo.Radius)
                {
                    // This object's points use its current state, while the other object's points
                    // use its proposed state.
                    Vector3[] thisPoints = Vector3.TransformCoordinate(MeshInfo.CollisionPoints, TransformedMatrix);
                    Matrix otherObjTransformedMatrix = otherObj.GetTransformedMatrix(otherObjProposedState);
                    Vector3[] otherObjPoints = Vector3.TransformCoordinate(otherObj.MeshInfo.CollisionPoints, otherObjTransformedMatrix);
                    // Every pair of points is compared; the first pair closer than
                    // MinDistanceBeforeCollision triggers a response and returns true.
                    for (int i = 0; i < thisPoints.Length; i++)
                    {
                        for (int j = 0; j < otherObjPoints.Length; j++)
                        {
                            distance = Vector3.Subtract(thisPoints[i], otherObjPoints[j]).Length();
                            if (distance < MinDistanceBeforeCollision)
                            {
                                handled = RespondToCollision(otherObj, thisPoints[i],otherObjPoints[j], false);
                                return true;
                            }
                        }
                    }
                    // Yields the thread after a full pass with no hit.
                    Thread.Sleep(0);
                }
            }
            handled = false;
            return false;
        }

        /// <summary>
        /// Moves the other object away from the collision point until it no longer
        /// collides and sends its new state to the host; returns true when a
        /// collision is already being responded to.
        /// </summary>
        protected virtual bool RespondToCollision(ObjectBase otherObj, Vector3 thisPoint, Vector3 otherPoint, bool respondAtOtherPoint)
        {
            // Guard for re-entry: the push loop below calls WouldCollide, which can call back into
            // this method. Returning true there reports the hit as handled without pushing again,
            // and the loop keeps stepping.
            if (_respondingToCollision)
            {
                return true;
            }
            // The collision sound is broadcast at the other object's contact point.
            Game.AddBroadcastItem(new CollisionSoundEffect(otherObj, new Vector(otherPoint)));

            IObjectState otherObjState = otherObj.State;
            Vector v1 = otherObjState.Position;
            float pushHeading;
            if (respondAtOtherPoint)
            {
                // Converts a math angle (measured from +X toward +Z) into a heading measured from
                // +Z toward +X. A push straight along +X gives atan2 of 0, so the heading is 90,
                // and sine and cosine then give x = step, z = 0.
                pushHeading = 90 - D.Geometry.RadianToDegree((float)Math.Atan2(otherPoint.Z - thisPoint.Z, otherPoint.X - thisPoint.X)); 
            }
            else
            {
                // By default the push runs from this object's contact point toward the other
                // object's position.
                pushHeading = 90 - D.Geometry.RadianToDegree((float)Math.Atan2(v1.Z - thisPoint.Z, v1.X - thisPoint.X)); 
            }
            
            // The step is slightly larger than the threshold: 0.15 × 1.2 = 0.18 per iteration.
            float maxMove = MinDistanceBeforeCollision * 1.2f;
            float x = (float)Math.Sin(D.Geometry.DegreeToRadian(pushHeading)) * maxMove;
            float z = (float)Math.Cos(D.Geometry.DegreeToRadian(pushHeading)) * maxMove;
            _respondingToCollision = true;
            bool handled;
            // The other object's position moves one step at a time along the push heading until
            // WouldCollide no longer reports a hit.
            do
            {
                v1.X += x;
                v1.Z += z;
                otherObjState.Position = v1;
            } while (WouldCollide(otherObjState, otherObj, out handled));
            _respondingToCollision = false;

            otherObj.State = otherObjState;
            // The pushed state goes to the host directly, without passing through the other
            // object's UnlockState or its lock.
            Game.GameState.UpdateObjectState(GameStateKey, otherObj.State, Game.ConnectionID);
            // Returning false reports handled as false, so CheckForCollision still throws
            // CollisionException after the push.
            return false;
            
        }

        #endregion

        #region Animation
        //
        //------------------------------------------------------------

        internal virtual void Start()
        {
            // Only the hosting side animates, and only when FrameCount isn't 1.
            if (Game.GameHost.Hosting)
            {
                if (FrameCount != 1)
                {
                    _animTimer = new Timer(HandleAnimTimerCallback, null, _anim.Current.Duration, Timeout.Infinite);
                }
            }
        }

        internal virtual void Stop()
        {
            // Checks Game for null, since Stop can run from SetStateFinal or Dispose before Init
            // has set Game.
            if (Game != null && Game.GameHost.Hosting && _animTimer != null)
            {
                _animTimer.Change(Timeout.Infinite, Timeout.Infinite);
                _animTimer.Dispose();
                _animTimer = null;
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread. It polls every 5 ms while the object or the game is
        /// paused, then does nothing once the game has stopped.
        /// </summary>
        private void HandleAnimTimerCallback(object callbackState)
        {
            while (MechanicalState == ObjectMechanicalState.Paused || Game.GameStatus == GameStatus.Paused)
            {
                Thread.Sleep(5);
            }

            // This is for deadlock purposes, and for the game being shutdown.
            if (Game.GameStatus != GameStatus.Stopped)
            {
                try
                {
                    // When the last frame is reached and the object is meant to vanish, it is
                    // removed instead of advanced.
                    if (State.FrameIndex == FrameCount - 1 && DestroysAfterAnim)
                    {
                        MakeExtinct();
                    }
                    else
                    {
                        // The fresh state is locked first so AdvanceFrame works on the host's
                        // current copy. The state it returns is then pushed and the lock released.
                        LockState(true);
                        UnlockState(_anim.AdvanceFrame());
                    }
                    
                    // The timer is rearmed with the new frame's duration unless the object became
                    // extinct; it may already be null if Stop ran meanwhile.
                    if (!State.Extinct)
                    {
                        if (_animTimer != null)
                        {
                            _animTimer.Change(_anim.Current.Duration, Timeout.Infinite);
                        }
                    }
                }
                catch (HostConnectionException) { }
            }
        }

        #endregion

        #region Advanced Functionality.
        //------------------------------------------------------------

        //
        // The Host thread should never call any of these
        //

        internal TState LockState<TState>() where TState : struct, IObjectState
        {
            // TState is a struct, so the cast unboxes a copy. Edits reach the object only when
            // that copy is passed back to UnlockState.
            return (TState)LockState(true);
        }

        /// <summary>
        /// This is the local accessor used by derived types to watch for result updates
        /// from the host that reflect changes initiated by other objects, such as
        /// collisions or attacks.
        /// </summary>
        internal IObjectState LockState(bool refreshLocalState)
        {
            // Same as the two-argument overload with calledFromOwnAI set to false.
            return LockState(refreshLocalState, false);
        }

       /// <summary>
        /// This variation calledFromOwnAI allows certain results to occur when the acting
        /// code is in its own BotBase type, where things like task = nothing for a BotState
        /// will throw a thread exception that terminates the instance's AI from executing
        /// so that the simulation can be continued.
        /// </summary>
        internal IObjectState LockState(bool refreshLocalState, bool calledFromOwnAI)
        {
            // Named mutexes are re-entrant for their owning thread. This wait is kept only when
            // the thread takes ownership below; otherwise the else branch releases it straight
            // away, so repeated locks on one thread don't build up.
            try
            {
                StateSyncMutex.WaitOne();
            }
            catch (AbandonedMutexException amException)
            {
                Tracer.WriteWarning(amException.Message);
            }
            if (_stateFinal) // It's been destroyed, shall throw if it's a BotBase
            {
                // A finished object can still ask for its own AI thread to be aborted, but only
                // when CheckNeedToAbort holds.
                if (calledFromOwnAI && CheckNeedToAbort())
                {
                    Tracer.WriteInfo("{0} is destroyed/extinct or game stopped, need to abort current thread (ID={1}, name='{2}').",
                                             Name, Thread.CurrentThread.ManagedThreadId, Thread.CurrentThread.Name);
                    Game.GameConn.AbortAIThread(true);
                }
                
            }
            if (!_stateFinal && _stateLockOwnerThread != Thread.CurrentThread)
            {
                // The reasoning behind messing with the mutex within the lock is because it was
                // already used as a shortcut to check validity beforehand.
                // It's still faster than continually calling refresh world.

                _stateLockOwnerThread = Thread.CurrentThread;

                // With refresh on, the host's copy replaces _state. Without it, the cached _state
                // is returned unchanged.
                if (refreshLocalState)
                {
                    try
                    {
                        _tempState = Game.GameState.GetObjectState(GameStateKey, ObjectID);
                        if (_tempState == null)
                        {
                            throw new KeyNotFoundException();
                        }
                        _state = _tempState;

                        // When the object's own AI finds it destroyed, extinct or stopped, a bot's
                        // task and status are cleared and pushed. The object is then finalized
                        // before its AI thread is aborted.
                        if (calledFromOwnAI && CheckNeedToAbort())
                        {
                            if (this is BotBase)
                            {
                                BotState s = (BotState)_state;
                                s.Task = BotTask.Nothing;
                                s.BotStatus = BotStatus.Inactive;
                                _state = s;
                                Game.GameState.UpdateObjectState(GameStateKey, _state, Game.ConnectionID);
                            }
                            SetStateFinal();
                            // This tells the host that we're aborting so that it doesn't try to abort us later.
                            Tracer.WriteInfo("{0} is destroyed/extinct or game stopped, need to abort current thread (ID={1}, name='{2}').",
                                             Name, Thread.CurrentThread.ManagedThreadId, Thread.CurrentThread.Name);
                            Game.GameConn.AbortAIThread(true);
                        }
                    }
                    catch (System.Net.Sockets.SocketException socEx)
                    {
                        // Connection failures are passed to HandleConnectionLost without releasing
                        // the lock, since this thread already owns it; the caller still needs
                        // UnlockState.
                        Game.HandleConnectionLost(socEx);
                    }
                    catch (System.Runtime.Remoting.RemotingException remotingEx)
                    {
                        Game.HandleConnectionLost(remotingEx);
                    }
                    catch (KeyNotFoundException knFex)
                    {
                        Tracer.WriteWarning("{0} caught.", knFex.GetType().Name);
                        Game.HandleConnectionLost(knFex);
                    }
                }
            }
            else
            {
                try
                {
                    StateSyncMutex.ReleaseMutex();
                }
                catch (ApplicationException) { }
            }
            // Returns _state in every case, including when the object is final or the state wasn't
            // refreshed.
            return _state;
        }

        /// <summary>
        /// True when body damage is at 100, the object is extinct, or it has mechanically stopped,
        /// unless an abort is already requested on this thread, so no second abort is asked for.
        /// </summary>
        internal bool CheckNeedToAbort()
        {
            return (_state.BodyDamage == 100 || _state.Extinct || MechanicalState == ObjectMechanicalState.Stopped) && 
                    !((Thread.CurrentThread.ThreadState & System.Threading.ThreadState.AbortRequested) == System.Threading.ThreadState.AbortRequested);
        }

        /// <summary>
        /// Pushes the given state and releases the lock.
        /// </summary>
        internal void UnlockState(IObjectState state)
        {
            UnlockState(state, true);
        }

        /// <summary>
        /// Reuses the cached _state; with false, the lock is released without sending anything.
        /// </summary>
        internal void UnlockState(bool updateHost)
        {
            UnlockState(_state, updateHost);
        }

        internal void UnlockState()
        {
            UnlockState(_state, true);
        }

        /// <summary>
        /// Does nothing on threads that don't own the lock. On the owning thread the lock is
        /// released in finally, whether the push succeeds, the connection fails or a collision is
        /// thrown.
        /// </summary>
        internal virtual void UnlockState(IObjectState state, bool updateHost)
        {
            if (_stateLockOwnerThread == Thread.CurrentThread)
            {
                try
                {
                    if (!_stateFinal)
                    {
                        if (updateHost)
                        {
                            try
                            {
                                // Only states that moved and aren't extinct get the collision
                                // test; the test runs before _state is assigned.
                                if (state.Moved && !state.Extinct)
                                {
                                    CheckForCollision(state);
                                }
                                _state = state;
                                // A changed creation-info version, for example after
                                // MakeDestroyed, sends the new creation info before the state. The
                                // state is then pushed with an empty connection ID.
                                if (_state.CreationInfoID != CreationInfo.CreationInfoID)
                                {
                                    Game.GameState.UpdateObjectCreationInfo(GameStateKey, CreationInfo.ObjectID, CreationInfo);
                                    _state.CreationInfoID = CreationInfo.CreationInfoID;
                                    _lastState = _state; // so that the broadcast also applies to self - game world updates won't include the change due to step above changing _state if this isn't done here.
                                    Game.GameState.UpdateObjectState(GameStateKey, _state, Guid.Empty);
                                }
                                else
                                {
                                    _lastState = _state;
                                    Game.GameState.UpdateObjectState(GameStateKey, _state, Game.ConnectionID);
                                }
                            }
                            catch (System.Net.Sockets.SocketException socEx)
                            {
                                Game.HandleConnectionLost(socEx);
                            }
                            catch (System.Runtime.Remoting.RemotingException remotingEx)
                            {
                                Game.HandleConnectionLost(remotingEx);
                            }
                            catch (KeyNotFoundException knFEx)
                            {
                                Game.HandleConnectionLost(knFEx);
                            }
                            catch (CollisionException)
                            {
                                // The rejected move is dropped by going back to the last pushed
                                // state. The exception is rethrown so the caller learns of the
                                // collision, and finally still releases the lock.
                                _state = _lastState;
                                throw;
                            }
                        }
                    }
                }
                finally
                {
                    // Clears ownership and releases the mutex; an ApplicationException from
                    // releasing a mutex this thread doesn't own is swallowed.
                    if (_stateLockOwnerThread == Thread.CurrentThread)
                    {
                        _stateLockOwnerThread = null;
                        try
                        {
                            StateSyncMutex.ReleaseMutex();
                        }
                        catch (ApplicationException) { }
                    }
                }
            }
        }

        /// <summary>
        /// Works like UnlockState but skips the collision test, and marks the object final once the
        /// push succeeds.
        /// </summary>
        internal void UnlockAndFinalizeState(IObjectState state, bool updateHost)
        {
            if (_stateLockOwnerThread == Thread.CurrentThread)
            {
                try
                {
                    if (!_stateFinal)
                    {
                        if (updateHost)
                        {
                            try
                            {
                                _state = state;
                                if (_state.CreationInfoID != CreationInfo.CreationInfoID)
                                {
                                    Game.GameState.UpdateObjectCreationInfo(GameStateKey, CreationInfo.ObjectID, CreationInfo);
                                    _state.CreationInfoID = CreationInfo.CreationInfoID;
                                    _lastState = _state; // for broadcast to apply to self - game world updates won't include the change due to step above changing _state if this isn't done here.
                                    Game.GameState.UpdateObjectState(GameStateKey, _state, Guid.Empty);
                                }
                                else
                                {
                                    _lastState = _state;
                                    Game.GameState.UpdateObjectState(GameStateKey, _state, Game.ConnectionID);
                                }
                                SetStateFinal();
                            }
                            catch (System.Net.Sockets.SocketException socEx)
                            {
                                Game.HandleConnectionLost(socEx);
                            }
                            catch (System.Runtime.Remoting.RemotingException remotingEx)
                            {
                                Game.HandleConnectionLost(remotingEx);
                            }
                            catch (KeyNotFoundException knFEx)
                            {
                                Game.HandleConnectionLost(knFEx);
                            }
                            catch (CollisionException)
                            {
                                _state = _lastState;
                                throw;
                            }
                        }
                    }
                }
                finally
                {
                    if (_stateLockOwnerThread == Thread.CurrentThread)
                    {
                        _stateLockOwnerThread = null;
                        try
                        {
                            StateSyncMutex.ReleaseMutex();
                        }
                        catch (ApplicationException) { }
                    }
                }
            }
        }

        /// <summary>
        /// Acquires once more, then, if this thread owned the lock, drops that ownership; finally
        /// it releases its own acquisition. A thread that didn't own the lock simply waits until
        /// the mutex is free and lets it go.
        /// </summary>
        internal void ReleaseStateLock()
        {
            try
            {
                StateSyncMutex.WaitOne();
            }
            catch (AbandonedMutexException amException)
            {
                Tracer.WriteWarning(amException.Message);
            }
            try
            {
                if (_stateLockOwnerThread == Thread.CurrentThread)
                {
                    _stateLockOwnerThread = null;
                    StateSyncMutex.ReleaseMutex();
                }
            }
            finally
            {
                try
                {
                    StateSyncMutex.ReleaseMutex();
                }
                catch (ApplicationException) { }
            }
        }

        /// <summary>
        /// Adds BodyUnits divided by Constitution, capped at 100 and truncated to a byte. For
        /// example, 10 + 7 / 2 = 13.5 stores 13, and 90 + 31 / 2 caps at 100. Reaching 100 turns a
        /// non-rubble object into rubble and reloads its frames.
        /// </summary>
        internal virtual void ReceiveDamage(DamageComposition damage)
        {
            State.BodyDamage = (byte)Math.Min(State.BodyDamage + (damage.BodyUnits / Constitution), 100);
            if (State.BodyDamage == 100 && CreationInfo.ObjectType != ScannedObjectType.Rubble)
            {
                MakeDestroyed();
                _loaded = false;
                Load(Device);
            }
        }

        /// <summary>
        /// Bots keep their names. Every object gets the rubble mesh, no texture, no shadow and the
        /// Rubble type, and the version bump makes the next UnlockState push the new creation info.
        /// </summary>
        internal void MakeDestroyed()
        {
            if (!(this is BotBase))
            {
                Name = CreationInfo.Name = "rubble";
            }
            MeshFileNamePattern = CreationInfo.MeshFileNamePattern = "Rubble01.x";
            TextureFileNamePattern = CreationInfo.TextureFileNamePattern = null;
            HasShadow = CreationInfo.HasShadow = false;
            ObjectType = CreationInfo.ObjectType = ScannedObjectType.Rubble;
            CreationInfo.CreationInfoID++;
        }

        /// <summary>
        /// The object is removed from the local world first, under the world lock. If it isn't
        /// already extinct, its state is marked extinct, with a bot's task cleared, and pushed;
        /// extinct states skip the collision test. It is finalized last.
        /// </summary>
        internal virtual void MakeExtinct()
        {
            Game.AcquireWorldLock(true);
            try
            {
                Game.World.Objects.Remove(ObjectID);
            }
            finally
            {
                Game.ReleaseWorldLock(true);
            }

            if (!State.Extinct)
            {
                LockState(false);
                State.Extinct = true;
                if (this is BotBase)
                {
                    BotState s = (BotState)State;
                    s.Task = BotTask.Nothing;
                    State = s;
                }
                UnlockState();
            }
            
            SetStateFinal();
        }

        /// <summary>
        /// Also stops the animation timer, so no further frames are pushed.
        /// </summary>
        internal void SetStateFinal()
        {   
            _stateFinal = true;
            Stop();
        }

        //
        // Other.
        //
        //------------------------------------------------------------

        public virtual int CompareTo(ObjectBase other)
        {
            // Orders objects by Name using string comparison.
            return Name.CompareTo(other.Name);
        }

        public bool IsDisposed
        {
            get { return _isDisposed; }
        }

        /// <summary>
        /// Runs only once. With disposing set, the object is also finalized and its label sprite
        /// and font are released; a finalizer call only sets the flag.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_isDisposed)
            {
                if (disposing)
                {
                    // This only runs if called directly from derived classes or from dispose rather than from the finalize.
                    SetStateFinal();
                    if (_labelSprite != null)
                    {
                        _labelSprite.Dispose();
                        _labelSprite = null;
                        _labelFont.Dispose();
                        _labelFont = null;
                    }
                }
                _isDisposed = true;
            }
        }

        internal void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);   // For future potential use in inheritence hierarchies that implement finalize.
        }

        // Allows potential use of this base class in a class that inherits and
        // implements its own finalize.
        ~ObjectBase()
        {
            // Passes false, so the finalizer thread touches no other managed objects.
            Dispose(false);
        }
        //
        //------------------------------------------------------------
        #endregion


    }
}
