/*
 * Bridges a native game client and the assistant. Run builds a table of unmanaged pointers to this
 * class's callbacks, adds the client library's folder to the search path for the current OS, and
 * hands the table to that library's Initialize. The client passes its own function table to
 * InitializeNative, whose entries are wrapped and kept in object fields. It later invokes the
 * callbacks, which mostly log and forward to Client.Instance. The public methods such as CastSpell
 * and SendToServer call into the client through the stored entries, and do nothing or return a
 * default until InitializeNative has run.
 */
using System;
using System.Buffers;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Loader;
using System.Text;

namespace uo_copilot.UIHooks
{
    internal sealed class UIHookNative
    {
        /// <summary>
        /// Cast the spell for CUO
        /// </summary>
        /// <param name="index">spell to cast</param>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void dCastSpell(int index);

        /// <summary>
        /// returns the cliloc in the client language.
        /// </summary>
        /// <param name="cliloc">Clilos number</param>
        /// <param name="args">Args to be inserted in the string</param>
        /// <param name="capitalize">Make first character to upper</param>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate IntPtr dGetCliloc(int cliloc, IntPtr args, bool capitalize);

        /// <summary>
        /// Returns the packet length of the packet id.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate short dGetPacketLength(int id);

        /// <summary>
        /// Returns the player position.
        /// If not in game returns false.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate bool dGetPlayerPosition(out int x, out int y, out int z);

        /// <summary>
        /// Pressed hotkey.
        /// </summary>
        /// <returns>True to allow the event to be processed by CUO otherwise don't</returns>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate bool dOnHotkey(int key, int mod, bool pressed);

        /// <summary>
        /// CUO First handshake with the interop for function referecnes.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private unsafe delegate void dOnInitializeCuo(IntPtr* argv, int argc, IntPtr hostSetupPtr);

        /// <summary>
        /// Mouse info
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void dOnMouse(int button, int wheel);

        /// <summary>
        /// Signature of the callback through which the client passes the address of its own
        /// function table, which InitializeNative then reads.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void dOnPluginBindCuoFunctions(IntPtr exportedFuncs);

        /// <summary>
        /// Called in practically everycase of exiting.
        /// This is the last function called from the script.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void dOnPluginClose();

        /// <summary>
        /// Gets called by assistan to get command list
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void dOnPluginCommandList(out IntPtr list, out int len);

        /// <summary>
        /// CUO is connectd successfully to the shard.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void dOnPluginConnection();

        /// <summary>
        /// CUO focus gained or lost
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void dOnPluginFocusWindow();

        /// <summary>
        /// Called after the handshake is complete by the assistan while preparing the plugin itself. Any customization like load from path and setup directories take place at this point.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void dOnPluginLoad(IntPtr pluginPathPtr, uint clientVersion, IntPtr assetsPathPtr, IntPtr sdlWindow);

        /// <summary>
        /// This function is called while receive/send packets. C# Code have the chance to change the packet (off course the client not).
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private unsafe delegate bool dOnPluginPacketInOut(IntPtr data, ref int length);

        /// <summary>
        /// This is a hidden plugin command like (&amp;macro ...).
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate IntPtr dOnPluginReflectionCommand(IntPtr cmdPtr);

        /// <summary>
        /// CUO SDl Event handler.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int dOnPluginSdlEvent(IntPtr ev);

        /// <summary>
        /// Called in every tick of CUO (Game loop, Update).
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void dOnPluginTick();

        /// <summary>
        /// Update Player Position by CUO.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate bool dOnUpdatePlayerPosition(int x, int y, int z);

        /// <summary>
        /// Send or recv a packet to the client/server.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate bool dPacketRecvSend(IntPtr data, ref int length);

        /// <summary>
        /// Requests a move to the server.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate bool dRequestMove(int dir, bool run);

        /// <summary>
        /// Sets the window title
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void dSetWindowTitle(IntPtr textPtr);

        /// <summary>
        /// Set by Run and handed to Client.Instance.Start when the client calls LoadPlugin.
        /// </summary>
        private Persistence.Server m_Server;

