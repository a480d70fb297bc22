using System;

namespace Peldenor.Bots.AI
{
	/// <summary>
	/// What a scanner reports an object to be. Ally and Enemy are other names for AllyBot and
	/// EnemyBot.
	/// </summary>
	public enum ScannedObjectType
	{
		Neutral,
		AllyBot,
		EnemyBot,
		Explosion,
		OuterWall,
		Rock,
		Rubble,
		Tree,
		Wall,
		WeaponProjectile,
		Ally = AllyBot,
		Enemy = EnemyBot
	}
}
