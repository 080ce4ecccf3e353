/*
 * Translates CLR types into ActionScript type names and AST types. Two fixed tables keyed by full
 * type name drive it. MappedTypes renames selected framework types (System.Array becomes
 * System.CLIArray). Builtin maps object, void, bool, string and the numeric types onto
 * ActionScript built-ins. Any type missing from Builtin gets its name from NameErasure.
 */
using System.Collections.Generic;
using cil2as.Extensions;
using ICSharpCode.NRefactory.CSharp;
using Mono.Cecil;
using Attribute = ICSharpCode.NRefactory.CSharp.Attribute;

namespace cil2as.Decompiler.Transforms
{
	public class TypeMapper
	{
		static readonly Dictionary<string, string> MappedTypes = new Dictionary<string, string>
		{
			{typeof (System.Array).FullName, "System.CLIArray"}
		};

		/// <summary>
		/// Narrow integers collapse to int, except ushort, which maps to uint like uint and IntPtr.
		/// The 64-bit, floating-point and decimal types all become Number.
		/// </summary>
		static readonly Dictionary<string, string> Builtin = new Dictionary<string, string>
		{
			{typeof (object).FullName, "Object"},
			{typeof (void).FullName, "void"},
			{typeof (bool).FullName, "Boolean"},
			{typeof (byte).FullName, "int"},
			{typeof (sbyte).FullName, "int"},
			{typeof (char).FullName, "int"},
			{typeof (short).FullName, "int"},
			{typeof (ushort).FullName, "uint"},
			{typeof (int).FullName, "int"},
			{typeof (uint).FullName, "uint"},
			{typeof (long).FullName, "Number"},
			{typeof (ulong).FullName, "Number"},
			{typeof (System.IntPtr).FullName, "uint"},
			{typeof (float).FullName, "Number"},
			{typeof (double).FullName, "Number"},
			{typeof (decimal).FullName, "Number"},
			{typeof (string).FullName, "String"},
		};

		public static string MappedTypeNameFor(TypeReference type)
		{
			string name;
			return MappedTypes.TryGetValue(type.FullName, out name) ? name : null;
		}

		public static bool IsMappedType(TypeReference type)
		{
			return MappedTypes.ContainsKey(type.FullName);
		}

		public static AstType MapType(TypeReference type)
		{
			// ActionScript object types short-circuit to Object before any table lookup.
			if (FlashCorlib.IsASObject(type))
				return new PrimitiveType("Object");

			string name;
			// Returns null for types absent from MappedTypes. For System.Array, the table gives
			// "System.CLIArray", which is not builtin, so its name comes from NameErasure.
			return MappedTypes.TryGetValue(type.FullName, out name) ? new SimpleType(ActionScriptTypeNameFor(name)) : null;
		}

		public static string ActionScriptTypeNameFor(string fullName)
		{
			// Builds a detached reference from the string only so the TypeReference overload can
			// do the lookup.
			return ActionScriptTypeNameFor(TypeReferenceBuilder.FakeTypeReferenceFor(fullName));
		}

		public static string ActionScriptTypeNameFor(TypeReference type)
		{
			var result = BuiltinActionScriptTypeNameFor(type.FullName);
			// For example, System.Int64 yields "Number", while a non-builtin type falls through to
			// its erased name.
			return result != null ? result : NameErasure.ErasedNameFor(type);
		}

		public static string MapBuiltinTypeName(string simpleTypeName)
		{
			return ActionScriptIdentifiers.TryToMapBuiltinTypeName(simpleTypeName);
		}

		public static bool IsBuiltin(TypeReference type)
		{
			return Builtin.ContainsKey(type.FullName);
		}

		public static string BuiltinActionScriptTypeNameFor(string fullName)
		{
			string name;
			return Builtin.TryGetValue(fullName, out name) ? name : null;
		}

		public static AstType MapBuiltinType(TypeReference typeRef)
		{
			return new SimpleType(ActionScriptTypeNameFor(typeRef));
		}

	}
}