        /// <summary>
        /// Each holds a FuncPointer of the matching client delegate type, stored as object. Every
        /// caller below therefore fetches its Delegate property by reflection and calls it with
        /// DynamicInvoke. All of them stay null until InitializeNative runs.
        /// </summary>
        private object? _castSpell;
        private object? _getCliloc;
        private object? _packetLength;
        private object? _getPlayerPosition;
        private object? _requestMove;
        private object? _sendToClient;
        private object? _sendToServer;
        private object? _setWindowTitle;
        private object? _reflectionCmd;

        /// <summary>
        /// Client library path after Run has swapped its extension for the current OS.
        /// </summary>
        private string libName = null;

        /// <summary>
        /// Used on Windows to add the client's folder to the DLL search path, so that libraries it
        /// depends on are found beside it.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool SetDllDirectory(string lpPathName);

        /// <summary>
        /// Each stores the unmanaged pointer made from a delegate bound to one of this instance's
        /// callbacks. Run copies these pointers into the bindings table given to the client.
        /// </summary>
        private readonly FuncPointer<dOnPluginLoad> _loadPluginDel;
        private readonly FuncPointer<dOnPluginBindCuoFunctions> _initCuoFunctionsDel;
        private readonly FuncPointer<dOnPluginTick> _tickPluginDel;
        private readonly FuncPointer<dOnPluginClose> _closingPluginDel;
        private readonly FuncPointer<dOnPluginConnection> _connectedDel;
        private readonly FuncPointer<dOnPluginConnection> _disconnectedDel;
        private readonly FuncPointer<dOnPluginPacketInOut> _packetInPluginDel;
        private readonly FuncPointer<dOnPluginPacketInOut> _packetOutPluginDel;
        private readonly FuncPointer<dOnHotkey> _hotkeyPluginDel;
        private readonly FuncPointer<dOnMouse> _mousePluginDel;
        private readonly FuncPointer<dOnUpdatePlayerPosition> _updatePlayerPosDel;
        private readonly FuncPointer<dOnPluginFocusWindow> _focusGainedDel;
        private readonly FuncPointer<dOnPluginFocusWindow> _focusLostDel;
        private readonly FuncPointer<dOnPluginSdlEvent> _sdlEventDel;
        private readonly FuncPointer<dOnPluginCommandList> _cmdListDel;

        /// <summary>
        /// Builds one pointer per callback before Run needs them. Disconnected reuses the
        /// connection signature and FocusLost reuses the focus signature, because each pair takes
        /// the same parameters.
        /// </summary>
        public UIHookNative()
        {
            _initCuoFunctionsDel = new(InitializeNative);
            _loadPluginDel = new(LoadPlugin);
            _tickPluginDel = new(Tick);
            _closingPluginDel = new(Closing);
            _connectedDel = new(Connected);
            _disconnectedDel = new(Disconnected);
            _packetInPluginDel = new(PacketIn);
            _packetOutPluginDel = new(PacketOut);
            _hotkeyPluginDel = new(Hotkey);
            _mousePluginDel= new(Mouse);
            _updatePlayerPosDel = new(UpdatePlayerPos);
            _focusGainedDel = new(FocusGained);
            _focusLostDel = new(FocusLost);
            _sdlEventDel = new(SdlEvent);
            _cmdListDel = new(CmdList);
        }

        /// <summary>
        /// Takes the client path from server.CUOClient and replaces its extension with .dylib, .so
        /// or .dll for the running OS, throwing NotSupportedException on any other OS. For example,
        /// on Linux "a/b/client.bin" becomes "a/b/client.so". macOS is tested first, so it always
        /// gets .dylib.
        /// </summary>
        public unsafe void Run(Persistence.Server server, string[] args)
        {
            m_Server = server;
            libName = server.CUOClient;

            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                libName = Path.ChangeExtension(libName, ".dylib");
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                libName = Path.ChangeExtension(libName, ".so");
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                libName = Path.ChangeExtension(libName, ".dll");
            }
            else
            {
                Utility.Log.Error("OS not supported");
                throw new NotSupportedException("OS not suported");
            }

