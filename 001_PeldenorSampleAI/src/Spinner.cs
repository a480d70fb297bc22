/*
 * Keeps a bot in place, turning by -45 each 100 ms pass to sweep for targets and firing at any in
 * range that is neither Ally nor Neutral.
 */
using Peldenor.Bots.AI;
using Peldenor.Bots.GameEngine;

namespace Peldenor.SampleAI
{
    public class Spinner : BotAIBase
    {
        protected override void Init()
        {
        }

        protected override void Run()
        {
            while (true)
            {
                var dontSpin = false;

                var enemies = Scanner.Scan();
                foreach (var enemy in enemies)
                {
                    if (enemy.ObjectType != ScannedObjectType.Ally && enemy.ObjectType != ScannedObjectType.Neutral && Weapons.Pulsar.IsInRange(enemy.Position))
                    {
                        Weapons.Pulsar.Fire(enemy.Position);

                        // Only firing on an object typed Enemy halts the turn, so the bot stays
                        // facing it; other targeted types are fired at while it keeps spinning.
                        if (enemy.ObjectType == ScannedObjectType.Enemy)
                        {
                            dontSpin = true;
                        }
                    }
                }

                if (!dontSpin)
                {
                    try
                    {
                        Nav.Turn(-45);
                    }
                    catch (CollisionException)
                    {
                    }
                }

                System.Threading.Thread.Sleep(100);
            }
        }
    }
}
