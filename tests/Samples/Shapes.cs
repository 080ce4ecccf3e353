/*
 * Shapes, generics, structs, events and loops used as conversion input. Each Shape construction
 * bumps the static created count, which all subclasses share. Cache<T> keeps a separate list and
 * hit count for each type argument, so Cache<int> and Cache<string> never share them. Counter
 * raises OnChanged from its Count setter.
 */
using System;
using System.Collections.Generic;

namespace Samples.Shapes
{
	public interface IShape
	{
		double Area();
		string Name { get; }
	}

	public abstract class Shape : IShape
	{
		protected static int created;

		protected Shape()
		{
			// This runs for every derived instance, because Rectangle's constructor chains here
			// implicitly.
			created++;
		}

		public abstract double Area();

		public virtual string Name
		{
			get { return "shape"; }
		}

		public static int Created
		{
			get { return created; }
		}
	}

	public class Rectangle : Shape
	{
		private readonly double width;
		private readonly double height;

		public Rectangle(double width, double height)
		{
			this.width = width;
			this.height = height;
		}

		public override double Area()
		{
			return width * height;
		}

		public override string Name
		{
			get { return "rectangle"; }
		}
	}

	public class Square : Rectangle
	{
		public Square(double side) : base(side, side)
		{
		}
	}

	public class Maker
	{
		public virtual T Make<T>(T seed)
		{
			return seed;
		}
	}

	public class CopyMaker : Maker
	{
		public override T Make<T>(T seed)
		{
			return base.Make(seed);
		}
	}

	public class Cache<T>
	{
		private static readonly List<T> shared = new List<T>();
		private static int hits;

		public static int Hits
		{
			get { return hits; }
			set { hits = value; }
		}

		public static void Hit(int n)
		{
			hits += n;
		}

		public Entry<int> First()
		{
			Entry<int> entry = new Entry<int>();
			// This reads the size of the list belonging to this closed T, not to Entry's int.
			entry.Value = shared.Count;
			return entry;
		}

		public class Entry<U>
		{
			public U Value;
		}
	}

	public enum Color
	{
		Red,
		Green,
		/// <summary>
		/// Blue skips 2 and 3, so a value cast to 2 also falls into Describe's default branch.
		/// </summary>
		Blue = 4
	}

	public struct Point
	{
		public int X;
		public int Y;

		public Point(int x, int y)
		{
			X = x;
			Y = y;
		}

		public Point Offset(int dx)
		{
			// Copying this leaves the receiver's X untouched, so Offset returns a shifted point
			// instead of moving the original.
			Point copy = this;
			copy.X += dx;
			return copy;
		}
	}

	public delegate void Changed(int value);

	public class Counter
	{
		public event Changed OnChanged;
		private int count;

		public int Count
		{
			get { return count; }
			set
			{
				count = value;
				// Handlers run after the field is updated, so they see the new value. With no
				// subscribers, the check skips the call.
				if (OnChanged != null)
					OnChanged(value);
			}
		}

		public class Step
		{
			public int Size = 1;
			public int? Limit;

			public int Bound()
			{
				// With Limit null, Bound returns Size, which is 1 by default; with Limit 5 it
				// returns 5.
				return Limit ?? Size;
			}
		}
	}

	public static class Algorithms
	{
		public static int Sum(int[] values)
		{
			int total = 0;
			for (int i = 0; i < values.Length; i++)
				total += values[i];
			for (int i = 0; i < 2; i++)
				total += i;
			return total;
		}

		public static IEnumerable<int> Evens(int count)
		{
			// The loop is deferred until enumeration; a count of 3 yields 0, 2, 4.
			for (int i = 0; i < count; i++)
				yield return i * 2;
		}

		public static string Describe(Color color)
		{
			switch (color)
			{
				case Color.Red:
					return "red";
				case Color.Green:
					return "green";
				default:
					return "other";
			}
		}

		public static int Parse(string text)
		{
			try
			{
				return int.Parse(text);
			}
			catch (FormatException)
			{
				// Only format errors map to -1; null or overflowing input still throws.
				return -1;
			}
		}

		public static int ParseOrThrow(string text)
		{
			try
			{
				return int.Parse(text);
			}
			catch (FormatException)
			{
				throw;
			}
			catch (OverflowException)
			{
				throw;
			}
		}

		public static List<T> Filter<T>(List<T> items, Predicate<T> keep)
		{
			List<T> result = new List<T>();
			foreach (T item in items)
				if (keep(item))
					result.Add(item);
			return result;
		}

		public static T FirstOrNull<T>(List<T> items) where T : class
		{
			return items.Count > 0 ? items[0] : null;
		}

		public static Type ListType()
		{
			return typeof(List<>);
		}

		public static int CountPositive(List<int> numbers)
		{
			int threshold = 0;
			// The lambda captures threshold, so the filter keeps strictly positive numbers.
			return Filter(numbers, n => n > threshold).Count;
		}
	}
}