            Utility.Log.Debug("ClassicUO lib loaded: {0}", libName);
            // On Windows the library's folder becomes the DLL search directory, and Run returns
            // early if that fails. Any other platform, macOS included, appends the folder to
            // LD_LIBRARY_PATH instead.
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                // SetDllDirectory replaces any folder set by an earlier call rather than adding to
                // it.
                var success = SetDllDirectory(Path.GetDirectoryName(libName));
                if (!success)
                {
                    Utility.Log.Debug("Failed to set DLL directory.");
                    return;
                }
            }
            else
            {
                // Unix set new LD_LIBRARY_PATH
                string? oldPath = Environment.GetEnvironmentVariable("LD_LIBRARY_PATH");
                string dir = Path.GetDirectoryName(libName)!;
                // With LD_LIBRARY_PATH set to /usr/lib and the client in /opt/cuo, the result is
                // /usr/lib:/opt/cuo; when the variable is unset or empty, the result is just
                // /opt/cuo.
                string newPath = string.IsNullOrEmpty(oldPath) ? dir : $"{oldPath}:{dir}";
                Environment.SetEnvironmentVariable("LD_LIBRARY_PATH", newPath);
            }

            var nativeArgs = new IntPtr[args.Length];
            for (int i = 0; i < args.Length; i++)
            {
                nativeArgs[i] = Marshal.StringToHGlobalAnsi(args[i]);
            }

            {
                // Allocate memory for the structure
                IntPtr hostSetupPtr = Marshal.AllocHGlobal(sizeof(HostBindings));

                // Zero-initialize the memory
                for (int i = 0; i < sizeof(HostBindings); i++)
                {
                    ((byte*)hostSetupPtr)[i] = 0;
                }

                // Access the struct fields
                ref HostBindings t = ref Unsafe.AsRef<HostBindings>(hostSetupPtr.ToPointer());
                // Fills the zeroed table with this instance's callback pointers, so any
                // HostBindings field not set here stays zero.
                t.InitializeFn = _initCuoFunctionsDel.Pointer;
                t.LoadPluginFn = _loadPluginDel.Pointer;
                t.TickFn = _tickPluginDel.Pointer;
                t.ClosingFn = _closingPluginDel.Pointer;
                t.PacketInFn = _packetInPluginDel.Pointer;
                t.PacketOutFn = _packetOutPluginDel.Pointer;
                t.HotkeyFn = _hotkeyPluginDel.Pointer;
                t.MouseFn = _mousePluginDel.Pointer;
                t.UpdatePlayerPosFn = _updatePlayerPosDel.Pointer;
                t.FocusGainedFn = _focusGainedDel.Pointer;
                t.FocusLostFn = _focusLostDel.Pointer;
                t.SdlEventFn = _sdlEventDel.Pointer;
                t.ConnectedFn = _connectedDel.Pointer;
                t.DisconnectedFn = _disconnectedDel.Pointer;
                t.CmdListFn = _cmdListDel.Pointer;

                // LoadAndInitialize copies this table again and passes the copy to the library's
                // Initialize; InitializeFn in it is the pointer for InitializeNative. Failures are
                // only written to the console, and disposing the loader when the block ends
                // releases the library handle it opened.
                using (var loader = new DllLoader())
                {
                    try
                    {
                        // A client with no native library of that name is loaded as a .NET
                        // assembly from the path as given.
                        bool success = File.Exists(libName) ? loader.LoadAndInitialize(this, libName, args, ref t)
                            : new UIHooks2.DllLoader().LoadAndInitialize(this, server.CUOClient, args, ref t);
                        if (!success)
                        {
                            Console.WriteLine("Failed to initialize the library");
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"Error loading library: {ex.Message}");
                    }
                }

                Marshal.FreeHGlobal(hostSetupPtr);
            }

            foreach (var argPtr in nativeArgs)
                Marshal.FreeHGlobal(argPtr);

