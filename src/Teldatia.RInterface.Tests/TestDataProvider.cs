/*
 * Builds fixed sample data for the tests: a small array of typed DataItem records, and a list of
 * mixed-type tuples that Engine tests send to R as a data frame and compare against a second
 * call's output.
 */
using System;
using System.Collections.Generic;

namespace Teldatia.RInterface.Tests
{
	public class DataItem
	{
		public string Country
		{
			get;
			set;
		}
		public double Pil
		{
			get;
			set;
		}
	}

	public class TestDataProvider
	{
		public static DataItem[] GetDataset()
		{
			return new DataItem[] {
				new DataItem{
					Country = "Italia",
					Pil = 2300
				},
				new DataItem{
					Country = "Irlanda",
					Pil = 1300
				},
				new DataItem{
					Country = "Romania",
					Pil = 3300
				},
				new DataItem{
					Country = "Afganistan",
					Pil = 7
				}
			};
		}

		/// <summary>
		/// Builds a new list on every call, so the Engine test can get a fresh copy to compare with
		/// what came back from R.
		/// </summary>
		public static IEnumerable<object[]> GetDatasetTuples() {
			List<object[]> datas = new List<object[]>();
			datas.Add(new object[]{
					"Italia",
					3,
					1.4,
					(decimal)4,
					15.5,
					true,
					new DateTime(2008,01,01),
					"A"
				});
			datas.Add(new object[]{
					"Francia",
					3,
					1.7,
					(decimal)15,
					19.3,
					false,
					new DateTime(2008,01,02),
					"B"
				});
			datas.Add(new object[]{
					"Germania",
					4,
					1.9,
					(decimal)18,
					19.11,
					false,
					new DateTime(2008,01,03),
					"C"
				});
			datas.Add(new object[]{
					"Romania",
					11,
					1.11,
					(decimal)11,
					99.5,
					false,
					new DateTime(2008,01,04),
					"D"
				});
			// Unlike the other rows, this one has null in the fourth position and a decimal in the
			// fifth, so those columns mix types and contain a missing value.
			datas.Add(new object[]{
					"Regno Unito",
					18,
					1.23,
					null,
					(decimal)14,
					true,
					new DateTime(2008,01,05),
					"E"
				});
			datas.Add(new object[]{
					"Spagna",
					66,
					1.87,
					(decimal)66,
					18.3,
					false,
					new DateTime(2008,01,06),
					"F"
				});
			return datas;
		}
	}
}
