using Mono.Cecil;

namespace cil2as.Decompiler.Transforms
{
	/// <summary>
	/// Predicates on mscorlib types. They compare full names, so they also hold for references
	/// that cannot be resolved; arrays, by-refs and generic instances never match.
	/// </summary>
	static class Corlib
	{
		public static bool IsSystemArray(TypeReference type)
		{
			return IsSystem(type, "Array");
		}

		public static bool IsSystemBoolean(TypeReference type)
		{
			return IsSystem(type, "Boolean");
		}

		public static bool IsSystemChar(TypeReference type)
		{
			return IsSystem(type, "Char");
		}

		public static bool IsSystemMath(TypeReference type)
		{
			return IsSystem(type, "Math");
		}

		public static bool IsSystemObject(this TypeReference type)
		{
			return IsSystem(type, "Object");
		}

		public static bool IsSystemString(TypeReference type)
		{
			return IsSystem(type, "String");
		}

		public static bool IsSystemType(TypeReference type)
		{
			return IsSystem(type, "Type");
		}

		public static bool IsVoid(TypeReference type)
		{
			return IsSystem(type, "Void");
		}

		static bool IsSystem(TypeReference type, string name)
		{
			return type.FullName == "System." + name;
		}
	}
}
