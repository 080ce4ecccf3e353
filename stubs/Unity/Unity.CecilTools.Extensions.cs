// Stand-in for the maker's Unity.CecilTools library (namespace Unity.CecilTools.Extensions), which
// no registry serves. Written from its callers in src/: only the members src calls.
using System.Linq;
using Mono.Cecil;

namespace Unity.CecilTools.Extensions
{
	public static class ResolutionExtensions
	{
		/// <summary>
		/// Resolve that throws, naming the reference, where Cecil returns null.
		/// </summary>
		public static TypeDefinition CheckedResolve(this TypeReference type)
		{
			var definition = type.Resolve();
			if (definition == null)
				throw new ResolutionException(type);
			return definition;
		}

		public static MethodDefinition CheckedResolve(this MethodReference method)
		{
			var definition = method.Resolve();
			if (definition == null)
				throw new ResolutionException(method);
			return definition;
		}
	}

	public static class TypeReferenceExtensions
	{
		public static bool IsEnum(this TypeReference type)
		{
			return IsNamedType(type) && !type.IsPrimitive && type.CheckedResolve().IsEnum;
		}

		/// <summary>
		/// A value type that is neither an enum nor a primitive (nor void).
		/// </summary>
		public static bool IsStruct(this TypeReference type)
		{
			if (!IsNamedType(type) || type.IsPrimitive || type.MetadataType == MetadataType.Void)
				return false;
			var definition = type.CheckedResolve();
			return definition.IsValueType && !definition.IsEnum && !definition.IsPrimitive;
		}

		/// <summary>
		/// The namespace of the outermost declaring type (nested types have an empty one), taken
		/// from the element type of arrays and the like. Generic parameters have none.
		/// </summary>
		public static string SafeNamespace(this TypeReference type)
		{
			type = type.GetElementType();
			while (!type.IsGenericParameter && type.DeclaringType != null)
				type = type.DeclaringType;
			return type.Namespace;
		}

		/// <summary>
		/// True when the type, one of its base types or one of their interfaces has the full name.
		/// </summary>
		public static bool IsAssignableTo(this TypeReference typeRef, string typeName)
		{
			if (typeRef.FullName == typeName)
				return true;
			if (!IsNamedType(typeRef))
				return false;
			var definition = typeRef.CheckedResolve();
			if (definition.Interfaces.Any(i => i.IsAssignableTo(typeName)))
				return true;
			return definition.BaseType != null && definition.BaseType.IsAssignableTo(typeName);
		}

		/// <summary>
		/// Arrays, by-refs and pointers resolve to their element type, generic parameters and
		/// references made up without a scope (the runtime library's types) to nothing, so only
		/// plain types and generic instances are asked about their definition.
		/// </summary>
		internal static bool IsNamedType(TypeReference type)
		{
			return !type.IsGenericParameter && type.Scope != null && (!(type is TypeSpecification) || type.IsGenericInstance);
		}
	}
}
