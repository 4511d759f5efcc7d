/*
 * Reads one named R variable from an R environment and copies it into .NET values: arrays and
 * scalars of doubles, integers, booleans, strings and dates, data frames as row arrays, and
 * numeric matrices as jagged arrays. Every public accessor follows the same path: turn the name
 * into a symbol, look it up in the stored environment, protect both objects, check that the value
 * is bound and of the right type, copy the data out, then unprotect exactly those two objects. The
 * check helpers take the count to unprotect, so a failed check still releases both protections
 * before throwing. The engine supplies the unbound sentinel, the class and date tests, the
 * dimension and name attributes, and column conversion.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Teldatia.RInterface.Engine.PInvoke;
using System.Runtime.InteropServices;

namespace Teldatia.RInterface.Engine
{
    /// <summary>
    /// Implementation of <see cref="IVarAccessor"/> interface.
    /// </summary>
    internal class VarAccessor : IVarAccessor
    {
        #region Constructor

        /// <summary>
        /// Only stores the arguments. The variable is looked up again on each accessor call, so
        /// every read sees the binding as it is at that moment, and an undefined name is reported
        /// only then.
        /// </summary>
        public VarAccessor(string name, IntPtr env, REngine engine)
        {
            this.env = env;
            this.name = name;
            this.engine = engine;
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Checks if supplied value's type is unknown or unbound
        /// If value is unbound the <see cref="Exception"/> is thrown. Otherwise, nothing happends and 
        /// execution continues as normal.
        /// </summary>
        /// <param name="p">Pointer to variable to check for unknown type.</param>
        /// <param name="free">Number of items to unprotect.</param>
        /// <param name="name">Name of the variable to check. Used for building a nice error message</param>
        private void CheckIfUnbound(IntPtr p, int free, string name)
        {
            // Compares by identity against the engine's unbound sentinel, which Rf_findVar returns
            // in place of a null pointer when the symbol has no binding in env or its enclosing
            // environments.
            if (p == engine.GetUnboundValue())
            {
                // Releases the caller's protections before throwing, because the exception skips
                // the caller's own Rf_unprotect(2) and would otherwise leave the protect stack
                // unbalanced.
                R.Rf_unprotect(free);
                throw new Exception(string.Format("Symbol {0} is not defined.",name));
            }
        }

        /// <summary>
        /// Checks if supplied value is a scalar. If it is not throws an
        /// informative error message
        /// </summary>
        /// <param name="len">Length to check.</param>
        /// <param name="free">Number of items to unprotect.</param>
        /// <param name="name">Name of the variable to check. Used for building a nice error message</param>
        private void CheckIfScalar(int len, int free, string name)
        {
            // Zero-length vectors fail as well: numeric(0) has len 0 and is rejected just like a
            // vector of length 3.
            if (len != 1)
            {
                R.Rf_unprotect(free);
                throw new Exception(string.Format("{0} is not a scalar value.", name));
            }
        }
        
        #endregion

        #region IVarAccessor Members

        /// <summary>
        /// Returns the variable's value(s) as <see cref="T:Double[]"/>.
        /// </summary>
        public double[] AsRealArray()
        {
            // Both the symbol and the value are protected, which is why every check in this method
            // passes 2 as the unprotect count.
            IntPtr s = R.Rf_install(name);
            R.Rf_protect(s);
            IntPtr p = R.Rf_findVar(s, env);
            R.Rf_protect(p);

            CheckIfUnbound(p, 2, name);
            
            // Only double vectors pass. An integer vector such as 1:3 is refused rather than
            // widened.
            if (!R.Rf_isReal(p))
                ThrowNonCompatible(2);


            int len = R.Rf_length(p);
            double[] result = new double[len];
            // Copies len doubles straight from the vector's data pointer. When len is 0 the result
            // is an empty array.
            Marshal.Copy(R.REAL(p), result, 0, len);

            R.Rf_unprotect(2);
            return result;
        }

        /// <summary>
        /// Returns the variable's value(s) as <see cref="double"/>.
        /// </summary>
        public double AsReal()
        {
            IntPtr s = R.Rf_install(name);
            R.Rf_protect(s);
            IntPtr p = R.Rf_findVar(s, env);
            R.Rf_protect(p);

            CheckIfUnbound(p, 2, name);
            
            if (!R.Rf_isReal(p))
                ThrowNonCompatible(2);

            int len = R.Rf_length(p);
            CheckIfScalar(len, 2, name);

            // After CheckIfScalar, len is 1, so this is a one-element buffer and element 0 is the
            // value.
            double[] result = new double[len];
            Marshal.Copy(R.REAL(p), result, 0, len);

            R.Rf_unprotect(2);
            return result[0];
        }

        /// <summary>
        /// Returns the variable's value(s) as <see cref="Int32[]"/>.
        /// </summary>
        public int[] AsIntegerArray()
        {
            IntPtr s = R.Rf_install(name);
            R.Rf_protect(s);
            IntPtr p = R.Rf_findVar(s, env);
            R.Rf_protect(p);

            CheckIfUnbound(p, 2, name);
            
            // Only integer vectors pass. A double vector such as c(1, 2) is refused even when
            // every value is whole.
            if (!R.Rf_isInteger(p))
                ThrowNonCompatible(2);

            int len = R.Rf_length(p);
            int[] result = new int[len];
            Marshal.Copy(R.INTEGER(p), result, 0, len);

            R.Rf_unprotect(2);
            return result;
        }

        /// <summary>
        /// Returns the variable's value(s) as <see cref="Int32"/>.
        /// </summary>
        public int AsInteger()
        {
            IntPtr s = R.Rf_install(name);
            R.Rf_protect(s);
            IntPtr p = R.Rf_findVar(s, env);
            R.Rf_protect(p);

            CheckIfUnbound(p, 2, name);
            
            if (!R.Rf_isInteger(p))
                ThrowNonCompatible(2);

            int len = R.Rf_length(p);
            CheckIfScalar(len, 2, name);

            int[] result = new int[len];
            Marshal.Copy(R.INTEGER(p), result, 0, len);

            R.Rf_unprotect(2);
            return result[0];
        }

        /// <summary>
        /// Returns the variable's value(s) as <see cref="Boolean[]"/>.
        /// </summary>
        public bool[] AsLogicalArray()
        {
            IntPtr s = R.Rf_install(name);
            R.Rf_protect(s);
            IntPtr p = R.Rf_findVar(s, env);
            R.Rf_protect(p);

            CheckIfUnbound(p, 2, name);
            
            if (!R.Rf_isLogical(p))
                ThrowNonCompatible(2);

            int len = R.Rf_length(p);
            // R stores logicals as 32-bit ints, so they are read through INTEGER into an int
            // buffer and then mapped with nonzero meaning true. R's NA logical is a nonzero int,
            // so it comes back as true.
            int[] result = new int[len];
            Marshal.Copy(R.INTEGER(p), result, 0, len);

            R.Rf_unprotect(2);
            return result.Select(i=>i!=0).ToArray<bool>();
        }

        /// <summary>
        /// Returns the variable's value(s) as <see cref="Boolean"/>.
        /// </summary>
        public bool AsLogicalScalar()
        {
            IntPtr s = R.Rf_install(name);
            R.Rf_protect(s);
            IntPtr p = R.Rf_findVar(s, env);
            R.Rf_protect(p);

            CheckIfUnbound(p, 2, name);
            
            if (!R.Rf_isLogical(p))
                ThrowNonCompatible(2);

            int len = R.Rf_length(p);
            CheckIfScalar(len, 2, name);

            int[] result = new int[len];
            Marshal.Copy(R.INTEGER(p), result, 0, len);

            R.Rf_unprotect(2);
            // Uses the same nonzero test as the array version, so NA also reads as true here.
            return (result[0]!=0);
        }

        /// <summary>
        /// Returns the variable's value(s) as <see cref="String[]"/>.
        /// </summary>
        public string[] AsStringArray()
        {
            IntPtr s = R.Rf_install(name);
            R.Rf_protect(s);
            IntPtr p = R.Rf_findVar(s, env);
            R.Rf_protect(p);

            CheckIfUnbound(p, 2, name);
            
            if (!R.Rf_isString(p))
                ThrowNonCompatible(2);

            int len = R.Rf_length(p);
            string[] result = new string[len];
            for (int i = 0; i < result.Length; i++)
            {
                // Each element is a CHARSXP fetched by index and turned into a managed string by
                // Rf_translateChar. Strings are not bulk-copied the way numeric data is.
                result[i] = R.Rf_translateChar(R.STRING_ELT(p, i));
            }
            R.Rf_unprotect(2);
            return result;
        }

        /// <summary>
        /// Returns the variable's value(s) as <see cref="string"/>.
        /// </summary>
        public string AsString()
        {
            IntPtr s = R.Rf_install(name);
            R.Rf_protect(s);
            IntPtr p = R.Rf_findVar(s, env);
            R.Rf_protect(p);

            CheckIfUnbound(p, 2, name);
            
            if (!R.Rf_isString(p))
                ThrowNonCompatible(2);

            int len = R.Rf_length(p);
            CheckIfScalar(len, 2, name);

            string[] result = new string[len];
            // Only element 0 is translated, since CheckIfScalar guarantees there is exactly one.
            result[0] = R.Rf_translateChar(R.STRING_ELT(p, 0));
            
            R.Rf_unprotect(2);
            return result[0];
        }

        /// <summary>
        /// Returns the variable's value(s) as <see cref="DateTime[]"/>.
        /// </summary>
        public DateTime[] AsDateTimeArray()
        {
            IntPtr s = R.Rf_install(name);
            R.Rf_protect(s);
            IntPtr p = R.Rf_findVar(s, env);
            R.Rf_protect(p);

            CheckIfUnbound(p, 2, name);

            // engine.IsDateTime decides what counts as a date-time. The data is then read through
            // REAL as doubles.
            if (!CheckIfDateTime(p))
                ThrowNonCompatible(2);
            
            
            int len = R.Rf_length(p);
            double[] result = new double[len];
            Marshal.Copy(R.REAL(p), result, 0, len);

            R.Rf_unprotect(2);
            // Conversion runs after unprotecting, because the doubles are already in managed
            // memory and no longer depend on the R object.
            return result.Select(q=>engine.FromUnix(q)).ToArray();
        }

        /// <summary>
        /// Returns the variable's value(s) as <see cref="DateTime"/>.
        /// </summary>
        public DateTime AsDateTime()
        {
            IntPtr s = R.Rf_install(name);
            R.Rf_protect(s);
            IntPtr p = R.Rf_findVar(s, env);
            R.Rf_protect(p);

            CheckIfUnbound(p, 2, name);

            if (!CheckIfDateTime(p))
                ThrowNonCompatible(2);

            int len = R.Rf_length(p);
            CheckIfScalar(len, 2, name);

            double[] result = new double[len];
            Marshal.Copy(R.REAL(p), result, 0, len);

            R.Rf_unprotect(2);
            return engine.FromUnix(result[0]);
        }

        /// <summary>
        /// Returns the variable's value(s) as <see cref="T:IEnumerable&lt; object[] &gt;"/>.
        /// </summary>
        public IEnumerable<object[]> AsDataFrame(out Array colNames, out Array rowNames)
        {
            IntPtr s = R.Rf_install(name);
            R.Rf_protect(s);
            IntPtr p = R.Rf_findVar(s, env);
            R.Rf_protect(p);

            CheckIfUnbound(p, 2, name);

            // CheckIfFrame accepts only a class attribute made of exactly one entry, "data.frame".
            if (!CheckIfFrame(p))
                ThrowNonCompatible(2);

            // number of columns
            int len = R.Rf_length(p);

            // Replaced by MakeList on the first column. If the frame has no columns, it stays as
            // an empty list and is returned that way.
            var toRet = new List<object[]>();

            List<Array> collector = new List<Array>();
            int rows = 0;
            for (int col = 0; col < len; col++)
            {
                // A data frame is a list whose elements are its columns, so VECTOR_ELT indexes
                // columns. Each column is protected only while ToNetArray converts it.
                IntPtr objCol = R.VECTOR_ELT(p,col);
                R.Rf_protect(objCol);

                // number of rows
                rows = R.Rf_length(objCol);
                // The row grid is sized from the first column's length, relying on all columns of
                // a data frame having equal length.
                if (col == 0) toRet = MakeList(rows, len);
                collector.Add(engine.ToNetArray(objCol));
                R.Rf_unprotect(1);
            }

            // Transposes the column arrays into row arrays. With columns x = {1, 2} and y = {"a",
            // "b"}, row 0 becomes {1, "a"} and row 1 becomes {2, "b"}.
            for (int j = 0; j < rows; j++)
            {
                for (int i = 0; i < len; i++)
                {
                    Array curcol = collector[i];
                    // If ToNetArray returns null for a column, that column's cells stay null in
                    // every row.
                    if (null != curcol)
                    {
                        toRet[j][i] = curcol.GetValue(j);
                    }
                }
            };

            // The names are read while p is still protected, before the final unprotect.
            rowNames = engine.GetRowNames(p);
            colNames = engine.GetNames(p);
            R.Rf_unprotect(2);
            return toRet;
        }

        /// <summary>
        /// Returns the variable's value(s) as rectangular <see cref="T:Double[2][]"/>.
        /// </summary>
        public double[][] AsMatrixOfReal()
        {
            IntPtr s = R.Rf_install(name);
            R.Rf_protect(s);
            IntPtr p = R.Rf_findVar(s, env);
            R.Rf_protect(p);

            CheckIfUnbound(p, 2, name);

            if (!R.Rf_isReal(p))
                ThrowNonCompatible(2);

            // Reads the dim attribute through the engine. A plain vector or a three-dimensional
            // array fails the length-2 test below.
            int[] dims = engine.GetMatrixDimensions(p);

            if (dims.Length != 2)
            {
                ThrowNonCompatible(2,"dim attribute does not appear to be properly set for a rectangular matrix");
            }

            // Rf_length gives the total element count, rows times columns, which is the flat
            // column-major buffer that CreateRectangularMatrix splits.
            int elems = R.Rf_length(p);
            double[] result = new double[elems];
            Marshal.Copy(R.REAL(p), result, 0, elems);
            double[][] rmat = CreateRectangularMatrix(result, dims);

            R.Rf_unprotect(2);
            return rmat;
        }

        /// <summary>
        /// Returns the variable's value(s) as rectangular <see cref="T:Int32[2][]"/>.
        /// </summary>
        public int[][] AsMatrixOfInteger()
        {
            IntPtr s = R.Rf_install(name);
            R.Rf_protect(s);
            IntPtr p = R.Rf_findVar(s, env);
            R.Rf_protect(p);

            CheckIfUnbound(p, 2, name);

            if (!R.Rf_isInteger(p))
                ThrowNonCompatible(2);

            int[] dims = engine.GetMatrixDimensions(p);

            if (dims.Length != 2)
            {
                ThrowNonCompatible(2, "dim attribute does not appear to be properly set for a rectangular matrix");
            }

            int elems = R.Rf_length(p);
            int[] result = new int[elems];
            Marshal.Copy(R.INTEGER(p), result, 0, elems);
            int[][] rmat = CreateRectangularMatrix(result, dims);

            R.Rf_unprotect(2);
            return rmat;
        }
        #endregion


        #region Private Members

        /// <summary>
        /// The environment searched by every lookup. Together with name, it identifies the
        /// variable, and engine provides the sentinel and helper calls.
        /// </summary>
        private IntPtr env;
        private string name;
        private REngine engine;

        #endregion
        

        /// <summary>
        /// Preallocates rows object arrays of width cols, so the transpose loop can assign cells by
        /// index without growing anything.
        /// </summary>
        private List<object[]> MakeList(int rows, int cols)
        {
            List<Object[]> coll = new List<object[]>(rows);
            for (int i = 0; i < rows; i++)
            {
                coll.Add(new object[cols]);
            }

            return coll;
        }

        /// <summary>
        /// A class vector with several entries is rejected even if one of them is "data.frame". For
        /// example, c("tbl_df", "tbl", "data.frame") returns false.
        /// </summary>
        private bool CheckIfFrame(IntPtr var)
        {
            string[] names = engine.GetClass(var);
            if (names.Length != 1)
                return false;
            else return (names[0] == "data.frame");
        }

        private bool CheckIfDateTime(IntPtr var)
        {
            return engine.IsDateTime(var);
        }

        /// <summary>
        /// Unprotects first, because the throw skips the caller's own cleanup. This overload gives
        /// only a generic message.
        /// </summary>
        private void ThrowNonCompatible(int unprotect)
        {
            R.Rf_unprotect(unprotect);
            throw new InvalidOperationException("Type not compatible.");
        }

        /// <summary>
        /// Appends additional directly after the colon, with no separator added.
        /// </summary>
        private void ThrowNonCompatible(int unprotect, string additional)
        {
            R.Rf_unprotect(unprotect);
            throw new InvalidOperationException("Type not compatible:" + additional);
        }

        /// <summary>
        /// R matrices are column-major, so the outer array holds columns: dims[1] arrays, each of
        /// length dims[0]. For dims {2, 3} and res {a, b, c, d, e, f}, rmat[0] = {a, b}, rmat[1] =
        /// {c, d} and rmat[2] = {e, f}, so rmat[col][row] reads element (row, col).
        /// </summary>
        private T[][] CreateRectangularMatrix<T>(T[] res, int[] dims)
        {
            T[][] rmat = new T[dims[1]][];
            for (int i = 0; i < rmat.Length; i++)
                rmat[i] = new T[dims[0]];

            for (int i = 0; i < dims[1]; i++)
            {
                for (int j = 0; j < dims[0]; j++)
                {
                    // Column i starts at offset i * dims[0] in the flat buffer. For example, with
                    // dims[0] = 2, column 1 begins at index 2.
                    rmat[i][j] = res[i * dims[0] + j];
                }
            }

            return rmat;

        }

    }
}
