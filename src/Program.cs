/*
 * Starts the assistant: the first argument is the game client's library, the rest are the
 * client's own arguments, handed to its Initialize.
 */
using System;
using uo_copilot.UIHooks;

namespace uo_copilot
{
    internal static class Program
    {
        internal static void Main(string[] args)
        {
            var server = new Persistence.Server { CUOClient = args[0] };
            new UIHookNative().Run(server, args[1..]);
        }
    }
}