            // The delegates behind the callback pointers live as long as this instance, and the
            // client calls them until its Initialize returns.
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Reads the client's table in place and wraps each entry in a FuncPointer of the matching
        /// delegate type. A zero entry yields a FuncPointer whose Delegate is null, which the
        /// public methods treat as an unavailable client function.
        /// </summary>
        private unsafe void InitializeNative(nint exportedFuncs)
        {
            Utility.Log.Debug("CallClassInitializers");

            ref ClientBindings t = ref Unsafe.AsRef<ClientBindings>(exportedFuncs.ToPointer());

            _castSpell = new FuncPointer<dCastSpell>(t.CastSpellFn);
            _getCliloc = new FuncPointer<dGetCliloc>(t.GetClilocFn);
            _packetLength = new FuncPointer<dGetPacketLength>(t.PacketLengthFn);
            _getPlayerPosition = new FuncPointer<dGetPlayerPosition>(t.GetPlayerPositionFn);
            _requestMove = new FuncPointer<dRequestMove>(t.RequestMoveFn);
            _sendToClient = new FuncPointer<dPacketRecvSend>(t.PluginRecvFn);
            _sendToServer = new FuncPointer<dPacketRecvSend>(t.PluginSendFn);
            _setWindowTitle = new FuncPointer<dSetWindowTitle>(t.SetWindowTitleFn);
            _reflectionCmd = new FuncPointer<dOnPluginReflectionCommand>(t.ReflectionCmdFn);
        }
        /// <summary>
        /// The managed client's InitializeFn: it hands over the same table as the native client.
        /// </summary>
        private void InitializeManaged(nint exportedFuncs)
        {
            InitializeNative(exportedFuncs);
        }

        /// <summary>
        /// Starts Client.Instance with the server stored by Run and the client version reported in
        /// this call.
        /// </summary>
        private void LoadPlugin(IntPtr pluginPathPtr, uint clientVersion, IntPtr assetsPathPtr, IntPtr sdlWindow)
        {
            Utility.Log.Debug("LoadPlugin");
            Client.Instance.Start(m_Server, clientVersion);
        }

        /// <summary>
        /// Called from the client's game loop, so the client's update waits until OnTick returns.
        /// </summary>
        private void Tick()
        {
            Client.Instance.OnTick();
        }
        private void Closing()
        {
            Utility.Log.Debug("Closing");
        }

        private void Connected()
        {
            Utility.Log.Debug("Connected");
            Client.Instance.OnConnected();
        }

        private void Disconnected()
        {
            Utility.Log.Debug("In Disconnect");
            Client.Instance.OnDisconnected();
        }

        /// <summary>
        /// The result goes back to the client; per dOnHotkey, true lets the client process the key
        /// as well.
        /// </summary>
        private bool Hotkey(int key, int mod, bool pressed)
        {
            Utility.Log.Debug("Hotkey");
            return Client.Instance.OnHotKeyHandler(key, mod, pressed);
        }

        private void Mouse(int button, int wheel)
        {
            Utility.Log.Debug("Mouse");
            Client.Instance.OnMouseHandler(button, wheel);
        }

        /// <summary>
        /// Returns the handler's answer to the client unchanged.
        /// </summary>
        private bool UpdatePlayerPos(int x, int y, int z)
        {
            Utility.Log.Debug("UpdatePlayerPos");
            return Client.Instance.OnPlayerPositionChanged(x, y, z);
        }

        internal void FocusGained()
        {
            Utility.Log.Debug("FocusGained");
            Client.Instance.OnFocusGained();
        }

        internal void FocusLost()
        {
            Utility.Log.Debug("FocusLost");
            Client.Instance.OnFocusLost();
        }

        internal int SdlEvent(IntPtr ev)
        {
            return 0;
        }

