/*
 * Derives information from Cecil method references: their parameter types, whether they return a
 * value, and a readable signature string.
 */
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;

namespace cil2as.Extensions
{
	static class MethodReferenceExtensions
	{
		public static IEnumerable<TypeReference> ParameterTypes(this MethodReference method)
		{
			return method.Parameters.Select(p => p.ParameterType);
		}

		public static bool HasNonVoidReturnType(this MethodReference method)
		{
			return method.ReturnType.MetadataType != MetadataType.Void;
		}

		public static string Signature(this MethodReference method)
		{
			// Gives, for example, Add(System.Int32, System.String); a method without parameters
			// gives Add().
			return method.Name + "(" + method.ParameterTypes().CommaSeparatedListOf(a => a.ToString()) + ")";
		}
	}
}
