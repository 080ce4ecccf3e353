// Stand-in for the maker's Unity.CecilTools library (namespace Unity.CecilTools), which no
// registry serves. Written from its callers in src/: only the members src calls.
using System;
using Mono.Cecil;

namespace Unity.CecilTools
{
	public static class ElementType
	{
		/// <summary>
		/// The element type of an array, by-ref, pointer or other type specification.
		/// </summary>
		public static TypeReference For(TypeReference byRefType)
		{
			var specification = byRefType as TypeSpecification;
			if (specification == null)
				throw new ArgumentException(byRefType.FullName + " is not a type specification", "byRefType");
			return specification.ElementType;
		}
	}

	public static class CecilUtils
	{
		/// <summary>
		/// T for T[] and List&lt;T&gt;.
		/// </summary>
		public static TypeReference ElementTypeOfCollection(TypeReference type)
		{
			var arrayType = type as ArrayType;
			if (arrayType != null)
				return arrayType.ElementType;
			if (IsGenericList(type))
				return ((GenericInstanceType) type).GenericArguments[0];
			throw new ArgumentException(type.FullName + " is neither an array nor a List<T>", "type");
		}

		public static bool IsGenericList(TypeReference type)
		{
			var instance = type as GenericInstanceType;
			return instance != null && instance.ElementType.FullName == "System.Collections.Generic.List`1";
		}
	}
}
