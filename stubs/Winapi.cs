// Stand-in for the Windows API that the engine calls: kernel32 (LoadLibrary, GetProcAddress) and
// advapi32 (RegOpenKeyEx, RegQueryValueEx), which Linux lacks. R's library is loaded and its exported
// globals are found through .NET's NativeLibrary; there is no registry, so no key is ever found.
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace Teldatia.RInterface.Engine.PInvoke
{
    internal static class Winapi
    {
        private const int ERROR_FILE_NOT_FOUND = 2;

        /// <summary>
        /// Loads a library by its Windows file name ("R.dll" loads libR.so).
        /// </summary>
        public static IntPtr LoadLibrary(string fileName)
        {
            return NativeLibrary.Load(Path.GetFileNameWithoutExtension(fileName), typeof(Winapi).Assembly, null);
        }

        public static IntPtr GetProcAddress(IntPtr module, string procName)
        {
            return NativeLibrary.GetExport(module, procName);
        }

        public static int RegOpenKeyEx(uint key, string subKey, int options, int samDesired, out UIntPtr result)
        {
            result = UIntPtr.Zero;
            return ERROR_FILE_NOT_FOUND;
        }

        public static int RegQueryValueEx(UIntPtr key, string valueName, int reserved, out uint type, StringBuilder data, ref uint dataSize)
        {
            type = 0;
            return ERROR_FILE_NOT_FOUND;
        }
    }
}
