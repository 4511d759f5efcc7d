/*
 * NUnit tests that drive one shared R engine from .NET. Each test gets the engine through
 * REngine.GetInstance(false), runs R code with Execute or passes values in with SetVar, and reads
 * them back with GetVar. They check error messages, R's special values, data frame conversion and
 * the one-engine rule. Console text that R writes is gathered in messages by a handler that Setup
 * hooks and TearDown unhooks, so handlers do not pile up on the shared engine. The last test runs
 * the console program in its own process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using NUnit.Framework;

using Teldatia.RInterface.Engine;

namespace Teldatia.RInterface.Tests
{
	[TestFixture]
	public class EngineJobs
	{
		/// <summary>
		/// Every test gets the same engine object back, as the single-engine test asserts with
		/// AreSame.
		/// </summary>
		REngine rEngine = null;
		string messages = "";

		[SetUp]
		public void Setup()
		{
			rEngine = REngine.GetInstance(false);
			rEngine.WriteMessage += rEngine_WriteMessage;
		}

		[TearDown]
		public void Release()
		{
			rEngine.WriteMessage -= rEngine_WriteMessage;
		}

		private void rEngine_WriteMessage(object sender, MessageEventArgs e)
		{
			messages += e.Message;
		}

		[Test]
		public void AnRErrorIsWrittenAndTheNextExecuteWorks()
		{
			// Execute throws a plain Exception with a fixed message, while R's own error text
			// reaches the console and so reaches messages.
			Assert.AreEqual("The R code failed to run.", Assert.Throws<Exception>(() => rEngine.Execute("stop(\"broken on purpose\")")).Message);
			StringAssert.Contains("broken on purpose", messages);
			Assert.AreEqual("The R code could not be parsed.", Assert.Throws<Exception>(() => rEngine.Execute("first <- (")).Message);
			// Running code after the failed parse shows the engine stays usable. The lines here
			// are split by "\r\n".
			rEngine.Execute("first <- 20L\r\nsecond <- first + 1L");
			Assert.AreEqual(21, rEngine.GetVar("second").AsInteger());
		}

		[Test]
		public void SpecialValuesAreRsOwn()
		{
			rEngine.Execute("naInteger <- NA_integer_\nnaReal <- NA_real_\nnotANumber <- NaN\nvalues <- c(Inf, -Inf)");
			Assert.AreEqual(rEngine.NaInteger, rEngine.GetVar("naInteger").AsInteger());
			// NA_real_ and NaN are both IEEE NaN, so the bit patterns are compared to tell R's NA
			// apart from a plain NaN.
			Assert.AreEqual(BitConverter.DoubleToInt64Bits(rEngine.NaReal), BitConverter.DoubleToInt64Bits(rEngine.GetVar("naReal").AsReal()));
			Assert.AreEqual(BitConverter.DoubleToInt64Bits(rEngine.NaN), BitConverter.DoubleToInt64Bits(rEngine.GetVar("notANumber").AsReal()));
			Assert.AreEqual(new double[] { rEngine.InfinitePositive, rEngine.InfiniteNegative }, rEngine.GetVar("values").AsRealArray());
		}

		[Test]
		public void ADataFrameWithoutRowNamesIsNumberedFromOne()
		{
			var tuples = new List<object[]> { new object[] { "a", 1.5 }, new object[] { "b", 2.5 } };
			Array colNames, rowNames;
			var frame = new List<object[]>(rEngine.SetVar("plain", tuples, new string[] { "name", "value" }).GetVar("plain").AsDataFrame(out colNames, out rowNames));
			Assert.AreEqual(new string[] { "name", "value" }, colNames);
			// Without given row names, the frame reads back with integer row names 1 and 2.
			Assert.AreEqual(new int[] { 1, 2 }, rowNames);
			Assert.AreEqual(tuples, frame);
			var gaps = new List<object[]> { new object[] { null, null }, new object[] { "b", 2.5 } };
			// Null cells come back as "" in the text column and 0.0 in the numeric column.
			Assert.AreEqual(new List<object[]> { new object[] { "", 0.0 }, new object[] { "b", 2.5 } }, rEngine.SetVar("gaps", gaps, null).GetVar("gaps").AsDataFrame(out colNames, out rowNames));
			Assert.AreEqual(new string[] { "", "c" }, rEngine.SetVar("texts", new string[] { null, "c" }).GetVar("texts").AsStringArray());
		}

		[Test]
		public void ReadingAnUnknownNameOrAVectorAsAScalarThrows()
		{
			Assert.AreEqual("Symbol neverDefined is not defined.", Assert.Throws<Exception>(() => rEngine.GetVar("neverDefined").AsReal()).Message);
			rEngine.SetVar("twoValues", new double[] { 1, 2 });
			Assert.AreEqual("twoValues is not a scalar value.", Assert.Throws<Exception>(() => rEngine.GetVar("twoValues").AsReal()).Message);
		}

		[Test]
		public void PassingARaggedMatrixOrAnEmptyDataFrameThrows()
		{
			Assert.AreEqual("Each row of a matrix must be the same length",
				Assert.Throws<Exception>(() => rEngine.SetVar("ragged", new double[][] { new double[] { 1, 2 }, new double[] { 3 } })).Message);
			Assert.AreEqual("Cannot create an empty data frame",
				Assert.Throws<Exception>(() => rEngine.SetVar("empty", new List<object[]>(), new string[0])).Message);
		}

		[Test]
		public void OnlyOneEngineInOneModeRuns()
		{
			// Create fails while an engine exists, and asking for interactive mode fails because
			// the engine runs non-interactive.
			Assert.AreEqual("Since R dll is mono-threaded only one engine can be created", Assert.Throws<Exception>(() => REngine.Create()).Message);
			Assert.AreEqual("Can't merge two different interactive mode in the same process.", Assert.Throws<Exception>(() => REngine.GetInstance(true)).Message);
			Assert.AreSame(rEngine, REngine.GetInstance(false));
		}

		[Test]
		public void TheConsoleProgramRunsAnInteractiveSession()
		{
			// q() ends the session, so the print after it never runs. "> [1] 5" shows the prompt
			// printed just before the result.
			string output = RunConsole("x <- c(3, 4)\n\nsqrt(sum(x^2))\nq()\nprint(\"after q\")\n", true);
			StringAssert.Contains("> [1] 5", output);
			StringAssert.DoesNotContain("after q", output);
			StringAssert.Contains("[1] 5", RunConsole("x <- c(3, 4)\nsqrt(sum(x^2))\n", true));
			// Without R_HOME, the program prints this message and still exits with code 0, since
			// RunConsole asserts that.
			StringAssert.Contains("R home variable not set.", RunConsole("", false));
		}

		private string RunConsole(string input, bool withRHome)
		{
			var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "Interfacer.RInterface.Console.dll")) {
				RedirectStandardInput = true,
				RedirectStandardOutput = true
			};
			if (!withRHome)
				start.Environment.Remove("R_HOME");
			using (var console = Process.Start(start))
			{
				console.StandardInput.Write(input);
				// Closing standard input gives the program end of input, so a session with no q()
				// still ends.
				console.StandardInput.Close();
				// Output is read to the end before waiting, so the child cannot block on a full
				// pipe.
				string output = console.StandardOutput.ReadToEnd();
				// The program gets 60000 ms to end.
				Assert.IsTrue(console.WaitForExit(60000), "The console program did not end");
				Assert.AreEqual(0, console.ExitCode, output);
				return output;
			}
		}
	}
}
