/*
 * Runs the program against the game client's stand-ins and reads what both print.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace uo_copilot.Tests
{
    internal static class Session
    {
        public static readonly string StandIns = FindStandIns();
        public static readonly string NativeClient = Path.Combine(StandIns, "cuo.so");
        public static readonly string ManagedClient = Path.Combine(StandIns, "ClassicUO.dll");

        [DllImport("libc")]
        private static extern int dup(int fd);

        [DllImport("libc")]
        private static extern int dup2(int fd, int fd2);

        [DllImport("libc")]
        private static extern int close(int fd);

        /// <summary>
        /// Starts the program as its users do and returns what it and the client printed.
        /// </summary>
        public static string Play(params string[] args) => Capture(() => Program.Main(args));

        /// <summary>
        /// Plays with collections running all along, which must not take the callbacks the client
        /// was handed.
        /// </summary>
        public static string PlayWhileCollecting(params string[] args)
        {
            bool playing = true;
            using var collecting = new ManualResetEventSlim();
            var collector = new Thread(() => { while (Volatile.Read(ref playing)) { GC.Collect(); collecting.Set(); Thread.Sleep(1); } });
            collector.Start();
            collecting.Wait();
            try
            {
                return Play(args);
            }
            finally
            {
                Volatile.Write(ref playing, false);
                collector.Join();
            }
        }

        /// <summary>
        /// The client stand-in prints to file descriptor 1, so that descriptor goes to a file
        /// while act runs, and Console writes through it too, keeping both in order.
        /// </summary>
        public static string Capture(Action act)
        {
            string path = Path.GetTempFileName();
            TextWriter console = Console.Out;
            int saved = dup(1);
            using (var file = File.OpenWrite(path))
                dup2((int)file.SafeFileHandle.DangerousGetHandle(), 1);
            var writer = new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true };
            Console.SetOut(writer);
            try
            {
                act();
            }
            finally
            {
                Console.SetOut(console);
                writer.Dispose();
                dup2(saved, 1);
                close(saved);
            }
            return File.ReadAllText(path);
        }

        public static void AssertInOrder(string output, params string[] lines)
        {
            int at = 0;
            foreach (string line in lines)
            {
                int found = output.IndexOf(line, at, StringComparison.Ordinal);
                Assert.True(found >= 0, $"\"{line}\" not found in order in:\n{output}");
                at = found + line.Length;
            }
        }

        private static string FindStandIns()
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!Directory.Exists(Path.Combine(dir.FullName, "stubs")))
                dir = dir.Parent!;
            return Path.Combine(dir.FullName, "stubs", "cuo", "bin");
        }
    }
}
