/*
 * Plays sessions against the native client library at Session.NativeClient and checks each
 * direction of the bridge: loading and refusing libraries, the handshake that starts the
 * assistant, client events reaching Client's handlers, packets passing through unchanged, and
 * assistant calls reaching the client. The client prints its own lines, prefixed "client:", to the
 * same output. AssertInOrder can therefore check that an assistant's line comes before the
 * client's reaction to it.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using uo_copilot.UIHooks;
using Xunit;

namespace uo_copilot.Tests
{
    public class NativeClientTests
    {
        [Fact]
        public void StartLoadsTheLibraryForThisOsAndCallsItsInitialize()
        {
            // The path is given with .dll, but the log expects the .so path, so the extension is
            // chosen for this OS before loading.
            string output = Session.Play(Path.ChangeExtension(Session.NativeClient, ".dll"), "connect");

            Session.AssertInOrder(output, $"ClassicUO lib loaded: {Session.NativeClient}", "Client connected", "Closing");
        }

        [Fact]
        public void StartReportsAMissingLibraryAndOneWithoutInitialize()
        {
            // There are three failures: a path that does not exist, a text file named .so that
            // cannot load as a library, and a real runtime library that is expected to lack the
            // client's Initialize. The last two share one message.
            Assert.Contains("Error loading library: Library not found: /missing/client.so", Session.Play("/missing/client.so"));

            string text = Path.ChangeExtension(Path.GetTempFileName(), ".so");
            File.WriteAllText(text, "not a library");
            Assert.Contains("Failed to initialize the library", Session.Play(text));

            string jit = Path.Combine(RuntimeEnvironment.GetRuntimeDirectory(), "libclrjit.so");
            Assert.Contains("Failed to initialize the library", Session.Play(jit));
        }

        [Fact]
        public void HandshakeStartsTheAssistantWithTheServerAndClientVersion()
        {
            // Even with no session events, the output has the client's class initializers and
            // LoadPlugin before the assistant starts, with the version taken from the client.
            string output = Session.Play(Session.NativeClient);

            Session.AssertInOrder(output, "CallClassInitializers", "LoadPlugin",
                $"Client started: server {Session.NativeClient}, client version 0x07006603");
        }

        [Fact]
        public void SessionEventsReachTheAssistantAndAnswersReachTheClient()
        {
            string[] ticks = Enumerable.Repeat("tick", 200).ToArray();
            // The 200 ticks on each side run while collections happen, so the callbacks handed to
            // the client must stay alive. The client echoes each return value, printing 1 for true
            // from the hotkey and position handlers.
            string output = Session.PlayWhileCollecting([Session.NativeClient, "connect", .. ticks, "key:65:0:1", "mouse:1:2",
                "pos:10:20:0", "focus", "blur", "sdl", "cmds", .. ticks, "disconnect"]);

            Session.AssertInOrder(output, "Client connected",
                "Hotkey: key 65, mod 0, pressed True", "client: key 65 -> 1",
                "Mouse: button 1, wheel 2",
                "Player position: 10, 20, 0", "client: position -> 1",
                "Focus gained", "Focus lost",
                "client: sdl event -> 0", "client: commands -> none, 0",
                "Client disconnected", "Closing");
        }

        [Fact]
        public void PacketsPassThroughTheAssistantAndBackUnchanged()
        {
            string output = Session.Play(Session.NativeClient, "in:1b0102", "out:0200");

            Session.AssertInOrder(output,
                "Packet received: id 0x1B, length 3", "client: in -> 1, 1b0102 (3)",
                "Packet sent: id 0x02, length 2", "client: out -> 1, 0200 (2)");
        }

        [Fact]
        public void AssistantCallsReachTheClientOnlyAfterTheHandshake()
        {
            var hook = new UIHookNative();
            var id = Guid.NewGuid();
            byte[] packet = { 0x1b, 0x01, 0x02 };
            int length = packet.Length;

            string before = Session.Capture(() =>
            {
                hook.CastSpell(id, 5);
                Assert.Equal(string.Empty, hook.GetCliloc(id, 1042971, "sword"));
                // Before Run, the calls fall back to defaults: an empty cliloc, a packet length of
                // -1, and true for the rest, and nothing reaches the client.
                Assert.Equal(-1, hook.GetPacketLen(id, 0x1b));
                Assert.True(hook.GetPlayerPosition(id, out _, out _, out _));
                Assert.True(hook.RequestMove(id, 2, false));
                Assert.True(hook.SendToClient(id, ref packet, ref length));
                Assert.True(hook.SendToServer(id, ref packet, ref length));
                hook.SetWindowTitle(id, "Héllo");
            });
            Assert.DoesNotContain("client:", before);

            // Run closes the library when it returns; holding it open keeps the client's functions.
            IntPtr client = NativeLibrary.Load(Session.NativeClient);
            try
            {
                // Run's output is captured apart so the later checks see only the calls.
                // "pos:10:20:0" sets the position that the move starts from.
                Session.Capture(() => hook.Run(new Persistence.Server { CUOClient = Session.NativeClient }, new[] { "pos:10:20:0" }));
                string after = Session.Capture(() =>
                {
                    hook.CastSpell(id, 5);
                    Assert.Equal("cliloc 1042971 sword", hook.GetCliloc(id, 1042971, "sword"));
                    Assert.Equal(37, hook.GetPacketLen(id, 0x1b));
                    Assert.True(hook.RequestMove(id, 2, false));
                    Assert.True(hook.GetPlayerPosition(id, out int x, out int y, out int z));
                    // Moving in direction 2 took the player from 10,20 to 11,20, which
                    // GetPlayerPosition then reports.
                    Assert.Equal((11, 20, 0), (x, y, z));
                    Assert.True(hook.SendToClient(id, ref packet, ref length));
                    Assert.True(hook.SendToServer(id, ref packet, ref length));
                    hook.SetWindowTitle(id, "Héllo");
                });

                Session.AssertInOrder(after, "client: cast spell 5", "client: move 2 to 11,20",
                    "client: to client 1b0102", "client: to server 1b0102", "client: window title Héllo");
            }
            finally
            {
                NativeLibrary.Free(client);
            }
        }
    }
}
