/*
 * A weapon with a fixed Range of 30, so WeaponBase.Fire always puts each shot's target 30 units
 * from the launch point; every shot creates a new PulsarProjectile for the bot.
 */
using System;
using Microsoft.DirectX;
using Peldenor.Bots.GameEngine;

namespace Peldenor.Bots.AI
{
	public sealed class Pulsar : WeaponBase
	{
		internal Pulsar(Weapons weapons) : base(weapons)
		{
		}

		public override float Range 
		{
			get { return 30; }
		}

		internal override ProjectileBase CreateProjectile()
		{
			return new PulsarProjectile(Bot);
		}
	}
}
