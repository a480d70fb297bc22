using System;

namespace Peldenor.Bots.GameEngine
{
	/// <summary>
	/// Holds data about an object's state change event.
	/// </summary>
	[Serializable()]
	public class GameStateEventArgs : EventArgs
	{
		/// <summary>
		/// Holds connection to the object.
		/// Connection should be set to NULL when there is a message 
		/// from a robot(which is not a "view screen" event but a movement event).
		/// </summary>
		private readonly GameStateConnection _connection;

		/// <summary>
		/// Holds Id of a robot.
		/// </summary>
		private readonly Guid _objectID;

		/// <summary>
		/// Used to specify a new boolean value for the property.
		/// </summary>
		private readonly bool _newValue;

		/// <summary>
		/// Holds status of the game(used by the client to determine weather the game has been
		/// won or lost).
		/// </summary>
		private readonly GameStatus _gameStatus;

		/// <summary>
		/// Represents an empty <see cref="GameStateEventArgs"/>.
		/// </summary>
		internal static GameStateEventArgs Empty
		{
			// A new instance is returned on every read, not a shared one.
			get
			{
				return new GameStateEventArgs();
			}
		}

		/// <summary>
		/// Gets connection to the object.
		/// Connection should be set to NULL in when there is a message from a robot(which 
		/// is not a view screen event but a movement event).
		/// </summary>
		internal GameStateConnection Connection
		{
			get
			{
				return _connection;
			}
		}

		/// <summary>
		/// Gets Id of the object.
		/// </summary>
		internal Guid ObjectID
		{
			get
			{
				return _objectID;
			}
		}

		/// <summary>
		/// Gets a boolean value for the property.
		/// </summary>
		internal bool NewValue
		{
			get
			{
				return _newValue;
			}
		}	
	
		internal GameStatus GameStatus
		{
			get { return _gameStatus; }
		}
	

		/// <summary>
		/// Leaves every field at its default: null connection, empty Guid, false and the default
		/// GameStatus.
		/// </summary>
		public GameStateEventArgs() {}

		/// <summary>
		/// Used for per-object state changes; the game status stays at its default.
		/// </summary>
		internal GameStateEventArgs(GameStateConnection conn, Guid objectID,
			bool newState) 
		{
			_connection = conn;
			_objectID = objectID;
			_newValue = newState;
		}

		/// <summary>
		/// Used for game-status events only; connection and object ID stay unset.
		/// </summary>
		internal GameStateEventArgs(GameStatus gameStatus)
		{
			_gameStatus = gameStatus;
		}

		internal GameStateEventArgs(GameStateConnection conn, Guid objectID, 
			bool newState, GameStatus gameStatus)
		{
			_connection = conn;
			_objectID = objectID;
			_newValue = newState;
			_gameStatus = gameStatus;
		}
	}
}
