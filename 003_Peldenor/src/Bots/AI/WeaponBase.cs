using System;
using Microsoft.DirectX.Direct3D;
using Peldenor.Bots.GameEngine;

namespace Peldenor.Bots.AI
{
	/// <summary>
	/// Base for weapons: charges, checks the aiming angle, and launches one projectile per shot.
	/// </summary>
	public abstract class WeaponBase : GameMarshalByRefObject
	{
		/// <summary>
		/// Holds the weapon handler.
		/// </summary>
		private Weapons _weapons;

		/// <summary>
		/// Handles firing of a projectile.
		/// </summary>
		private ProjectileBase _projectile;
		
		/// <summary>
		/// Represnets the game object.
		/// </summary>
		internal Game Game
		{
			get { return Bot.Game; }
		}
		
		internal World World
		{
			get { return Game.World; }
		}

		internal BotBase Bot
		{
			get
			{
				return Weapons.Bot;
			}
		}

		internal Weapons Weapons
		{
			get { return _weapons; }
		}
		
		internal ProjectileBase Projectile
		{
			get 
			{
				// The projectile is built and loaded lazily; Fire clears it after each shot so the
				// next shot gets a fresh one.
				if (_projectile == null)
				{
					_projectile = CreateProjectile();
					if (_projectile == null) return null;
					_projectile.Game = Game;
					_projectile.Load(Game.World.Device);
				}

				return _projectile;
			}
		}

		/// <summary>
		/// Charge time in milliseconds passed to Wait before every shot.
		/// </summary>
		private float _chargeDuration = 1000.0f;

		internal float ChargeDuration 
		{
			get { return _chargeDuration; }
			set { _chargeDuration = value; }
		}

		public virtual float Range 
		{
			// -1 means unlimited range; Fire then sends the projectile straight to the target
			// point.
			get { return -1; } 
		}
		
		/// <summary>
		/// Constructor. Saves a reference to a weapon handler 
		/// to the private variable.
		/// </summary>
		/// <param name="weapons"></param>
		internal WeaponBase(Weapons weapons)
		{
			_weapons = weapons;
		}

		/// <summary>
		/// Weapons that return null here never launch anything, though Fire still waits for the
		/// charge time.
		/// </summary>
		internal virtual ProjectileBase CreateProjectile()
		{
			return null;
		}

		internal virtual ProjectileAIBase CreateProjectileAI()
		{
			return null;
		}

		internal Vector GetLaunchPosition()
		{
			// Set center of the body.
			Microsoft.DirectX.Vector3 intersectPos =
				Bot.MeshInfo.WeaponLaunchPosition;
			// Project the point onto weapon level.
			intersectPos.Z -= Projectile.MeshInfo.Radius;
			// Apply robot's transform.
			intersectPos.TransformCoordinate(Bot.TransformedMatrix);
			return new Vector(intersectPos);
		}

		/// <summary>
		/// With the default Range of -1 this always returns false.
		/// </summary>
		public bool IsInRange(Vector position)
		{
			return ((position.Vector3 - GetLaunchPosition().Vector3).Length() < Range);
		}

		/// <summary>
		/// Calls weapon's Fire() method, charges weapon power and resets it back to its 
		/// starting value.
		/// </summary>
		/// <param name="targetPos"></param>
		///	<returns>True if the weapon managed to fire, otherwise false.</returns>
		public virtual bool Fire(Vector targetPos)
		{
			// Any shot, successful or not, takes at least ChargeDuration, so firing costs time
			// even when the weapon cannot fire.
			try
			{
                _weapons.DoBeforeMechanicalAction(BotTask.Firing);
				
				bool fired = false;

				if (_weapons.IsFunctionalInternal)
				{
					//weapon charge up
					_weapons.Wait(ChargeDuration);
					if (Projectile != null) 
					{
						// Stop bot from turning.
						Bot.LockState(true, true);
						try
						{
							//set projectile position to gun barrel pos
							Vector pjLaunchPosition = GetLaunchPosition();

							//is target with angle 60 degree 
							float botHeading = Bot.State.Heading % 360;

							//물체 회전값을 잻어낸다 
							//Get the angle between the 2
							float desiredHeading = Geometry.GetHeading(pjLaunchPosition, targetPos) % 360;
							// Example: bot heading 350, desired heading 10 gives a delta of -340,
							// corrected to +20.
							float deltaHeading = desiredHeading - botHeading;

							//그리고 결과 회전값을 100% 보증하기 위해
							//방위값을 증명한다 
							//Verify that the delta is sane.
							//If this is needed, was the gun point
							//going back through our body unnaturally?
							// fix the  problem where you can shot behind yourself while turning the weapons
							// (it will allways be 180 degrees off)
							if (deltaHeading > 180) 
							{
								deltaHeading -= 360;
							}
							else if (deltaHeading < -180)
							{
								deltaHeading += 360;
							}

							//confirm that the projectile can be fired at specified angle,
							//e.g. don't shoot yourself
							if (Math.Abs(deltaHeading) < 60)
							{
								ProjectileState state = (ProjectileState)Projectile.State;
								state.Heading = Bot.State.Heading;
								state.Position = pjLaunchPosition;
								Microsoft.DirectX.Vector3 targetVector = targetPos.Vector3;
								Microsoft.DirectX.Vector3 delta =
									Microsoft.DirectX.Vector3.Normalize(targetVector - state.Position.Vector3);
								if (Range != -1) 
								{
									// Ranged projectiles fly the full range along the aim line,
									// however near the target is; e.g. Range 30 sends it 30 units
									// even for a target 5 units away.
									state.TargetPosition = new Vector(state.Position.Vector3 + delta * Range);
								}
								else
								{
									state.TargetPosition = targetPos;
								}
								
								Projectile.State = state;
								// The previous position is placed 0.2 units behind the launch
								// point, so the projectile starts with a direction of travel.
								Projectile.LastState.Position = new Vector(state.Position.Vector3 - delta * 0.2f);

								// Functionality is checked again after the charge wait, since
								// damage may have occurred while waiting.
								if (_weapons.IsFunctionalInternal)
								{
									Game.AddWorldObject(Projectile);
									fired = true;
								}
							}
						}
						finally
						{
							Bot.UnlockState(false);
						}
						// Cleared whether or not the shot was fired, so each Fire call gets a new
						// projectile.
						_projectile = null;
					}
				}
				else
				{
					_weapons.Wait(ChargeDuration);
				}

				return fired;
			}
			catch (Exception)
			{
				// An exception after the device is disposed is taken as the game shutting down;
				// the AI thread is aborted instead of passing the exception on.
				if (World.Device.Disposed)
				{
					Game.GameConn.AbortAIThread(true);
					return false;
				}
				throw;
			}
			finally
			{
                _weapons.DoAfterMechanicalAction();
			}
		}
	}
}
