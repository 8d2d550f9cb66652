/*
 * Loads a plugin assembly from disk, looks for a static Initialize method marked
 * UnmanagedCallersOnly with an (IntPtr*, int, HostBindings*) signature, and calls it through a
 * function pointer. Before the call it marshals each startup argument to an ANSI string and builds
 * the plugin assembly's own HostBindings instance. Each field of that instance is set to a
 * function pointer for a delegate bound to a method on UIHookNative. All unmanaged blocks
 * are allocated just before the Initialize call and freed right after it. The Windows or libdl
 * path can also hold one native library handle, which Dispose and the finalizer release.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using uo_copilot.UIHooks;

namespace uo_copilot.UIHooks2
{
    /// <summary>
    /// Holds at most one native library handle at a time, in _libraryHandle. The platform is
    /// decided once in the constructor.
    /// </summary>
    public class DllLoader : IDisposable
    {
        #region P/Invoke for Windows API
        /// <summary>
        /// GetProcAddress is declared with an ANSI charset, while LoadLibraryW takes the Unicode
        /// path.
        /// </summary>
        private static class Windows
        {
            [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode)]
            public static extern IntPtr LoadLibraryW(string lpFileName);

            [DllImport("kernel32", SetLastError = true)]
            public static extern bool FreeLibrary(IntPtr hModule);

            [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Ansi)]
            public static extern IntPtr GetProcAddress(IntPtr hModule, string procName);
        }
        #endregion

        #region P/Invoke for Linux (libdl) API
        /// <summary>
        /// These are bound to libdl.so.2, so the Linux path needs that library present at run time.
        /// The first call to any of them fails with DllNotFoundException if it is absent.
        /// </summary>
        private static class Linux
        {
            [DllImport("libdl.so.2", SetLastError = true, CharSet = CharSet.Ansi)]
            public static extern IntPtr dlopen(string filename, int flags);

            [DllImport("libdl.so.2", SetLastError = true, CharSet = CharSet.Ansi)]
            public static extern IntPtr dlsym(IntPtr handle, string symbol);

            [DllImport("libdl.so.2", SetLastError = true)]
            public static extern int dlclose(IntPtr handle);

            [DllImport("libdl.so.2", SetLastError = true)]
            public static extern IntPtr dlerror();
        }
        #endregion

        // Constants for dlopen flags (Linux)
        private const int RTLD_NOW = 2; // Resolve all symbols immediately

        // We hold a handle to the loaded native library (if we loaded it natively)
        private IntPtr _libraryHandle;

        // Flag to check platform type
        private readonly bool _isWindows;

        // Disposable pattern support
        private bool _disposed;

        // Delegates behind the function pointers in the client's HostBindings; the client calls
        // them until its Initialize returns, so they must not be collected before then.
        private readonly List<Delegate> _boundDelegates = new();

        // Delegate used to call Initialize in a native library (if we do our own P/Invoke).
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private unsafe delegate void InitializeDelegate(IntPtr* argv, int argc, HostBindings* hostSetup);


        /// <summary>
        /// The result is cached in a readonly field so every later branch, including Dispose, uses
        /// the same API family for load, lookup and free.
        /// </summary>
        public DllLoader()
        {
            _isWindows = RuntimeInformation.IsOSPlatform(OSPlatform.Windows);
        }

        /// <summary>
        /// Entry point. The result is whatever LoadAsManaged returns: true once a matching
        /// Initialize has been found and invoked, false if no type in the assembly has one.
        /// </summary>
        internal unsafe bool LoadAndInitialize(UIHookNative dispatcher, string dllPath, string[] args, ref HostBindings hostSetup)
        {
            // An empty string also raises ArgumentNullException here. These checks sit outside the
            // try, so they reach the caller unwrapped.
            if (string.IsNullOrEmpty(dllPath))
                throw new ArgumentNullException(nameof(dllPath));

            if (!File.Exists(dllPath))
                throw new FileNotFoundException($"Library not found: {dllPath}");

            try
            {
                // The ref may point into movable memory, so it is pinned to keep the pointer
                // stable for the whole call.
                fixed(HostBindings* binding = &hostSetup)
                    return LoadAsManaged(dispatcher, dllPath, args, binding);
               
            }
            catch (Exception ex)
            {
                // Every failure inside LoadAsManaged is rethrown here with the cause kept as
                // InnerException. This includes ReflectionTypeLoadException from GetTypes and
                // TypeLoadException from BuildHostBinding.
                throw new Exception($"Failed to load library: {dllPath}", ex);
            }
        }

        private unsafe static void BindCuoFunctions(IntPtr exportedFuncs)
        {
        }

        /// <summary>
        /// Tries to load the library as a *native* DLL and grab its "Initialize" function.
        /// Returns true if successful; false if we should fallback to managed approach.
        /// </summary>
        private bool TryLoadAsNative(string libraryPath)
        {
            // On success the handle stays in _libraryHandle until Dispose. On each failure path it
            // is reset to zero, so Dispose never frees a handle that was already released.
            if (_isWindows)
            {
                // Windows approach (LoadLibraryW)
              _libraryHandle = Windows.LoadLibraryW(libraryPath);
                if (_libraryHandle == IntPtr.Zero)
                {
                    // Not a valid native library (or some other error).
                    return false;
                }
              

               
                // Check for an "Initialize" export
                var initFuncPtr = Windows.GetProcAddress(_libraryHandle, "Initialize");
                // Releasing the library here means a file without the export leaves no module
                // mapped.
                if (initFuncPtr == IntPtr.Zero)
                {
                    // No Initialize export => treat it as "managed" or incompatible
                    Windows.FreeLibrary(_libraryHandle);
                    _libraryHandle = IntPtr.Zero;
                    return false;
                }

                // If we get here, it looks like a compatible native DLL with an Initialize function
                return true;
            }
            else
            {
                // Linux approach (dlerror + dlopen + dlsym)
                Linux.dlerror(); // clear any existing error

                // RTLD_NOW resolves every symbol at load time, so an unresolved dependency makes
                // dlopen fail here instead of at a later call.
                _libraryHandle = Linux.dlopen(libraryPath, RTLD_NOW);
                if (_libraryHandle == IntPtr.Zero)
                {
                    return false;
                }

                // Clear error
                Linux.dlerror();
                // dlerror was cleared just before, so a later dlerror reports only this lookup.
                var initFuncPtr = Linux.dlsym(_libraryHandle, "Initialize");
                if (initFuncPtr == IntPtr.Zero)
                {
                    // No Initialize export
                    Linux.dlclose(_libraryHandle);
                    _libraryHandle = IntPtr.Zero;
                    return false;
                }

                return true;
            }
        }

        /// <summary>
        /// Calls the native "Initialize(...)" using P/Invoke (the standard CUO approach).
        /// </summary>
        private unsafe bool InitializeNative(UIHookNative dispatcher, string dllPath, string[] args, HostBindings* hostSetup)
        {
            // We already know _libraryHandle is non-null. Let's find the initialize function pointer.
            IntPtr initFuncPtr;

            // Precondition: _libraryHandle was set by TryLoadAsNative. With a zero handle, both
            // lookups return zero and the method returns false.
            if (_isWindows)
            {
                initFuncPtr = Windows.GetProcAddress(_libraryHandle, "Initialize");
                if (initFuncPtr == IntPtr.Zero)
                {
                    return false;
                }
            }
            else
            {
                Linux.dlerror(); // clear any existing error
                initFuncPtr = Linux.dlsym(_libraryHandle, "Initialize");
                if (initFuncPtr == IntPtr.Zero)
                {
                    return false;
                }
            }

            // We have a valid "Initialize" function pointer
            var managedDelegate = Marshal.GetDelegateForFunctionPointer<InitializeDelegate>(initFuncPtr);
            // Convert args to ANSI pointers
            IntPtr[] ansiArgs = new IntPtr[args.Length];
            // Each string is copied into its own HGlobal block. For example, args {"-a", "x"}
            // gives two pointers and argc 2. The blocks are freed after the call.
            for (int i = 0; i < args.Length; i++)
            {
                ansiArgs[i] = Marshal.StringToHGlobalAnsi(args[i]);
            }

            // Pins the pointer array so argv stays valid while the native code reads it.
            fixed (IntPtr* argv = ansiArgs)
            {

                var size = Marshal.SizeOf<HostBindings>();

                // The bindings are copied into a block of Marshal.SizeOf bytes outside the GC
                // heap. The block is freed right after Initialize returns, so the pointer is only
                // valid during that call.
                var ptr = Marshal.AllocHGlobal(size);

                ref HostBindings setup = ref Unsafe.AsRef<HostBindings>(ptr.ToPointer());
                // Copies the whole struct, so every field in the block ends up matching hostSetup.
                setup = *hostSetup;

                try
                {
                    // Invoke the native 'Initialize' method
                    managedDelegate(argv, args.Length, (HostBindings*)ptr);
                }
                finally
                {
                    // free setup
                    Marshal.FreeHGlobal(ptr);
                }
            }

            // free ansi args
            foreach (var argPtr in ansiArgs)
            {
                // A null argument string marshals to a zero pointer, which is skipped here.
                if (argPtr != IntPtr.Zero)
                    Marshal.FreeHGlobal(argPtr);
            }

            return true;
        }


        /// <summary>
        /// Types are scanned in GetTypes order, and the first one whose Initialize passes all
        /// checks is used. The method returns false only when no type qualifies.
        /// </summary>
        private unsafe bool LoadAsManaged(UIHookNative dispatcher, string dllPath, string[] args, HostBindings* hostSetup)
        {
            // Load the .NET assembly from disk
            var assembly = Assembly.LoadFrom(dllPath);

            // Look through its exported/public types for one that has
            // a static method named Initialize annotated with [UnmanagedCallersOnly].
            foreach (var type in assembly.GetTypes())
            {
                // GetMethod by name alone throws AmbiguousMatchException if a type has several
                // static Initialize overloads. That exception surfaces wrapped by
                // LoadAndInitialize.
                var initMethod = type.GetMethod(
                    "Initialize",
                    BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic
                );

                // Check if we found Initialize
                if (initMethod != null)
                {
                    var unmanaged = initMethod.GetCustomAttribute<UnmanagedCallersOnlyAttribute>();
                    // The third parameter is matched only by the element type's simple name, so
                    // any type called HostBindings in any namespace is accepted.
                    if (unmanaged != null)
                    {
                        // We have a candidate 'Initialize' method with [UnmanagedCallersOnly].
                        var methodParams = initMethod.GetParameters();
                        // The typical signature is:
                        //   public static unsafe void Initialize(IntPtr* argv, int argc, HostBindings* setup)
                        if (methodParams.Length == 3 &&
                            methodParams[0].ParameterType == typeof(IntPtr*) &&
                            methodParams[1].ParameterType == typeof(int) &&
                            methodParams[2].ParameterType.IsPointer &&
                            methodParams[2].ParameterType.GetElementType().Name == "HostBindings")
                        {
                            // Convert arguments just like a native library would
                            IntPtr[] ansiArgs = new IntPtr[args.Length];
                            for (int i = 0; i < args.Length; i++)
                                ansiArgs[i] = Marshal.StringToHGlobalAnsi(args[i]);

                            try
                            {
                                fixed (IntPtr* argv = ansiArgs)
                                {
                                    // The binding object is an instance of the plugin assembly's
                                    // own HostBindings type, built by reflection. Its function
                                    // pointer fields are filled from the dispatcher.
                                    var hostBindingInstance = BuildHostBinding(dispatcher, dllPath);
                                    var size = Marshal.SizeOf(hostBindingInstance);



                                    var ptr = Marshal.AllocHGlobal(size);


                                    // StructureToPtr writes into a block that was just allocated,
                                    // so fDeleteOld is false and nothing is freed first.
                                    try
                                    {

                                        // StructureToPtr expects an 'object' of the marshaled struct.
                                        // If your delegate fields are unmanagedfunctionpointer, .NET
                                        // auto-marshals them into `IntPtr` by default.
                                        Marshal.StructureToPtr(hostBindingInstance, ptr, false);

                                        // Get the function pointer
                                        IntPtr fnPtr = initMethod.MethodHandle.GetFunctionPointer();

                                        // Create a delegate for that function pointer so we can call it from managed code
                                        var managedDelegate = Marshal.GetDelegateForFunctionPointer<InitializeDelegate>(fnPtr);
                                        // Call Initialize with the same signature the native code expects
                                        // i.e. (IntPtr* argv, int argc, HostBindings* hostSetup)
                                        managedDelegate(argv, args.Length, (HostBindings*)ptr);
                                        GC.KeepAlive(_boundDelegates);
                                    }
                                    finally
                                    {
                                        // free setup
                                        Marshal.FreeHGlobal(ptr);
                                    }
                                }
                                // Reached once Initialize has returned; an exception from the call
                                // passes on to LoadAndInitialize.
                                return true;
                            }
                            finally
                            {
                                // free ansi args
                                foreach (var ptr in ansiArgs)
                                {
                                    // This finally runs on the return above as well, so the
                                    // argument strings are freed once Initialize has returned.
                                    if (ptr != IntPtr.Zero)
                                        Marshal.FreeHGlobal(ptr);
                                }
                            }
                        }
                    }
                }
            }
            // No type had a matching Initialize, so nothing was allocated or called.
            return false;
        }



        /// <summary>
        /// Looks up the type by its full name and throws TypeLoadException if it is absent. It then
        /// fills each public field with a dispatcher callback, and fields that get no callback keep
        /// their default value.
        /// </summary>
        private object BuildHostBinding(UIHookNative dispatcher, string libName)
        {
            var asm = Assembly.LoadFrom(libName);


            var hostBindingType = asm.GetType("ClassicUO.HostBindings");
            if (hostBindingType == null)
                throw new TypeLoadException($"Could not find HostBindings type");

         
            var hostBindingInstance = Activator.CreateInstance(hostBindingType);


            // mimicing fields
            var fields = hostBindingType.GetFields();
            // Example: "PacketInFn" becomes "PacketIn" and maps to "OnPluginPacketInOut". Replace
            // removes every "Fn", not just a suffix. Several fields share one target, such as
            // Connected and Disconnected both mapping to "OnPluginConnection", and unlisted names
            // keep the stripped name.
            foreach (var field in fields)
            {
                // e.g. "InitializeFn" -> "Initialize"
                // "LoadPluginFn"      -> "LoadPlugin" 
                // etc.
                var fieldNameNoFn = field.Name.Replace("Fn", "");


                // Optionally rename certain delegates to match UOC’s naming:
                var finalInvokeMethodName = fieldNameNoFn switch
                {
                    "LoadPlugin" => "OnPluginLoad",
                    "Initialize" => "OnPluginBindCuoFunctions",
                    "Tick" => "OnPluginTick",
                    "Closing" => "OnPluginClose",
                    "Connected" => "OnPluginConnection",
                    "Disconnected" => "OnPluginConnection",
                    "SetWindowTitle" => "SetWindowTitle",
                    "PacketIn" => "OnPluginPacketInOut",
                    "PacketOut" => "OnPluginPacketInOut",
                    "PacketRecvSend" => "SendToClient",
                    "Hotkey" => "OnHotkey",
                    "Mouse" => "OnMouse",
                    "UpdatePlayerPos" => "OnUpdatePlayerPosition",
                    "CastSpell" => "CastSpell",
                    "GetCliloc" => "GetCliloc",
                    "GetPacketLength" => "GetPacketLen",
                    "GetPlayerPosition" => "GetPlayerPosition",
                    "RequestMove" => "RequestMove",
                    "FocusGained" => "OnPluginFocusWindow",
                    "FocusLost" => "OnPluginFocusWindow",
                    "SdlEvent" => "OnPluginSdlEvent",
                    "CmdList" => "OnPluginCommandList",
                    "OnPluginReflectionCommand" => "ReflectionCommand",
                    _ => fieldNameNoFn
                };

  

              

              
                // The delegate type comes from the mapped name, but the dispatcher method is
                // looked up with the stripped field name. A null type leaves the field untouched.
                var delegateType = CuoTypes.getTypeFromCUO(libName, finalInvokeMethodName);
                if (delegateType != null)
                {

                    if (fieldNameNoFn == "Initialize")
                        fieldNameNoFn = "InitializeManaged"; // we need to override the initialize function since we are running this 

                    var del = createDelegate(dispatcher, delegateType, fieldNameNoFn);
                    if (del != null)
                    {
                        // Marshal it to a pointer
                        var fnPtr = Marshal.GetFunctionPointerForDelegate(del);
                        _boundDelegates.Add(del);
                        // SetValue stores an IntPtr, so this throws ArgumentException if the
                        // field's type cannot hold one.
                        field.SetValue(hostBindingInstance, fnPtr);
                    }
                }
            }

            return hostBindingInstance;
        }



        /// <summary>
        /// Returns null, after writing a message to the console, when the method is missing or its
        /// signature does not fit the delegate type. The caller then skips that field.
        /// </summary>
        private Delegate? createDelegate(UIHookNative dispatcher, Type delegateType, string methodName)
        {
            if (delegateType == null)
                return null;

            // The '&' invocation we have in UIHookNative
            var methodInfo = dispatcher.GetType()
                        .GetMethod(methodName,
                            BindingFlags.Public |
                            BindingFlags.NonPublic |
                            BindingFlags.Instance |
                            BindingFlags.Static
                            // note: no BindingFlags.FlattenHierarchy
                            | BindingFlags.DeclaredOnly 
                            );


            // With DeclaredOnly, methods inherited by the dispatcher's runtime type are not found,
            // only those it declares itself.
            if (methodInfo != null)
            {
                try
                {
                    // For an instance method, dispatcher becomes the target. For a static method,
                    // it is bound as the first argument, so the static method must take it as its
                    // first parameter.
                    return Delegate.CreateDelegate(delegateType, dispatcher, methodInfo);
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"Failed to create delegate for {delegateType.Name} -> {methodName}: {ex.Message}");
                    Console.WriteLine($"Delegate type: {delegateType}");
                    Console.WriteLine($"Method info: {methodInfo}");
                    // fallback or skip
                }
            }
            else
            {
                Console.WriteLine("Could not find method "+methodName);
            }

            return null;
        }



        // ------------------------
        //  IDisposable Pattern
        // ------------------------
        public void Dispose()
        {
            // Dispose(true) does the same release as the finalizer path, because the only resource
            // is a raw handle.
            Dispose(true);
            // Skips the finalizer, since the handle has already been released.
            GC.SuppressFinalize(this);
        }


        /// <summary>
        /// The _disposed flag makes repeated calls do nothing. The disposing argument does not
        /// change what is released.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (_disposed)
                return;

            // Unload the native library if we loaded it
            if (_libraryHandle != IntPtr.Zero)
            {
                if (_isWindows)
                {
                    Windows.FreeLibrary(_libraryHandle);
                }
                else
                {
                    Linux.dlclose(_libraryHandle);
                }
                // Zeroing the handle keeps a second release attempt from using a freed handle.
                _libraryHandle = IntPtr.Zero;
            }

            _disposed = true;
        }

        /// <summary>
        /// Fallback for when Dispose is never called. It releases the handle on the finalizer
        /// thread.
        /// </summary>
        ~DllLoader()
        {
            Dispose(false);
        }
    }
}
