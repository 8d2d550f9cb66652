/*
 * Plays sessions against the .NET build of the game client and checks which assemblies the bridge
 * refuses. Each session goes through Session, which starts Program.Main and returns the printed
 * lines of both sides for ordered matching. The load-context test builds
 * UIHookNative.CustomLoadContext directly instead.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Loader;
using uo_copilot.UIHooks;
using Xunit;

namespace uo_copilot.Tests
{
    public class ManagedClientTests
    {
        [Fact]
        public void ManagedClientPlaysTheSessionThroughUIHooks2()
        {
            string[] ticks = Enumerable.Repeat("tick", 200).ToArray();

            // The 200 ticks on each side of the packet give the collector thread time to run while
            // the client holds its callbacks. The echo "in -> 1" with the bytes unchanged shows
            // the packet went through the assistant and came back.
            string output = Session.PlayWhileCollecting([Session.ManagedClient, "connect", .. ticks, "in:1b0102", .. ticks, "disconnect"]);

            Session.AssertInOrder(output, $"Client started: server {Session.ManagedClient}, client version 0x07006603",
                "Client connected", "Packet received: id 0x1B, length 3", "client: in -> 1, 1b0102 (3)",
                "Client disconnected", "Closing");
        }

        [Fact]
        public void ManagedClientWithoutInitializeOrHostBindingsIsRefused()
        {
            string program = typeof(Client).Assembly.Location;
            // The program's own assembly fails at initialization, while the test assembly fails to
            // load, so the two checks expect different messages.
            Assert.Contains("Failed to initialize the library", Session.Play(program));

            string notAClient = typeof(ClientWithoutHostBindings).Assembly.Location;
            Assert.Contains($"Error loading library: Failed to load library: {notAClient}", Session.Play(notAClient));
        }

        [Fact]
        public void LoadContextTakesAssembliesFromTheClientFolderAndLeavesOthersToTheDefault()
        {
            var context = new UIHookNative.CustomLoadContext(Session.ManagedClient);

            // ClassicUO resolves to the file at the client path and lands in this context. xUnit's
            // assembly comes back as the one already loaded in the default context.
            Assembly client = context.LoadFromAssemblyName(new AssemblyName("ClassicUO"));
            Assert.Equal(Session.ManagedClient, client.Location);
            Assert.Same(context, AssemblyLoadContext.GetLoadContext(client));
            Assert.Same(typeof(Assert).Assembly, context.LoadFromAssemblyName(typeof(Assert).Assembly.GetName()));
            context.Unload();
        }
    }

    public struct HostBindings
    {
    }

    /// <summary>
    /// Has the Initialize a .NET client exports, but no client HostBindings beside it.
    /// </summary>
    public static unsafe class ClientWithoutHostBindings
    {
        [UnmanagedCallersOnly]
        public static void Initialize(IntPtr* argv, int argc, HostBindings* host)
        {
        }
    }
}
