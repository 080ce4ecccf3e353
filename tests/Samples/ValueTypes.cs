/*
 * Structs passed to methods that change, read, keep or return them, plus inheritance cases.
 * Calls.Caller passes one Vec through each kind of callee. Named gets its INamed method from
 * NamedBase, and Cat hides Animal.Sound with a new virtual method instead of overriding it.
 */
using System;

namespace Samples.ValueTypes
{
	public struct Vec
	{
		public int X, Y;

		public Vec(int x, int y)
		{
			X = x;
			Y = y;
		}

		public void Clear()
		{
			X = 0;
		}

		public int Sum()
		{
			return X + Y;
		}
	}

	public struct Cell
	{
		public int X;

		[Samples.Naming.NotRenamed]
		public Cell(int x)
		{
			X = x;
		}
	}

	public enum Kind
	{
		First = 1,
		Second = 2
	}

	public class Calls
	{
		public Vec Kept;
		public Vec V;
		public Kind K;
		public double D;
		public object O;

		public static void Modify(Vec v)
		{
			// This changes only the callee's copy; the caller's Vec keeps its X.
			v.X = 1;
		}

		public static int Read(Vec v)
		{
			return v.X;
		}

		public static void Reset(Vec v)
		{
			v.Clear();
		}

		public static int Total(Vec v)
		{
			return v.Sum();
		}

		public static Vec Make()
		{
			return new Vec(5, 6);
		}

		public static int Width(Cell c)
		{
			return c.X;
		}

		public static T Same<T>(T t)
		{
			return t;
		}

		public int Caller(Vec v)
		{
			Modify(v);
			Reset(v);
			Total(v);
			O = v;
			V = Same(v);
			Kept = new Vec(3, 4);
			Width(new Cell(7));
			return Read(v) + Read(new Vec(1, 2));
		}
	}

	public interface INamed
	{
		string Name();
	}

	public class NamedBase
	{
		public string Name()
		{
			return "base";
		}
	}

	public class Named : NamedBase, INamed
	{
	}

	public class Animal
	{
		public virtual string Sound()
		{
			return "...";
		}
	}

	public class Dog : Animal
	{
		public override string Sound()
		{
			return "woof";
		}
	}

	public class Cat : Animal
	{
		public new virtual string Sound()
		{
			return "meow";
		}

		public string Both()
		{
			// Sound() binds to Cat's own method and base.Sound() binds to Animal's, so Both
			// returns "meow...".
			return Sound() + base.Sound();
		}
	}
}
