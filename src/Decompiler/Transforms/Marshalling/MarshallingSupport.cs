/*
 * Decides whether a type can get marshalling code. Accepted types are sequential-layout value
 * types whose mutable instance fields are all of supported types, some classes from UnityEngine,
 * and types carrying an attribute named MarshallOnlyFirstField. The field-type check recurses into
 * nested structs and array element types through IsSupported and Filter. _semiSupportEnabled
 * controls whether string and class fields are accepted, and it is never reassigned in this class,
 * so they always are. Filter and FilterArrayType wrap the same checks in a FilteringResult that
 * carries a refusal message.
 */
using System.Collections.Generic;
using System.Linq;
using cil2as.Configuration;
using cil2as.Extensions;
using Mono.Cecil;
using Unity.CecilTools.Extensions;
using Unity.SerializationLogic;

namespace cil2as.Decompiler.Transforms.Marshalling
{
	internal static class MarshallingSupport
	{
		private static bool _semiSupportEnabled = true;

		public static bool IsSupported(TypeDefinition type)
		{
			return IsSupportedValueType(type) || IsSupportedClass(type) || IsAnnotatedWithOnlyMarshallFirstFieldAttribute(type);
		}

		public static bool IsAnnotatedWithOnlyMarshallFirstFieldAttribute(TypeDefinition type)
		{
			// Matches only on the attribute's short name, so an attribute with this name from any
			// namespace counts.
			return type.CustomAttributes.Any(a => a.AttributeType.Name == "MarshallOnlyFirstField");
		}

		static bool IsSupportedValueType(TypeDefinition type)
		{
			return type.IsValueType && type.IsSequentialLayout && type.MutableInstanceFields().All(HasSupportedType);
		}

		/// <summary>
		/// A class qualifies only if it is declared in the UnityEngine assembly and the UnityEngine
		/// namespace, has fields, is not a value type, enum or interface, and is not a UnityEngine
		/// Object type.
		/// </summary>
		private static bool IsSupportedClass(TypeDefinition type)
		{
			if (type.Module.Assembly.Name.Name != "UnityEngine")
				return false;
			if (type.SafeNamespace() != "UnityEngine")
				return false;
			if (!type.HasFields)
				return false;
			if (type.IsValueType)
				return false;
			if (type.IsEnum)
				return false;
			if (type.IsInterface)
				return false;
			if (UnityEngineTypePredicates.IsUnityEngineObject(type))
				return false;
			// A class is refused when any of its bases is itself supported, so a class whose base
			// already marshals does not qualify. This check calls IsSupported on each base in
			// turn, up the hierarchy.
			if(AllBaseTypesOf(type).Any(IsSupported))
				return false;
			return type.MutableInstanceFields().All(HasSupportedType);
		}

		private static IEnumerable<TypeDefinition> AllBaseTypesOf(TypeDefinition type)
		{
			// Resolves each base in turn and yields it, stopping at the first type that has no
			// base.
			var baseType = type.BaseType;
			while (baseType != null)
			{
				var baseTypeDefinition = baseType.Resolve();
				yield return baseTypeDefinition;
				baseType = baseTypeDefinition.BaseType;
			}
		}

		private static bool HasSupportedType(FieldDefinition f)
		{
			return IsSupportedFieldType(f.FieldType);
		}

		private static bool IsSupportedFieldType(TypeReference fieldType)
		{
			switch (fieldType.MetadataType)
			{
				case MetadataType.Boolean:
				case MetadataType.Byte:
				case MetadataType.Char:
				case MetadataType.Int16:
				case MetadataType.UInt16:
				case MetadataType.Int32:
				case MetadataType.UInt32:
				case MetadataType.IntPtr:
				case MetadataType.Single:
				case MetadataType.Double:
					return true;
				
				case MetadataType.String:
					return _semiSupportEnabled;

				case MetadataType.Class:
					// When semi-support is turned off, a class field is accepted only if it is a
					// UnityEngine Object type.
					return _semiSupportEnabled || UnityEngineTypePredicates.IsUnityEngineObject(fieldType);

				case MetadataType.ValueType:
					var fieldDefinition = fieldType.CheckedResolve();
					// An enum field is accepted whatever its underlying type. A nested struct is
					// accepted only if it passes the same IsSupported check, which applies
					// recursively.
					return fieldDefinition.IsEnum || IsSupported(fieldDefinition);

				case MetadataType.Array:
					return FilterArrayType(((ArrayType) fieldType)).HasBeenAccepted;

				default:
					return false;
			}
		}

		public static FilteringResult Filter(TypeReference type)
		{
			var resolved = type.CheckedResolve();
			return IsSupported(resolved) ? FilteringResult.Accepted : FilteringResult.Refused("marshalling of type {0} is not supported", type);
		}

		public static FilteringResult FilterArrayType(ArrayType arrayType)
		{
			// The element type is checked with its own list, which differs from the field list.
			// For example, int[] and float[] pass but short[] and double[] are refused, and struct
			// elements have to pass Filter.
			var elementType = arrayType.ElementType;
			switch (elementType.MetadataType)
			{
				case MetadataType.Single:
				case MetadataType.String:
				case MetadataType.Class:
				case MetadataType.Byte:
				case MetadataType.Int32:
					return FilteringResult.Accepted;
				case MetadataType.ValueType:
					return Filter(elementType);
			}
			return FilteringResult.Refused("marshalling of array {0} is not supported", arrayType);
		}
	}
}