        /// <summary>
        /// Copies the client's packet into a buffer rented from the shared pool, lets
        /// Client.Instance.OnPacketRecv inspect or change it, then copies the packet back into the
        /// client's buffer and returns the handler's result. The rented array may be longer than
        /// length, so handlers must go by the length argument and not by the array size.
        /// </summary>
        private unsafe bool PacketIn(IntPtr data, ref int length)
        {
            bool result = true;

            // Rent memory from pool
            byte[] packetData = ArrayPool<byte>.Shared.Rent(length);
            try
            {
                // Copy packet data to tracked buffer
                fixed (byte* trackingPtr = packetData)
                {
                    // The third argument is the destination size; Rent guarantees the array holds
                    // at least length bytes.
                    Buffer.MemoryCopy(
                        data.ToPointer(),
                        trackingPtr,
                        length,
                        length);
                }

                // The array and length pass by ref, so the handler may shorten the packet or
                // substitute another array, and whatever it leaves is what gets copied back and
                // returned to the pool.
                result = Client.Instance.OnPacketRecv(ref packetData, ref length);

                // Copy modified packet back to original data buffer
                fixed (byte* trackingPtr = packetData)
                {
                    // Uses the length the handler left, so a shortened packet copies only its new
                    // bytes and the client sees the new size through the ref parameter.
                    Buffer.MemoryCopy(
                        trackingPtr,
                        data.ToPointer(),
                        length,
                        length);
                }
            }
            finally
            {
                // Return memory to pool
                ArrayPool<byte>.Shared.Return(packetData);
            }

            return result;
        }

        /// <summary>
        /// Follows the same copy-in, handle and copy-back sequence as PacketIn, for outgoing
        /// packets, using OnPacketSend.
        /// </summary>
        private unsafe bool PacketOut(IntPtr data, ref int length)
        {
            bool result = true;

            // Rent memory from pool
            byte[] packetData = ArrayPool<byte>.Shared.Rent(length);
            try
            {
                // Copy packet data to tracked buffer
                fixed (byte* trackingPtr = packetData)
                {
                    Buffer.MemoryCopy(
                        data.ToPointer(),
                        trackingPtr,
                        length,
                        length);
                }

                result = Client.Instance.OnPacketSend(ref packetData, ref length);

                // Copy modified packet back to original data buffer
                fixed (byte* trackingPtr = packetData)
                {
                    Buffer.MemoryCopy(
                        trackingPtr,
                        data.ToPointer(),
                        length,
                        length);
                }
            }
            finally
            {
                // Return memory to pool
                ArrayPool<byte>.Shared.Return(packetData);
            }



            return result;
        }
        private void CmdList(out IntPtr data, out int len)
        {
            data = IntPtr.Zero;
            len = 0;
        }
        /// <summary>
        /// Does nothing until InitializeNative has stored a CastSpellFn. Otherwise it reads the
        /// stored FuncPointer's Delegate property by reflection and invokes it with the spell
        /// index.
        /// </summary>
        public void CastSpell(Guid id, int index)
        {
            Utility.Log.Debug("CastSpell");
            if (_castSpell != null)
            {
                // Get the Delegate property via reflection
                var delegateProperty = _castSpell.GetType().GetProperty("Delegate");
                if (delegateProperty != null)
                {
                    var castSpellDelegate = delegateProperty.GetValue(_castSpell) as Delegate;
                    castSpellDelegate?.DynamicInvoke(index);
                }
            }
        }

