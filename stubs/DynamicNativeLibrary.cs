// Stand-in for Microsoft.WinAny.Interop.DynamicNativeLibrary, an outside helper library that no
// registry serves: the members LIBAWEBP calls. It loads the native library through the project's
// own Microsoft.WinAny.WinBase.
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Microsoft.WinAny.Interop
{
    public class DynamicNativeLibrary
    {
        private readonly IntPtr module;

        /// <summary>Loads a library image: writes it to a temporary file and loads that.</summary>
        public DynamicNativeLibrary(byte[] image)
        {
            string fileName = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".so");
            File.WriteAllBytes(fileName, image);
            try
            {
                module = Load(fileName);
            }
            finally
            {
                // A loaded library stays mapped once its file is gone.
                File.Delete(fileName);
            }
        }

        public DynamicNativeLibrary(string fileName)
        {
            module = Load(fileName);
        }

        private static IntPtr Load(string fileName)
        {
            IntPtr handle = WinBase.LoadLibrary(fileName);
            if (handle == IntPtr.Zero)
                throw new DllNotFoundException("Could not load " + fileName);
            return handle;
        }

        public IntPtr GetProcAddress(string name)
        {
            return WinBase.GetProcAddress(module, name);
        }

        /// <summary>The export named like the delegate type.</summary>
        public T GetDelegateForFunction<T>() where T : Delegate
        {
            return GetDelegateForFunction<T>(typeof(T).Name);
        }

        public T GetDelegateForFunction<T>(string name) where T : Delegate
        {
            IntPtr address = GetProcAddress(name);
            if (address == IntPtr.Zero)
                throw new EntryPointNotFoundException(name);
            return Marshal.GetDelegateForFunctionPointer<T>(address);
        }
    }
}
