/*
 * Example console program: calls the library the way a user of it would. Each reader-facing part
 * adds one command; no or an unknown command prints the usage line.
 */
using System;

namespace Example
{
    public static class Program
    {
        private const string Usage = "usage: Example.exe <command> [arguments]";

        public static int Main(string[] args)
        {
            string command = args.Length > 0 ? args[0] : string.Empty;
            switch (command)
            {
                default:
                    Console.WriteLine(Usage);
                    return 1;
            }
        }
    }
}
