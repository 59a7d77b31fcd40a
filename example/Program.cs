using System;
using ORiN2.CAO.Provider.Utility;

namespace Example
{
    /// <summary>
    /// Parses the option string given as the first argument, prints each key with its value,
    /// then the string written back.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Entry point.
        /// </summary>
        /// <param name="args">The option string to parse, as the first argument.</param>
        /// <returns>0 on success, 1 when the option string is malformed.</returns>
        public static int Main(string[] args)
        {
            OptionStringParser parser;
            try
            {
                // With no argument the empty string is parsed.
                parser = new OptionStringParser(args.Length > 0 ? args[0] : string.Empty);
            }
            catch (ArgumentException ex)
            {
                // A malformed option string raises ArgumentException, so its message is printed
                // and the exit code is 1.
                Console.WriteLine(ex.Message);
                return 1;
            }

            foreach (string key in parser.Keys)
            {
                Console.WriteLine("{0} = {1}", key, parser[key]);
            }

            Console.WriteLine(parser.ToString());
            return 0;
        }
    }
}
