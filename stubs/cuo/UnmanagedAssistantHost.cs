/*
 * Stand-in for the game client's .NET build; the client itself is not rebuilt here. It holds only
 * what the assistant reads: the HostBindings table, the callback delegate types it looks up by
 * name, and an Initialize that hands over to the native stand-in (cuo.so, beside this assembly),
 * so both stand-ins play the same session from the same arguments.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace ClassicUO
{
    public struct HostBindings
    {
        public IntPtr InitializeFn;
        public IntPtr LoadPluginFn;
        public IntPtr TickFn;
        public IntPtr ClosingFn;
        public IntPtr PacketInFn;
        public IntPtr PacketOutFn;
        public IntPtr HotkeyFn;
        public IntPtr MouseFn;
        public IntPtr UpdatePlayerPosFn;
        public IntPtr FocusGainedFn;
        public IntPtr FocusLostFn;
        public IntPtr SdlEventFn;
        public IntPtr ConnectedFn;
        public IntPtr DisconnectedFn;
        public IntPtr CmdListFn;
    }

    public static unsafe class UnmanagedAssistantHost
    {
        private delegate void dOnPluginBindCuoFunctions(IntPtr exportedFuncs);
        private delegate void dOnPluginLoad(IntPtr pluginPathPtr, uint clientVersion, IntPtr assetsPathPtr, IntPtr sdlWindow);
        private delegate void dOnPluginTick();
        private delegate void dOnPluginClose();
        private delegate void dOnPluginConnection();
        private delegate bool dOnPluginPacketInOut(IntPtr data, ref int length);
        private delegate bool dOnHotkey(int key, int mod, bool pressed);
        private delegate void dOnMouse(int button, int wheel);
        private delegate bool dOnUpdatePlayerPosition(int x, int y, int z);
        private delegate void dOnPluginFocusWindow();
        private delegate int dOnPluginSdlEvent(IntPtr ev);
        private delegate void dOnPluginCommandList(out IntPtr list, out int len);

        [DllImport("cuo", EntryPoint = "Initialize")]
        private static extern void NativeInitialize(IntPtr* argv, int argc, HostBindings* host);

        [UnmanagedCallersOnly]
        public static void Initialize(IntPtr* argv, int argc, HostBindings* host)
        {
            NativeInitialize(argv, argc, host);
        }
    }
}
