using System.Linq;
using Mono.Cecil;

namespace cil2as.Extensions
{
	static class MethodDefinitionExtensions
	{
		/// <summary>
		/// The name of the property that owns the accessor; Single throws when there is none.
		/// </summary>
		public static string PropertyName(this MethodDefinition accessor)
		{
			return accessor.DeclaringType.Properties.Single(p => p.GetMethod == accessor || p.SetMethod == accessor).Name;
		}

		/// <summary>
		/// A getter or setter of a property without index parameters, which the target language
		/// can write as a property.
		/// </summary>
		public static bool IsSimplePropertyAccessor(this MethodDefinition method)
		{
			return method.IsSimpleGetter() || method.IsSimpleSetter();
		}

		public static bool IsSimpleGetter(this MethodDefinition method)
		{
			return method.IsGetter && !method.HasParameters;
		}

		/// <summary>
		/// The one parameter is the value; an indexer setter has more.
		/// </summary>
		public static bool IsSimpleSetter(this MethodDefinition method)
		{
			return method.IsSetter && method.Parameters.Count == 1;
		}

		/// <summary>
		/// A parameterless instance constructor; the static constructor does not count.
		/// </summary>
		public static bool IsDefaultConstructor(this MethodDefinition method)
		{
			return method.IsConstructor && !method.IsStatic && !method.HasParameters;
		}

		/// <summary>
		/// A user-defined implicit or explicit conversion operator.
		/// </summary>
		public static bool IsConversionOperator(this MethodDefinition method)
		{
			return method.IsSpecialName && (method.Name == "op_Implicit" || method.Name == "op_Explicit");
		}

		/// <summary>
		/// A static property getter or setter declared by a generic type.
		/// </summary>
		public static bool IsStaticAccessorToGenericType(this MethodDefinition method)
		{
			return method.IsStatic && (method.IsGetter || method.IsSetter) && method.DeclaringType.HasGenericParameters;
		}
	}
}
