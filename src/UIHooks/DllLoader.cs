/*
 * Opens a native library from a path with LoadLibraryW on Windows or dlopen elsewhere, confirms it
 * exports Initialize, and calls that export with ANSI copies of the arguments and a copy of the
 * host bindings. LoadAndInitialize runs LoadAsNative, which leaves the handle in _libraryHandle,
 * and then InitializeNative, which resolves Initialize again through that handle. The handle stays
 * open until Dispose or the finalizer releases it, using the call that matches the platform
 * detected in the constructor.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

#nullable enable

namespace uo_copilot.UIHooks
{

    public class DllLoader : IDisposable
    {
        /// <summary>
        /// dlopen flag that resolves every undefined symbol at load time, so a missing dependency
        /// makes dlopen itself fail.
        /// </summary>
        private const int RTLD_NOW = 2;

        /// <summary>
        /// Zero means no library is open, and Dispose then skips the release step.
        /// </summary>
        private IntPtr _libraryHandle;
        private readonly bool _isWindows;
        private bool _disposed;

        public DllLoader()
        {
            _isWindows = RuntimeInformation.IsOSPlatform(OSPlatform.Windows);
        }

        /// <summary>
        /// A null or empty path throws ArgumentNullException and a missing file throws
        /// FileNotFoundException, both before the try, so neither is wrapped; any later exception
        /// is rethrown wrapped with the path. Returns false when the library cannot be opened or
        /// lacks Initialize. hostSetup is pinned so its address stays fixed while InitializeNative
        /// copies it.
        /// </summary>
        internal unsafe bool LoadAndInitialize(UIHookNative dispatcher, string dllPath, string[] args, ref HostBindings hostSetup)
        {
            if (string.IsNullOrEmpty(dllPath))
                throw new ArgumentNullException(nameof(dllPath));

            if (!File.Exists(dllPath))
                throw new FileNotFoundException($"Library not found: {dllPath}");

            try
            {
                if (LoadAsNative(dllPath))
                    fixed(HostBindings* hostSetupPtr = &hostSetup)
                    {
                    return InitializeNative(dispatcher, dllPath, args, hostSetupPtr);
                    }
            }
            catch (Exception ex)
            {
                throw new Exception($"Failed to load library: {dllPath}", ex);
            }

            return false;
        }

        /// <summary>
        /// When Initialize is missing, the library is closed and the handle reset, so a failed load
        /// never leaves a handle open.
        /// </summary>
        private bool LoadAsNative(string libraryPath)
        {
            if (_isWindows)
            {
                _libraryHandle = Windows.LoadLibraryW(libraryPath);
                if (_libraryHandle == IntPtr.Zero)
                {
                    return false;
                }

                var initPtr = Windows.GetProcAddress(_libraryHandle, "Initialize");
                if (initPtr == IntPtr.Zero)
                {
                    Windows.FreeLibrary(_libraryHandle);
                    _libraryHandle = IntPtr.Zero;
                    return false;
                }
            }
            else
            {
                // Clears any earlier error so that a later dlerror read reports only this call.
                Linux.dlerror();
                _libraryHandle = Linux.dlopen(libraryPath, RTLD_NOW);
                if (_libraryHandle == IntPtr.Zero)
                {
                    return false;
                }

                Linux.dlerror();
                var initPtr = Linux.dlsym(_libraryHandle, "Initialize");
                if (initPtr == IntPtr.Zero)
                {
                    Linux.dlclose(_libraryHandle);
                    _libraryHandle = IntPtr.Zero;
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Each argument is copied to unmanaged memory as an ANSI string, and the pointer array is
        /// pinned for good to serve as argv. The bindings are copied into a fresh AllocHGlobal block
        /// whose address the library receives. That block is freed once Initialize returns or
        /// throws, so the library can read it only during the call; an exception from it passes to
        /// the caller.
        /// </summary>
        private unsafe bool InitializeNative(UIHookNative dispatcher, string dllPath, string[] args, HostBindings* hostSetup)
        {
            IntPtr initPtr;
            if (_isWindows)
            {
                initPtr = Windows.GetProcAddress(_libraryHandle, "Initialize");
                if (initPtr == IntPtr.Zero)
                {
                    return false;
                }
            }
            else
            {
                Linux.dlerror();
                initPtr = Linux.dlsym(_libraryHandle, "Initialize");
                if (initPtr == IntPtr.Zero)
                {
                    return false;
                }
            }

            var initExported = Marshal.GetDelegateForFunctionPointer<InitializeDelegate>(initPtr);

            // Convert string array to native array
            var nativeArgs = new IntPtr[args.Length];
            for (int i = 0; i < args.Length; i++)
            {
                nativeArgs[i] = Marshal.StringToHGlobalAnsi(args[i]);
            }
            GCHandle.Alloc(nativeArgs, GCHandleType.Pinned);

            fixed (IntPtr* nativePtr = nativeArgs)
            {
                {
                    int structSize = Marshal.SizeOf<HostBindings>();
                    IntPtr hostSetupPtr = Marshal.AllocHGlobal(structSize);
                    // Views the unmanaged block as a HostBindings so the whole struct can be
                    // assigned into it.
                    ref HostBindings t = ref Unsafe.AsRef<HostBindings>(hostSetupPtr.ToPointer());

                    t = *hostSetup;

                    try
                    {
                        // Call the initialize function
                        initExported(nativePtr, args.Length, (HostBindings*)hostSetupPtr);
                    }
                    finally
                    {
                        Marshal.FreeHGlobal(hostSetupPtr);
                    }
                }
            }

            // Note: We intentionally don't free the native args array here, and its handle keeps
            // it pinned, as it might be needed by the loaded DLL later

            return true;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Releases the handle with FreeLibrary or dlclose and then zeroes it; _disposed makes
        /// repeat calls return at once. The disposing flag changes nothing here, because the only
        /// resource is an unmanaged handle, so the finalizer path does the same work.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (_disposed)
                return;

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
                _libraryHandle = IntPtr.Zero;
            }

            _disposed = true;
        }

        ~DllLoader()
        {
            Dispose(false);
        }

        private static class Linux
        {
            [DllImport("libdl.so.2", SetLastError = true)]
            public static extern IntPtr dlopen(string filename, int flags);

            [DllImport("libdl.so.2", SetLastError = true)]
            public static extern IntPtr dlsym(IntPtr handle, string symbol);

            [DllImport("libdl.so.2", SetLastError = true)]
            public static extern int dlclose(IntPtr handle);

            [DllImport("libdl.so.2", SetLastError = true)]
            public static extern IntPtr dlerror();
        }

        private static class Windows
        {
            [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode)]
            public static extern IntPtr LoadLibraryW(string lpFileName);

            [DllImport("kernel32", SetLastError = true)]
            public static extern bool FreeLibrary(IntPtr hModule);

            [DllImport("kernel32", CharSet = CharSet.Ansi, SetLastError = true)]
            public static extern IntPtr GetProcAddress(IntPtr hModule, string procName);
        }

        /// <summary>
        /// cdecl signature of the export: argv as ANSI string pointers, argc, and a pointer to the
        /// host bindings.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private unsafe delegate void InitializeDelegate(IntPtr* argv, int argc, HostBindings* hostSetup);
    }

}
