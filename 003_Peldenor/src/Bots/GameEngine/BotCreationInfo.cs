using System;

namespace Peldenor.Bots.GameEngine
{
    [Serializable]
    public class BotCreationInfo : ObjectCreationInfo
    {
        public TypeInfo AITypeInfo;
        public string TeamName;
        public int TeamMemberID;

        public BotCreationInfo() { }

        /// <summary>
        /// Adds the bot's AI type and team to the object's creation info.
        /// </summary>
        public BotCreationInfo(BotBase bot)
            : base(bot)
        {
            AITypeInfo = bot.AITypeInfo;
            TeamName = bot.TeamName;
            TeamMemberID = bot.TeamMemberID;
        }
    }
}
