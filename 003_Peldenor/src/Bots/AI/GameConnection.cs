using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Runtime.Remoting;
using System.Security;
using System.Security.Permissions;
using System.Threading;
using System.Windows.Forms;
using Peldenor.Bots.Controls;
using Peldenor.Bots.GameEngine;
using Peldenor.Bots.Properties;
using Peldenor.Core.Diagnostics;
using ThreadState = System.Threading.ThreadState;
using Timer = System.Threading.Timer;

namespace Peldenor.Bots.AI
{
	/// <summary>
	/// Acts as a connection to the game engine for both the viewer app and
	/// bot AI runners.
	/// </summary>
	public sealed class GameConnection : GameMarshalByRefObject
	{
		internal static int AiThreadAbortTimeout
		{
			get { return _aiThreadAbortTimeout; }
		}

		#region Initialization

		const ThreadPriority _aiThreadPriority = ThreadPriority.Normal;
		const ThreadPriorityLevel _properAIThreadPriority = ThreadPriorityLevel.Normal;
		const ThreadPriority _aiWatcherThreadPriority = ThreadPriority.Normal;

        /// <summary>
        /// Memory each AI instance is allowed to have. This doesn't neccessarily
        /// have to be loaded into physicall memory support for virtual memory.
        /// </summary>
		const int _maxAIMemoryMB = 64;
		/// <summary>
		/// Limit, in percent, on the 8-sample average of the process's user time.
		/// </summary>
		const int _maxAICpuUsage = 80;
		const int _injectBotAITimeoutSeconds = 60;
		const int _deactivateTimeoutSeconds = 10;
		/// <summary>
		/// Milliseconds between state refreshes while the AI runs.
		/// </summary>
		const int _refreshStateFrequency = 2500;
        /// <summary>
        /// Milliseconds to wait for an aborted AI thread to actually stop.
        /// </summary>
        const int _aiThreadAbortTimeout = 4000;
		const int _botClassID = 2135042439;

		static readonly Mutex _botReplaceMutex = new Mutex(false, "BotsReplaceMutex");
		static readonly object _classInitSyncLock = new object();
		static bool _isClassInitialized;
		static readonly object _botTransmittedLockSync = new object();

		bool _gameStopped;
        bool _debuggingAI;
		IntPtr _maxWorkingSetThresholdIntPtr;
		long _maxWorkingSetThreshold;
		long _maxWorkingSet;
		bool _aiAppDomainUnloaded;
		ReaderWriterLock _aiAppDomainUnloadLock;
		BotCreationInfo _botCreationInfo;
		BotState _botState;
		BotBase _bot;
		Process _currentProcess;
		ProcessThreadCollection _allProcessThreads;
		Dictionary<int, ProcessThread> _elevatedPriorityThreads = new Dictionary<int, ProcessThread>();
		Dictionary<int, ProcessThread> _threadsToIgnore = new Dictionary<int, ProcessThread>();
		EventHandler<GameStateEventArgs> _gameStatusChangedHandler;
		EventHandler<GameStateEventArgs> _botTransmittedHandler;
		ParameterizedThreadStart _raiseTransmissionReceivedHandler;

		static GameConnection()
		{
			InitClass();
		}

        public static void InitClass()
        {
            lock (_classInitSyncLock)
            {
                if (!_isClassInitialized)
                {
                    string userLogFile = Game.UserLogFile;
                    TraceSwitch botsMainSwitch = new TraceSwitch("botsMainSwitch", string.Empty);
                    string appName = "peldenor.bots.viewer";
                    // A process whose name begins with the viewer name but differs also counts
                    // instances running under the exact viewer name.
                    string thisProcessName = Process.GetCurrentProcess().ProcessName.ToLowerInvariant();
                    if (thisProcessName.StartsWith(appName))
                    {
                        int viewerInstanceCount = Process.GetProcessesByName(thisProcessName).Length;
                        if (thisProcessName != appName)
                            viewerInstanceCount += Process.GetProcessesByName(appName).Length;
                        // Only a lone viewer opens the log with false as the second argument.
                        // Later instances pass true and tag entries, for example "Viewer[2]".
                        if (viewerInstanceCount == 1)
                        {
                            Tracer.Open(userLogFile, false, botsMainSwitch);
                            Tracer.Source = "Viewer";
                        }
                        else
                        {
                            Tracer.Open(userLogFile, true, botsMainSwitch);
                            Tracer.Source = "Viewer[" + viewerInstanceCount + "]";
                        }
                        // Settings upgrade and cache cleanup run only in viewer processes.
                        CheckAppSettings();
                    }
                    else
                    {
                        Tracer.Open(userLogFile, true, botsMainSwitch);
                    }
                    Tracer.WriteInfo("*** Starting.");
                   // Set inside the lock. The static constructor and every instance constructor
                   // call this, and only the first call does any work.
                   _isClassInitialized = true;
                }
            }
        }

