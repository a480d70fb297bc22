/*
 * A bot on the Bot01.x mesh with a Constitution of 10. The internal constructor builds a new bot
 * from an AI type, and the public one restores one from creation info and state.
 */
using Peldenor.Bots.AI;
using System;


namespace Peldenor.Bots.GameEngine
{
    public class StandardBot : BotBase
    {
        internal override float Constitution
        {
            get { return 10; }
        }

        internal StandardBot(string name, string teamName, Type aiType, Vector position, float heading)
            : base("Bot01.x", null, name, teamName, aiType, position, heading)
        {
        }

        public StandardBot(ObjectCreationInfo creationInfo, IObjectState state)
            : base(creationInfo, state)
        {
        }
    }
}
