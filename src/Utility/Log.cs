/*
 * Console log. Debug formats its message with string.Format, so "{0}" takes the first argument.
 */
using System;

namespace uo_copilot.Utility
{
    public static class Log
    {
        public static void Debug(string format, params object?[] args)
        {
            Console.WriteLine("[DEBUG] " + string.Format(format, args));
        }

        public static void Error(string message)
        {
            Console.WriteLine("[ERROR] " + message);
        }
    }
}
