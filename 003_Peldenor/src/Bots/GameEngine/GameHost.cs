using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using Peldenor.Core.Diagnostics;
using System.Security.Permissions;
using System.Security.Cryptography;

using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Runtime.Serialization.Formatters;

namespace Peldenor.Bots.GameEngine
{
	[Serializable()] 
	internal class GameHost : IDisposable
	{
		/// <summary>
		/// These fields are not serialized, so a deserialized copy has a zero host key and no
		/// channel or game.
		/// </summary>
		[NonSerialized()]
		private TcpChannel _channel;
		[NonSerialized()]
		private int _hostKey;

		[NonSerialized()]
		private Game _game;
		private bool _hosting;

		private bool _isDisposed = false;

		static GameHost()
		{
			// A lease of one day keeps the remoted GameState alive for long idle periods between
			// calls.
			System.Runtime.Remoting.Lifetime.LifetimeServices.LeaseTime = TimeSpan.FromDays(1);
		}
		public int HostKey { get { return _hostKey; } }
		public bool Hosting { get { return _hosting; } }

		private int _lastPort = -1;
		internal GameHost(Game game)
		{
			_game = game;
			_hostKey = CreateHostKey();
		}

		private static int CreateHostKey()
		{
			byte[] bytes = new byte[4];
			using(RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider())
			{
				rng.GetBytes(bytes);
			}
			// Clearing the sign bit gives 0 to int.MaxValue, and the modulo plus one maps that to
			// 1 to int.MaxValue - 1, so the key is never zero or negative. For example, 2147483646
			// % 2147483646 = 0, which becomes 1.
			int value = BitConverter.ToInt32(bytes, 0) & int.MaxValue;
			return value % (int.MaxValue - 1) + 1;
		}

		internal void StartHosting()
		{
			if(!_hosting)
			{
				if(_game.HasGameState)
				{
					_game.GameState = null;
				}

				// Attempts repeat every 500 ms for about 10 seconds, which is roughly 20 tries.
				// After that, the last error is wrapped in a GameEngineException.
				DateTime startTime = DateTime.Now;
				DateTime endTime = startTime.AddSeconds(10);
				
				do
				{
					try
					{
						//Create and register tcp channel
						IDictionary props = new Hashtable(3);
						props["name"] = "BotsHostChannel";
						props["port"] = Game.Port.ToString();
						props["typeFilterLevel"] = "Full";

						// Create the TCP Sink providers that will be used to create the TCP channel.
						BinaryClientFormatterSinkProvider clientSinkProvider = new BinaryClientFormatterSinkProvider();
						BinaryServerFormatterSinkProvider serverSinkProvider = new BinaryServerFormatterSinkProvider();
						serverSinkProvider.TypeFilterLevel = TypeFilterLevel.Full;
				
						// A channel is registered only when the port differs from the last one
						// registered, so a retry after a later step failed does not register the
						// same port again.
						if(Game.Port != _lastPort)
						{
							_channel = new TcpChannel(props, clientSinkProvider, serverSinkProvider);
							_lastPort = Game.Port;
							ChannelServices.RegisterChannel(_channel, false);
						}
						
						//This is evil, but to update a remote game state we need to
						//get a recreated version from the server. To do this we need
						//to set a static property in the proxy before calling GetObject,
						//this property is only available if the application name has been
						//set. Just set it here...
						if(RemotingConfiguration.ApplicationName == null)
						{
							RemotingConfiguration.ApplicationName = "Bots";
						}

						//Register GameState object for remoting
						RemotingConfiguration.RegisterWellKnownServiceType(typeof(GameState),
							"GameState", WellKnownObjectMode.Singleton);

						// This is set only after every registration succeeded, and it is what ends
						// the retry loop.
						_hosting = true;
					}
					catch(Exception e)
					{
						Tracer.WriteError(e.Message);

						if(DateTime.Now.CompareTo(endTime) < 0)
						{
							System.Threading.Thread.Sleep(500);
						}
						else
						{
							throw new GameEngineException(string.Format("Failed to start hosting on port {0}.", Game.Port), e);
						}
					}
				} while(!_hosting);
			}
			// This runs on every call, even when already hosting, so the current settings are
			// re-applied to the state.
			_game.GameState.Init(_hostKey, Properties.Settings.Default.AllowConnect, Properties.Settings.Default.AllowAIDebugging);
		}

