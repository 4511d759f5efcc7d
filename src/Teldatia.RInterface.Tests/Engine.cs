/*
 * An NUnit fixture that checks values moving in both directions between C# and an R session driven
 * by REngine. Before each test, Setup gets the engine, hooks its message and input events, and
 * loads a fixed set of C# scalars, arrays, matrices, dates and a tuple table into named R
 * variables through chained SetVar calls. Tests then either run R code with Execute and read the
 * results, or read a preloaded variable through GetVar and an As... conversion and compare it with
 * the source field. The WithWrongType tests call a conversion that does not match the stored type
 * and expect InvalidOperationException.
 */
using System;
using System.Collections.Generic;
using NUnit.Framework;

using Teldatia.RInterface.Engine;

namespace Teldatia.RInterface.Tests
{
	[TestFixture]
	public class Engine
	{
		/// <summary>
		/// Reassigned in every Setup; all tests use the instance returned by GetInstance.
		/// </summary>
		REngine rEngine = null;

		double[] dVector =
			new double[]{
				1,2,3,4,5,6,7,8,9,10,11,12,13,14
			};

		int[] iVector =
			new int[]{
				10,9,8,7,6,5,4,3,2,1,0
			};

		bool[] bVector =
			new bool[]{
				true,
				false,
				false,
				true
			};

		string[] sVector = 
			new string[]{
				"italia","francia","grecia","turchia","romania"
			};

		/// <summary>
		/// Each DateTime.Now is read separately, so the offsets are only roughly one and two
		/// seconds. The tests compare only ToLongDateString, so time-of-day differences do not
		/// matter.
		/// </summary>
		DateTime[] dates = new DateTime[]{
			DateTime.Now,
			DateTime.Now + TimeSpan.FromSeconds(1),
			DateTime.Now + TimeSpan.FromSeconds(2)
		};

		DateTime Now = DateTime.Now;

		/// <summary>
		/// A jagged array of four rows with three values each; imtx below holds the same numbers as
		/// integers.
		/// </summary>
		double[][] matrix = new double[][] {
			new double[]{1,2,3},
			new double[]{4,5,6},
			new double[]{7,8,9},
			new double[]{10,11,12},
		};
		int[][] imtx = new int[][] {
			new int[]{1,2,3},
			new int[]{4,5,6},
			new int[]{7,8,9},
			new int[]{10,11,12},
		};

		/// <summary>
		/// Runs before every test, so variables overwritten by a test (such as mtx in the
		/// identity-matrix tests) are set again before the next one.
		/// </summary>
		[SetUp]
		public void Setup()
		{
			rEngine = REngine.GetInstance(false);
			rEngine.WriteMessage += new EventHandler<MessageEventArgs>(rEngine_WriteMessage);
			rEngine.AskForInput += new EventHandler<AskUserEventArgs>(rEngine_AskForInput);
			rEngine
				.SetVar("var1", "ciao ciao")
				.SetVar("var2", 16.0)
				.SetVar("var3", 555)
				.SetVar("avector", dVector)
				.SetVar("ivector", iVector)
				.SetVar("bvector", bVector)
				.SetVar("svector", sVector)
				.SetVar("stat1", TestDataProvider.GetDatasetTuples(), new string[0], 0)
				.SetVar("Now", Now)
				.SetVar("datevector", dates)
				.SetVar("mtx", matrix)
				.SetVar("imtx", imtx);
		}

		[Test]
		public void ExecuteASimplePortionOfCode()
		{
			// In R, 1:10 gives an integer vector, but multiplying by the literal 2 (a double)
			// makes b real, which is why a is read with AsIntegerArray and b with AsRealArray.
			rEngine
				.Execute(
					@"a<-1:10
                             b<-a*2"
				);
			int[] a = rEngine.GetVar("a").AsIntegerArray();
			Assert.AreEqual(new int[] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10 }, a);
			double[] b = rEngine.GetVar("b").AsRealArray();
			Assert.AreEqual(new double[] { 2, 4, 6, 8, 10, 12, 14, 16, 18, 20}, b);
		}

