/*
 * Links one process (a viewer, the hosting instance or a bot AI process) to a GameState object
 * served over .NET Remoting TCP. It keeps a local World copy in step with that object. The static
 * constructor works out the user directories and records the thread-pool limits the process
 * started with. Connect and ConnectBot first call RefreshGameState, which polls the remote URL
 * until the service answers. They then register with GameState.Connect and pull changes through
 * RefreshLocalState, which updates World objects under the world writer lock. Failed remote calls
 * are sent to HandleConnectionLost, which throws, notifies the main form, or aborts the AI thread,
 * depending on the calling thread.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Runtime.Serialization.Formatters;
using System.Threading;
using System.Windows.Forms;

using Microsoft.DirectX.Direct3D;

using Peldenor.Core.Diagnostics;
using Peldenor.Bots.AI;
using Peldenor.Bots.Controls;

using ThreadState = System.Threading.ThreadState;

namespace Peldenor.Bots.GameEngine
{
	[Serializable]
	public class Game : IDisposable
	{
		/// <summary>
		/// Used as the RefreshGameState timeout for lazy GameState access and for Connect when
		/// hosting.
		/// </summary>
		private const int _connectTimeoutSeconds = 60;

		/// <summary>
		/// Passed as the access-key argument on the remote GameState calls in this class.
		/// </summary>
		internal const int ServiceAccessKey = 2135042439;

		internal const string BotAIProcessName = "Peldenor.Bots.BotRunner";

		/// <summary>
		/// A named mutex is shared machine-wide, so ConnectBot calls from separate processes run
		/// one at a time.
		/// </summary>
		private static readonly Mutex _botConnectMutex = new Mutex(false, "BotsConnectMutex");

		private static TcpChannel _clientTcpChannel;
		private static int _threadPoolWorkerMin;
		private static int _threadPoolWorkerMax;
		private static int _threadPoolCompletionPortMin;
		private static int _threadPoolCompletionPortMax;
		/// <summary>
		/// The random part separates this process's engine threads from other threads, so
		/// IsEngineThread matches only names made by CreateEngineThread.
		/// </summary>
		private static string _gameThreadPrefix = string.Format("Game thread {0} ", new Random().Next());
		internal readonly static string CompanyName;
		public readonly static string ProductName;
		internal readonly static string AppName;
		internal readonly static string BaseDir;
		public readonly static string HelpUserGuideFile;
		public readonly static string UserGraphicsDir;
		internal readonly static string UserSoundDir;
		internal readonly static string UserDataDir;
		public readonly static string UserCacheDir;
		public readonly static string UserLogDir;
		internal readonly static string UserLogFile;
		internal readonly static string UserFilesDir;
		public readonly static string UserAIDir;
		public readonly static string UserWorldsDir;
		public readonly static string UserGamesDir;

		private static string _host;
		private static int _port;
		/// <summary>
		/// Volatile because cancelation can be set on one thread while the RefreshGameState polling
		/// loop reads it on another.
		/// </summary>
		private static volatile bool _connectionCanceled;
		private readonly ReaderWriterLock _worldLock = new ReaderWriterLock();
		/// <summary>
		/// Saved when AcquireWorldLock upgrades a held reader lock; ReleaseWorldLock(false) uses it
		/// to downgrade back to a reader.
		/// </summary>
		private LockCookie _worldWriterLockCookie;
		private bool _viewingEnabled = true;
		private Guid _connectionID = Guid.NewGuid();

		/// <summary>
		/// True while TryRefreshLocalState is running; a concurrent caller uses it with
		/// _refreshingHandle to decide whether to wait.
		/// </summary>
		private volatile bool _refreshingLocalState;
		/// <summary>
		/// Signaled when idle; RefreshGameState, TryRefreshLocalState and HandleConnectionLost
		/// reset it while they work and set it again in finally blocks.
		/// </summary>
		private ManualResetEvent _refreshingHandle = new ManualResetEvent(true);
		private DateTime _lastStateRefreshTime = DateTime.MinValue;
		/// <summary>
		/// Accumulates changed state from the host via Merge; TryRefreshLocalState clears the
		/// object states and consumed effects after each pass.
		/// </summary>
		private GameStateInfo _gameStateInfo = new GameStateInfo();

		private readonly AI.GameConnection _gameConn;
		private GameState _gameState;
		private GameHost _gameHost;
		internal GameStatus GameStatus;
		[NonSerialized]
		private World _world;
		private GameSetup _setup;

		private bool _isDisposed;

		static Game()
		{
			System.Reflection.Assembly asm = System.Reflection.Assembly.GetExecutingAssembly();

			// Indexing [0] throws if the assembly carries no company attribute.
			System.Reflection.AssemblyCompanyAttribute companyAttrib = (System.Reflection.AssemblyCompanyAttribute)asm.GetCustomAttributes(typeof(System.Reflection.AssemblyCompanyAttribute), false)[0];
			CompanyName = companyAttrib.Company;

			System.Reflection.AssemblyProductAttribute productAttrib = (System.Reflection.AssemblyProductAttribute)asm.GetCustomAttributes(typeof(System.Reflection.AssemblyProductAttribute), false)[0];
			ProductName = "Bots: AI Battlefront";
			AppName = "Bots";
			BaseDir = Application.StartupPath;
			// A startup path inside the development tree puts the help file three directories up;
			// an installed copy looks one directory up.
			if (Application.StartupPath.ToLowerInvariant().Contains(@"\dev\projects\bots\"))
			{
				//running from Visual Studio, so set the help file path for the dev environment
				HelpUserGuideFile = System.IO.Path.Combine(new System.IO.DirectoryInfo(BaseDir).Parent.Parent.Parent.FullName, @"Doc\Help1\BotsUserGuide.chm");
			}
			else
			{
				HelpUserGuideFile = Path.Combine(new DirectoryInfo(BaseDir).Parent.FullName, "Doc", "Help1", "BotsUserGuide.chm");
			}

			// Produces LocalApplicationData, company and app joined by the separator, e.g.
			// "<LocalAppData>\<Company>\Bots" on Windows.
			UserDataDir = string.Format("{1}{0}{2}{0}{3}", Path.DirectorySeparatorChar, Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), CompanyName, AppName);
			UserCacheDir = Path.Combine(UserDataDir, "Cache");
			// CreateDirectory does nothing if the folder already exists, so running this on every
			// start is harmless.
			Directory.CreateDirectory(UserCacheDir);
			UserLogDir = Path.Combine(UserDataDir, "Log");
			Directory.CreateDirectory(UserLogDir);
			UserLogFile = Path.Combine(UserLogDir, "RuntimeLog.txt");
			UserFilesDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), AppName);
			UserAIDir = Path.Combine(Game.UserFilesDir, "AI");
			Directory.CreateDirectory(UserAIDir);
			UserWorldsDir = Path.Combine(UserFilesDir, "Worlds");
			Directory.CreateDirectory(UserWorldsDir);
			UserGamesDir = Path.Combine(UserFilesDir, "Games");
			Directory.CreateDirectory(Game.UserGamesDir);
			// The graphics and sound folders are only computed, not created.
			UserGraphicsDir = System.IO.Path.Combine(UserFilesDir, @"Graphics");
			UserSoundDir = System.IO.Path.Combine(UserFilesDir, "Sound");

			// Startup limits are kept so AdjustThreadPool can never set the pool below them.
			ThreadPool.GetMinThreads(out _threadPoolWorkerMin, out _threadPoolCompletionPortMin);
			ThreadPool.GetMaxThreads(out _threadPoolWorkerMax, out _threadPoolCompletionPortMax);

			// Only the viewer executable loads remoting settings from its .config file; if that
			// sets an application name, RefreshGameState won't register its own channel.
			if (Application.ExecutablePath.ToLowerInvariant().EndsWith(".bots.viewer.exe"))
			{
				RemotingConfiguration.Configure(Application.ExecutablePath + ".config", false);
			}
		}

		/// <summary>
		/// Milliseconds. ReaderWriterLock throws ApplicationException when the timeout expires, so
		/// a lock that can't be taken surfaces as an exception.
		/// </summary>
		protected static int WorldLockTimeout
		{
			get { return 10000; }
		}

		internal static string GameStateObjectUrl
		{
			get { return string.Format("tcp://{0}:{1}/Bots/GameState", Host, Port); }
		}

		internal static string Host
		{
			get { return _host; }
			set { _host = value; }
		}

		internal static int Port
		{
			get { return _port; }
			set { _port = value; }
		}

		internal static bool ConnectCanceled
		{
			get { return _connectionCanceled; }
			set { _connectionCanceled = value; }
		}

		private static IMainForm _mainForm;
		public static IMainForm MainForm
		{
			get { return _mainForm; }
			set { _mainForm = value; }
		}

		/// <summary>
		/// The thread is returned unstarted; the caller must call Start.
		/// </summary>
		internal static Thread CreateEngineThread(string name, ThreadStart threadStart)
		{
			Thread thread = new Thread(threadStart);
			thread.Name = _gameThreadPrefix + name;
			return thread;
		}

		internal static bool IsEngineThread(Thread thread)
		{
			return thread.Name != null && thread.Name.StartsWith(_gameThreadPrefix);
		}

		/// <summary>
		/// Returns true only when Abort was requested on a thread that is neither stopped nor
		/// already aborting. When aborting the current thread, the runtime re-raises
		/// ThreadAbortException after the empty catch, so the abort still unwinds.
		/// </summary>
		internal static bool AbortThread(Thread thread)
		{
			if (thread != null && (thread.ThreadState & ThreadState.AbortRequested) != ThreadState.AbortRequested && (thread.ThreadState & ThreadState.Stopped) != ThreadState.Stopped)
			{
				Tracer.WriteInfo("Aborting {0} thread (ID={1}, name='{2}')).", IsEngineThread(thread) ? "game engine" : "AI", thread.ManagedThreadId, (!string.IsNullOrEmpty(thread.Name) ? thread.Name : "<unnamed>"));
				try
				{
					thread.Abort();
					return true;
				}
				catch (ThreadAbortException)
				{ }
			}
			return false;
		}

		/// <summary>
		/// Polls every 500 ms until no process with the bot runner name remains or the deadline
		/// passes. E.g. with 5 seconds that is about ten checks before any remaining processes are
		/// killed.
		/// </summary>
		internal static void EnsureBotAIProcessesExit(int killTimeoutSeconds)
		{
			DateTime startTime = DateTime.Now;
			DateTime killTime = startTime.AddSeconds(killTimeoutSeconds);
			Process[] aiProcesses;

			do
			{
				aiProcesses = Process.GetProcessesByName(BotAIProcessName);
				if (aiProcesses.Length > 0)
				{
					Thread.Sleep(500);
				}
			}
			while (aiProcesses.Length > 0 && DateTime.Now.CompareTo(killTime) < 0);

			if (aiProcesses.Length > 0)
			{
				// Queried again so processes that exited during the last sleep are not targeted.
				aiProcesses = Process.GetProcessesByName(BotAIProcessName);
				foreach (Process proc in aiProcesses)
				{
					Tracer.WriteWarning("Killing rogue AI process (ID={0})", proc.Id);
					try
					{
						// Kill failures, such as a process that has just exited, are ignored.
						proc.Kill();
					}
					catch (Exception)
					{ }
				}
			}
		}

		/// <summary>
		/// Each value is raised to at least the startup value, e.g. a request of 4 minimum workers
		/// with a startup minimum of 8 keeps 8. Completion-port limits stay at startup values.
		/// </summary>
		internal static void AdjustThreadPool(int minWorkers, int maxWorkers)
		{
			ThreadPool.SetMinThreads(Math.Max(minWorkers, _threadPoolWorkerMin), _threadPoolCompletionPortMin);
			ThreadPool.SetMaxThreads(Math.Max(maxWorkers, _threadPoolWorkerMax), _threadPoolCompletionPortMax);
		}

		internal static void ShowError(Form owner, string message, Exception ex)
		{
			if (string.IsNullOrEmpty(message))
			{
				message = "An error occurred.";
			}
			if (ex != null)
			{
				// The full exception text, including the stack trace, is appended to the dialog
				// message.
				message += "\n\n" + ex.ToString();
			}

			MessageBox.Show(owner, message, string.Format("{0} - Error", Game.AppName), MessageBoxButtons.OK, MessageBoxIcon.Error);
		}

		public void ShowAboutBox(Form owner)
		{
			AboutBox aboutBox = new AboutBox();
			aboutBox.ShowDialog(owner);
		}

		internal bool ViewingEnabled
		{
			get { return _viewingEnabled; }
		}

		internal AI.GameConnection GameConn
		{
			get { return _gameConn; }
		}

		internal Guid ConnectionID
		{
			get { return _connectionID; }
		}

		internal GameState GameState
		{
			// The first access blocks in RefreshGameState for up to 60 seconds. It can still
			// return null if the connection was canceled or the main form handled a lost
			// connection.
			get
			{
				if (_gameState == null)
				{
					RefreshGameState();
				}
				return _gameState;
			}
			set { _gameState = value; }
		}

		internal bool HasGameState
		{
			get { return _gameState != null; }
		}

		internal GameHost GameHost
		{
			// Created on first access; Connect and RefreshGameState read Hosting from it, so this
			// always creates one.
			get
			{
				if (_gameHost == null)
				{
					_gameHost = new GameHost(this);
				}
				return _gameHost;
			}
		}

		internal World World
		{
			get { return _world; }
			// Replacing the world disposes the old one; assigning the same instance again does
			// nothing.
			set
			{
				if (_world != value)
				{
					if (_world != null)
					{
						_world.Dispose();
					}
					_world = value;
				}
			}
		}

		internal GameSetup Setup
		{
			get
			{
				// Falls back to an empty setup with no bots and dispersed start positions.
				if (_setup == null)
				{
					_setup = new GameSetup(string.Empty, string.Empty, null, BotStartPosition.Dispersed, new List<BotBase>());
				}
				return _setup;
			}
			set { _setup = value; }
		}

		internal DateTime LastStateRefreshTime
		{
			get { return _lastStateRefreshTime; }
		}

		internal GameStateInfo GameStateInfo
		{
			get { return _gameStateInfo; }
		}
		
		public Game()
		{ }

		internal Game(GameConnection gameConn)
		{
			_gameConn = gameConn;
		}

		public void Connect(string observerName)
		{
			ConnectCanceled = false;
			Tracer.WriteVerbose("Refreshing GameState.");
			// A timeout of -1 makes a non-hosting client wait until the host is ready or the
			// connection is canceled.
			RefreshGameState(this.GameHost.Hosting ? _connectTimeoutSeconds : -1);
			if (!ConnectCanceled)
			{
				// ReaderWriterLock allows the same thread to take the writer lock again, so the
				// nested acquire in TryRefreshLocalState does not block here.
				AcquireWorldLock(true);
				try
				{
					this.World = new World(this);
					GameStateClientRole role = GameStateClientRole.Observer;
					if (this.GameHost.Hosting)
					{
						// Role is a flag set, so the hosting instance connects as both observer
						// and host.
						role |= GameStateClientRole.Host;
					}
					Tracer.WriteInfo("Connecting to {0}:{1}{2}", Host, Port, (this.GameHost.Hosting ? " (as host)" : string.Empty));
					try
					{
						this.GameState.Connect(this.GameHost.HostKey, _connectionID, role, observerName);
					}
					catch (FileLoadException ex)
					{
						System.Text.StringBuilder msg = new System.Text.StringBuilder("Version mismatch: The host is running a different version.");
						Tracer.WriteWarning(msg + ": " + ex.Message);
						throw new HostConnectionException(msg.ToString(), true);
					}
					Tracer.WriteInfo("Connected, refreshing local state.");
					RefreshLocalState();
				}
				finally
				{
					ReleaseWorldLock(true);
				}
			}
		}

		internal BotBase ConnectBot(BotCreationInfo botCreationInfo, BotState botState, bool replaceExistingBot)
		{
			// A new World is created for every bot connection.
			_world = new World(this);
			ConnectCanceled = false;
			try
			{
				_botConnectMutex.WaitOne();
			}
			catch (AbandonedMutexException exc)
			{
				Tracer.WriteWarning(exc.Message);
			}
			try
			{
				//from attempting to reproduce the exception caused by the WaitForHandles error, I
				//saw the bot having a ConnectionID of Guid.Empty.  So make sure it has a valid one
				//before adding it.
				botState.ConnectionID = _connectionID;
				// When replacing, creation info is updated first. The state is then written
				// through the LockState/UnlockState pair, with the connection ID set again after
				// the lock is taken.
				if (replaceExistingBot)
				{
					this.GameState.UpdateObjectCreationInfo(ServiceAccessKey, botCreationInfo.ObjectID, botCreationInfo);
					ObjectBase.LockState(this, botCreationInfo.ObjectID);
					botState.ConnectionID = _connectionID; // in case it was changed while waiting for the lock
					ObjectBase.UnlockState(this, botCreationInfo.ObjectID, botState);
				}
				else
				{
					this.GameState.UpdateObjectState(ServiceAccessKey, botState, _connectionID);
				}
				this.GameState.Connect(this.GameHost.HostKey, ServiceAccessKey, _connectionID, GameStateClientRole.Bot, botCreationInfo.Name, botCreationInfo.ObjectID);

				//Refresh local state (to make sure that the 'World' property has been refreshed before use)
				RefreshLocalState();
				// Returns null if the refreshed world lacks the object or it is not a BotBase.
				return this.World.Objects[botCreationInfo.ObjectID] as BotBase;
			}
			finally
			{
				_botConnectMutex.ReleaseMutex();
			}
		}

		/// <summary>
		/// Remote errors are ignored unless throwExceptionOnError is true, in which case they are
		/// wrapped in HostConnectionException.
		/// </summary>
		internal void Disconnect(bool throwExceptionOnError)
		{
			//the hosting instance doesn't disconnect from its own game state
			if (_gameState != null && !this.GameHost.Hosting)
			{
				try
				{
					this.GameState.Disconnect(ServiceAccessKey, _connectionID);
				}
				catch (Exception exc)
				{
					if (throwExceptionOnError)
					{
						throw new HostConnectionException("Disconnect failed, host connection unavailable.", exc);
					}
				}
			}
		}

		/// <summary>
		/// A thread already holding the reader lock must upgrade rather than request the writer
		/// lock. The cookie is kept for the later downgrade. Always returns true; a timeout throws
		/// instead.
		/// </summary>
		internal bool AcquireWorldLock(bool write)
		{
			if (write)
			{
				if (_worldLock.IsReaderLockHeld)
				{
					_worldWriterLockCookie = _worldLock.UpgradeToWriterLock(WorldLockTimeout);
				}
				else
				{
					_worldLock.AcquireWriterLock(WorldLockTimeout);
				}
			}
			else
			{
				_worldLock.AcquireReaderLock(WorldLockTimeout);
			}
			return true;
		}

		/// <summary>
		/// Only releases what the current thread holds. A read release on a thread that holds only
		/// the writer lock downgrades it back to a reader, using the cookie from the upgrade.
		/// </summary>
		internal void ReleaseWorldLock(bool write)
		{
			if (write)
			{
				if (_worldLock.IsWriterLockHeld)
				{
					_worldLock.ReleaseWriterLock();
				}
			}
			else
			{
				if (_worldLock.IsReaderLockHeld)
				{
					_worldLock.ReleaseReaderLock();
				}
				else
				{
					if (_worldLock.IsWriterLockHeld)
					{
						_worldLock.DowngradeFromWriterLock(ref _worldWriterLockCookie);
					}
				}
			}
		}

		/// <summary>
		/// The local insert happens under the writer lock. The remote AddObjectState call is made
		/// after the lock is released, so a slow host does not block world readers.
		/// </summary>
		internal void AddWorldObject(ObjectBase obj)
		{
			AcquireWorldLock(true);
			try
			{
				obj.Load(this.World.Device);
				this.World.Objects[obj.ObjectID] = obj;
				BotBase bot = obj as BotBase;
				if (bot != null)
				{
					this.World.Bots.Add(bot);
				}
				AddSoundForNewObject(obj);
			}
			finally
			{
				ReleaseWorldLock(true);
			}
			try
			{
				this.GameState.AddObjectState(ServiceAccessKey, obj.CreationInfo, obj.State, this.ConnectionID);
			}
			catch (RemotingException remEx)
			{
				HandleConnectionLost(remEx);
			}
			catch (System.Net.Sockets.SocketException sockexc)
			{
				HandleConnectionLost(sockexc);
			}
		}

		/// <summary>
		/// Only pulsar projectiles and explosions get a sound effect; other objects get none.
		/// </summary>
		internal void AddSoundForNewObject(ObjectBase obj)
		{
			ProjectileBase projectile;
			if ((projectile = obj as ProjectileBase) != null)
			{
				//start the projectile thrust sound
				PulsarProjectile pulsar = projectile as PulsarProjectile;
				if (pulsar != null)
				{
					this.World.AddEffect(new PulsarFireSoundEffect(obj, obj.State.Position));
				}
			}
			else if (obj is ExplosionBase)
			{
				this.World.AddEffect(new ProjectileExplosionSoundEffect(obj, obj.State.Position));
			}
		}

		/// <summary>
		/// Connection failures are passed to HandleConnectionLost, which may throw depending on
		/// hosting and the calling thread.
		/// </summary>
		internal void AddBroadcastItem(BroadcastItem item)
		{
			try
			{
				this.GameState.AddBroadcastItem(ServiceAccessKey, item);
			}
			catch (RemotingException remEx)
			{
				HandleConnectionLost(remEx);
			}
			catch (System.Net.Sockets.SocketException sockexc)
			{
				HandleConnectionLost(sockexc);
			}
		}

		internal void Transmit(CommItem item)
		{
			try
			{
				this.GameState.Transmit(ServiceAccessKey, item);
			}
			catch (RemotingException remEx)
			{
				HandleConnectionLost(remEx);
			}
			catch (System.Net.Sockets.SocketException sockexc)
			{
				HandleConnectionLost(sockexc);
			}
		}

		internal void InitForNewWorld()
		{
			GameState.InitForNewWorld(Game.ServiceAccessKey, _connectionID);
		}

		private void RefreshGameState()
		{
			RefreshGameState(_connectTimeoutSeconds);
		}
		
		/// <summary>
		/// Blocks until the remote service answers, the timeout passes, or ConnectCanceled is set.
		/// Only a successful answer replaces _gameState.
		/// </summary>
		private void RefreshGameState(int timeoutSeconds)
		{
			_refreshingHandle.Reset();
			try
			{
				Game.ConnectCanceled = false;

				//setup a new remoting channel, if none currently exists (mainly so that
				//we can specify a unique client channel name)
				if (_clientTcpChannel == null && RemotingConfiguration.ApplicationName == null)
				{
					Hashtable channelProperties = new Hashtable(3);
					channelProperties["name"] = "BotsClientChannel_" + Guid.NewGuid().ToString();
					// The host and bot AI processes take any free port; other clients listen on
					// Port + 1, e.g. 9001 when Port is 9000.
					if (this.GameHost.Hosting || _gameConn.IsBotAiProcess)
					{
						//listen on any available port
						channelProperties["port"] = "0";
					}
					else
					{
						//listen on the default port + 1
						channelProperties["port"] = (Port + 1).ToString();
					}
					channelProperties["typeFilterLevel"] = "Full";
					BinaryClientFormatterSinkProvider clientProvider = new BinaryClientFormatterSinkProvider();
					BinaryServerFormatterSinkProvider serverProvider = new BinaryServerFormatterSinkProvider();
					// Both providers use the Full type filter level so the server formatter
					// accepts the types sent over this channel.
					serverProvider.TypeFilterLevel = System.Runtime.Serialization.Formatters.TypeFilterLevel.Full;
					_clientTcpChannel = new TcpChannel(channelProperties, clientProvider, serverProvider);
					ChannelServices.RegisterChannel(_clientTcpChannel, false);
				}

				GameState gameState = null;
				Exception exceptionToThrow = null;
				DateTime expireTime = DateTime.MaxValue;
				bool done = false;
				// With -1 the deadline stays at DateTime.MaxValue, so only success or cancelation
				// ends the loop.
				if (timeoutSeconds != -1)
				{
					DateTime now = DateTime.Now;
					expireTime = now.AddSeconds(timeoutSeconds);
				}
				do
				{
					// On a non-engine thread of a process with an AI thread, HandleConnectionLost
					// is called on every attempt, which can throw or abort before polling.
					if (!IsEngineThread(Thread.CurrentThread))
					{
						if (_gameConn.AiThread != null)
						{
							if (_gameConn.Running)
							{
								ThreadState state = _gameConn.AiThread.ThreadState;
							}
							HandleConnectionLost(null);
						}
					}
					try
					{
						// GetObject only builds a proxy; the network is first contacted by the
						// Test or Ready call, so that is where a SocketException appears.
						gameState = (GameState)Activator.GetObject(typeof(GameState), GameStateObjectUrl);

						if (this.GameHost.Hosting)
						{
							//we're hosting, so make a remote method call to ensure that the game service is up and accessing it
							gameState.Test(Game.ServiceAccessKey);
							_gameState = gameState;
							done = true;
						}
						else
						{
							//we're not hosting, so _gameState will also be null until the host is ready
							if (gameState.Ready)
							{
								_gameState = gameState;
								done = true;
							}
						}
					}
					catch (System.Net.Sockets.SocketException sockexc)
					{
						exceptionToThrow = sockexc;
						//we (probably):
						// 1) are not running the game engine on this system,
						// 2) haven't started the game engine,
						// 3) or the game engine is out of reach, so just sleep for a while and try again
					}

					if (!done)
					{
						// Retries every 500 ms, e.g. a 60-second timeout allows about 120
						// attempts.
						Thread.Sleep(500);
					}
					if (Game.ConnectCanceled || done)
					{
						break;
					}
				}
				while (DateTime.Now.CompareTo(expireTime) < 0);

				// Cancelation returns quietly. On timeout the host throws GameEngineException,
				// while other clients go through HandleConnectionLost with the last socket error
				// as the inner exception.
				if (!Game.ConnectCanceled && !done)
				{
					if (this.GameHost.Hosting)
					{
						throw new GameEngineException("Host timed out while trying to access service object.", exceptionToThrow);
					}
					else
					{
						HandleConnectionLost(new HostConnectionException("Timed out waiting for host.", exceptionToThrow));
					}
				}
			}
			finally
			{
				_refreshingHandle.Set();
			}
		}

		internal bool RefreshLocalState()
		{
			return RefreshLocalState(false);
		}
		/// <summary>
		/// Returns false only when there is no game state. With retry set, failed attempts repeat
		/// for about 3 seconds, sleeping 500 ms on the host and 1000 ms elsewhere, so a client gets
		/// roughly three tries. Any remaining failure goes to HandleConnectionLost, and true is
		/// still returned if that does not throw.
		/// </summary>
		internal bool RefreshLocalState(bool retry)
		{
			if (!this.HasGameState)
			{
				return false;
			}

			DateTime startTime = DateTime.Now;
			DateTime giveUpTime = startTime.AddSeconds(3);

			Exception connEx;
			do
			{
				connEx = null;
				try
				{
					TryRefreshLocalState();
					_lastStateRefreshTime = DateTime.Now;
				}
				catch (System.Net.Sockets.SocketException ex)
				{
					connEx = ex;
				}
				catch (RemotingException ex)
				{
					connEx = ex;
				}
				if (connEx != null)
				{
					Tracer.WriteInfo("Couldn't refresh local state: {0}", connEx.Message);
					if (retry)
					{
						Thread.Sleep(this.GameHost.Hosting ? 500 : 1000);
					}
				}
			}
			while (connEx != null && retry && DateTime.Now.CompareTo(giveUpTime) < 0);

			if (connEx != null)
			{
				HandleConnectionLost(connEx);
			}
			return true;
		}
		
		private void TryRefreshLocalState()
		{
			if (this.HasGameState)
			{
				//disallow nested refresh requests (the nesting was causing errors):
				//a second thread waits (1 sec) for the first to finish.
				bool refresh = true;
				// If another refresh is running and finishes within a second, this call skips its
				// own pass. If the wait times out, it refreshes anyway.
				if (_refreshingLocalState && _refreshingHandle.WaitOne(1000, false))
				{
					refresh = false;
				}
				if (refresh)
				{
					_refreshingHandle.Reset();
					_refreshingLocalState = true;
					AcquireWorldLock(true);
					try
					{
						if (this.HasGameState)
						{
							// Fetches only changes since this connection's last request and merges
							// them into the accumulated info.
							_gameStateInfo.Merge(this.GameState.GetChangedStateInfo(Game.ServiceAccessKey, _connectionID));
							GameStatus = _gameStateInfo.GameStatus;
							List<IObjectState> objList = _gameStateInfo.ObjectStates;
							for (int index = 0; index < objList.Count; index++)
							{
								IObjectState objState = objList[index];
								ObjectBase obj;
								bool creationInfoChanged = false;
								// The assignment inside the condition runs only when the object
								// exists locally, because the || short-circuits. A missing object
								// or a changed creation info ID means the object must be rebuilt.
								if (!this.World.Objects.TryGetValue(objState.ObjectID, out obj) || (creationInfoChanged = (objState.CreationInfoID != obj.CreationInfo.CreationInfoID)))
								{
									//ignore objects that don't exist locally and don't exist on
									//the server, or that are already destroyed
									if (objState.Extinct)
									{
										continue;
									}
									else
									{
										try
										{
											// A bot being rebuilt passes the new state to its old
											// instance before that instance is replaced.
											if (creationInfoChanged && objState is BotState && obj != null)
											{
												obj.State = objState;
											}
											ObjectCreationInfo creationInfo = this.GameState.GetObjectCreationInfo(Game.ServiceAccessKey, objState.ObjectID);
											if (creationInfo == null)
											{
												// A missing creation info is turned into
												// KeyNotFoundException so it joins the catch below.
												throw new KeyNotFoundException();
											}
											// A state with BodyDamage 100 forces the type to
											// Rubble before the instance is built.
											if (objState.BodyDamage == 100 && creationInfo.ObjectType != ScannedObjectType.Rubble)
											{
												Tracer.WriteWarning("Correcting object type for destroyed object {0}.", creationInfo.Name);
												creationInfo.ObjectType = ScannedObjectType.Rubble;
											}
											// The object type named by the creation info is
											// created from the creation info and the new state.
											obj = (ObjectBase)creationInfo.TypeInfo.CreateInstance(new object[] { creationInfo, objState });
											obj.Game = this;
											// Objects created before a device exists are stored
											// without loading their graphics.
											if (this.World.Device != null)
											{
												obj.Load(this.World.Device);
											}
											this.World.Objects[obj.ObjectID] = obj;
											// Only brand-new objects are added to Bots or given
											// sounds; rebuilt objects only replace the dictionary
											// entry. On the host, new projectiles run their AI and
											// are not added to Bots.
											if (!creationInfoChanged)
											{
												//if we're hosting, run the object AI if the object is a projectile
												//(they don't get run from the engine loop because of timing,
												//so this works around that issue)
												ProjectileBase projectile;
												if (this.GameHost.Hosting && (projectile = obj as ProjectileBase) != null)
												{
													RunProjectileAI(projectile);
												}
												else
												{
													BotBase bot = obj as BotBase;
													if (bot != null)
													{
														this.World.Bots.Add(bot);
													}
												}
												AddSoundForNewObject(obj);
											}
											// Skips the state assignment below, since the new
											// instance was built with objState.
											continue;
										}
										catch (KeyNotFoundException)
										{
											Tracer.WriteWarning("Can't get object creation info for {0}, assuming game stopped.", objState.ObjectID);
											continue;
										}
									}
								}
								// Existing objects take the new state; an extinct state also calls
								// MakeExtinct.
								obj.State = objState;
								if (obj.State.Extinct)
								{
									obj.MakeExtinct();
								}
							}
							// Cleared so the next merge holds only newer states.
							_gameStateInfo.ObjectStates.Clear();
							//get local copies of items that only need to be instantiated once
							//(WorldEffectBase are currently the only item broadcast items that need this treatment)
							List<WorldEffectBase> effectList = new List<Peldenor.Bots.GameEngine.WorldEffectBase>();
							foreach (BroadcastItem bcastItem in _gameStateInfo.BroadcastItems)
							{
								WorldEffectBase worldEffect;
								if ((worldEffect = bcastItem as WorldEffectBase) != null)
								{
									effectList.Add(worldEffect);
								}
							}
							// World effects are added once and then removed from the list below.
							// Other broadcast items stay in the accumulated info.
							this.World.AddEffects(effectList);
							foreach (WorldEffectBase worldEffect in effectList)
							{
								_gameStateInfo.BroadcastItems.Remove(worldEffect);
							}
						}
					}
					finally
					{
						// The waiting handle is set before the writer lock is released.
						_refreshingHandle.Set();
						_refreshingLocalState = false;
						ReleaseWorldLock(true);
						if (_gameConn.AiThread != null)
						{
							Thread.Sleep(5);
						}
					}
				}
			}
		}

		private void RunProjectileAI(ProjectileBase projectile)
		{
			// The projectile AI runs on a thread-pool thread, concurrently with the refresh that
			// created it.
			ThreadPool.QueueUserWorkItem(new WaitCallback(this.HandleRunProjectileAICallback), projectile);
		}

		private void HandleRunProjectileAICallback(object state)
		{
			ProjectileBase projectile = (ProjectileBase)state;
			projectile.AI.Run();
		}

		/// <summary>
		/// The host always throws GameEngineException. A client with a MainForm window notifies it
		/// and clears _gameState, so the next GameState access reconnects. Otherwise the exception
		/// is rethrown on the AI thread, on an engine thread, or when no AI thread exists. A thread
		/// started by the AI instead aborts the AI thread, unless an abort is already pending.
		/// </summary>
		internal void HandleConnectionLost(Exception exception)
		{
			if (this.GameHost.Hosting)
			{
				GameEngineException connEx = new GameEngineException("Host couldn't refresh local state.", exception);
				Tracer.WriteError(connEx.ToString());
				throw connEx;
			}
			else
			{
				_refreshingHandle.Reset();
				try
				{
					// Only the concrete MainForm type receives the notification; other IMainForm
					// implementations take the exception path.
					MainForm mainForm = Game.MainForm as MainForm;
					if (mainForm != null)
					{
						mainForm.HandleConnectionLost();
						_gameState = null;
					}
					else
					{
						bool isEngineThread = Game.IsEngineThread(Thread.CurrentThread);
						if (_gameConn.AiThread == Thread.CurrentThread || (_gameConn.AiThread == null || isEngineThread))
						{
							HostConnectionException hostConnEx = exception as HostConnectionException;
							if (hostConnEx == null)
							{
								// Existing HostConnectionException instances are rethrown as-is;
								// anything else, including null, is wrapped.
								hostConnEx = new HostConnectionException("Lost host connection.", exception);
							}
							if (!isEngineThread)
							{
								Tracer.WriteVerbose(hostConnEx.Message);
							}
							Tracer.WriteVerbose("Rethrowing {0} as {1}", (exception != null ? exception.GetType().Name : "null"), hostConnEx.GetType().Name);
							throw hostConnEx;
						}
						else
						{
							ThreadState state = Thread.CurrentThread.ThreadState;
							if ((Thread.CurrentThread.ThreadState & ThreadState.AbortRequested) != ThreadState.AbortRequested)
							{
								try
								{
									Tracer.WriteVerbose("Lost host connection; need to abort current AI-spawned thread (ID={0}, name={1}).", Thread.CurrentThread.ManagedThreadId, Thread.CurrentThread.Name);
									_gameConn.AbortAIThread(true);
								}
								catch
								{ }
							}
						}
					}
				}
				finally
				{
					_refreshingHandle.Set();
				}
			}
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
		
		public bool IsDisposed
		{
			get { return _isDisposed; }
		}
		
		/// <summary>
		/// Managed members are disposed only on an explicit Dispose call. The finalizer only sets
		/// the flag, and repeat calls do nothing.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (!_isDisposed)
			{
				if (disposing)
				{
					if (_world != null)
					{
						_world.Dispose();
					}
					if (_gameHost != null)
					{
						_gameHost.Dispose();
					}
				}
			}
			_isDisposed = true;
		}
		
		~Game()
		{
			Dispose(false);
		}
	}
}