		internal void StopHosting()
		{
			if(_hosting)
			{
				if(_game.HasGameState)
				{
					// StopGame requires hosting, so it must run before the flag is cleared.
					StopGame();
					System.Threading.Thread.Sleep(500);
				}

				_hosting = false;
			}
		}

		internal void UpdateOptions()
		{
			_game.GameState.UpdateHostOptions(_hostKey, _game.ConnectionID, Properties.Settings.Default.AllowConnect, Properties.Settings.Default.AllowAIDebugging, Properties.Settings.Default.ObserverName);
		}

		private void AssertHosting()
		{
			if(!_hosting)
				throw new InvalidOperationException("Not hosting (StartHosting wasn't called).");
		}

		internal void CreateGame()
		{
			AssertHosting();

			//Init gamestate with object info for server
			InitGameState();
		}

		internal void StartGame()
		{
			AssertHosting();

			//Start server game loop
			_game.GameState.SetGameStatus(_hostKey, GameStatus.Started);
		}

		internal void PauseGame()
		{
			AssertHosting();

			//Stop server game loop
			_game.GameState.SetGameStatus(_hostKey, GameStatus.Paused);
		}

		internal void StopGame()
		{
			AssertHosting();

			// Without a game state, stopping does nothing beyond the hosting check.
			if (_game.HasGameState)
			{
				_game.GameState.SetGameStatus(_hostKey, GameStatus.Stopped);

				if (_game.World != null)
				{
					_game.World.StopEffects();
				}

				Game.EnsureBotAIProcessesExit(10);
			}
		}

		private void InitGameState()
		{
			AssertHosting();

			// The world lock is held while the world is rebuilt and its objects are read. It is
			// released in the finally block even if the server call throws.
			_game.AcquireWorldLock(true);

			_game.World = new World(_game, _game.Setup.WorldLayout);

			try
			{
				//Init gamestate with object info for server
				List<ObjectCreationInfo> createInfo = new List<ObjectCreationInfo>(_game.World.Objects.Count);
				Dictionary<Guid, IObjectState> states = new Dictionary<Guid, IObjectState>(_game.World.Objects.Count);

				foreach (ObjectBase obj in _game.World.Objects.Values)
				{
					createInfo.Add(obj.CreationInfo);
					// If two objects share an ID, the later state wins here, while both creation
					// infos are still sent.
					states[obj.ObjectID] = obj.State;
				}
				_game.GameState.InitGameState(_hostKey, createInfo, states, _game.ConnectionID);
			}
			finally
			{
				_game.ReleaseWorldLock(true);
			}
		}

		// Implement IDisposable. 
		public void Dispose()
		{
			Dispose(true);

			// This object will be cleaned up by the Dispose method.
			// Therefore, you should call GC.SupressFinalize to
			// take this object off the finalization queue 
			// and prevent finalization code for this object
			// from executing a second time.
			GC.SuppressFinalize(this);
		}

		// Dispose(bool disposing) executes in two distinct scenarios.
		// If disposing equals true, the method has been called directly
		// or indirectly by a user's code. Managed and unmanaged resources
		// can be disposed.
		// If disposing equals false, the method has been called by the 
		// runtime from inside the finalizer and you should not reference 
		// other objects. Only unmanaged resources can be disposed.
		protected virtual void Dispose(bool disposing)
		{
			
			// Check to see if Dispose has already been called.
			if(!this._isDisposed)
			{
				// If disposing equals true, dispose all managed 
				// and unmanaged resources.
				if(disposing)
				{
					// Dispose managed resources.
					this.StopHosting();
				}

				// Note that this is not thread safe.
				// Another thread could start disposing the object
				// after the managed resources are disposed,
				// but before the disposed flag is set to true.
				// If thread safety is necessary, it must be
				// implemented by the client.
				_isDisposed = true;
			}
		}

		// Use C# destructor syntax for finalization code.
		// This destructor will run only if the Dispose method 
		// does not get called.
		~GameHost()      
		{
			// Do not re-create Dispose clean-up code here.
			// Calling Dispose(false) is optimal in terms of
			// readability and maintainability.
			Dispose(false);
		}
		
	}
}
