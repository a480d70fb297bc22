using System;
using System.Collections.Generic;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using Peldenor.Bots.GameEngine;

namespace Peldenor.Bots.AI
{
	/// <summary>
	/// Scans for objects the bot's camera can see, within a range that shrinks with scanner damage.
	/// </summary>
	public sealed class Scanner : MechanismBase
	{
		// Amount of milliseconds to scan.
		private const float _scanDuration = 500; 

		//the range of the scanner with no damage
		private const float _defaultRange = 20.0f;

		private readonly Peldenor.Bots.GameEngine.Camera _camera;
		
		//used the sort the objects
		[Serializable]
		private class ScannedObjectComparer : IComparer<ScannedObject>
		{
			private Scanner _scanner;

			public ScannedObjectComparer(Scanner scanner)
			{
				_scanner = scanner;
			}

			/// <summary>
			/// Orders by distance from the scanner, nearest first.
			/// </summary>
			public int Compare(ScannedObject obj1, ScannedObject obj2)
			{
				return 
					((obj1.Position.Vector3 - _scanner.Position.Vector3).Length()).CompareTo(
					(obj2.Position.Vector3 - _scanner.Position.Vector3).Length());
			}
		}

		private ScannedObjectComparer _scannedObjectComparer;

		private float _range;

		/// <summary>
		/// Damage runs 0..100; at 100 the scanner stops working.
		/// </summary>
		public override byte DamageLevel
		{
			get { return ((BotState)Bot.State).ScannerDamage; }
		}

		public override bool IsFunctional
		{
			get { return (((BotState)Bot.State).ScannerDamage != 100); }
		}

		/// <summary>
		/// Gets the range of the scanner including its damage.
		/// </summary>
		public float Range
		{
			get
			{
				BotState botState = (BotState)Bot.State;
				// Cached until the damage changes; _lastDamage starts at -1 so the first read
				// always computes it.
				if (_lastDamage != botState.ScannerDamage)
				{
					// Example: 40% damage gives 20 * 60 / 100 = 12 units; at 100% the range is 0.
					_range = _defaultRange * (100f - botState.ScannerDamage) / 100f;
					_lastDamage = (int)botState.ScannerDamage;
				}
				return _range; 
			}
		}

 		/// <summary>
		/// Gets the Field of view angle of the scanner.
		/// </summary>
		public float FieldOfView
		{
			get { return _camera.FieldOfView; }
		}

		/// <summary>
		/// Gets the position of the scanner.
		/// </summary>
		public Vector Position
		{
			get { return _camera.Position; }
		}

		/// <summary>
		/// Gets the heading of the scanner.
		/// </summary>
		internal float Heading
		{
			get { return _camera.Heading; }
		}

		/// <summary>
		/// Gets the pitch of the scanner.
		/// </summary>
		internal float Pitch
		{
			get { return _camera.Pitch; }
		}

		private int _lastDamage = -1;

		internal Scanner(SmartObjectBase obj) : base(obj)
		{
			_camera = new Peldenor.Bots.GameEngine.Camera(
				obj, new ScannerCameraOrientation(obj));
			_scannedObjectComparer = new ScannedObjectComparer(this);
		}

		/// <summary>
		/// Method which scans the world around us.
		/// </summary>
		/// <returns>List of objects scanned.</returns>
		public List<ScannedObject> Scan()
		{
			return Scan(false);
		}

		/// <summary>
		/// Method which scans the world around us.
		/// </summary>
		/// <returns>List of objects scanned.</returns>
		public List<ScannedObject> Scan(bool includeAllObjects)
		{
			List<ScannedObject> scannedObjects = new List<ScannedObject>();

			try
			{
				DoBeforeMechanicalAction(BotTask.Scanning);

				// Local state is refreshed first so the camera uses the bot's current position.
				Game.RefreshLocalState();

				if (IsFunctionalInternal)
				{
					// The world lock is held only while reading World.Objects; Init, sorting and
					// effects run after it is released.
					Game.AcquireWorldLock(false);
					try
					{
						// Prepare camera.
						_camera.Range = Range;
						// The view must be updated before the frustum, since ComputeFrustum
						// inverts the current view and projection matrices.
						_camera.UpdateView();
						_camera.ComputeFrustum();
						World.Device.Transform.View = _camera.LookAtMatrix;
						World.Device.Transform.Projection = _camera.ProjectionMatrix;

						// Fetch objects from this level to scan
						foreach (ObjectBase obj in World.Objects.Values)
						{
							ScannedObject scannedObject ;
							// The scanning object never reports itself.
							if ((obj.ObjectID != Obj.ObjectID) && _camera.CanSee(obj, out scannedObject))
							{
								BotBase bot = obj as BotBase;
								if (bot == null)
								{
									scannedObject.ObjectType = obj.ObjectType;
								}
								else if (bot.State.BodyDamage == 100)
								{
									scannedObject.ObjectType = ScannedObjectType.Rubble;
								}
								else if ((Bot != null) && (bot.TeamName == Bot.TeamName)) 
								{
									scannedObject.ObjectType = ScannedObjectType.AllyBot;
								}
								else
								{
									scannedObject.ObjectType = ScannedObjectType.EnemyBot;
								}

								// The filter uses each object's own type, so a destroyed bot
								// reported as Rubble is still included.
								if (includeAllObjects ||
									(obj.ObjectType != ScannedObjectType.Rubble &&
									obj.ObjectType != ScannedObjectType.WeaponProjectile &&
									obj.ObjectType != ScannedObjectType.Explosion))
								{
									scannedObjects.Add(scannedObject);
								}
							}
						}
					}
					finally
					{
						Game.ReleaseWorldLock(false);
					}
					foreach (ScannedObject scannedObject in scannedObjects)
					{
						scannedObject.Init();
					}
					scannedObjects.Sort(_scannedObjectComparer);

					// Show scan effects.
					foreach (ScannedObject scannedObject in scannedObjects)
					{
						Game.AddBroadcastItem(new ScannerEffect(Obj, scannedObject.Position));
					}
				}
				
				// In any case, even if the scanner is not Functional, we need to wait the right amount here
				Wait(_scanDuration);
				
				return scannedObjects;
			}
			catch (Exception)
			{
				if (World.Device.Disposed)
				{
					Game.GameConn.AbortAIThread(true);
					// Objects gathered before the failure are still returned.
					return scannedObjects;
				}
				throw;
			}
			finally
			{
				DoAfterMechanicalAction();
			}
		}
	}
}
