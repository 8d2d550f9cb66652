/*
 * The host's table: one unmanaged function pointer for each assistant callback that
 * UIHookNative.Run hands to the client's Initialize, in the order Run sets them.
 */
using System;
using System.Runtime.InteropServices;

namespace uo_copilot
{
    [StructLayout(LayoutKind.Sequential)]
    internal struct HostBindings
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
}
