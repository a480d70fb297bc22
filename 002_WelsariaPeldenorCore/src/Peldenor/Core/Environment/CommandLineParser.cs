using System;
using System.Collections.Generic;

namespace Peldenor.Core.Environment
{
    /// <summary>
    /// Switches start with "/" or "-" and may carry "=value"; any other argument is rejected.
    /// </summary>
    public static class CommandLineParser
    {
        /// <summary>
        /// Parses an arguments list from a command line string.
        /// </summary>
        /// <param name="args">The command line string.</param>
        /// <returns></returns>
        public static Dictionary<string, string> Parse(string[] args)
        {
            return Parse(args, 0, args.Length);
        }

        /// <summary>
        /// Parses an arguments list from a command line string.
        /// </summary>
        /// <param name="args">The command line string.</param>
        /// <returns></returns>
        public static Dictionary<string, string> Parse(string[] args, int startIndex, int count)
        {
            Dictionary<string, string> argDict = new Dictionary<string, string>();

            // With count 0, lastIndex is startIndex - 1 and nothing is parsed. startIndex may then
            // equal args.Length.
            int lastIndex = startIndex + count - 1;

            if (startIndex < 0 || startIndex > args.Length
                || count < 0 || lastIndex > args.Length - 1)
            {
                throw new IndexOutOfRangeException();
            }

            for (int i = startIndex; i <= lastIndex; i++)
            {
                string arg = args[i];

                bool valid = false;

                if (arg.StartsWith("/") || arg.StartsWith("-"))
                {
                    string argString = arg.Substring(1);

                    // The split only tests whether "=" is present. The value is everything after
                    // the first "=", so "/path=a=b" gives name "path" and value "a=b".
                    var pair = argString.Split('=');

                    string name = pair[0];

                    if (name.Length > 0)
                    {
                        // "/v" maps to null, while "/v=" maps to an empty string.
                        string value = null;

                        if (pair.Length > 1)
                            value = argString.Substring(argString.IndexOf('=') + 1);

                        // A repeated name keeps its last value. Names are case-sensitive.
                        argDict[name] = value;

                        valid = true;
                    }
                }

                // A lone "/" or "-", or a form like "/=x", also throws.
                if (!valid)
                    throw new ApplicationException("Invalid syntax in command line argument '" + arg + "'");
            }

            return argDict;
        }

        /// <summary>
        /// Formats the specified arguments dictionary as a
        /// sequence of string arguments.
        /// </summary>
        /// <param name="argDict">The argument dictionary.</param>
        /// <returns></returns>
        public static string[] Format(Dictionary<string, string> argDict)
        {
            string[] args = new string[argDict.Count];

            int i = 0;

            foreach (string name in argDict.Keys)
            {
                // A null value is written as "/name=", which parses back as an empty string, not
                // null.
                args[i++] = string.Format("/{0}={1}", name, argDict[name]);
            }

            return args;
        }
    }
}
