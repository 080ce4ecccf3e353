/*
 * Tests Cecil members for custom attributes, either by exact full type name or by an arbitrary
 * predicate. IsCompilerGenerated is the name-based test for CompilerGeneratedAttribute.
 */
using System;
using System.Linq;
using Mono.Cecil;

namespace cil2as.Extensions
{
	static class CustomAttributeProviderExtensions
	{
		public static bool HasCustomAttribute(this ICustomAttributeProvider definition, string fullAttributeTypeName)
		{
			return definition.HasCustomAttribute(attr => attr.AttributeType.FullName == fullAttributeTypeName);
		}

		public static bool HasCustomAttribute(this ICustomAttributeProvider definition, Func<CustomAttribute, bool> attributePredicate)
		{
			// HasCustomAttributes is checked first, so a provider without attributes returns false
			// before its collection is enumerated.
			return definition.HasCustomAttributes && definition.CustomAttributes.Any(attributePredicate);
		}

		public static bool IsCompilerGenerated(this ICustomAttributeProvider field)
		{
			return field.HasCustomAttribute("System.Runtime.CompilerServices.CompilerGeneratedAttribute");
		}
	}
}
