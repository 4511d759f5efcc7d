using System;

namespace Teldatia.RInterface.Engine.PInvoke
{
    /// <summary>
    /// R's SEXPTYPE codes of the vectors the engine allocates.
    /// </summary>
    internal enum SEXPTYPE : uint
    {
        /// <summary>
        /// These must equal R's own SEXPTYPE numbers, since Rf_allocVector receives them unchanged.
        /// </summary>
        LGLSXP = 10,
        INTSXP = 13,
        REALSXP = 14,
        STRSXP = 16,
        VECSXP = 19
    }

    /// <summary>
    /// R's ParseStatus, as <see cref="R.R_ParseVector"/> returns it.
    /// </summary>
    internal enum RParseStatus
    {
        /// <summary>
        /// Declaration order gives R's values 0 to 4; Execute accepts only PARSE_OK (1).
        /// </summary>
        PARSE_NULL,
        PARSE_OK,
        PARSE_INCOMPLETE,
        PARSE_ERROR,
        PARSE_EOF
    }

    /// <summary>
    /// R's SA_TYPE: what R does with the workspace at start and at the end.
    /// </summary>
    internal enum StartupAction
    {
        SA_RESTORE = 1,
        SA_NOSAVE = 3
    }

    /// <summary>
    /// R's UImode.
    /// </summary>
    internal enum UIMode
    {
        LinkDLL = 2
    }

    /// <summary>
    /// buffer belongs to R and takes at most length bytes, ending in a newline and NUL. A return of
    /// 0 means end of input.
    /// </summary>
    internal delegate int ReadConsoleDelegate(string prompt, IntPtr buffer, uint length, uint addToHistory);
    internal delegate int WriteConsoleDelegate(string message);
    internal delegate void CallBackDelegate();
    internal delegate void ShowMessageDelegate(string message);
    internal delegate int YesNoCancelDelegate(string question);
    internal delegate void BusyDelegate(uint which);

    /// <summary>
    /// R's structRstart: the fields that R reads and writes on Unix, in R's order, then the engine's
    /// own, which <see cref="R.setup_term_ui"/> hands to R's console hooks.
    /// </summary>
    internal struct RStart
    {
        /// <summary>
        /// Field order and sizes must match R's C struct exactly, because R reads and writes it by
        /// reference. Each bool marshals as a 4-byte int.
        /// </summary>
        public bool R_Quiet;
        public bool R_NoEcho;
        public bool R_Interactive;
        public bool R_Verbose;
        public bool LoadSiteFile;
        public bool LoadInitFile;
        public bool DebugInitFile;
        public StartupAction RestoreAction;
        public StartupAction SaveAction;
        public UIntPtr vsize;
        public UIntPtr nsize;
        public UIntPtr max_vsize;
        public UIntPtr max_nsize;
        public UIntPtr ppsize;
        /// <summary>
        /// Two shorts match R's two-byte fields; a wider type would shift every field after it.
        /// </summary>
        public short NoRenviron;
        public short RstartVersion;

        public IntPtr rhome;
        public IntPtr home;
        public ReadConsoleDelegate ReadConsole;
        public WriteConsoleDelegate WriteConsole;
        public CallBackDelegate CallBack;
        public ShowMessageDelegate ShowMessage;
        public YesNoCancelDelegate YesNoCancel;
        public BusyDelegate Busy;
        public UIMode CharacterMode;
        /// <summary>
        /// setup_term_ui installs this as ptr_R_WriteConsoleEx; R itself never reads it from the
        /// struct.
        /// </summary>
        public WriteConsoleDelegate WriteConsoleEx;
    }
}
