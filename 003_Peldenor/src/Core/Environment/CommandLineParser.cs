using System;
using System.Collections.Generic;

namespace Peldenor.Core.Environment
{
	static class CommandLineParser
	{
		/// <summary>
		/// Converts an array of command line arguments into a dictionary of options and values.
		/// </summary>
		public static Dictionary<string, string> Parse(string[] args)
		{
			Dictionary<string, string> argDict = new Dictionary<string, string>();

			// Build dictionary of options and arguments.
			foreach ( string arg in args )
			{
				// Is it an option?
				bool processed = false;
				// Each argument needs a leading '/' or '-' and a non-empty name. Anything else,
				// such as "-" or "/=x", throws.
				if ( arg.StartsWith(@"/") || arg.StartsWith(@"-") )
				{
					// Split on an '='.
					string opt = arg.Substring(1);
					string[] splitArgs = opt.Split('=');

					string option = splitArgs[0];
					if ( option.Length != 0 )
					{
						string argument = null;
						if ( splitArgs.Length != 1 )
						{
							// Join all other parts of the command (in case the Argument had an '=').
							argument = opt.Substring(opt.IndexOf('=') + 1);
						}

						// Names are case-sensitive, and a repeated option replaces the earlier
						// value.
						argDict[option] = argument;

						processed = true;
					}
				}

				if ( !processed )
				{
					throw new ApplicationException("Invalid syntax in command line argument '" + arg + "'");
				}
			}

			return argDict;
		}

		/// <summary>
		/// Converts between a dictionary of command line options and values and an options array.
		/// </summary>
		public static string[] Format(Dictionary<string, string> argDict)
		{
			string[] args = new string[argDict.Count];
			int i = 0;
			foreach ( string option in argDict.Keys )
			{
				// A null value is written as "/name=", which Parse reads back as an empty string,
				// not null.
				args[i++] = string.Format("/{0}={1}", option, argDict[option]);
			}

			return args;
		}
	}
}
