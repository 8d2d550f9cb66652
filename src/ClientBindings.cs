/*
 * The client's table, handed to UIHookNative.InitializeNative: one unmanaged function pointer for
 * each client function the assistant calls, in the order the client lays them out.
 */
using System;
using System.Runtime.InteropServices;

namespace uo_copilot
{
    [StructLayout(LayoutKind.Sequential)]
    internal struct ClientBindings
    {
        public IntPtr CastSpellFn;
        public IntPtr GetClilocFn;
        public IntPtr PacketLengthFn;
        public IntPtr GetPlayerPositionFn;
        public IntPtr RequestMoveFn;
        public IntPtr PluginRecvFn;
        public IntPtr PluginSendFn;
        public IntPtr SetWindowTitleFn;
        public IntPtr ReflectionCmdFn;
    }
}