		[Test]
		public void CreateAnIdentityMatrixAndCheckIt()
		{
			rEngine
				.Execute(
					@"mtx<-matrix(0,4,4)
                             diag(mtx)<-1
                             mtx<-mtx*2
                             "
				);
			double[][] m1 =
				rEngine
					.GetVar("mtx")
					.AsMatrixOfReal();
			// Only diagonal cells are checked. The zeros elsewhere are not asserted.
			for (int i = 0; i < m1[0].Length; i++)
			{
				for (int j = 0; j < m1.Length; j++)
					if (i == j)
						Assert.AreEqual(2, m1[i][j]);
			}
		}

		[Test]
		public void CreateABigIdentityMatrixAndCheckIt()
		{
			// A 1000 x 1000 matrix, so one million values are converted back through
			// AsMatrixOfReal.
			rEngine.Execute(
				@"mtx<-matrix(0,1000,1000)
                             diag(mtx)<-1
                            mtx<-mtx*2
                            "
			);
			double[][] m1 =
				rEngine
					.GetVar("mtx")
					.AsMatrixOfReal();
			for (int i = 0; i < m1[0].Length; i++)
			{
				for (int j = 0; j < m1.Length; j++)
					if (i == j)
						Assert.AreEqual(2, m1[i][j]);
			}
		}

		[Test]
		public void LoadAndDoSomeFancyStuffWithLibraryMass()
		{
			// Needs the MASS package to be installed in R. The test makes no assertions and passes
			// as long as loading and both conversions do not throw.
			rEngine
				.Execute(
					@"library(MASS)
                             q<-painters$Expression
                            frame<-as.data.frame(painters)"
				);
			Array rowNames, colNames;
			int[] q = rEngine.GetVar("q").AsIntegerArray();
			var frame = rEngine.GetVar("frame").AsDataFrame(out rowNames, out colNames);
		}

		[Test, ExpectedException(typeof(InvalidOperationException), UserMessage = "Type not compatible.")]
		public void GettingAPassedMatrixOfIntegerWithWrongType()
		{
			Assert.AreEqual(matrix, rEngine.GetVar("ivector").AsMatrixOfInteger());
		}
		[Test]
		public void GettingAPassedMatrixOfInteger()
		{
			Assert.AreEqual(matrix, rEngine.GetVar("imtx").AsMatrixOfInteger());
		}

		[Test, ExpectedException(typeof(InvalidOperationException), UserMessage = "Type not compatible.")]
		public void GettingAPassedMatrixOfRealWithWrongType()
		{
			Assert.AreEqual(matrix, rEngine.GetVar("avector").AsMatrixOfReal());
		}

		[Test]
		public void GettingAPassedMatrixOfReal()
		{
			Assert.AreEqual(matrix, rEngine.GetVar("mtx").AsMatrixOfReal());
		}

		[Test]
		public void GettingAPassedStringValue()
		{
			Assert.AreEqual("ciao ciao", rEngine.GetVar("var1").AsString());
		}

		[Test, ExpectedException(typeof(InvalidOperationException), UserMessage = "Type not compatible.")]
		public void GettingAPassedStringValueWithWrongType()
		{
			Assert.AreEqual("ciao ciao", rEngine.GetVar("var1").AsInteger());
		}

		[Test]
		public void GettingAPassedIntegerValue()
		{
			Assert.AreEqual(555, rEngine.GetVar("var3").AsInteger());
		}

		[Test, ExpectedException(typeof(InvalidOperationException), UserMessage = "Type not compatible.")]
		public void GettingAPassedIntegerValueWithWrongType()
		{
			Assert.AreEqual(555, rEngine.GetVar("var3").AsRealArray());
		}

		[Test]
		public void GettingAPassedRealArray()
		{
			Assert.AreEqual(dVector, rEngine.GetVar("avector").AsRealArray());
		}

		[Test, ExpectedException(typeof(InvalidOperationException), UserMessage = "Type not compatible.")]
		public void GettingAPassedRealArrayWithWrongType()
		{
			Assert.AreEqual(dVector, rEngine.GetVar("avector").AsDateTimeArray());
		}

		[Test]
		public void GettingAPassedIntegerArray()
		{
			Assert.AreEqual(iVector, rEngine.GetVar("ivector").AsIntegerArray());
		}

