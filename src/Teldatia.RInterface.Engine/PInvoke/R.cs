using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace Teldatia.RInterface.Engine.PInvoke
{
    /// <summary>
    /// R's C API as R's shared library (libR.so) exports it, with the Unix counterparts
    /// of R.dll's own entry points <see cref="getDLLVersion"/> and <see cref="setup_term_ui"/>.
    /// </summary>
    internal static class R
    {
        /// <summary>
        /// The runtime's native library probing resolves "R" to libR.so on Unix. setup_term_ui
        /// loads the same name, so the globals it writes belong to the library these imports call.
        /// </summary>
        private const string Library = "R";

        /// <summary>
        /// The engine's parameters, as last handed to <see cref="R_SetParams"/>.
        /// </summary>
        private static RStart parameters;

        #region Start-up

        [DllImport(Library)]
        public static extern void R_DefParams(ref RStart rstart);

        [DllImport(Library, EntryPoint = "R_SetParams")]
        private static extern void SetParams([In] ref RStart rstart);

        public static void R_SetParams(ref RStart rstart)
        {
            // The managed copy is stored only after R has accepted it, because setup_term_ui hands
            // it back to R after Rf_initialize_R and takes the console delegates from it.
            SetParams(ref rstart);
            parameters = rstart;
        }

        [DllImport(Library)]
        public static extern void R_SizeFromEnv(ref RStart rstart);

        [DllImport(Library)]
        public static extern void R_set_command_line_arguments(int argc, string[] argv);

        [DllImport(Library)]
        private static extern int Rf_initialize_R(int argc, string[] argv);

        [DllImport(Library)]
        public static extern void setup_Rmainloop();

        [DllImport(Library)]
        public static extern void run_Rmainloop();

        /// <summary>
        /// The version of the R found at R_HOME, as its base package states it.
        /// </summary>
        public static string getDLLVersion()
        {
            // Throws if R_HOME is unset or the DESCRIPTION file has no Version line. For example,
            // "Version: x.y.z" gives "x.y.z".
            string description = Path.Combine(Environment.GetEnvironmentVariable("R_HOME"), "library", "base", "DESCRIPTION");
            return File.ReadLines(description).First(line => line.StartsWith("Version:")).Substring("Version:".Length).Trim();
        }

        /// <summary>
        /// R sets itself up as its own front end does on Unix (R_HOME, Renviron, console hooks), then takes
        /// back the engine's parameters, and its console goes to the engine's callbacks instead of stdout.
        /// R's signal handlers would take .NET's signals, and its stack check refuses calls from other threads.
        /// </summary>
        public static void setup_term_ui()
        {
            // argv[0] is the program name; --no-save keeps R from saving the workspace at exit.
            Rf_initialize_R(2, new string[] { "R", "--no-save" });
            // Rf_initialize_R sets its own defaults, so this puts the engine's choices back.
            // R_SetParams must already have run, or this passes an empty struct.
            SetParams(ref parameters);
            IntPtr library = NativeLibrary.Load(Library, typeof(R).Assembly, null);
            // With WriteConsole null, R writes only through ptr_R_WriteConsoleEx.
            SetGlobal(library, "ptr_R_WriteConsole", IntPtr.Zero);
            // A function pointer does not keep its delegate alive; REngine holds GCHandles for
            // every delegate installed here.
            SetGlobal(library, "ptr_R_WriteConsoleEx", Marshal.GetFunctionPointerForDelegate(parameters.WriteConsoleEx));
            SetGlobal(library, "ptr_R_ReadConsole", Marshal.GetFunctionPointerForDelegate(parameters.ReadConsole));
            SetGlobal(library, "ptr_R_ShowMessage", Marshal.GetFunctionPointerForDelegate(parameters.ShowMessage));
            SetGlobal(library, "ptr_R_Busy", Marshal.GetFunctionPointerForDelegate(parameters.Busy));
            // Without output files, R's Unix console does not write to stdout as well.
            SetGlobal(library, "R_Outputfile", IntPtr.Zero);
            SetGlobal(library, "R_Consolefile", IntPtr.Zero);
            // R_SignalHandlers is an int, so only 4 bytes are written here, not a pointer-sized
            // value.
            Marshal.WriteInt32(NativeLibrary.GetExport(library, "R_SignalHandlers"), 0);
            // -1 is the largest unsigned stack limit, which turns R's C stack check off.
            SetGlobal(library, "R_CStackLimit", new IntPtr(-1));
        }

        private static void SetGlobal(IntPtr library, string name, IntPtr value)
        {
            // Writes a pointer-sized value at the address of the exported global. A name the
            // library does not export throws.
            Marshal.WriteIntPtr(NativeLibrary.GetExport(library, name), value);
        }

        #endregion

        #region Evaluation

        [DllImport(Library)]
        public static extern IntPtr R_ParseVector(IntPtr text, int n, out RParseStatus status, IntPtr srcfile);

        [DllImport(Library)]
        public static extern IntPtr R_tryEval(IntPtr expression, IntPtr environment, out int errorOccurred);

        [DllImport(Library)]
        public static extern IntPtr Rf_install(string name);

        [DllImport(Library)]
        public static extern IntPtr Rf_findVar(IntPtr symbol, IntPtr environment);

        [DllImport(Library)]
        public static extern void Rf_setVar(IntPtr symbol, IntPtr value, IntPtr environment);

        [DllImport(Library)]
        public static extern IntPtr Rf_protect(IntPtr s);

        [DllImport(Library)]
        public static extern void Rf_unprotect(int count);

        #endregion

        #region Vectors

        [DllImport(Library)]
        public static extern IntPtr Rf_allocVector(SEXPTYPE type, long length);

        [DllImport(Library)]
        public static extern int Rf_length(IntPtr s);

        [DllImport(Library)]
        public static extern bool Rf_isReal(IntPtr s);

        [DllImport(Library)]
        public static extern bool Rf_isInteger(IntPtr s);

        [DllImport(Library)]
        public static extern bool Rf_isLogical(IntPtr s);

        [DllImport(Library)]
        public static extern bool Rf_isString(IntPtr s);

        [DllImport(Library)]
        public static extern IntPtr REAL(IntPtr s);

        [DllImport(Library)]
        public static extern IntPtr INTEGER(IntPtr s);

        [DllImport(Library)]
        public static extern IntPtr VECTOR_ELT(IntPtr s, long i);

        [DllImport(Library)]
        public static extern IntPtr SET_VECTOR_ELT(IntPtr s, long i, IntPtr value);

        [DllImport(Library)]
        public static extern IntPtr STRING_ELT(IntPtr s, long i);

        [DllImport(Library)]
        public static extern void SET_STRING_ELT(IntPtr s, long i, IntPtr value);

        [DllImport(Library)]
        public static extern IntPtr Rf_ScalarReal(double value);

        [DllImport(Library)]
        public static extern IntPtr Rf_ScalarInteger(int value);

        [DllImport(Library)]
        public static extern IntPtr Rf_mkString(string value);

        [DllImport(Library)]
        public static extern IntPtr Rf_mkChar(string value);

        [DllImport(Library, EntryPoint = "R_CHAR")]
        private static extern IntPtr CharPointer(IntPtr s);

        /// <summary>
        /// The text of a CHARSXP, copied out of R's memory.
        /// </summary>
        public static string R_CHAR(IntPtr s)
        {
            // Decoded as UTF-8, whatever encoding the CHARSXP declares.
            return Marshal.PtrToStringUTF8(CharPointer(s));
        }

        [DllImport(Library, EntryPoint = "Rf_translateChar")]
        private static extern IntPtr TranslateCharPointer(IntPtr s);

        /// <summary>
        /// The text of a CHARSXP in the native encoding, copied out of R's memory.
        /// </summary>
        public static string Rf_translateChar(IntPtr s)
        {
            return Marshal.PtrToStringUTF8(TranslateCharPointer(s));
        }

        [DllImport(Library)]
        public static extern IntPtr Rf_getAttrib(IntPtr s, IntPtr name);

        [DllImport(Library)]
        public static extern IntPtr Rf_setAttrib(IntPtr s, IntPtr name, IntPtr value);

        #endregion
    }
}
