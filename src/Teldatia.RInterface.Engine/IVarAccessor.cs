using System;
using System.Collections.Generic;

namespace Teldatia.RInterface.Engine
{
    /// <summary>
    /// Reads the value of an R variable back into .NET, as returned by <see cref="REngine.GetVar"/>.
    /// A value of another type throws <see cref="InvalidOperationException"/>.
    /// </summary>
    public interface IVarAccessor
    {
        double[] AsRealArray();
        double AsReal();
        int[] AsIntegerArray();
        int AsInteger();
        bool[] AsLogicalArray();
        bool AsLogicalScalar();
        string[] AsStringArray();
        string AsString();
        DateTime[] AsDateTimeArray();
        DateTime AsDateTime();
        /// <summary>
        /// The frame's column and row names come back through the out parameters, alongside the
        /// enumerated values.
        /// </summary>
        IEnumerable<object[]> AsDataFrame(out Array colNames, out Array rowNames);
        double[][] AsMatrixOfReal();
        int[][] AsMatrixOfInteger();
    }
}
