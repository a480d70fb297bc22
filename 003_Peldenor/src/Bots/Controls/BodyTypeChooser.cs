/*
 * Offers every concrete BotBase subclass declared in the engine assembly itself as a body choice
 * in the chooser dialog.
 */
using System;
using System.Collections.Generic;
using Peldenor.Bots.GameEngine;

namespace Peldenor.Bots.Controls
{
    /// <summary>
    /// Lists the bot body types of the engine.
    /// </summary>
    internal class BodyTypeChooser : TypeChooserBase
    {
        internal BodyTypeChooser()
            : base("Choose Body", "Bot bodies:", GetBodyTypes())
        {
        }

        private static List<Type> GetBodyTypes()
        {
            List<Type> types = new List<Type>();
            foreach (Type type in typeof(BotBase).Assembly.GetTypes())
            {
                // Abstract bases are skipped; IsSubclassOf leaves out BotBase itself but takes
                // indirect subclasses.
                if (!type.IsAbstract && type.IsSubclassOf(typeof(BotBase)))
                {
                    types.Add(type);
                }
            }
            return types;
        }
    }
}