		[Test, ExpectedException(typeof(InvalidOperationException), UserMessage = "Type not compatible.")]
		public void GettingAPassedIntegerArrayWithWrongType()
		{
			Assert.AreEqual(iVector, rEngine.GetVar("ivector").AsLogicalArray());
		}

		[Test]
		public void GettingAPassedBoolArray()
		{
			Assert.AreEqual(bVector, rEngine.GetVar("bvector").AsLogicalArray());
		}

		[Test, ExpectedException(typeof(InvalidOperationException), UserMessage = "Type not compatible.")]
		public void GettingAPassedBoolArrayWithWrongType()
		{
			Assert.AreEqual(bVector, rEngine.GetVar("bvector").AsInteger());
		}

		[Test]
		public void GettingAPassedStringArray()
		{
			Assert.AreEqual(sVector, rEngine.GetVar("svector").AsStringArray());
		}
		[Test, ExpectedException(typeof(InvalidOperationException), UserMessage = "Type not compatible.")]
		public void GettingAPassedStringArrayWithWrongType()
		{
			Assert.AreEqual(sVector, rEngine.GetVar("svector").AsReal());
		}

		[Test]
		public void GettingAPassedDateTime()
		{
			Assert.AreEqual(Now.ToLongDateString(), rEngine.GetVar("Now").AsDateTime().ToLongDateString());
		}

		[Test, ExpectedException(typeof(InvalidOperationException), UserMessage = "Type not compatible.")]
		public void GettingAPassedDateTimeWithWrongType()
		{
			Assert.AreEqual(Now.ToLongDateString(), rEngine.GetVar("Now").AsLogicalScalar());
		}

		[Test]
		public void GettingAPassedDateTimeArray()
		{
			var res = rEngine.GetVar("datevector").AsDateTimeArray();
			for (int i = 0; i < res.Length; i++)
				Assert.AreEqual(dates[i].ToLongDateString(), res[i].ToLongDateString());
		}

		[Test, ExpectedException(typeof(InvalidOperationException), UserMessage = "Type not compatible.")]
		public void GettingAPassedDateTimeArrayWithWrongType()
		{
			var res = rEngine.GetVar("datevector").AsStringArray();
		}

		[Test]
		public void GettingAPassedDateFrame()
		{
			Array colNames, rowNames;
			// rowNames.GetValue(i) is later matched against the first element of each source
			// tuple.
			var en = rEngine.GetVar("stat1").AsDataFrame(out colNames, out rowNames);
			var res = new List<object[]>(en);
			var data = new List<object[]>(TestDataProvider.GetDatasetTuples());
			for (int i = 0; i < data.Count; i++)
			{
				// j = 0 holds the row name. Any other column j is compared with res[i][j - 1]
				// because the row-name column is not part of the returned rows. For example, 1.4
				// at data[0][2] is checked against res[0][1].
				for (int j = 0; j < data[i].Length; j++)
				{
					if (j == 0)
					{
						Assert.AreEqual(data[i][j], rowNames.GetValue(i));
					}
					else
					{
						// Null source cells are skipped, such as the missing fourth value in the
						// "Regno Unito" row.
						if (!(null == (data[i][j])))
							Assert.AreEqual(data[i][j], res[i][j - 1], string.Format("Error at {0}-{1}", i, j));
					}
				}
			}
			// Tuples hold 8 values, so this checks 7 generated column names, NONAME1 through
			// NONAME7.
			for (int i = 1; i < data[0].Length; i++)
			{
				Assert.AreEqual(string.Format("NONAME{0}", i), colNames.GetValue(i - 1));
			}
		}

		/// <summary>
		/// Empty: nothing is released or unsubscribed between tests.
		/// </summary>
		[TearDown]
		public void Release()
		{
		}

		/// <summary>
		/// Setup asks for the engine with false, and if R asks for input anyway, this handler fails
		/// the running test.
		/// </summary>
		private void rEngine_AskForInput(object sender, AskUserEventArgs e)
		{
			Assert.IsTrue(false, "This sould not happen in non-interactive mode");
		}

		/// <summary>
		/// Sends R output to the console so it shows up in the test log.
		/// </summary>
		private void rEngine_WriteMessage(object sender, MessageEventArgs e)
		{
			Console.WriteLine(e.Message);
		}
	}
}
