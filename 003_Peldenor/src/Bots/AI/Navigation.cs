using System;
using Microsoft.DirectX;
using Peldenor.Bots.GameEngine;

namespace Peldenor.Bots.AI
{
	/// <summary>
	/// Moves and turns a bot. Each call blocks until done; running into something throws
	/// CollisionException and leaves the bot at its last free position.
	/// </summary>
	public sealed class Navigation : NavigationBase
	{
		// Degrees turned in one step, and milliseconds to turn one degree.
		private const float _turnStep = 5;
		private const float _durationOfTurnPerDegree = 5;

		/// <summary>
		/// Damage runs 0..100; at 100 the bot can neither move nor turn.
		/// </summary>
		public override byte DamageLevel
		{
			get { return ((BotState)Bot.State).NavDamage; }
		}

		public override bool IsFunctional
		{
			get { return ((BotState)Bot.State).NavDamage != 100; }
		}

		internal Navigation(BotBase bot) : base(bot)
		{
			// Four units a second, in steps short enough for the collision checks.
			DurationOfMovePerUnit = 250;
			MoveStep = 0.05f;
		}

		/// <summary>
		/// Moves forward by the distance.
		/// </summary>
		public void Move(float distance)
		{
			Move(MoveDirection.Forward, distance);
		}

		/// <summary>
		/// Moves forward or backward by the distance, keeping the heading.
		/// </summary>
		public void Move(MoveDirection direction, float distance)
		{
			try
			{
				DoBeforeMechanicalAction(BotTask.Moving);
				float radians = Microsoft.DirectX.Direct3D.Geometry.DegreeToRadian(Bot.State.Heading);
				Vector3 unit = new Vector3((float)Math.Sin(radians), 0, (float)Math.Cos(radians));
				if (direction == MoveDirection.Backward)
				{
					unit = -unit;
				}
				if (IsFunctionalInternal)
				{
					StepAlong(unit, distance);
				}
				else
				{
					Wait(distance * DurationOfMovePerUnit);
				}
			}
			finally
			{
				DoAfterMechanicalAction();
			}
		}

		/// <summary>
		/// Turns by the given degrees, clockwise when positive.
		/// </summary>
		public void Turn(float degrees)
		{
			try
			{
				DoBeforeMechanicalAction(BotTask.Turning);
				if (IsFunctionalInternal)
				{
					while (degrees != 0)
					{
						float step = Math.Max(-_turnStep, Math.Min(_turnStep, degrees));
						IObjectState state = Bot.LockState(true, true);
						state.Heading = Geometry.NormalizeHeading(state.Heading + step);
						Bot.UnlockState(state);
						degrees -= step;
						Wait(Math.Abs(step) * _durationOfTurnPerDegree);
					}
				}
				else
				{
					Wait(Math.Abs(degrees) * _durationOfTurnPerDegree);
				}
			}
			finally
			{
				DoAfterMechanicalAction();
			}
		}

		/// <summary>
		/// Turns the shorter way round to the heading.
		/// </summary>
		public void TurnTo(float heading)
		{
			float degrees = Geometry.NormalizeHeading(heading - Bot.State.Heading);
			Turn(degrees > 180 ? degrees - 360 : degrees);
		}

		/// <summary>
		/// Turns toward the position and moves until the bot is the given distance from it (on the
		/// ground); it does not move if already that close.
		/// </summary>
		public void MoveCloseTo(Vector position, float distance)
		{
			TurnTo(Geometry.GetHeading(Bot.State.Position, position));
			Vector botPosition = Bot.State.Position;
			float remaining = World.GetDistance(botPosition.X, botPosition.Z, position.X, position.Z) - distance;
			if (remaining > 0)
			{
				Move(remaining);
			}
		}
	}
}
