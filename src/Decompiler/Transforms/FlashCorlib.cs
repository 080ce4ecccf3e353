/*
 * Predicates that recognise FlashPlatform types and attributes by their name and the name of the
 * scope they come from.
 */
using Mono.Cecil;
using Unity.CecilTools.Extensions;
using cil2as.Extensions;

namespace cil2as.Decompiler.Transforms
{
	static class FlashCorlib
	{
		public static bool HasEraseTypeAttribute(ICustomAttributeProvider definition)
		{
			return definition.HasCustomAttribute(IsEraseTypeAttribute);
		}

		public static bool HasNotConvertedAttribute(ICustomAttributeProvider definition)
		{
			return definition.HasCustomAttribute(IsNotConvertedAttribute);
		}

		public static bool IsASObject(TypeReference typeRef)
		{
			return typeRef.Name == "ASObject" && IsFlashPlatformType(typeRef);
		}

		static bool IsNotConvertedAttribute(CustomAttribute a)
		{
			// Unlike EraseTypeAttribute, this match uses the name alone, so an attribute of this
			// name from any assembly counts.
			return a.AttributeType.Name == "NotConvertedAttribute";
		}

		static bool IsEraseTypeAttribute(CustomAttribute a)
		{
			return IsFlashCorlibAttribute(a, "EraseTypeAttribute");
		}

		static bool IsFlashCorlibAttribute(CustomAttribute a, string attributeName)
		{
			return a.AttributeType.Name == attributeName && IsFlashPlatformType(a.AttributeType);
		}

		static bool IsFlashPlatformType(TypeReference typeRef)
		{
			var scopeName = typeRef.Scope.Name;
			// Cecil gives a module's file name as scope for types defined in the same module, but
			// the assembly name for referenced types, so both spellings are accepted.
			return scopeName == "FlashPlatform.dll" || scopeName == "FlashPlatform";
		}

		public static bool IsASOperatorsMethod(MethodReference method)
		{
			var type = method.DeclaringType;
			// SafeNamespace is compared with the empty string, so only an ASOperators type in the
			// global namespace matches.
			return type.Name == "ASOperators" && type.SafeNamespace() == "" && IsFlashPlatformType(type);
		}
	}
}
