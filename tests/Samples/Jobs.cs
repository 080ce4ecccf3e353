/*
 * Sample types for attribute filtering: Marked and its Twice carry Convert while Skipped does not,
 * and Unmarked, Calculator and the namespace-less GlobalThing carry none.
 */
using System;

namespace Samples.Filtering
{
	public class ConvertAttribute : Attribute
	{
	}

	[Convert]
	public class Marked
	{
		[Convert]
		public int Twice(int x)
		{
			return x * 2;
		}

		public int Skipped()
		{
			return 0;
		}
	}

	public class Unmarked
	{
	}
}

namespace Samples.Auto
{
	public class Calculator
	{
		public int Twice(int x)
		{
			return 2 * x;
		}

		public decimal Money()
		{
			return 1m;
		}
	}
}

public class GlobalThing
{
	public int Value;
}
