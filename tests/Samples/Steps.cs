/*
 * Code written against the Shapes types that a conversion must rewrite: enum comparison, property
 * and event updates, anonymous delegates, an indexer, mixed integer and char arithmetic, a
 * rethrow, generic static properties and a Shape subclass.
 */
using System;
using System.Collections.Generic;
using Samples.Shapes;

namespace Samples.Steps
{
	/// <summary>
	/// Uses of the Shapes types that the pipeline steps rewrite (tests/PipelineStepTests.cs).
	/// </summary>
	public class Lamp
	{
		public Color Tint;
		public int Seen;

		public bool IsRed()
		{
			return Tint == Color.Red;
		}

		public static void Double(Counter counter)
		{
			counter.Count = counter.Count * 2;
		}

		public static void Listen(Counter counter, Changed handler)
		{
			counter.OnChanged += handler;
			// Subscribing and then unsubscribing the same handler leaves OnChanged as it was.
			counter.OnChanged -= handler;
		}

		public static int Filtered(List<int> numbers)
		{
			return Algorithms.Filter(numbers, delegate(int n) { int t = n * 2; return t > 2; }).Count
				+ Algorithms.Filter(numbers, delegate(int n) { int t = n * 3; return t > 3; }).Count;
		}

		public int this[int index]
		{
			get { return index; }
			set { this[index + 1] = this[index] + value; }
		}

		public static double Measure(Array values, long size, char unit)
		{
			// Length times size is a long, and the char adds its character code before the result
			// becomes a double; so 3 values, size 4 and 'A' give 77.
			return values.Length * size + unit;
		}

		public static long Share(long total, long parts)
		{
			return total / parts;
		}

		public static int Third(int count, int size)
		{
			// Integer division runs left to right: 20 / 3 / 3 becomes 6 / 3, which is 2.
			return count / size / 3;
		}

		public static int Code(int[] codes, string text)
		{
			// The first character's code is used as the index, so text must be non-empty and codes
			// must be longer than that code.
			return codes[text[0]];
		}

		public static void Retry(Counter counter)
		{
			try
			{
				Double(counter);
			}
			catch (InvalidOperationException e)
			{
				counter.Count = e.Message.Length;
				throw;
			}
		}

		public void Look()
		{
			Seen = Cache<string>.Hits;
			Cache<int>.Hits = Cache<string>.Hits;
		}
	}

	public interface ISwitch
	{
		event Changed Switched;
	}

	/// <summary>
	/// A derived type with fields, a constructor and a loop over arrays (tests/JavaScriptTests.cs).
	/// </summary>
	public class Square : Shape
	{
		private int[] sides;
		private int turns;
		private Point corner;

		public Square()
		{
			sides = new int[4];
			turns = 1;
		}

		public int Perimeter()
		{
			int[] weights = { 1, 2 };
			int total = 0;
			// weights alternates 1 and 2 by the parity of the side index.
			for (int i = 0; i < sides.Length; i++)
				total += sides[i] * weights[i % 2];
			return total + corner.X;
		}

		public override double Area()
		{
			return turns;
		}
	}
}
