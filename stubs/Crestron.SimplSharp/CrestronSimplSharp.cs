// Stand-in for the control processor's console and error log, which no registry serves:
// only the two members this module calls, printing to standard output and standard error.
using System;

namespace Crestron.SimplSharp
{
    public static class CrestronConsole
    {
        public static void PrintLine(string message, params object[] args)
        {
            // Messages may hold JSON braces and no arguments: format only when arguments are given.
            Console.Out.WriteLine(args.Length == 0 ? message : string.Format(message, args));
        }
    }

    public static class ErrorLog
    {
        public static void Error(string message, params object[] args)
        {
            Console.Error.WriteLine(args.Length == 0 ? message : string.Format(message, args));
        }
    }
}