		static void CheckAppSettings()
		{
			Settings settings = Settings.Default;
			// After a successful upgrade Upgraded is saved as true, so this block and the cache
			// wipe do not run again.
			if (!settings.Upgraded)
			{
				//
				// Too much trouble to try to upgrade the local user settings with MSI upgrade,
				// it leaves alot of old settings behind on upgrades. Let the settings be upgraded
				// programmatically...
				//
				try
				{
					settings.Upgrade();
					settings.Upgraded = true;
					settings.Save();
				}
				catch (Exception ex)
				{
					Tracer.WriteWarning("Error upgrading settings: {0}", ex);
				}

				//
				// Delete any old cache.
				//
				try
				{
					string[] files = Directory.GetFiles(Game.UserCacheDir);
					foreach (string file in files)
					{
						FileInfo fi = new FileInfo(file);
						if (fi.Exists)
						{
							// File.Delete refuses read-only files, so the flag is cleared first.
							if ((fi.Attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
								fi.Attributes -= FileAttributes.ReadOnly;
							File.Delete(file);
						}
					}
				}
				catch (IOException ex)
				{
					Tracer.WriteWarning("Error deleting cache: {0}", ex);
				}
			}
		}

		/// <summary>
		/// Runs a bot AI.
		/// </summary>
		/// <param name="botName">The name of the bot whose AI is to be run.</param>
		/// <param name="botAIType">The type of AI to run (must be a type derived from BotAIBase).</param>
		/// <exception cref="ArgumentException">A null reference was passed to
		/// <paramref name="botName"/> or <paramref name="botAIType"/>. A valid type was
		/// not passed to <paramref name="botAIType"/>.</exception>
		/// <exception cref="GameEngineException">An AI is already running for that bot, or the bot
		/// could not be found in the game.</exception>
		public static void RunAI(string botName, Type botAIType)
		{
			RunAI(null, -1, botName, botAIType);
		}

		/// <summary>
		/// Runs a bot AI.
		/// </summary>
		/// <param name="host">The host to which to connect. Specify null for default (localhost).</param>
		/// <param name="port">The port to which to connect. Specify -1 for default.</param>
		/// <param name="botName">The name of the bot whose AI is to be run.</param>
		/// <param name="botAIType">The type of AI to run (must be a type derived from BotAIBase).</param>
		/// <exception cref="ArgumentException">A null reference was passed to
		/// <paramref name="botName"/> or <paramref name="botAIType"/>. A valid type was
		/// not passed to <paramref name="botAIType"/>.</exception>
		/// <exception cref="GameEngineException">An AI is already running for that bot, or the bot
		/// could not be found in the game.</exception>
		public static void RunAI(string host, int port, string botName, Type botAIType)
		{
			// Returns at once. Errors reach the user through a dialog, and the connection is
			// disposed either way.
			Game.CreateEngineThread("RunAIDebug", delegate()
			                                      	{
			                                      		var connection = new GameConnection(host, port);
			                                      		try
			                                      		{
			                                      			connection.RunBotAI(botName, botAIType);
			                                      		}
			                                      		catch (GameEngineException ex)
			                                      		{
			                                      			string s = string.Format("Error occurred while injecting/running AI for {0}:", botName);
			                                      			Tracer.WriteError("{0} {1}", s, ex.Message);
			                                      			Game.ShowError(null, s, ex);
			                                      		}
			                                      		finally
			                                      		{
			                                      			connection.Dispose();
			                                      		}
			                                      	}).Start();
		}

		public Game Game
		{
			get { return _game; }
		}

		internal bool IsBotAiProcess
		{
			get { return _isBotAiProcess; }
		}

		internal AppDomain AiAppDomain
		{
			get { return _aiAppDomain; }
			set { _aiAppDomain = value; }
		}

		internal Thread AiThread
		{
			get { return _aiThread; }
		}

		internal bool Running
		{
			get
			{
				return _running;
			}
			set
			{
				_running = value;
			}
		}

		#endregion

		#region Constructor

		public GameConnection() :
            this(null, -1)
        { }

		public GameConnection(string host) :
            this(host, -1)
        { }

		public GameConnection(string host, int port)
		{
		    InitClass();
		    _game = new Game(this);
			// Null host means localhost, and -1 port means the HostPort setting.
			Game.Host = host ?? "localhost";
            Game.Port = port != -1 ? port : Convert.ToInt32(Settings.Default.HostPort);
		}

		#endregion

		#region Window Management

		public void OpenViewer()
		{
            var licenseManager = new ProductLicenseManager();
            var isValid = licenseManager.ValidateLicense();
            if (isValid)
            {
                RunAppForm(new MainForm(_game));
            }
            // Disposed whether or not the licence check passed, after the viewer form closes.
            this.Dispose();
		}
        
        void ValidateLicense()
        { }

		void RunAppForm(Form form)
		{
			string title = form.Text; // DO NOT REMOVE THIS, IT IS HERE TO TRIGGER INIT STUFF NECESSARY IN THE FORM WHICH SEEMS TO GET SKIPPED
			try
			{
				Application.Run(form);
			}
			catch (Exception ex)
			{
				Tracer.WriteError(ex.ToString(), new object[0]);
				Game.ShowError(null, "An error occurred:", ex);
			}
		}

		#endregion

		#region Private Members
        
		internal void AbortAIThread(bool allAIThreads)
		{
			// An engine thread must never be aborted through this path.
			if (Game.IsEngineThread(Thread.CurrentThread))
			{
				throw new GameEngineException(
					string.Format(
						"Detected attempt to abort game engine thread (ID={0}, name='{1}')).",
						Thread.CurrentThread.ManagedThreadId,
						string.IsNullOrEmpty(Thread.CurrentThread.Name) ? "<unnamed>" : Thread.CurrentThread.Name));
			}

			if (allAIThreads)
			{
				//
				// Unload the AppDomain, this guarantees that all AI threads are aborted.
				//
				if (!UnloadAIAppDomain())
				{
					//
					// We need to ensure the AI thread is aborted.
					//
					Game.AbortThread(AiThread);
				}
                else
                {
                    //
                    // AppDomain is unloaded and all threads in it are stopped.
                    //
                    return;
                }
			}

			//
			// If we're not aborting all threads, then end this abort, application will
			// know what to do naturally after AI method times out via the running flag.
			//
			Game.AbortThread(Thread.CurrentThread);
		}

		bool UnloadAIAppDomain()
		{
			if (AiAppDomain != null)
			{
				// Waits up to 10 seconds for exclusive access to the unload flag.
				_aiAppDomainUnloadLock.AcquireWriterLock(10000);
				try
				{
					// Each domain is unloaded only once. If the AI shares the current domain, it
					// is never unloaded, and false sends callers to the thread-abort path.
					if (!_aiAppDomainUnloaded && AiAppDomain != AppDomain.CurrentDomain)
					{
						Tracer.WriteInfo("Unloading AppDomain '{0}'", AiAppDomain.FriendlyName);
						_aiAppDomainUnloaded = true;
						AppDomain.Unload(AiAppDomain);
					}
					// Stays true on later calls, which tells AbortAIThread and ShutDown that the
					// domain's threads are already gone.
					return _aiAppDomainUnloaded;
				}
				catch (AppDomainUnloadedException ex)
				{
					Tracer.WriteWarning(ex.Message);
				}
				catch (CannotUnloadAppDomainException ex)
				{
					Tracer.WriteWarning(ex.Message);
				}
				finally
				{
					_aiAppDomainUnloadLock.ReleaseWriterLock();
				}
			}
			return false;
		}

		internal void Run(List<BotBase> bots)
		{
			try
			{
				// Bots without an AI type are marked Inactive before their state is added. Every
				// other bot gets its own runner process. An exception ends the loop, so the
				// remaining bots are not started.
				foreach (BotBase bot in bots)
				{
					BotCreationInfo botInfo = (BotCreationInfo)bot.CreationInfo;
					if (botInfo.AITypeInfo.IsEmpty)
					{
						BotState botState = (BotState)bot.State;
						botState.BotStatus = BotStatus.Inactive;
						bot.State = botState;
					}
					_game.GameState.AddObjectState(
                        _botClassID,
						botInfo, bot.State, Guid.Empty);
					if (!botInfo.AITypeInfo.IsEmpty)
						StartBotProcess(bot);
				}
			}
			catch (Exception ex)
			{
				Game.ShowError(null, "An error occurred while trying to start one or more bots' AI programs:", ex);
			}
		}

		void RunBotAI(string botName, Type botAIType)
		{
			if (string.IsNullOrEmpty(botName))
			{
				throw new ArgumentException("Bot name cannot be null or an empty string.", "botName");
			}
			if (botAIType == null || !botAIType.IsSubclassOf(typeof(BotAIBase)))
			{
				throw new ArgumentException("AI type must be a type of class derived from BotAIBase.", "botAIType");
			}

			_isBotAiProcess = true;
			bool connectedToBot = false;
			_botCreationInfo = null;
			DateTime deactivateTimeout = DateTime.MaxValue;
			DateTime startTime = DateTime.Now;
			DateTime timeoutTime = startTime.AddSeconds(_injectBotAITimeoutSeconds);

			// The named mutex is system-wide, so only one process at a time can run the replace
			// handshake. AbandonedMutexException still grants ownership, which is why ReleaseMutex
			// in the finally stays balanced.
			try { _botReplaceMutex.WaitOne(); }
			catch (AbandonedMutexException) { /** prev thread must have crashed/locked, this is not an error */ }
			try
			{
				// Polls every 500 ms for up to 60 seconds until this connection owns the bot.
				// Connection errors clear _botCreationInfo, so the next pass looks the bot up
				// again.
				do
				{
					try
					{
						GameStatus gameStatus = _game.GameState.GameStatus;
						// When the game is neither started nor paused, the handshake restarts from
						// scratch.
						if (gameStatus != GameStatus.Paused && gameStatus != GameStatus.Started)
						{
							_botCreationInfo = null;
							deactivateTimeout = DateTime.MaxValue;
						}
						else
						{
							//
							// Find the correct bot.
							//
							if (_botCreationInfo == null)
							{
								//
								// Don't do test in the client because
								// host can turn off debugging while connection is established,
								// say if host pauses game to look at something in IDE.
								//
								if (!_game.GameState.AllowAIDebugging)
								{
									throw new HostSecurityException("AI debugging is disabled.");
								}

								_botCreationInfo = (BotCreationInfo)_game.GameState.GetBotCreationInfo(
                                    _botClassID, botName);
							}

							if (_botCreationInfo != null)
							{
								_botState = (BotState)ObjectBase.LockState(_game, _botCreationInfo.ObjectID);
								try
								{
									// Test and Inactive mean no other AI holds the bot. Any other
									// status is asked to deactivate and gets 10 seconds to do so.
									if (_botState.BotStatus != BotStatus.Test &&
										_botState.BotStatus != BotStatus.Inactive)
									{
										//
										// Trigger deactivation in other connection.
										//
										_botState.BotStatus = BotStatus.Deactivating;
										deactivateTimeout = DateTime.Now.AddSeconds(_deactivateTimeoutSeconds);
									}
									else
									{
										//
										// Wait for AI program to be released.
										//
										if (_botState.BotStatus == BotStatus.Inactive ||
											DateTime.Now.CompareTo(deactivateTimeout) > 0)
										{
											//
											// Update the creation info, specifically the AI type.
											//
											_botCreationInfo = (BotCreationInfo)_game.GameState.GetBotCreationInfo(
                                                _botClassID, botName);
											// The requested AI type replaces the stored one before
											// ConnectBot, so the bot becomes Idle, or Inactive if
											// the type info is empty.
											_botCreationInfo.AITypeInfo = new TypeInfo(botAIType);
											//
											// Inject the AI.
											//
											if (_botCreationInfo.AITypeInfo.IsEmpty)
												_botState.BotStatus = BotStatus.Inactive;
											else
												_botState.BotStatus = BotStatus.Idle;
											_bot = _game.ConnectBot(_botCreationInfo, _botState, true);
											if (_bot != null)
												connectedToBot = true;
											else
												throw new GameEngineException(string.Format("Can't inject AI into '{0}'; the bot was destroyed.", botName));
										}
									}
								}
								finally
								{
									ObjectBase.UnlockState(_game, _botCreationInfo.ObjectID, _botState);
								}
							}
						}
					}
					catch (HostConnectionException)
					{
						_botCreationInfo = null;
					}
					catch (RemotingException)
					{
						_botCreationInfo = null;
					}
					catch (SocketException)
					{
						_botCreationInfo = null;
					}
					if (!connectedToBot)
						Thread.Sleep(500);

					if (connectedToBot)
						break;
				} while (DateTime.Now.CompareTo(timeoutTime) < 0);

				if (!connectedToBot)
				{
					throw new GameEngineException(string.Format(
						"Timed out waiting for a bot named '{0}' to be created in the game.",
						botName));
				}
			}
			finally
			{
				_botReplaceMutex.ReleaseMutex();
			}

			Tracer.Source = _botCreationInfo.Name;
			Tracer.WriteInfo("Running bot {0} (debugging).", _botCreationInfo.Name);
            _debuggingAI = true;
			RunBot();
		}

		public void Run(Guid botObjectID)
		{
			//
			// If we're running outside Viewer host (i.e. as part a new process that had to be started
			// due to multiple AIs running in same Viewer process)
			//
			Game.CreateEngineThread("RunAI", delegate()
			                                 	{
			                                 		try
			                                 		{
			                                 			_isBotAiProcess = true;
			                                 			_botCreationInfo = (BotCreationInfo)_game.GameState.GetObjectCreationInfo(_botClassID, botObjectID);
			                                 			// Missing creation info or state is treated like a
			                                 			// stopped game and logged as a warning.
			                                 			if (_botCreationInfo == null)
			                                 				throw new KeyNotFoundException();
			                                 			IObjectState state = _game.GameState.GetObjectState(_botClassID, botObjectID);
			                                 			if (state == null)
			                                 				throw new KeyNotFoundException();
			                                 			_botState = (BotState)state;
			                                 			Tracer.Source = _botCreationInfo.Name;
			                                 			Tracer.WriteInfo("Running bot {0}.", _botCreationInfo.Name);
			                                 			_bot = _game.ConnectBot(_botCreationInfo, _botState, false);
			                                 			RunBot();
			                                 		}
			                                 		catch (HostConnectionException ex)
			                                 		{
			                                 			Tracer.WriteInfo(ex.Message);
			                                 		}
			                                 		catch (KeyNotFoundException)
			                                 		{
			                                 			Tracer.WriteWarning("Can't get object creation info for {0}, assuming game stopped.", botObjectID);
			                                 		}
			                                 		catch (Exception ex)
			                                 		{
			                                 			Tracer.WriteError(ex.ToString());
			                                 			Game.ShowError(null, "Error occurred while starting a bot's AI program:", ex);
			                                 		}
			                                 	}).Start();
		}

		void StartBotProcess(BotBase bot)
		{
			string exePath = Path.Combine(Game.BaseDir, "Peldenor.Bots.BotRunner.exe");
			string args = string.Format(
					"\"/host={0}\" \"/port={1}\" \"/objectID={2}\"",
					Game.Host, Game.Port, bot.ObjectID.ToString());
			// Close only releases this handle. The runner keeps running.
			Process botRunnerProcess = Process.Start(exePath, args);
			botRunnerProcess.Close();
		}

		void RunBot()
		{
			ViewScreen screen = null;
			try
			{
                Game.AdjustThreadPool(6, 150);
				_aiAppDomainUnloadLock = new ReaderWriterLock();
				_running = _gameStopped = false;

				bool aiStarted = false;
				try
				{
					screen = new ViewScreen();
					screen.Game = _game;
					screen.InitDevice();

					_currentProcess = Process.GetCurrentProcess();
					// The cap is the working set at this point plus 64 MB, so memory the process
					// already holds is not charged to the AI. For example, 100 MB now gives a cap
					// of 164 MB (171,966,464 bytes) and a threshold of about 54.7 MB. 64 * 1024 *
					// 1024 = 67,108,864 fits in int before it widens to long.
					_maxWorkingSet = _currentProcess.WorkingSet64 + (_maxAIMemoryMB * 1024 * 1024);
					_maxWorkingSetThreshold = _maxWorkingSet / 3;
					_maxWorkingSetThresholdIntPtr = new IntPtr(_maxWorkingSetThreshold);

					// This snapshot is taken after the view screen device is set up and before the
					// AI thread exists. Every thread alive now is exempt from the priority check,
					// so only threads started later can trigger a violation.
					GetAllThreads(ref _threadsToIgnore);

					// The thread is created but not started. It is background, so it never keeps
					// the process alive on its own.
					_aiThread = new Thread(TryRunBotAI);
					_aiThread.IsBackground = true;
					_aiThread.Name = _bot.Name + " AI Main Thread";
					_aiThread.Priority = _aiThreadPriority;
					_botTransmittedHandler = GameState_BotTransmitted;
					_game.GameState.SetBotTransmittedEventSubscription(
                        _botClassID, true, _game.ConnectionID, _botTransmittedHandler);
					_raiseTransmissionReceivedHandler = RaiseTransmissionReceived;

					if (_debuggingAI)
						_game.GameState.SetAIDebuggingState(_botClassID, true);

					aiStarted = true;
				}
				catch (RemotingException ex)
				{
					Tracer.WriteInfo(ex.Message);
				}
				catch (SocketException ex)
				{
					Tracer.WriteInfo(ex.Message);
				}
				catch (HostConnectionException ex)
				{
					Tracer.WriteInfo(ex.Message);
				}
				catch (Exception ex)
				{
					string s = string.Format("Error occurred while starting AI for {0}:", _botCreationInfo.Name);
					Tracer.WriteError("{0} {1}", s, ex);
					Game.ShowError(null, s, ex);
				}

				if (aiStarted)
				{
					aiStarted = false;
					try
					{
						//
						// Start the AI in debug mode if we need to, then run its Init()
						//
						if (_debuggingAI)
						{
							// In debugging mode the AI instance is created here. Otherwise the AI
							// already set on _bot is used.
							_bot.AI = (BotAIBase)_bot.AITypeInfo.CreateInstance();
							_bot.AI.Obj = _bot;
						}

						_bot.AI.Init();
						aiStarted = true;
					}
					catch (HostConnectionException ex)
					{
						Tracer.WriteInfo(ex.Message);
					}
					catch (Exception ex)
					{
						if (!HandleAIGeneralException(ex))
							throw;
					}
				}

				if (aiStarted)
				{
					aiStarted = false;
					try
					{
						BotState botState = _bot.LockState<BotState>();
						try
						{

							//
							// Set the game status event.
							//
							_gameStatusChangedHandler = GameState_GameStatusChanged;
							// Subscription and the Running status are set under the same state
							// lock, so peers see Running only once status events are wired.
							_game.GameState.SetGameStatusChangedEventSubscription(
                                _botClassID, true, _gameStatusChangedHandler);

							//
							// Let our connecting peers know we're here and ready.
							//
							botState.BotStatus = BotStatus.Running;
						}
						finally
						{
							_bot.UnlockState(botState);
						}


						//
						// Wait until game has started before running AI.
						//
						WaitForGameStart();

						if (!_gameStopped)
						{
							// The first refresh comes 2.5 seconds after the game starts. The timer
							// is disposed in Dispose.
							_stateRefreshTimer = new Timer(
								HandleStateRefreshTimerCallback, null, _refreshStateFrequency, Timeout.Infinite);

							//
							// Run the AI only if the GameStatusChanged event handler got run.
							// If this does not happen, it's a sign the host is busy doing something else that
							// we don't want run in a loop.
							// The delay in refreshing state maybe slowing up AI threads on the host.
							//
							if (_running)
							{
								//
								// Keep priority equal so we can actually monitor CPU for bad AI.
								//
								ThreadPriority oldPri = Thread.CurrentThread.Priority;
								Thread.CurrentThread.Priority = _aiWatcherThreadPriority;
								WatchAI();
								Thread.CurrentThread.Priority = oldPri;

								Exception aiException = null;
								try
								{
									// RaiseTransmissionReceived may have left an exception in the
									// bot state. It is taken out and cleared here so it does not
									// travel with the state.
									botState = _bot.LockState<BotState>();
									aiException = botState.Exception;
									//
									// Don't pass exceptions into state...
									//
									botState.Exception = null;
									_bot.UnlockState(aiException != null);
								}
								catch (HostConnectionException ex)
								{
									Tracer.WriteInfo(ex.Message);
								}
								aiStarted = true;
								if (aiException != null)
								{
									if (!HandleAIGeneralException(aiException))
										throw aiException;
								}
							}
							else
							{
								Tracer.WriteWarning("Timed out waiting for game to initialize.");
							}
						}

						//
						// During these final operations, an error in remoting may mean game
						// over, so we need to swallow those.
						//
						aiStarted = false;
						ShutDown();
						aiStarted = true;
					}
					catch (HostConnectionException ex)
					{
						Tracer.WriteWarning(ex.Message);
					}
					catch (SocketException ex)
					{
						Tracer.WriteWarning(ex.Message);
					}
					catch (RemotingException ex)
					{
						Tracer.WriteWarning(ex.Message);
					}
					catch (Exception ex)
					{
						// ThreadAbortException is always reported rather than rethrown. Other
						// errors are rethrown only if they occur after ShutDown completed.
						if (!aiStarted || ex is ThreadAbortException)
						{
							string s = string.Format("Error occurred while running/stopping AI for {0}:",
													 _botCreationInfo.Name);
							Tracer.WriteError("{0} {1}", s, ex);
							Game.ShowError(null, s, ex);
						}
						else
							throw;
					}
				}
			}
			finally
			{
				if (screen != null)
					screen.Dispose();
			}
		}

		void WaitForGameStart()
		{
			try
			{
				GameStatus status = _game.GameState.GameStatus;
				// Only a Started or Paused status is applied here. A stopped game just leaves the
				// loop waiting for an event.
				if (status != GameStatus.Stopped)
					HandleGameStatus(status);

				while (!_running && !_gameStopped)
				{
					// Checks the flag every 10 ms for one second before asking the host for the
					// bot's status again.
					DateTime timeoutTime = DateTime.Now.AddSeconds(1);
					do
					{
						//
						// In case this bot is recreated, wait a bit for the game to start first.
						//
						Thread.Sleep(10); // .074 / 15ms on home box 

						if (_running)
							break;
					}
					while (DateTime.Now.CompareTo(timeoutTime) < 0);

					if (!_running)
					{
						//
						// Don't leave bot status in Paused state, since that would prevent
						// the editor from being able to connect.
						// Let another instance of GameConnection take control of the object's state.
						//
						_game.GameState.Test(_botClassID);
						try
						{
							IObjectState bstate = _game.GameState.GetObjectState(_botClassID, _botState.ObjectID);
							if (bstate == null)
								throw new KeyNotFoundException();
							// Status Test after the call means another connection has taken the
							// bot, and this run ends as if the game stopped.
							if (((BotState)bstate).BotStatus == BotStatus.Test)
							{
								_gameStopped = true;
								Tracer.WriteInfo("Bot AI was disconnected/replaced.");
							}
						}
						catch (KeyNotFoundException ex)
						{
							Tracer.WriteInfo(ex.Message);
							_running = false;
							_gameStopped = true;
						}
					}
				}
			}
			catch (RemotingException ex)
			{
				Tracer.WriteInfo(ex.Message);
			}
			catch (SocketException ex)
			{
				Tracer.WriteInfo(ex.Message);
			}
		}

		void ShutDown()
		{
			bool abort = false;
			// Only a thread that was actually started needs aborting. The AI thread is started
			// only by HandleGameStatus.
			if (_aiThread != null &&
				(_aiThread.ThreadState & ThreadState.Unstarted) != ThreadState.Unstarted)
			{
				Tracer.WriteInfo("Aborting AI threads.");

				//
				// Abort all AI threads in this AI, including starting/stopping (init) thread.
				//
				if (!UnloadAIAppDomain())
					Game.AbortThread(_aiThread);

				Tracer.WriteInfo("Waiting for AI main thread to stop.");
                try
                {
                    // Waits up to 4 seconds. If the thread is still alive, the process exits after
                    // Dispose.
                    if (!_aiThread.Join(_aiThreadAbortTimeout))
                    {
                        // *DO NOT* call _aiThread.Abort() again, it *will cause a deadlock!* (seen on sim server)
                        Tracer.WriteInfo("Thread failed to honor abort, process will be terminated.");
                        abort = true;
                    }
                }
// ReSharper disable EmptyGeneralCatchClause
                catch { }
// ReSharper restore EmptyGeneralCatchClause

				if ((_aiThread.ThreadState & ThreadState.Stopped) != 0)
				{
					Tracer.WriteInfo("AI main thread stopped.");
				}
				else
				{
					Tracer.WriteInfo("AI main thread is in unexpected state ({0}), process will be terminated.", _aiThread.ThreadState);
                    abort = true;
				}
			}
			else
			{
				Tracer.WriteInfo("No need to abort AI threads (main thread wasn't started).");
			}

			//
			// Bot state lock should be released in these tasks.
			//
			if (_game.HasGameState)
			{
				_bot.MechanicalState = ObjectMechanicalState.Stopped;
				// After a forced termination or a final state, the state is written directly and
				// pushed with UpdateObjectState. Otherwise it goes through the normal lock and
				// finalize path. On both paths, 100 body damage destroys the bot unless it is
				// already rubble.
				if (abort || _bot.StateFinal)
				{
					_bot.SetStateFinal();
					BotState botState = (BotState)_bot.State;
					botState.BotStatus = BotStatus.Inactive;
					botState.Task = BotTask.Nothing;
					_bot.State = botState;
					if (botState.BodyDamage == 100 && _bot.CreationInfo.ObjectType != ScannedObjectType.Rubble)
						_bot.MakeDestroyed();
					Game.GameState.UpdateObjectState(_botClassID, _bot.State, Game.ConnectionID);
				}
				else
				{
					BotState botState = (BotState)_bot.LockState(false);
					botState.BotStatus = BotStatus.Inactive;
					botState.Task = BotTask.Nothing;
					_bot.CreationInfo.CreationInfoID = botState.CreationInfoID; // should be same string, but make sure (in case of AI safe mode)
					if (botState.BodyDamage == 100 && _bot.CreationInfo.ObjectType != ScannedObjectType.Rubble)
						_bot.MakeDestroyed();
					_bot.UnlockAndFinalizeState(botState, true);
				}
			}

			//
			// Tell others we're gone.
			//
			Dispose();

            //
            // Die so that spawned thread doesn't hold process open.
            //
            if (abort)
            {
                Tracer.WriteInfo("Terminating process.");
                // Exits only after Dispose has disconnected and unsubscribed, so the host sees
                // this connection leave first.
                Environment.Exit(1);
            }
        }

		void TryRunBotAI()
		{
			try
			{
				// This branch has no general catch, so AI exceptions reach the debugger directly.
				if (_debuggingAI && Debugger.IsAttached)
				{
					//
					// If we're in the debugger, don't swallow any exceptions cuz we want to break right away.
					// Please do not remove this branch!!!
					//
					try
					{
						BotState botState = (BotState)_bot.LockState(true);
						botState.Task = BotTask.Thinking;
						_bot.UnlockState(botState);

						RunBotAI((BotAIBase)_bot.AI);
					}
					catch (RemotingException ex)
					{
						Tracer.WriteInfo(ex.Message);
					}
					catch (SocketException ex)
					{
						Tracer.WriteInfo(ex.Message);
					}
					catch (HostConnectionException ex)
					{
						Tracer.WriteInfo(ex.Message);
					}
				}
				else
				{
					try
					{
						BotState botState = (BotState)_bot.LockState(true);
						botState.Task = BotTask.Thinking;
						_bot.UnlockState(botState);

						RunBotAI((BotAIBase)_bot.AI);
					}
					catch (RemotingException ex)
					{
						Tracer.WriteInfo(ex.Message);
					}
					catch (SocketException ex)
					{
						Tracer.WriteInfo(ex.Message);
					}
					catch (HostConnectionException ex)
					{
						Tracer.WriteInfo(ex.Message);
					}
					catch (Exception ex)
					{
						// Don't rethrow exceptions in here, to avoid process crash
						if (!HandleAIGeneralException(ex))
							throw;
					}
				}
			}
			finally
			{
				// Clearing _running on every exit path ends the WatchAI loop when the AI returns
				// or throws.
				_running = false;
			}
		}

		bool HandleAIGeneralException(Exception ex)
		{
			// try to capture a little bit more information if the AI threw a SecurityException because a delegate method could not be accessed
			Exception exception = ex;
			// A ReflectionPermission MemberAccess failure is wrapped in an AIException that names
			// the method, so the player sees which method held the delegate.
			var securityException = exception as SecurityException;
			if (securityException != null)
			{
				var permission = securityException.FirstPermissionThatFailed as ReflectionPermission;
				if (permission != null && (permission.Flags & ReflectionPermissionFlag.MemberAccess) != 0 && securityException.Method != null)
				{
					exception = new AIException(
						string.Format("A delegate method used inside method {0}.{1} could not be accessed. Ensure that all callback methods and event handlers for AI operations are public, and avoid using anonymous methods for these.",
							securityException.Method.DeclaringType.FullName,
							securityException.Method.Name),
						exception);
				}
			}

			var exTypes = new List<string>();
			bool notifyPlayer = true;
			// Walks the whole inner chain. A ThreadAbortException or AppDomainUnloadedException
			// anywhere in it marks a shutdown, which is logged verbosely and not broadcast.
			for (var e = exception; e != null; e = e.InnerException)
			{
				exTypes.Add(e.GetType().Name);
				if (e is ThreadAbortException || e is AppDomainUnloadedException)
					notifyPlayer = false;
			}
			if (!notifyPlayer)
			{
				Tracer.WriteVerbose(ex.Message);
			}
			else
			{
				//
				// Add a periodic message to the game, if possible, to indicate a runner process
				// had some problem (since AI doesn't log much any user can see).
				//
				try
				{
					this.Game.AddBroadcastItem(new ActivityItem(string.Format("{0} AI threw {1}: {2}",
						_bot.Name,
						exTypes.Count == 1 ? exTypes[0] : exTypes[0] + "-" + exTypes[exTypes.Count - 1],
						exception.Message)));
				}
				// suppress errors that mean the game is over
				catch (RemotingException) { }
				catch (SocketException) { }
				catch (HostConnectionException) { }

				//
				// Write our own error to the console.
				//
				string s = string.Format("{0} AI threw exception:", _bot.Name);
				Tracer.WriteError(string.Format("{0} {1}", s, exception));

				//
				// AI passed to us by host may be mentally ill; don't reraise exceptions in
				// GameConnection thread.
				//
				// If we are in the debugger, rethrow the AI's exception so we can break on it. (Game still keeps running so can fix AI.)
				//
				if (_debuggingAI && Debugger.IsAttached)
					return false;
			}
			// false is returned only when a debugger is attached to a debugging session and the
			// error is not a shutdown. Callers then rethrow so the debugger breaks.
			return true;
		}

		//
		// In case a host security permission is not granted where the bot AI library is being used,
		// run into a helper method that has specific permissions (to avoid running the user's callback methods
		// in protected context).
		//
		[PermissionSet(SecurityAction.PermitOnly, Name = "Execution")]
		void RunBotAI(BotAIBase ai)
		{
			ai.Run();
		}

		void HandleStateRefreshTimerCallback(object callbackState)
		{
			if (_running && !_gameStopped && _game.HasGameState)
			{
				try
				{
					//
					// Keep local state refreshed so AI's delayed methods can get recent state.
					//
					try
					{
						_game.RefreshLocalState();

						//
						// If bot is killed, destroyed, or extinct, stop running AI.
						//
						BotState state = (BotState)_bot.State;

						// Body damage of 100, extinction, a status of Test or Deactivating
						// (another connection takes the bot, RunBotAI) or a stopped mechanical
						// state all end the AI.
						if (state.BodyDamage == 100 ||
							state.Extinct ||
							state.BotStatus == BotStatus.Test ||
							state.BotStatus == BotStatus.Deactivating ||
							_bot.MechanicalState == ObjectMechanicalState.Stopped)
						{
							_running = false;
						}
					}
					catch (HostConnectionException ex)
					{
						Tracer.WriteInfo(ex.Message);
						_running = false;
					}
				}
				catch (RemotingException)
				{
					_running = false;
				}
				catch (SocketException)
				{
					_running = false;
				}
			}
			// The timer is one-shot and re-armed only here, so callbacks never overlap and stop
			// once the AI stops.
			if (_running && !_gameStopped)
			{
				_stateRefreshTimer.Change(_refreshStateFrequency, Timeout.Infinite);
			}
		}

		void GetAllThreads(ref Dictionary<int, ProcessThread> foundThreads)
		{
			_allProcessThreads = _currentProcess.Threads;
			foundThreads.Clear();
			foreach (ProcessThread thread in _allProcessThreads)
			{
				try
				{
					if (thread.ThreadState != System.Diagnostics.ThreadState.Terminated)
						foundThreads[thread.Id] = thread;
				}
				catch (ThreadStateException)
				{ }
				// Mono on Linux has no data behind ProcessThread and throws this instead.
				catch (NullReferenceException)
				{ }
			}
		}

		void GetElevatedPriorityThreads(ref Dictionary<int, ProcessThread> foundThreads)
		{
			_allProcessThreads = _currentProcess.Threads;
			foundThreads.Clear();
			foreach (ProcessThread thread in _allProcessThreads)
			{
				try
				{
					// A thread counts as elevated when its level is above Normal and it is not
					// terminated. Threads waiting with ExecutionDelay (sleeping) are excluded.
					if (thread.PriorityLevel.CompareTo(_properAIThreadPriority) > 0 &&
						thread.ThreadState != System.Diagnostics.ThreadState.Terminated)
					{
						if (thread.ThreadState != System.Diagnostics.ThreadState.Wait ||
							thread.WaitReason != ThreadWaitReason.ExecutionDelay)
						{
							foundThreads[thread.Id] = thread;
						}
					}
				}
// ReSharper disable EmptyGeneralCatchClause
				catch
// ReSharper restore EmptyGeneralCatchClause
				{ }
			}
		}

		void WatchAI()
		{
			// This is a rolling window of 8 samples, seeded with zeros, so early averages are
			// diluted. For example, a first reading of 100% averages to 12 (100 / 8, truncated).
			// With the 80% limit, a process has to stay busy across most of the window before it
			// is stopped.
			var cpuUsage = new Queue<int>(new int[8] { 0, 0, 0, 0, 0, 0, 0, 0 });
			PerformanceCounter processCounter = GetPerfCounter();
			int markCounter = 0;
			DateTime memMark = DateTime.MinValue;

			do
			{
				DateTime start = DateTime.Now;
				_currentProcess.Refresh();

				//
				// Check for excessive CPU
				//
				if (++markCounter == 5) // get ave queued cpu order of 8
				{
					markCounter = 0;

                    // With a debugger attached to a debugging session, CPU and memory checks are
                    // skipped, because breakpoints and stepping would distort both.
                    if (!_debuggingAI || !Debugger.IsAttached)
					{
						int ave = 0;
						int result = -1;
						int secondCounter = 0;
						do
						{
							try
							{
								// The newest sample goes in and the oldest comes out, so the
								// window stays at 8. The cast truncates the percentage.
								cpuUsage.Enqueue(result = (int)processCounter.NextValue());
								cpuUsage.Dequeue();
								foreach (int i in cpuUsage)
									ave += i;
								ave /= cpuUsage.Count;
								Tracer.WriteVerbose("CPU usage = {0}%", ave);
							}
							catch (InvalidOperationException ex)
							{
								Tracer.WriteVerbose("Failed to get CPU usage: {0}", ex.Message);
								processCounter = GetPerfCounter();
							}
							// result stays -1 only when NextValue threw. The counter is then
							// recreated and the read retried after 100 ms, up to 6 attempts.
							if (result == -1)
							{
								//
								// Since Process.PrivilegedProcessorTime only records in milliseconds, so
								// this could be 0 depending on bot GC operations.
								//
								Thread.Sleep(100);
							}
							if (result != -1)
								break;
						}
						while (secondCounter++ < 5);
						if (ave > _maxAICpuUsage)
						{
							Tracer.WriteInfo("Processor usage is excessive ({0}%).", ave);

							//
							// Add a periodic message to the game, if possible, to indicate a runner process
							// had some problem (since AI doesn't log much any user can see).
							//
							_game.AddBroadcastItem(new ActivityItem(string.Format("{0} malfunctioned: CPU overheated.", _bot.Name)));

							_running = false;
						}
					}
				}

				//
				// Check for elevated thread priorities of AI threads.
				//
				GetElevatedPriorityThreads(ref _elevatedPriorityThreads);
				// Only threads missing from the startup snapshot count. The first one found stops
				// the AI, so one violation is reported per pass.
				foreach (int threadID in _elevatedPriorityThreads.Keys)
				{
					if (!_threadsToIgnore.ContainsKey(threadID))
					{
						ProcessThread thread = _elevatedPriorityThreads[threadID];
						Tracer.WriteInfo("Thread {0} has an elevated priority ({1}).", threadID, thread.PriorityLevel);
						//
						// Add a periodic message to the game, if possible, to indicate a runner process
						// had some problem (since AI doesn't log much any user can see).
						//
						_game.AddBroadcastItem(new ActivityItem(string.Format("{0} malfunctioned: Thread priority violation.", _bot.Name)));

						_running = false;
						break;
					}
				}

				//
				// Check for abuse of memory.
				//
				if (_running)
				{
					if (!_debuggingAI || !Debugger.IsAttached)
					{
						if (start.CompareTo(memMark) > 0)
						{
							if (_currentProcess.WorkingSet64 > _maxWorkingSetThreshold)
							{
								if (_currentProcess.WorkingSet64 > _maxWorkingSet)
								{
									Tracer.WriteInfo("Memory usage is excessive (max is {0} MB).", _maxAIMemoryMB);

									//
									// Add a periodic message to the game, if possible, to indicate a runner process
									// had some problem (since AI doesn't log much any user can see).
									//
									_game.AddBroadcastItem(new ActivityItem(string.Format("{0} malfunctioned: Out of memory.", _bot.Name)));

									_running = false;
								}
								// Once the working set passes the one-third threshold, the
								// process's maximum working set is set to that threshold. The AI
								// is stopped only when the working set also exceeds the full cap.
								try
								{
									_currentProcess.MaxWorkingSet = _maxWorkingSetThresholdIntPtr;
								}
								catch (System.ComponentModel.Win32Exception ex)
								{
									// Mono can't set it on Linux; the full cap above still stops the AI.
									Tracer.WriteVerbose(ex.Message);
								}
							}
							// Memory is checked at most once every 2 seconds, however often the
							// loop runs.
							memMark = start.AddSeconds(2);
						}
					}
				}

				if (_running)
					Thread.Sleep(200);
			}
			while (_running);
		}

		PerformanceCounter GetPerfCounter()
		{
			string instanceName = null;
			int counter = 0;
			do
			{
				//
				// We need to translate our PID to an instance name. Performance counters
				// aren't .NET instances, and not really the same as .NET/Win32 processes.
				// A hack, but this is why we use CPU counters until this point, but static
				// counters early on, to avoid deadlocks or timeouts before starting watcher.
				//
				var categ = new PerformanceCounterCategory("Process");
				string[] instances = categ.GetInstanceNames();
				foreach (string s in instances)
				{
					// Mono names the instances "<process ID>/<name>", which identifies this process
					// by itself (its "ID Process" counter reads 0).
					if (s.StartsWith(_currentProcess.Id + "/"))
					{
						instanceName = s;
						break;
					}
					// Process instances of the same executable share the name prefix, so the ID
					// Process counter decides which one is this process. The pause between
					// non-matching instances is 10 ms, and the whole scan runs at most 6 times.
					if (s.StartsWith(_currentProcess.ProcessName))
					{
						var pCounter = new PerformanceCounter("Process", "ID Process", s);
                        try
                        {
                            if (pCounter.RawValue == _currentProcess.Id)
                            {
                                instanceName = s;
                                break;
                            }
                        }
                        catch (InvalidOperationException ex)
                        {
                            Tracer.WriteVerbose(ex.Message);
                        }
                        finally
						{
							pCounter.Dispose();
						}
					}
					if (instanceName == null)
						Thread.Sleep(_deactivateTimeoutSeconds);
				}

				if (instanceName != null)
					break;
			}
			while (counter++ < 5);
			if (instanceName == null)
				throw new GameEngineException("Process mapping failed.");

			//
			// Have to use more expensive getter instead of nextvalue so we get a processor
			// time in percent:
			// http://support.microsoft.com/default.aspx?scid=kb;en-us;308422
			//
			return new PerformanceCounter("Process", "% User Time", instanceName);
		}

		void HandleGameStatus(GameStatus status)
		{
			switch (status)
			{
				case GameStatus.Started:
					_bot.MechanicalState = ObjectMechanicalState.Started;
					// The Unstarted check makes the AI thread start only once. A Started event
					// after a pause only updates the mechanical state.
					if ((_aiThread.ThreadState & ThreadState.Unstarted) != 0)
					{
						_aiThread.Start();
						// _running becomes true only after the thread starts. WaitForGameStart,
						// RunBot and GameState_BotTransmitted all rely on this flag.
						_running = true;
					}
					break;
				case GameStatus.Paused:
					_bot.MechanicalState = ObjectMechanicalState.Paused;
					break;
				case GameStatus.Stopped:
					_running = false;
					_gameStopped = true;
					_bot.MechanicalState = ObjectMechanicalState.Stopped;
					break;
			}
		}

		void RaiseTransmissionReceived(object state)
		{
			var eventArgs = (TransmissionEventArgs)state;
			if (_debuggingAI && Debugger.IsAttached)
			{
				Tracer.WriteVerbose("Raising TransmissionReceived (debugging).");
				//
				// If we're in the debugger, don't swallow any error we want to break right away.
				//
				_bot.Comm.OnTransmissionReceived(eventArgs);
			}
			else
			{
				try
				{
					Tracer.WriteVerbose("Raising TransmissionReceived.");
					//
					// If another state listener such as the host engine has an exception,
					// treat it as if it were an exception in this AI. Again, this would only
					// happen when debugging or operating against localhost, in which case its alright
					// to put the data into object state that's only valid on the same connection.
					//
					_bot.Comm.OnTransmissionReceived(eventArgs);
				}
				catch (Exception ex)
				{
					Tracer.WriteVerbose("Caught exception: {0}", ex);
					// The exception is parked in the bot state for the main thread to pick up
					// after WatchAI. SetStateFinal makes ShutDown take the direct write path.
					BotState botState = _bot.LockState<BotState>();
					botState.Exception = ex;
					_bot.UnlockState(botState);
					// Treat it like the AI shut down, since we don't want to let it pass the host anyway
					_bot.SetStateFinal();
					_running = false;
				}
			}
		}

		#endregion

		#region Event Handlers

        //
		// It's important these events don't fire on the same connection/thread where
		// the event actually is triggered, however, as this would break the AI interface
		// synch model.
		//

		public void GameState_GameStatusChanged(object sender, GameStateEventArgs e)
		{
			Tracer.WriteVerbose("Game status changed to {0}", e.GameStatus);

			//
			// Make sure handlers are thread safe, since multiple bot AI could
			// be notified at the same time, processing on different threads.
			// That said, the handler thread itself should not be the thread
			// where the notification came in on the wire.
			//
			HandleGameStatus(e.GameStatus);
		}

		public void GameState_BotTransmitted(object sender, GameStateEventArgs eventArgs)
		{
			// The lock object is static, so transmissions are serialized across every connection
			// in this process. The wait loop holds that lock until the game runs or stops.
			lock (_botTransmittedLockSync) // Avoid sync issues if on single connection
			{
				//
				// Block until we're actually running, in case this message was sent
				// just as we connected to game.
				//
				while (!_running && !_gameStopped)
					Thread.Sleep(100);
				if (_running && !_gameStopped)
				{
					var teventArgs = (TransmissionEventArgs)eventArgs;
					Tracer.WriteVerbose("Received transmission of type {0} from bot {1}.",
						teventArgs.Transmission.GetType().FullName,
						teventArgs.Transmission.SenderName);

					// Each transmission gets its own thread, so a slow AI handler cannot stall
					// event delivery.
					var raiseTransmissionReceivedThread = new Thread(_raiseTransmissionReceivedHandler);
					raiseTransmissionReceivedThread.Priority = _aiThreadPriority;

					Tracer.WriteVerbose("Starting thread to raise TransmissionReceived.");
					raiseTransmissionReceivedThread.Start(teventArgs);
				}
			}
		}

		#endregion

		#region IDisposable

		void Dispose()
		{
            // See http://msdn.microsoft.com/en-us/library/b1yfkh5e(VS.71).aspx
            Dispose(true);
            GC.SuppressFinalize(this);
        }
		Game _game;
		bool _isBotAiProcess;
		AppDomain _aiAppDomain;
		Thread _aiThread;
        bool _running;
        Timer _stateRefreshTimer;
        volatile bool _isDisposed;

        void Dispose(bool disposing)
		{
			if (!_isDisposed)
			{
				if (disposing)
				{
					// Dispose of any managed resources here
					// If this is a call to Dispose, dispose of all the other
					//  objects that this object owns
					if (_stateRefreshTimer != null)
					{
						// The timer is stopped before disposal so no refresh fires during
						// teardown.
						_stateRefreshTimer.Change(Timeout.Infinite, Timeout.Infinite);
						_stateRefreshTimer.Dispose();
						_stateRefreshTimer = null;
					}
					if (_game != null)
					{
						if (_game.HasGameState)
						{
							try
							{
                                // Disconnects first and then removes both subscriptions. Failures
                                // here mean the host is already gone.
                                _game.Disconnect(true);
// ReSharper disable ConditionIsAlwaysTrueOrFalse
                                if (_gameStatusChangedHandler != null)
// ReSharper restore ConditionIsAlwaysTrueOrFalse
                                    _game.GameState.SetGameStatusChangedEventSubscription(_botClassID, false, _gameStatusChangedHandler);
// ReSharper disable ConditionIsAlwaysTrueOrFalse
                                if (_botTransmittedHandler != null)
// ReSharper restore ConditionIsAlwaysTrueOrFalse
									_game.GameState.SetBotTransmittedEventSubscription(_botClassID, false, _game.ConnectionID, _botTransmittedHandler);
							}
							catch (Exception ex)
							{
								// Gone already
								Tracer.WriteInfo(ex.Message);
							}
						}
						try
						{
							_game.Dispose();
						}
// ReSharper disable EmptyGeneralCatchClause
                        catch {}
// ReSharper restore EmptyGeneralCatchClause
					}
					Tracer.WriteInfo("*** Disposed.");
				}

				// Note that this is not thread safe.
				// Another thread could start disposing the object
				// after the managed resources are disposed,
				// but before the disposed flag is set to true.
				// If thread safety is necessary, it must be
				// implemented by the client.
			}
			// The flag is set on both the Dispose and finalizer paths, so cleanup runs at most
			// once per thread that sees it.
			_isDisposed = true;
		}

		~GameConnection()
		{
			// A finalizer must not touch other managed objects, so only the flag is set.
			Dispose(false);
		}

        #endregion
	}
}