        /// <summary>
        /// Passes args as a zero-terminated UTF-8 string, along with capitalize, to the client's
        /// cliloc function, then reads the returned pointer as an ANSI string. An absent
        /// client function gives an empty string. A null args passes a zero pointer, and a zero
        /// result makes PtrToStringAnsi return null, so the result can be null.
        /// </summary>
        public string GetCliloc(Guid id, int cliloc, string args = "", bool capitalize = false)
        {
            Utility.Log.Debug("GetCliloc");
            string ret = string.Empty;

            var getClilocDelegate = _getCliloc?.GetType().GetProperty("Delegate")?.GetValue(_getCliloc) as Delegate;
            if (getClilocDelegate != null)
            {
                unsafe
                {
                    fixed (byte* textPtr = args != null ? Encoding.UTF8.GetBytes(args + "\0") : null)
                    {
                        var resultObj = getClilocDelegate.DynamicInvoke(cliloc, (IntPtr)textPtr, capitalize);
                        IntPtr result = resultObj != null ? (IntPtr)resultObj : IntPtr.Zero;
                        ret = Marshal.PtrToStringAnsi(result);
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Returns -1 when the client function is absent; otherwise returns the client's answer for
        /// that packet id, unboxed from DynamicInvoke's result as a short.
        /// </summary>
        public short GetPacketLen(Guid id, byte packetId)
        {
            Utility.Log.Debug("GetPacketLen");

            var getPacketLenDelegate = _packetLength?.GetType().GetProperty("Delegate")?.GetValue(_packetLength) as Delegate;
            if (getPacketLenDelegate != null)
            {
                return (short)(getPacketLenDelegate.DynamicInvoke(packetId) ?? -1);
            }

            return -1;
        }

        /// <summary>
        /// The out values travel through an object array: DynamicInvoke writes the client's x, y
        /// and z back into parameters, which are then unboxed. When the client function is absent,
        /// the coordinates stay 0 and true is returned; per dGetPlayerPosition, the client returns
        /// false when not in game.
        /// </summary>
        public bool GetPlayerPosition(Guid id, out int x, out int y, out int z)
        {
            Utility.Log.Debug("GetPlayerPosition");
            x = y = z = 0;

            var getPlayerPositionDelegate = _getPlayerPosition?.GetType().GetProperty("Delegate")?.GetValue(_getPlayerPosition) as Delegate;
            if (getPlayerPositionDelegate != null)
            {
                object[] parameters = new object[] { 0, 0, 0 };
                bool result = (bool)(getPlayerPositionDelegate.DynamicInvoke(parameters) ?? true);
                x = (int)parameters[0];
                y = (int)parameters[1];
                z = (int)parameters[2];
                return result;
            }

            return true;
        }

        /// <summary>
        /// Passes dir and run to the client's move request and returns its answer, or true when the
        /// client function is absent.
        /// </summary>
        public bool RequestMove(Guid id, int dir, bool run)
        {
            Utility.Log.Debug("RequestMove");

            var requestMoveDelegate = _requestMove?.GetType().GetProperty("Delegate")?.GetValue(_requestMove) as Delegate;
            if (requestMoveDelegate != null)
            {
                return (bool)(requestMoveDelegate.DynamicInvoke(dir, run) ?? true);
            }

            return true;
        }

        /// <summary>
        /// Pins the managed array for the whole call so the client gets a stable address, which is
        /// valid only inside the fixed block. An empty or null array passes a zero pointer.
        /// </summary>
        public unsafe bool SendToClient(Guid id, ref byte[] data, ref int length)
        {
            Utility.Log.Debug("SendToClient1");
            // Convert byte array to IntPtr
            fixed (byte* pinnedBuffer = data)
            {
                return SendToClient(id, (IntPtr)pinnedBuffer, ref length);
            }
        }

        /// <summary>
        /// length goes through parameters[1], so a length changed by the client is copied back to
        /// the caller. Returns true without sending when the client function is absent.
        /// </summary>
        public bool SendToClient(Guid id, IntPtr data, ref int length)
        {
            Utility.Log.Debug("SendToClient2");

            var sendToClientDelegate = _sendToClient?.GetType().GetProperty("Delegate")?.GetValue(_sendToClient) as Delegate;
            if (sendToClientDelegate != null)
            {
                object[] parameters = new object[] { data, length };
                bool result = (bool)(sendToClientDelegate.DynamicInvoke(parameters) ?? true);
                length = (int)parameters[1];
                return result;
            }

            return true;
        }

        /// <summary>
        /// Pins the array for the whole call, as the SendToClient overload does, and forwards it to
        /// the pointer overload below.
        /// </summary>
        public unsafe bool SendToServer(Guid id, ref byte[] data, ref int length)
        {
            Utility.Log.Debug("SendToServer1");
            // Convert byte array to IntPtr
            fixed (byte* pinnedBuffer = data)
            {
                return SendToServer(id, (IntPtr)pinnedBuffer, ref length);
            }
        }

        /// <summary>
        /// Same pattern as SendToClient, but uses the client's send function for packets bound for
        /// the server.
        /// </summary>
        public bool SendToServer(Guid id, IntPtr data, ref int length)
        {
            Utility.Log.Debug("SendToServer2");

            var sendToServerDelegate = _sendToServer?.GetType().GetProperty("Delegate")?.GetValue(_sendToServer) as Delegate;
            if (sendToServerDelegate != null)
            {
                object[] parameters = new object[] { data, length };
                bool result = (bool)(sendToServerDelegate.DynamicInvoke(parameters) ?? true);
                length = (int)parameters[1];
                return result;
            }

            return true;
        }

        /// <summary>
        /// Encodes the title as UTF-8 into a stack buffer one byte longer than the encoding and
        /// ending in zero, then passes its address to the client. An empty or null title, or an
        /// absent client function, leaves the title unchanged. For example, "Héllo" needs 6 bytes,
        /// so 7 are allocated.
        /// </summary>
        public unsafe void SetWindowTitle(Guid id, string title)
        {
            Utility.Log.Debug("SetWindowTitle");
            if (string.IsNullOrEmpty(title) || _setWindowTitle == null)
                return;

            var setWindowTitleDelegate = _setWindowTitle.GetType().GetProperty("Delegate")?.GetValue(_setWindowTitle) as Delegate;
            if (setWindowTitleDelegate != null)
            {
                // Allocate memory for the UTF-8 string
                int requiredSize = Encoding.UTF8.GetByteCount(title);
                byte* textPtr = stackalloc byte[requiredSize + 1];
                textPtr[requiredSize] = 0; // Null terminator

                // Copy the string to the allocated memory
                fixed (char* ptr = title)
                {
                    Encoding.UTF8.GetBytes(ptr, title.Length, textPtr, requiredSize);

                    // Invoke the delegate
                    setWindowTitleDelegate.DynamicInvoke((IntPtr)textPtr);
                }
            }
        }

        /// <summary>
        /// Collectible load context that resolves a requested assembly to its name plus ".dll" in
        /// the folder of the path given at construction. For example, "/opt/cuo/client.dll" and a
        /// request for Foo give "/opt/cuo/Foo.dll". Returning null for anything not found there
        /// leaves resolution to the default context.
        /// </summary>
        public class CustomLoadContext : AssemblyLoadContext
        {
            string _libPath;

            public CustomLoadContext(string libPath)
                : base(isCollectible: true)
            {
                _libPath = Path.GetDirectoryName(libPath)!;
            }

            protected override Assembly Load(AssemblyName assemblyName)
            {
                var customPath = Path.Combine(_libPath, assemblyName.Name + ".dll");
                if (File.Exists(customPath))
                {
                    return LoadFromAssemblyPath(customPath);
                }
                return null!;
            }
        }

        /// <summary>
        /// Pairs an unmanaged function pointer with a delegate of type T created over it, or with
        /// the delegate it was made from, which it keeps from collection. A zero pointer gives a
        /// null Delegate, which is how the callers above detect a missing client function.
        /// </summary>
        private sealed class FuncPointer<T> where T : Delegate
        {
            [MarshalAs(UnmanagedType.FunctionPtr)]
            private readonly T _delegate;
            private readonly nint _ptr;

            public FuncPointer(nint ptr)
            {
                _delegate = ptr != IntPtr.Zero ? Marshal.GetDelegateForFunctionPointer<T>(ptr) : default!;
                _ptr = ptr;
            }

            public FuncPointer(T del)
            {
                _delegate = del;
                _ptr = Marshal.GetFunctionPointerForDelegate(del);
            }

            public T Delegate => _delegate;
            public nint Pointer => _ptr;

            // Create FuncPointer<T> at runtime with the right type
            public static object CreateWithType(Type delegateType, IntPtr ptr)
            {
                // Closes the generic type over a delegate type known only at runtime and calls its
                // pointer constructor through Activator.
                var funcPointerType = typeof(FuncPointer<>).MakeGenericType(delegateType);
                return Activator.CreateInstance(funcPointerType, ptr);
            }
        }
    }
}
