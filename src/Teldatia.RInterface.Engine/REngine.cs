/*
 * Hosts a single embedded R interpreter in the process and moves values between .NET and R's
 * global environment. The private constructor finds the R home, fills an RStart block with console
 * callbacks, starts R's main loop and then reads R's global environment, attribute symbols and
 * NA/infinity constants out of R.dll. Execute parses and evaluates code, and the SetVar overloads
 * build R vectors, matrices, POSIXct dates and data frames and bind them by name. ToNetArray,
 * GetNames, GetRowNames, GetClass and GetMatrixDimensions read R objects back into .NET arrays.
 * Every R object allocated here is held with Rf_protect until it is bound or no longer needed, so
 * each method balances its protect count before returning or throwing.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using Microsoft.Win32;
using Teldatia.RInterface.Engine.PInvoke;
using System.Runtime.InteropServices.ComTypes;


namespace Teldatia.RInterface.Engine {
    /// <summary>
    /// Only one instance can exist, stored in the static instance field, because every method talks
    /// to the single R runtime loaded in the process.
    /// </summary>
    public class REngine : IDisposable {

        /// <summary>
        /// Taken from the R_HOME variable or the registry by ProbeEnvironment, and passed to R as
        /// RStart.rhome.
        /// </summary>
        string homeDirectory;
		/// <summary>
		/// The user's Personal folder, passed to R as RStart.home.
		/// </summary>
		string homeUser;



        /// <summary>
        /// Startup parameter block handed to R by reference; its delegate fields are the callbacks
        /// R invokes for console I/O and prompts.
        /// </summary>
        private RStart RStart;
        static REngine instance;
        /// <summary>
        /// Set from the constructor argument; it decides whether Start enters R's read-eval loop
        /// and must match on every GetInstance call.
        /// </summary>
        bool interactive;


        /// <summary>
        /// Holds GCHandles to the callback delegates and the RStart block so the garbage collector
        /// keeps them alive while native R still holds their addresses; seven of the ten slots are
        /// used.
        /// </summary>
        GCHandle[] keepHandles = new GCHandle[10];

        /// <summary>
        /// Returns the entries of the object's class attribute as strings, in order. An object
        /// without a class attribute yields R_NilValue, whose length is 0, so the result is an
        /// empty array.
        /// </summary>
        internal string[] GetClass(IntPtr obj) {
			IntPtr classAttribute = Teldatia.RInterface.Engine.PInvoke.R.Rf_getAttrib(obj, R_ClassSymbol);
			// The attribute is protected while STRING_ELT and Rf_translateChar run, and released
			// before returning.
			Teldatia.RInterface.Engine.PInvoke.R.Rf_protect(classAttribute);
			int ln = Teldatia.RInterface.Engine.PInvoke.R.Rf_length(classAttribute);
			string[] names = new string[ln];
			for (var ri = 0; ri < names.Length; ri++) {
				names[ri] = Teldatia.RInterface.Engine.PInvoke.R.Rf_translateChar(Teldatia.RInterface.Engine.PInvoke.R.STRING_ELT(classAttribute, ri));
			}
			Teldatia.RInterface.Engine.PInvoke.R.Rf_unprotect(1);
			return names;
        }

        /// <summary>
        /// Runs once, from Create. The order matters: the R home must be known before the
        /// parameters are set, the parameters must be set before the main loop setup, and the
        /// global environment and symbols can only be read after setup_Rmainloop has initialised
        /// them.
        /// </summary>
        private REngine(bool interactive) {
            ProbeEnvironment();
            this.interactive = interactive;
			var dllVersion = Teldatia.RInterface.Engine.PInvoke.R.getDLLVersion();

			// R_DefParams fills every field with R's defaults first, so only the fields assigned
			// below differ from a standard start.
			Teldatia.RInterface.Engine.PInvoke.R.R_DefParams(ref RStart);

            RStart.rhome = Marshal.StringToHGlobalAnsi(homeDirectory);
            RStart.home = Marshal.StringToHGlobalAnsi(homeUser);
            // R_Interactive is set to true for both modes; the interactive argument only affects
            // Start and GetInstance.
            RStart.R_Interactive = true;
            RStart.R_Quiet = false;
            RStart.SaveAction = StartupAction.SA_NOSAVE;
            RStart.RestoreAction = StartupAction.SA_RESTORE;


            RStart.Busy = OnBusy;
            RStart.CallBack = OnCallback;
            // Only the extended writer is wired; with WriteConsole null, R sends all console
            // output through OnWriteConsole.
            RStart.WriteConsoleEx = OnWriteConsole; 
            RStart.WriteConsole = null;
            RStart.YesNoCancel = OnYesNoCancel;
            RStart.ShowMessage = OnShowMessage;
            RStart.ReadConsole = OnReadConsole;
            // LinkDLL marks R as embedded in a host program, which then supplies the console
            // through these callbacks.
            RStart.CharacterMode = UIMode.LinkDLL;

            // Each delegate is handed to native code as a function pointer; without these handles
            // the delegates could be collected and R would call freed memory.
            keepHandles[0] = GCHandle.Alloc(RStart.Busy);
            keepHandles[1] = GCHandle.Alloc(RStart.CallBack);
            keepHandles[2] = GCHandle.Alloc(RStart.ReadConsole);
            keepHandles[3] = GCHandle.Alloc(RStart.ShowMessage);
            keepHandles[4] = GCHandle.Alloc(RStart.YesNoCancel);
            keepHandles[5] = GCHandle.Alloc(RStart.WriteConsoleEx);
            keepHandles[6] = GCHandle.Alloc(RStart);




			Teldatia.RInterface.Engine.PInvoke.R.R_SetParams(ref RStart);
			// R_SizeFromEnv may change memory-size fields in RStart from environment settings, so
			// R_SetParams is called again afterwards to pass the updated values to R.
			Teldatia.RInterface.Engine.PInvoke.R.R_SizeFromEnv(ref RStart);
            Teldatia.RInterface.Engine.PInvoke.R.R_SetParams(ref RStart);
            Teldatia.RInterface.Engine.PInvoke.R.R_set_command_line_arguments(0, new string[] { });
            // LoadLibrary returns the handle of the R.dll already loaded by the P/Invoke calls
            // above, which is needed to look up R's exported data symbols by name.
            var modulePtr = Teldatia.RInterface.Engine.PInvoke.Winapi.LoadLibrary("R.dll");
            // GetProcAddress yields the address of R's global variable, not its value; the value
            // is read after setup because it is not assigned before then.
            R_Global_EnvPtr = Teldatia.RInterface.Engine.PInvoke.Winapi.GetProcAddress(modulePtr, "R_GlobalEnv");
			Teldatia.RInterface.Engine.PInvoke.R.setup_term_ui();
			Teldatia.RInterface.Engine.PInvoke.R.setup_Rmainloop();
            R_Global_Env = Marshal.ReadIntPtr(R_Global_EnvPtr);
			R_ClassSymbol = Marshal.ReadIntPtr(Teldatia.RInterface.Engine.PInvoke.Winapi.GetProcAddress(modulePtr, "R_ClassSymbol"));
			R_RowNamesSymbol = Marshal.ReadIntPtr(Teldatia.RInterface.Engine.PInvoke.Winapi.GetProcAddress(modulePtr, "R_RowNamesSymbol"));
			R_NamesSymbol = Marshal.ReadIntPtr(Teldatia.RInterface.Engine.PInvoke.Winapi.GetProcAddress(modulePtr, "R_NamesSymbol"));
			R_UnboundValue = Marshal.ReadIntPtr(Teldatia.RInterface.Engine.PInvoke.Winapi.GetProcAddress(modulePtr, "R_UnboundValue"));
			R_NilValue = Marshal.ReadIntPtr(Teldatia.RInterface.Engine.PInvoke.Winapi.GetProcAddress(modulePtr, "R_NilValue"));
			NaInteger = Marshal.ReadInt32(Teldatia.RInterface.Engine.PInvoke.Winapi.GetProcAddress(modulePtr, "R_NaInt"));
            // NA_real_ is a NaN with a particular bit pattern, so the constant is read as raw 64
            // bits and reinterpreted rather than compared as a double.
            NaReal = BitConverter.Int64BitsToDouble(Marshal.ReadInt64(Teldatia.RInterface.Engine.PInvoke.Winapi.GetProcAddress(modulePtr, "R_NaReal")));
            NaN = BitConverter.Int64BitsToDouble(Marshal.ReadInt64(Teldatia.RInterface.Engine.PInvoke.Winapi.GetProcAddress(modulePtr, "R_NaN")));
            InfinitePositive = BitConverter.Int64BitsToDouble(Marshal.ReadInt64(Teldatia.RInterface.Engine.PInvoke.Winapi.GetProcAddress(modulePtr, "R_PosInf")));
            InfiniteNegative = BitConverter.Int64BitsToDouble(Marshal.ReadInt64(Teldatia.RInterface.Engine.PInvoke.Winapi.GetProcAddress(modulePtr, "R_NegInf")));
        }

        /// <summary>
        /// Raised for each chunk of text R writes to its console.
        /// </summary>
        public event EventHandler<MessageEventArgs> WriteMessage;
        /// <summary>
        /// Raised when R reads console input; the handler sets UserReply on the event args.
        /// </summary>
        public event EventHandler<AskUserEventArgs> AskForInput;


        /// <summary>
        /// Address of R's R_GlobalEnv variable inside R.dll, used once to read R_Global_Env.
        /// </summary>
        IntPtr R_Global_EnvPtr;
        IntPtr R_ClassSymbol;
        IntPtr R_NamesSymbol;
        IntPtr R_RowNamesSymbol;
        /// <summary>
        /// The global environment that Execute evaluates in and that every SetVar binds into.
        /// </summary>
        IntPtr R_Global_Env;
        IntPtr R_NilValue;
        internal IntPtr R_UnboundValue;

        /// <summary>
        /// Creates a non-interactive engine; throws if an engine already exists.
        /// </summary>
        public static REngine Create() {
            return Create(false);
        }

        /// <summary>
        /// Returns the existing engine, or creates one in the requested mode. Asking for the other
        /// mode than the existing engine's throws, since a running R cannot be switched.
        /// </summary>
        public static REngine GetInstance(bool bInteractive) {
            if (null == instance)
                return Create(bInteractive);
            else {
                if (bInteractive != instance.interactive)
                    throw new Exception("Can't merge two different interactive mode in the same process.");
                return instance;
            }
        }

        public static REngine Create(bool interactive) {
            // The lock serialises creation so two threads cannot both see a null instance and
            // start R twice.
            lock (typeof(REngine)) {
                if (instance == null) {
                    instance = new REngine(interactive);
                } else {
                    throw new Exception("Since R dll is mono-threaded only one engine can be created");
                }
                return instance;
            }
        }

        /// <summary>
        /// Parses the whole text, then evaluates each top-level expression in turn in the global
        /// environment. Parsing fails as a whole before anything runs; an evaluation error stops at
        /// that expression, leaving the effects of earlier ones in place.
        /// </summary>
        public void Execute(string code) {
            // Windows line endings are reduced to plain newlines before the text goes to R's
            // parser.
            code = code.Replace("\r\n", "\n");
            IntPtr strVector = Teldatia.RInterface.Engine.PInvoke.R.Rf_mkString(code);
            Teldatia.RInterface.Engine.PInvoke.R.Rf_protect(strVector);
            Teldatia.RInterface.Engine.PInvoke.RParseStatus status;
            // A count of -1 asks R_ParseVector to parse every expression in the string; the result
            // is an expression vector with one element per top-level statement.
            IntPtr exprVector = Teldatia.RInterface.Engine.PInvoke.R.R_ParseVector(strVector, -1, out status, R_NilValue);
            Teldatia.RInterface.Engine.PInvoke.R.Rf_protect(exprVector);
            if (status != Teldatia.RInterface.Engine.PInvoke.RParseStatus.PARSE_OK) {
				// Releases strVector and exprVector before throwing, so the protect stack stays
				// balanced.
				Teldatia.RInterface.Engine.PInvoke.R.Rf_unprotect(2);
                throw new Exception("The R code could not be parsed.");
            }
            int err;
            var len = Teldatia.RInterface.Engine.PInvoke.R.Rf_length(exprVector);
			for (int i = 0; i < len; i++) {
				IntPtr element = Teldatia.RInterface.Engine.PInvoke.R.VECTOR_ELT(exprVector, i);
				Teldatia.RInterface.Engine.PInvoke.R.Rf_protect(element);
				// R_tryEval reports failure through err instead of jumping out of this call, which
				// is what lets the error become a .NET exception here.
				var res = Teldatia.RInterface.Engine.PInvoke.R.R_tryEval(element, R_Global_Env, out err);
				Teldatia.RInterface.Engine.PInvoke.R.Rf_unprotect(1);
				Teldatia.RInterface.Engine.PInvoke.R.Rf_protect(res);
				Teldatia.RInterface.Engine.PInvoke.R.Rf_unprotect(1);
				if (err != 0) {
					// strVector and exprVector are still protected at this point and are released
					// before throwing.
					Teldatia.RInterface.Engine.PInvoke.R.Rf_unprotect(2);
					throw new Exception("The R code failed to run.");
				}
			}
			Teldatia.RInterface.Engine.PInvoke.R.Rf_unprotect(2);
        }

        public IVarAccessor GetVar(string name) {
            return new VarAccessor(name, R_Global_Env, this);
        }

        /// <summary>
        /// Stores a jagged array as an R numeric matrix. Rows are copied one after another and R
        /// reads the data column-major with dim c(inner length, outer count), so each inner array
        /// becomes one R column: {{1,2,3},{4,5,6}} gives a 3x2 matrix with columns 1,2,3 and 4,5,6.
        /// </summary>
        public unsafe REngine SetVar(string name, double[][] matrix) {
            // Sum of all row lengths; equal to rows times row length once the loop has checked
            // that every row is as long as the first.
            int expectedSize = GetJaggedSize(matrix);
            IntPtr newVar = Teldatia.RInterface.Engine.PInvoke.R.Rf_allocVector(Teldatia.RInterface.Engine.PInvoke.SEXPTYPE.REALSXP, expectedSize);
            IntPtr s = Teldatia.RInterface.Engine.PInvoke.R.Rf_install(name);
			Teldatia.RInterface.Engine.PInvoke.R.Rf_protect(newVar);
			Teldatia.RInterface.Engine.PInvoke.R.Rf_protect(s);
            int subSize = -1;
            IntPtr l = Teldatia.RInterface.Engine.PInvoke.R.REAL(newVar);
            double* ptrL = ((double*)l.ToPointer());
            for (int i = 0; i < matrix.Length; i++) {
                if (i == 0)
                    subSize = matrix[i].Length;
                else if (matrix[i].Length != subSize) {
					// newVar and s are the only protected objects so far, so two are released
					// before throwing.
					Teldatia.RInterface.Engine.PInvoke.R.Rf_unprotect(2);
                    throw new Exception("Each row of a matrix must be the same length");
                }
                // Marshal.Copy writes straight into R's REAL storage, and the pointer then
                // advances by one row.
                Marshal.Copy(matrix[i], 0, (IntPtr)ptrL, matrix[i].Length);
                ptrL += matrix[i].Length;
            }
			Teldatia.RInterface.Engine.PInvoke.R.Rf_setVar(s, newVar, R_Global_Env);
            IntPtr dimSym = Teldatia.RInterface.Engine.PInvoke.R.Rf_install("dim");
			Teldatia.RInterface.Engine.PInvoke.R.Rf_protect(dimSym);
            // Returned already protected, so this method holds four protections at this point:
            // newVar, s, dimSym and dimVec.
            IntPtr dimVec = GetProtectedVectorForType(typeof(int), 2);
            FillVector(dimVec, new object[] { subSize, matrix.Length }, typeof(int));
			// The dim attribute is set after the binding; the bound object is the same one, so R
			// sees it as a matrix.
			Teldatia.RInterface.Engine.PInvoke.R.Rf_setAttrib(newVar, dimSym, dimVec);
			Teldatia.RInterface.Engine.PInvoke.R.Rf_unprotect(2);
			Teldatia.RInterface.Engine.PInvoke.R.Rf_unprotect(2);
			return this;
        }

        /// <summary>
        /// Integer counterpart of the numeric matrix overload, with the same layout: each inner
        /// array becomes one column of an R integer matrix with dim c(inner length, outer count).
        /// </summary>
        public unsafe REngine SetVar(string name, int[][] matrix) {
            int expectedSize = GetJaggedSize(matrix);
            IntPtr newVar = Teldatia.RInterface.Engine.PInvoke.R.Rf_allocVector(Teldatia.RInterface.Engine.PInvoke.SEXPTYPE.INTSXP, expectedSize);
            IntPtr s = Teldatia.RInterface.Engine.PInvoke.R.Rf_install(name);
			Teldatia.RInterface.Engine.PInvoke.R.Rf_protect(newVar);
			Teldatia.RInterface.Engine.PInvoke.R.Rf_protect(s);
            int subSize = -1;
            IntPtr l = Teldatia.RInterface.Engine.PInvoke.R.INTEGER(newVar);
            int* ptrL = ((int*)l.ToPointer());
            for (int i = 0; i < matrix.Length; i++) {
                if (i == 0)
                    subSize = matrix[i].Length;
                else if (matrix[i].Length != subSize) {
					Teldatia.RInterface.Engine.PInvoke.R.Rf_unprotect(2);
                    throw new Exception("Each row of a matrix must be the same length");
                }
                Marshal.Copy(matrix[i], 0, (IntPtr)ptrL, matrix[i].Length);
                ptrL += matrix[i].Length;
            }

			Teldatia.RInterface.Engine.PInvoke.R.Rf_setVar(s, newVar, R_Global_Env);
            IntPtr dimSym = Teldatia.RInterface.Engine.PInvoke.R.Rf_install("dim");
			Teldatia.RInterface.Engine.PInvoke.R.Rf_protect(dimSym);
            IntPtr dimVec = GetProtectedVectorForType(typeof(int), 2);
            FillVector(dimVec, new object[] { subSize, matrix.Length }, typeof(int));
			Teldatia.RInterface.Engine.PInvoke.R.Rf_setAttrib(newVar, dimSym, dimVec);
			Teldatia.RInterface.Engine.PInvoke.R.Rf_unprotect(2);
			Teldatia.RInterface.Engine.PInvoke.R.Rf_unprotect(2);
			
			
			return this;
        }

        /// <summary>
        /// Total element count across all rows, e.g. rows of length 3 and 3 give 6. A null row
        /// throws NullReferenceException.
        /// </summary>
        private int GetJaggedSize<T>(T[][] matrix) {
            int len = 0;
            foreach (T[] array in matrix)
                len += array.Length;
            return len;
        }

        /// <summary>
        /// Returns the dim attribute as an int array, e.g. {3, 2} for a 3x2 matrix. A missing dim
        /// is R_NilValue, which fails Rf_isInteger, so plain vectors give an empty array.
        /// </summary>
        internal int[] GetMatrixDimensions(IntPtr var) {
            IntPtr attr = Teldatia.RInterface.Engine.PInvoke.R.Rf_install("dim");
			Teldatia.RInterface.Engine.PInvoke.R.Rf_protect(attr);
            IntPtr result = Teldatia.RInterface.Engine.PInvoke.R.Rf_getAttrib(var, attr);
			Teldatia.RInterface.Engine.PInvoke.R.Rf_protect(result);

            if (!Teldatia.RInterface.Engine.PInvoke.R.Rf_isInteger(result)) {
				Teldatia.RInterface.Engine.PInvoke.R.Rf_unprotect(2);
                return new int[0];
            }

            int[] resultArr = new int[Teldatia.RInterface.Engine.PInvoke.R.Rf_length(result)];
            Marshal.Copy(Teldatia.RInterface.Engine.PInvoke.R.INTEGER(result), resultArr, 0, resultArr.Length);
			Teldatia.RInterface.Engine.PInvoke.R.Rf_unprotect(2);
            return resultArr;
        }

        /// <summary>
        /// Binds a character vector of length one holding value.
        /// </summary>
        public REngine SetVar(string name, string value) {
            IntPtr strVector = Teldatia.RInterface.Engine.PInvoke.R.Rf_mkString(value);
            IntPtr s = Teldatia.RInterface.Engine.PInvoke.R.Rf_install(name);
			Teldatia.RInterface.Engine.PInvoke.R.Rf_protect(strVector);
			Teldatia.RInterface.Engine.PInvoke.R.Rf_protect(s);

			Teldatia.RInterface.Engine.PInvoke.R.Rf_setVar(s, strVector, R_Global_Env);
			Teldatia.RInterface.Engine.PInvoke.R.Rf_unprotect(2);

			return this;
        }

        /// <summary>
        /// Binds a numeric vector of length one.
        /// </summary>
        public REngine SetVar(string name, double value) {
            IntPtr scalar = Teldatia.RInterface.Engine.PInvoke.R.Rf_ScalarReal(value);
            IntPtr s = Teldatia.RInterface.Engine.PInvoke.R.Rf_install(name);
			Teldatia.RInterface.Engine.PInvoke.R.Rf_protect(scalar);
			Teldatia.RInterface.Engine.PInvoke.R.Rf_protect(s);

			Teldatia.RInterface.Engine.PInvoke.R.Rf_setVar(s, scalar, R_Global_Env);
			Teldatia.RInterface.Engine.PInvoke.R.Rf_unprotect(2);

			return this;
        }

        public REngine SetVar(string name, DateTime dt) {
            return SetVar(name, dt, false);
        }

        /// <summary>
        /// Binds a POSIXct date-time with class c("POSIXt","POSIXct") and tzone GMT, stored as
        /// seconds since 1970-01-01. Without forceConvert the DateTime's clock reading is used as
        /// is, so 1970-01-02 00:00 becomes 86400 whatever its Kind; with it, the value is first
        /// moved to UTC by ToUniversalTime.
        /// </summary>
        public REngine SetVar(string name, DateTime dt, bool forceConvert) {
            IntPtr scalar = Teldatia.RInterface.Engine.PInvoke.R.Rf_allocVector(Teldatia.RInterface.Engine.PInvoke.SEXPTYPE.REALSXP, 1);
            IntPtr s = Teldatia.RInterface.Engine.PInvoke.R.Rf_install(name);
			Teldatia.RInterface.Engine.PInvoke.R.Rf_protect(scalar); 
            Teldatia.RInterface.Engine.PInvoke.R.Rf_protect(s);
            IntPtr p = Teldatia.RInterface.Engine.PInvoke.R.REAL(scalar);

			
			var buf = new double[1];
            if (forceConvert) // We may need this to adjust UTC DAtetimes.
            	buf[0] = (dt.ToUniversalTime()-new DateTime(1970, 1, 1, 0, 0,  0)).TotalSeconds;
            else
            	buf[0] = (dt-new DateTime(1970, 1, 1, 0, 0,  0)).TotalSeconds;
			
			// Marshal.Copy needs an array source, hence the single-element buffer.
			Marshal.Copy(buf, 0, p, 1);
			Teldatia.RInterface.Engine.PInvoke.R.Rf_setVar(s, scalar, R_Global_Env);
			// Comes back protected, and tzoneSymbol is protected below, so four objects are
			// released at the end: scalar, s, the class vector and the symbol.
			IntPtr dt_classattrib = GetProtectedVectorForType(typeof(string), 2);
			FillVector(dt_classattrib, new object[]{"POSIXt", "POSIXct"}, typeof(string));
			Teldatia.RInterface.Engine.PInvoke.R.Rf_setAttrib(scalar, R_ClassSymbol, dt_classattrib);
			IntPtr tzoneSymbol = Teldatia.RInterface.Engine.PInvoke.R.Rf_install("tzone");
			Teldatia.RInterface.Engine.PInvoke.R.Rf_protect(tzoneSymbol);
			Teldatia.RInterface.Engine.PInvoke.R.Rf_setAttrib (scalar, tzoneSymbol, Teldatia.RInterface.Engine.PInvoke.R.Rf_mkString("GMT"));
			Teldatia.RInterface.Engine.PInvoke.R.Rf_unprotect(4);
			
			return this;
        }

        public REngine SetVar(string name, double[] values) {
            IntPtr vec = Teldatia.RInterface.Engine.PInvoke.R.Rf_allocVector(Teldatia.RInterface.Engine.PInvoke.SEXPTYPE.REALSXP, values.Length);
            IntPtr s = Teldatia.RInterface.Engine.PInvoke.R.Rf_install(name);
			Teldatia.RInterface.Engine.PInvoke.R.Rf_protect(vec);
			Teldatia.RInterface.Engine.PInvoke.R.Rf_protect(s);
			IntPtr p = Teldatia.RInterface.Engine.PInvoke.R.REAL(vec);
            Marshal.Copy(values, 0, p, values.Length);
            Teldatia.RInterface.Engine.PInvoke.R.Rf_setVar(s, vec, R_Global_Env);
			Teldatia.RInterface.Engine.PInvoke.R.Rf_unprotect(2);

			return this;
        }

        public REngine SetVar(string name, DateTime[] values) {
            return SetVar(name, values, false);
        }

        /// <summary>
        /// Array form of the DateTime overload: every element becomes seconds since 1970 via
        /// ToUnix, and the vector gets the POSIXct class and GMT tzone before it is bound.
        /// </summary>
        public REngine SetVar(string name, DateTime[] values, bool convert) {
            IntPtr vec = Teldatia.RInterface.Engine.PInvoke.R.Rf_allocVector(Teldatia.RInterface.Engine.PInvoke.SEXPTYPE.REALSXP, values.Length);
            IntPtr s = Teldatia.RInterface.Engine.PInvoke.R.Rf_install(name);
			Teldatia.RInterface.Engine.PInvoke.R.Rf_protect(vec);
			Teldatia.RInterface.Engine.PInvoke.R.Rf_protect(s);
			IntPtr p = Teldatia.RInterface.Engine.PInvoke.R.REAL(vec);
            Marshal.Copy(ToUnix(values, convert), 0, p, values.Length);
			IntPtr dt_classattrib = GetProtectedVectorForType(typeof(string), 2);
			FillVector(dt_classattrib, new object[]{"POSIXt", "POSIXct"}, typeof(string));
			Teldatia.RInterface.Engine.PInvoke.R.Rf_setAttrib(vec, R_ClassSymbol, dt_classattrib);
			IntPtr tzoneSymbol = Teldatia.RInterface.Engine.PInvoke.R.Rf_install("tzone");
			Teldatia.RInterface.Engine.PInvoke.R.Rf_protect(tzoneSymbol);
			Teldatia.RInterface.Engine.PInvoke.R.Rf_setAttrib (vec, tzoneSymbol, Teldatia.RInterface.Engine.PInvoke.R.Rf_mkString("GMT"));
            Teldatia.RInterface.Engine.PInvoke.R.Rf_setVar(s, vec, R_Global_Env);
			Teldatia.RInterface.Engine.PInvoke.R.Rf_unprotect(4);

			return this;
        }

        /// <summary>
        /// Converts each DateTime to seconds since 1970-01-01; convert selects ToUniversalTime
        /// first, the same choice as forceConvert in the scalar overload.
        /// </summary>
        private double[] ToUnix(DateTime[] values, bool convert) {
            if (convert)
                return values.Select(dt => (dt.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0)).TotalSeconds).ToArray();
            else
                return values.Select(dt => (dt - new DateTime(1970, 1, 1, 0, 0, 0)).TotalSeconds).ToArray();
        }

        public REngine SetVar(string name, int[] values) {
            IntPtr vec = Teldatia.RInterface.Engine.PInvoke.R.Rf_allocVector(Teldatia.RInterface.Engine.PInvoke.SEXPTYPE.INTSXP, values.Length);
            IntPtr s = Teldatia.RInterface.Engine.PInvoke.R.Rf_install(name);
			Teldatia.RInterface.Engine.PInvoke.R.Rf_protect(vec);
			Teldatia.RInterface.Engine.PInvoke.R.Rf_protect(s);
			IntPtr p = Teldatia.RInterface.Engine.PInvoke.R.INTEGER(vec);
            Marshal.Copy(values, 0, p, values.Length);
            Teldatia.RInterface.Engine.PInvoke.R.Rf_setVar(s, vec, R_Global_Env);
			Teldatia.RInterface.Engine.PInvoke.R.Rf_unprotect(2);

			return this;
        }

        /// <summary>
        /// R stores logicals as 32-bit ints, so the vector is filled through INTEGER with 1 for
        /// true and 0 for false.
        /// </summary>
        public REngine SetVar(string name, bool[] values) {
            IntPtr vec = Teldatia.RInterface.Engine.PInvoke.R.Rf_allocVector(Teldatia.RInterface.Engine.PInvoke.SEXPTYPE.LGLSXP, values.Length);
            IntPtr s = Teldatia.RInterface.Engine.PInvoke.R.Rf_install(name);
			Teldatia.RInterface.Engine.PInvoke.R.Rf_protect(vec);
			Teldatia.RInterface.Engine.PInvoke.R.Rf_protect(s);
			IntPtr p = Teldatia.RInterface.Engine.PInvoke.R.INTEGER(vec);
            Marshal.Copy(values.Select(q => q ? 1 : 0).ToArray(), 0, p, values.Length);
            Teldatia.RInterface.Engine.PInvoke.R.Rf_setVar(s, vec, R_Global_Env);
			Teldatia.RInterface.Engine.PInvoke.R.Rf_unprotect(2);

			return this;
        }

        /// <summary>
        /// Builds a character vector; null elements are stored as empty strings.
        /// </summary>
        public REngine SetVar(string name, string[] values) {
			IntPtr vec = Teldatia.RInterface.Engine.PInvoke.R.Rf_allocVector(Teldatia.RInterface.Engine.PInvoke.SEXPTYPE.STRSXP, values.Length);
            IntPtr s = Teldatia.RInterface.Engine.PInvoke.R.Rf_install(name);
			Teldatia.RInterface.Engine.PInvoke.R.Rf_protect(vec);
			Teldatia.RInterface.Engine.PInvoke.R.Rf_protect(s);
			for (int i = 0; i < values.Length; i++) {
				Teldatia.RInterface.Engine.PInvoke.R.SET_STRING_ELT(vec, i, Teldatia.RInterface.Engine.PInvoke.R.Rf_mkChar(values[i] ?? ""));
			}
			Teldatia.RInterface.Engine.PInvoke.R.Rf_setVar(s, vec, R_Global_Env);
			Teldatia.RInterface.Engine.PInvoke.R.Rf_unprotect(2);
			return this;
        }

        public REngine SetVar(string name, IEnumerable<object[]> tuples, string[] colNames) {
            return SetVar(name, tuples, colNames, -1);
        }

        /// <summary>
        /// Builds an R data frame from rows of values and binds it by name. Columns are filled in
        /// order, skipping the column at rowNameOrdinal, which supplies the row names; a negative
        /// ordinal gives row names 1 to n. tuples is enumerated several times (Count, First and one
        /// Select per column), so it must yield the same rows on every pass.
        /// </summary>
        public REngine SetVar(string name, IEnumerable<object[]> tuples, string[] colNames, int rowNameOrdinal) {
            int len = tuples.Count();
            if (null == colNames)
                colNames = new string[0];

            if (len == 0)
                throw new Exception("Cannot create an empty data frame");
            int tupleLen = tuples.First().Length;
            // The row-name column, when one is chosen, is not a field: rows of length 4 with
            // rowNameOrdinal 0 give 3 fields.
            int fieldCount = tupleLen - (rowNameOrdinal < 0 ? 0 : 1);

            if (fieldCount <= 0)
                throw new Exception("Cannot create an data frame with empty rows");


            // Each column's .NET type is taken from its first non-null value; a column with only
            // nulls is typed as string. That type decides the R vector type in
            // GetProtectedVectorForType and the conversion in FillVector.
            Type[] types = Enumerable.Range(0, tupleLen).Select(c => (tuples.Select(q => q[c]).FirstOrDefault(v => v != null) ?? "").GetType()).ToArray();

            IntPtr dfVector = Teldatia.RInterface.Engine.PInvoke.R.Rf_allocVector(Teldatia.RInterface.Engine.PInvoke.SEXPTYPE.VECSXP, fieldCount);
			Teldatia.RInterface.Engine.PInvoke.R.Rf_protect(dfVector);

			IntPtr rowNames = IntPtr.Zero;

            int cvec = 0;
            IntPtr fieldVector;
            for (int i = 0; i < tuples.First().Length; i++) {
                if (i != rowNameOrdinal) {
                    // The new column is protected until SET_VECTOR_ELT stores it in the list,
                    // which then keeps it reachable, so one protection is released right after.
                    fieldVector = GetProtectedVectorForType(types[i], len);
                    FillVector(fieldVector, tuples.Select(q => q[i]).ToArray(), types[i]);
					Teldatia.RInterface.Engine.PInvoke.R.SET_VECTOR_ELT(dfVector, cvec++, fieldVector);
					Teldatia.RInterface.Engine.PInvoke.R.Rf_unprotect(1);
				} else {
                    // The row-name vector stays protected until the final Rf_unprotect(3).
                    rowNames = GetProtectedVectorForType(types[rowNameOrdinal], len);
                    FillVector(rowNames, tuples.Select(q => q[i]).ToArray(), types[i]);
                }
            }

            if (rowNameOrdinal < 0) {
                rowNames = Teldatia.RInterface.Engine.PInvoke.R.Rf_allocVector(Teldatia.RInterface.Engine.PInvoke.SEXPTYPE.INTSXP, len);
				Teldatia.RInterface.Engine.PInvoke.R.Rf_protect(rowNames);
                // Default row names are the integers 1 to len from CountArray.
                FillVector(rowNames, CountArray(len), typeof(int));
			}



            var vclass = Teldatia.RInterface.Engine.PInvoke.R.Rf_mkString("data.frame");
			Teldatia.RInterface.Engine.PInvoke.R.Rf_protect(vclass);

			Teldatia.RInterface.Engine.PInvoke.R.Rf_setAttrib(dfVector, R_ClassSymbol, vclass);
			Teldatia.RInterface.Engine.PInvoke.R.Rf_unprotect(1);

			Teldatia.RInterface.Engine.PInvoke.R.Rf_setAttrib(dfVector, R_RowNamesSymbol, rowNames);

            // Names cover every field; fields beyond colNames get generated names, e.g. 3 fields
            // with one given name give the name, NONAME2 and NONAME3.
            IntPtr names = Teldatia.RInterface.Engine.PInvoke.R.Rf_allocVector(Teldatia.RInterface.Engine.PInvoke.SEXPTYPE.STRSXP, Math.Max(fieldCount, colNames.Length));
			Teldatia.RInterface.Engine.PInvoke.R.Rf_protect(names);

            for (int i = 0; i < colNames.Length; i++) {
                IntPtr charVector = Teldatia.RInterface.Engine.PInvoke.R.Rf_mkChar(colNames[i]);
				Teldatia.RInterface.Engine.PInvoke.R.Rf_protect(charVector);
				Teldatia.RInterface.Engine.PInvoke.R.SET_STRING_ELT(names, i, charVector);
				Teldatia.RInterface.Engine.PInvoke.R.Rf_unprotect(1);
			}
			for (int i = colNames.Length; i < fieldCount; i++) {
				IntPtr charVector = Teldatia.RInterface.Engine.PInvoke.R.Rf_mkChar(string.Format("NONAME"+ (i+1)));
				Teldatia.RInterface.Engine.PInvoke.R.Rf_protect(charVector);
				Teldatia.RInterface.Engine.PInvoke.R.SET_STRING_ELT(names, i, charVector);
				Teldatia.RInterface.Engine.PInvoke.R.Rf_unprotect(1);
			}

			Teldatia.RInterface.Engine.PInvoke.R.Rf_setAttrib(dfVector, R_NamesSymbol, names);
			Teldatia.RInterface.Engine.PInvoke.R.Rf_unprotect(1);

            IntPtr s = Teldatia.RInterface.Engine.PInvoke.R.Rf_install(name);
			Teldatia.RInterface.Engine.PInvoke.R.Rf_protect(s);
			Teldatia.RInterface.Engine.PInvoke.R.Rf_setVar(s, dfVector, R_Global_Env);


			// Releases the three still held: dfVector, rowNames and s.
			Teldatia.RInterface.Engine.PInvoke.R.Rf_unprotect(3);
			return this;
        }

        /// <summary>
        /// Boxed sequence 1..len, e.g. len 3 gives {1, 2, 3}, in the object[] form FillVector
        /// expects.
        /// </summary>
        private object[] CountArray(int len) {
            object[] result = new object[len];
            for (int i = 1; i <= len; i++) {
                result[i - 1] = i;
            }
            return result;
        }

        /// <summary>
        /// Copies values into an R vector made by GetProtectedVectorForType with the same type, so
        /// the switch here must stay aligned with the one there. Nulls become 0, 0.0 or empty
        /// strings, not NA.
        /// </summary>
        private void FillVector(IntPtr fieldVector, object[] values, Type type) {
            IntPtr nvector;
            switch (type.Name) {
                case "DateTime":
                    nvector = Teldatia.RInterface.Engine.PInvoke.R.REAL(fieldVector);
                    // MakeTypedArray turns each DateTime into seconds since 1970 before the copy
                    // into the REAL storage.
                    Marshal.Copy(MakeTypedArray<double>(values), 0, nvector, values.Length);
                    break;
                case "Double":
                case "Single":
                case "Decimal":
                    nvector = Teldatia.RInterface.Engine.PInvoke.R.REAL(fieldVector);
                    Marshal.Copy(MakeTypedArray<double>(values), 0, nvector, values.Length);
                    break;
                case "Int32":
                case "Int16":
                case "Int64":
                    nvector = Teldatia.RInterface.Engine.PInvoke.R.INTEGER(fieldVector);
                    // Int64 values are narrowed through Convert.ChangeType, which throws
                    // OverflowException for values outside the int range.
                    Marshal.Copy(MakeTypedArray<int>(values), 0, nvector, values.Length);
                    break;
                case "Boolean":
                    // Booleans convert to 1 or 0 and are written through INTEGER, matching the
                    // LGLSXP vector allocated for them.
                    nvector = Teldatia.RInterface.Engine.PInvoke.R.INTEGER(fieldVector);
                    Marshal.Copy(MakeTypedArray<int>(values), 0, nvector, values.Length);
                    break;
                default:
                    // Any other type goes through Convert.ChangeType to string, and each string
                    // becomes a CHARSXP element.
                    string[] strings = MakeTypedArray<string>(values);
                    for (int j = 0; j < strings.Length; j++) {
                        IntPtr charVector = Teldatia.RInterface.Engine.PInvoke.R.Rf_mkChar(strings[j] ?? "");
						Teldatia.RInterface.Engine.PInvoke.R.Rf_protect(charVector);
						Teldatia.RInterface.Engine.PInvoke.R.SET_STRING_ELT(fieldVector, j, charVector);
						Teldatia.RInterface.Engine.PInvoke.R.Rf_unprotect(1);
					}
					break;
            }
        }

        /// <summary>
        /// Converts each value to T with Convert.ChangeType; DateTime values are first turned into
        /// seconds since 1970 so they can become doubles. A null gives default(T).
        /// </summary>
        private T[] MakeTypedArray<T>(object[] values) {
            T[] resultv = new T[values.Length];
            var pos = 0;
            foreach (var o in values) {
                if (o == null) {
                    resultv[pos] = default(T);
                } else {
					if (o is DateTime)
                    	resultv[pos] = (T)Convert.ChangeType(((DateTime)o - new DateTime(1970, 1, 1, 0, 0, 0)).TotalSeconds, typeof(T));
                    else
                    	resultv[pos] = (T)Convert.ChangeType(o, typeof(T));
                }
                pos++;
            }
            return resultv;
        }

        /// <summary>
        /// Allocates an R vector of the type matching a .NET type and returns it with exactly one
        /// protection that the caller must release. DateTime vectors are REALSXP and also get the
        /// POSIXct class and GMT tzone here, so callers need not add them.
        /// </summary>
        private IntPtr GetProtectedVectorForType(Type type, int len) {
            bool needDate = false;
            Teldatia.RInterface.Engine.PInvoke.SEXPTYPE vectype;
            switch (type.Name) {
                case "DateTime":
                    vectype = Teldatia.RInterface.Engine.PInvoke.SEXPTYPE.REALSXP;
                    needDate = true;
                    break;
                case "Double":
                case "Single":
                case "Decimal":
                    vectype = Teldatia.RInterface.Engine.PInvoke.SEXPTYPE.REALSXP;
                    break;
                case "Int32":
                case "Int16":
                case "Int64":
                    vectype = Teldatia.RInterface.Engine.PInvoke.SEXPTYPE.INTSXP;
                    break;
                case "Boolean":
                    vectype = Teldatia.RInterface.Engine.PInvoke.SEXPTYPE.LGLSXP;
                    break;
                default:
                    vectype = Teldatia.RInterface.Engine.PInvoke.SEXPTYPE.STRSXP;
                    break;
            }

			IntPtr vector = Teldatia.RInterface.Engine.PInvoke.R.Rf_allocVector(vectype, len);
			Teldatia.RInterface.Engine.PInvoke.R.Rf_protect(vector);

			if (needDate) {
				// The recursive call takes the string branch, which sets no attributes, so the
				// recursion stops there.
				IntPtr dt_classattrib = GetProtectedVectorForType(typeof(string), 2);
				FillVector(dt_classattrib, new object[]{"POSIXt", "POSIXct"}, typeof(string));
				Teldatia.RInterface.Engine.PInvoke.R.Rf_setAttrib(vector, R_ClassSymbol, dt_classattrib);
				IntPtr tzoneSymbol = Teldatia.RInterface.Engine.PInvoke.R.Rf_install("tzone");
				Teldatia.RInterface.Engine.PInvoke.R.Rf_protect(tzoneSymbol);
				Teldatia.RInterface.Engine.PInvoke.R.Rf_setAttrib (vector, tzoneSymbol, Teldatia.RInterface.Engine.PInvoke.R.Rf_mkString("GMT"));
				// Releases the class vector and the tzone symbol, leaving only the returned vector
				// protected.
				Teldatia.RInterface.Engine.PInvoke.R.Rf_unprotect(2);
			}

            return vector;
        }

        /// <summary>
        /// Binds an integer vector of length one.
        /// </summary>
        public REngine SetVar(string name, int value) {
            IntPtr scalar = Teldatia.RInterface.Engine.PInvoke.R.Rf_ScalarInteger(value);
            IntPtr s = Teldatia.RInterface.Engine.PInvoke.R.Rf_install(name);
			Teldatia.RInterface.Engine.PInvoke.R.Rf_protect(scalar);
			Teldatia.RInterface.Engine.PInvoke.R.Rf_protect(s);

			Teldatia.RInterface.Engine.PInvoke.R.Rf_setVar(s, scalar, R_Global_Env);
			Teldatia.RInterface.Engine.PInvoke.R.Rf_unprotect(2);

			return this;
        }





        private void OnBusy(uint param) {

        }

        private void OnCallback() {

        }

        /// <summary>
        /// Forwards R console output to WriteMessage subscribers; without subscribers the text is
        /// dropped.
        /// </summary>
        private int OnWriteConsole(string message) {
            if (null != WriteMessage) {
                WriteMessage(this, new MessageEventArgs { Message = message });
            }
            return 0;
        }

        private int OnYesNoCancel(string msg) {
            return 0;
        }

        private void OnShowMessage(string msg) {

        }

        /// <summary>
        /// Supplies a console line to R from AskForInput. R provides a buffer of length bytes, and
        /// the reply is written as UTF-8 followed by a newline and a terminating zero. Without a
        /// subscriber, 0 is returned and nothing is written.
        /// </summary>
        private int OnReadConsole(string prompt, IntPtr buffer, uint length, uint addToHistory) {
            if (null != AskForInput) {
                AskUserEventArgs q = new AskUserEventArgs { Prompt = prompt };
                AskForInput(this, q);
                var buf = Encoding.UTF8.GetBytes(q.UserReply + "\n" + '\0');
                long capacity = length;
                // Overlong replies are cut down to capacity-2 bytes to leave room for the newline
                // and the zero. For reply "abc" and length 4: buf is 5 bytes, count = min(2, 3) =
                // 2, and the buffer becomes "ab\n\0".
                if (buf.Length > capacity) {
                    // With fewer than two bytes there is no room for the newline and terminator,
                    // so nothing is written.
                    if (capacity < 2)
                        return 0;
                    int count = (int)Math.Min(capacity - 2, buf.Length - 2);
                    // Bytes of the form 10xxxxxx continue a UTF-8 sequence; stepping back past
                    // them keeps the cut from splitting a multi-byte character.
                    while (count > 0 && (buf[count] & 0xC0) == 0x80)
                        count--;
                    buf[count] = (byte)'\n';
                    buf[count + 1] = 0;
                    Array.Resize(ref buf, count + 2);
                }
                Marshal.Copy(buf, 0, buffer, buf.Length);
                // A null reply still writes "\n\0" but returns 0.
                return q.UserReply == null ? 0 : q.UserReply.Length + 1;
            } else
                return 0;
        }

        /// <summary>
        /// R's NA_integer_ value, read from R.dll at startup.
        /// </summary>
        public int NaInteger {
            get;
            internal set;
        }

        public double NaReal {
            get;
            internal set;
        }

        public double NaN {
            get;
            internal set;
        }

        public double InfinitePositive {
            get;
            internal set;
        }

        public double InfiniteNegative {
            get;
            internal set;
        }

        internal IntPtr GetUnboundValue() {
            return R_UnboundValue;
        }

        /// <summary>
        /// Finds the R installation: R_HOME wins, otherwise the InstallPath value under
        /// SOFTWARE\R-core\R in the registry is read into a 600-byte buffer. Throws when neither
        /// gives a path. The result is written back to R_HOME so R itself sees the same home.
        /// </summary>
        private void ProbeEnvironment() {
            homeDirectory = Environment.GetEnvironmentVariable("R_HOME");
            if (string.IsNullOrEmpty(homeDirectory)) {
                UIntPtr main;
                if (0 == Teldatia.RInterface.Engine.PInvoke.Winapi.RegOpenKeyEx(0x80000002u, @"SOFTWARE\R-core\R", 0, 1, out main)) {
                    uint subtype;
                    UInt32 pcbData = 600;
                    StringBuilder pvData = new StringBuilder();
                    pvData.EnsureCapacity((int)pcbData);
                    Teldatia.RInterface.Engine.PInvoke.Winapi.RegQueryValueEx(main, "InstallPath", 0, out subtype, pvData, ref pcbData);
                    homeDirectory = pvData.ToString();
                }
            }
            if (string.IsNullOrEmpty(homeDirectory))
                throw new Exception("R home variable not set. R does not appear in the registry as well. Please ensure R is installed and properly configured.");

            homeUser = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            Environment.SetEnvironmentVariable("R_HOME", homeDirectory);
        }


        public void Dispose() {
        }

        /// <summary>
        /// Only the interactive engine enters R's read-eval loop, which reads its input through
        /// OnReadConsole and so through AskForInput.
        /// </summary>
        public void Start() {
            if (interactive)
				Teldatia.RInterface.Engine.PInvoke.R.run_Rmainloop();
        }

        /// <summary>
        /// Inverse of the non-converting DateTime SetVar: seconds since 1970 become a DateTime of
        /// unspecified Kind.
        /// </summary>
        internal DateTime FromUnix(double q) {
            return new DateTime(1970, 1, 1, 0, 0, 0) + TimeSpan.FromSeconds(q);
        }

        /// <summary>
        /// Converts an R vector to a .NET array by its type: numeric to double[], or DateTime[] for
        /// POSIXct; logical to bool[]; integer to int[]; character to string[]. Any other type
        /// gives null.
        /// </summary>
        internal Array ToNetArray(IntPtr col) {
            int count = Teldatia.RInterface.Engine.PInvoke.R.Rf_length(col);
            Array result;
            // Numeric vectors are checked first; only those with exactly the POSIXct class pair
            // become DateTime values.
            if (Teldatia.RInterface.Engine.PInvoke.R.Rf_isReal(col)) {
                double[] arr = new double[count];
                Marshal.Copy(Teldatia.RInterface.Engine.PInvoke.R.REAL(col), arr, 0, count);
                if (IsDateTime(col)) {
                    result = arr.Select(q => FromUnix(q)).ToArray();
                } else {
                    result = arr;
                }
            } else if (Teldatia.RInterface.Engine.PInvoke.R.Rf_isLogical(col)) {
                int[] arr = new int[count];
                Marshal.Copy(Teldatia.RInterface.Engine.PInvoke.R.INTEGER(col), arr, 0, count);
                result = arr.Select(q => q != 0).ToArray();
            } else if (Teldatia.RInterface.Engine.PInvoke.R.Rf_isInteger(col)) {
                int[] arr = new int[count];
                Marshal.Copy(Teldatia.RInterface.Engine.PInvoke.R.INTEGER(col), arr, 0, count);
                result = arr;
            } else if (Teldatia.RInterface.Engine.PInvoke.R.Rf_isString(col)) {
                string[] arr = new string[count];
                for (int i = 0; i < count; i++) {
                    var charVector = Teldatia.RInterface.Engine.PInvoke.R.STRING_ELT(col, i);
					Teldatia.RInterface.Engine.PInvoke.R.Rf_protect(charVector);
					try {
                    	arr[i] = Teldatia.RInterface.Engine.PInvoke.R.R_CHAR(charVector);
					} catch (Exception) {
						// If R_CHAR throws, the characters are read straight from the CHARSXP
						// pointer as ANSI with a length taken from Rf_length.
						arr[i]=Marshal.PtrToStringAnsi(charVector, Teldatia.RInterface.Engine.PInvoke.R.Rf_length(charVector)+8);
					}
					Teldatia.RInterface.Engine.PInvoke.R.Rf_unprotect(1);
				}
                result = arr;
            } else
                result = null;

            return result;
        }

        /// <summary>
        /// True only for the exact class vector c("POSIXt","POSIXct") in that order, as the SetVar
        /// overloads write it.
        /// </summary>
        internal bool IsDateTime(IntPtr var) {
            var classes = GetClass(var);
            if (classes.Length != 2)
                return false;
            return classes[0] == "POSIXt" && classes[1] == "POSIXct";
        }

        /// <summary>
        /// Reads the row.names attribute through ToNetArray, giving int[] for integer row names and
        /// string[] for character ones.
        /// </summary>
        internal Array GetRowNames(IntPtr obj) {
            Array result = null;
            var rn = Teldatia.RInterface.Engine.PInvoke.R.Rf_getAttrib(obj, R_RowNamesSymbol);
			Teldatia.RInterface.Engine.PInvoke.R.Rf_protect(rn);
			result = ToNetArray(rn);
			Teldatia.RInterface.Engine.PInvoke.R.Rf_unprotect(1);
			return result;
        }

		/// <summary>
		/// Reads the names attribute through ToNetArray; an object without names gives R_NilValue,
		/// which none of the type tests accept, so the result is null.
		/// </summary>
		internal Array GetNames(IntPtr obj) {
			Array result = null;
			var names = Teldatia.RInterface.Engine.PInvoke.R.Rf_getAttrib(obj, R_NamesSymbol);
			Teldatia.RInterface.Engine.PInvoke.R.Rf_protect(names);
			result = ToNetArray(names);
			Teldatia.RInterface.Engine.PInvoke.R.Rf_unprotect(1);
			return result;
		}
    }
}
