using System;
using System.Collections;

namespace testshell
{
	/// <summary>
	/// The groups and tests in the order they were added, index-aligned with the checked list.
	/// </summary>
	public class TestInfoCollection : CollectionBase
	{
		public void Add(TestInfo testInfo)
		{
			List.Add(testInfo);
		}

		public TestInfo this[int index]
		{
			get { return (TestInfo)List[index]; }
		}
	}
}
