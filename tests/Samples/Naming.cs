/*
 * Sample types for naming and type references: generic and nested types, attributes, members named
 * like types or keywords, ref and out parameters, closures and multidimensional arrays. Names
 * keeps total and level, which CallSwap, Raise, the returned delegates and Add read or change.
 */
using System;

namespace Samples.Naming
{
	// Recognised by name, from any assembly.
	public class NotRenamedAttribute : Attribute
	{
	}

	public class NewNameAttribute : Attribute
	{
		public NewNameAttribute(string name)
		{
		}
	}

	public class Box<T>
	{
		public Type Kind()
		{
			return typeof(T);
		}

		public bool Holds(object o)
		{
			return o is T;
		}

		public T First(T[] items)
		{
			return items[0];
		}

		public class Lid
		{
		}
	}

	[NotRenamed]
	public class Kept<T>
	{
		public void Keep()
		{
		}
	}

	public sealed class Sealed
	{
		public int String;
		public int plain;
	}

	public enum Level
	{
		Low,
		High
	}

	public class Names
	{
		private int total;
		private Level level;

		[NewName("renamed")]
		public void Original()
		{
		}

		public void Use(Box<string>.Lid lid, Kept<int> kept, int function)
		{
		}

		public Type[] Types()
		{
			return new Type[] { typeof(Names), typeof(int[]), typeof(Box<string>), typeof(int[,]) };
		}

		public static void Swap(ref int a, out int b)
		{
			b = a;
			a++;
		}

		public void CallSwap()
		{
			int x;
			// Swap copies total into x and then increments total, so a total of 3 leaves x at 3
			// and total at 4.
			Swap(ref total, out x);
		}

		public Level Raise()
		{
			// Post-increment returns the old level: starting from Low, it returns Low and leaves
			// level at High.
			return level++;
		}

		public Func<int> Adder(int x)
		{
			Func<int> a = () => total + x;
			Func<int> b = () => total;
			return () => a() + b();
		}

		public EventHandler Resetter()
		{
			return delegate { total = (int)level; };
		}

		public int Add(int x, int[,] grid)
		{
			total += x;
			// The add comes before the shift: total 1 plus x 2 gives 3, which the shift makes 6.
			total <<= 1;
			return grid[0, 1];
		}

		public string Corner()
		{
			string[,] corners = { { "a", "b" }, { "c", "d" } };
			return corners[1, 0];
		}

		public static U Read<U>(Names from)
		{
			return default(U);
		}

		public static int Count<T>(T item) where T : Names
		{
			return Read<string>(item).Length;
		}

		public override string ToString()
		{
			return "names";
		}
	}
}
