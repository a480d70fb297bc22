using System;
using System.Collections.Generic;

using Peldenor.Bots.AI;
using Peldenor.Core.Environment;

namespace Peldenor.Bots.BotRunner
{
  static class Program
  {
    /// <summary>
    /// Runs one bot's AI for the viewer that started this process with "/host=", "/port=" and
    /// "/objectID=" (GameConnection.StartBotProcess).
    /// </summary>
    static void Main(string[] args)
    {
      Dictionary<string, string> switches = CommandLineParser.Parse(args);

      GameConnection connection = new GameConnection(switches["host"], Convert.ToInt32(switches["port"]));
      // Run returns at once; its engine thread keeps the process alive until the AI shuts down.
      connection.Run(new Guid(switches["objectID"]));
    }
  }
}
