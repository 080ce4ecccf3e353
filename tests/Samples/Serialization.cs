/*
 * Engine base types and serializable sample classes whose fields cover the cases the serialization
 * and marshalling rules must settle: private fields with and without SerializeField,
 * NonSerialized, static, readonly, an engine struct, a list, an engine object reference, a jagged
 * array, an unmarked class, an enum and an abstract class. Behaviour also adds an extern method.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

// The engine types the serialization rules know by full name.
namespace UnityEngine
{
	public class Object { }
	public class MonoBehaviour : Object { }
	public class SerializeField : Attribute { }
	public struct Vector3 { public float x, y, z; }
}

namespace Samples.Serialization
{
	[Serializable]
	public class Settings
	{
		public int Count;
		[UnityEngine.SerializeField] private bool flag;
		private int hidden;
		[NonSerialized] public int Skipped;
		public static int Shared;
		public readonly int Fixed;
		public UnityEngine.Vector3 Position;
		public List<Item> Items;
		public Behaviour Target;
		public int[][] Jagged;
		public Plain Unmarked;
		public DayOfWeek Day;
		public Part Piece;
	}

	[Serializable]
	public class Item
	{
		public string Name;
	}

	[Serializable]
	public class SpecialItem : Item
	{
		public byte[] Data;
		public List<byte> Levels;
	}

	[Serializable]
	public abstract class Part
	{
		public int Id;
	}

	[Serializable]
	public class Box<T>
	{
		public T Value;
	}

	public class Behaviour : UnityEngine.MonoBehaviour
	{
		public Item[] Items;

		/// <summary>
		/// InternalCall marks Find as implemented by the runtime, which is why it has no body.
		/// </summary>
		[MethodImpl(MethodImplOptions.InternalCall)]
		public static extern Behaviour Find(string name);
	}

	public class Plain
	{
		public int X;
	}

	public struct Packed
	{
		public int A;
		public float B;
	}

	public struct Unpacked
	{
		public long Wide;
	}
}
