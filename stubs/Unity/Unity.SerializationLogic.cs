// Stand-in for the maker's Unity.SerializationLogic library (namespace Unity.SerializationLogic),
// which no registry serves. Written from its callers in src/: only the members src calls. The rules
// are the engine's documented ones; engine types are recognised by their full names, so no engine
// assembly is needed to tell them apart.
using System.Linq;
using Mono.Cecil;
using Unity.CecilTools;
using Unity.CecilTools.Extensions;

namespace Unity.SerializationLogic
{
	public static class UnitySerializationLogic
	{
		/// <summary>
		/// Serialized fields: public or [SerializeField], not static, const, readonly or
		/// [NonSerialized], of a serializable type or a T[] / List&lt;T&gt; of one.
		/// </summary>
		public static bool WillUnitySerialize(FieldDefinition fieldDefinition)
		{
			if (fieldDefinition.IsStatic || fieldDefinition.IsLiteral || fieldDefinition.IsInitOnly || fieldDefinition.IsNotSerialized)
				return false;
			if (!fieldDefinition.IsPublic && !fieldDefinition.CustomAttributes.Any(a => a.AttributeType.FullName == "UnityEngine.SerializeField"))
				return false;
			var fieldType = fieldDefinition.FieldType;
			if (IsSupportedCollection(fieldType))
				fieldType = CecilUtils.ElementTypeOfCollection(fieldType);
			return IsSerializableType(fieldType);
		}

		/// <summary>
		/// Serialized fields that hold engine objects, or values that may themselves hold some,
		/// directly or as collection elements. The engine's structs hold plain values only.
		/// </summary>
		public static bool ShouldFieldBePPtrRemapped(FieldDefinition fieldDefinition)
		{
			if (!WillUnitySerialize(fieldDefinition))
				return false;
			var fieldType = fieldDefinition.FieldType;
			if (IsSupportedCollection(fieldType))
				fieldType = CecilUtils.ElementTypeOfCollection(fieldType);
			return UnityEngineTypePredicates.IsUnityEngineObject(fieldType)
				|| (ShouldImplementIDeserializable(fieldType) && !UnityEngineTypePredicates.ShouldHaveHadSerializableAttribute(fieldType));
		}

		/// <summary>
		/// One-dimensional arrays and List&lt;T&gt;.
		/// </summary>
		public static bool IsSupportedCollection(TypeReference typeReference)
		{
			var arrayType = typeReference as ArrayType;
			return (arrayType != null && arrayType.IsVector) || CecilUtils.IsGenericList(typeReference);
		}

		/// <summary>
		/// Types whose instances are (de)serialized by their own generated methods: the engine's
		/// structs, and outside the engine and the class library, UnityEngine.Object subclasses and
		/// [Serializable] classes and structs, none of them generic. Primitives, strings, enums and
		/// the engine types with their own reader methods (GUIStyle, AnimationCurve, Gradient) are
		/// not.
		/// </summary>
		public static bool ShouldImplementIDeserializable(TypeReference typeDeclaration)
		{
			if (typeDeclaration == null || !TypeReferenceExtensions.IsNamedType(typeDeclaration) || IsPrimitiveOrString(typeDeclaration))
				return false;
			if (UnityEngineTypePredicates.IsGUIStyle(typeDeclaration) || UnityEngineTypePredicates.IsAnimationCurve(typeDeclaration) || UnityEngineTypePredicates.IsGradient(typeDeclaration))
				return false;
			if (UnityEngineTypePredicates.ShouldHaveHadSerializableAttribute(typeDeclaration))
				return true;
			var ns = typeDeclaration.SafeNamespace();
			if (ns == "UnityEngine" || ns == "System" || ns.StartsWith("System."))
				return false;
			var definition = typeDeclaration.CheckedResolve();
			if (definition.HasGenericParameters)
				return false;
			if (UnityEngineTypePredicates.IsUnityEngineObject(typeDeclaration))
				return true;
			return definition.IsSerializable && !definition.IsInterface && !definition.IsEnum;
		}

		static bool IsSerializableType(TypeReference type)
		{
			if (IsPrimitiveOrString(type))
				return true;
			// Arrays (so nested collections too), generic instances and generic parameters are not.
			if (type is TypeSpecification || type.IsGenericParameter)
				return false;
			if (type.IsEnum() || UnityEngineTypePredicates.IsUnityEngineObject(type))
				return true;
			if (UnityEngineTypePredicates.IsGUIStyle(type) || UnityEngineTypePredicates.IsAnimationCurve(type) || UnityEngineTypePredicates.IsGradient(type))
				return true;
			// A field holds its declared type only, so abstract classes cannot be read back.
			return ShouldImplementIDeserializable(type) && !type.CheckedResolve().IsAbstract;
		}

		static bool IsPrimitiveOrString(TypeReference type)
		{
			switch (type.MetadataType)
			{
				case MetadataType.Boolean:
				case MetadataType.Char:
				case MetadataType.SByte:
				case MetadataType.Byte:
				case MetadataType.Int16:
				case MetadataType.UInt16:
				case MetadataType.Int32:
				case MetadataType.UInt32:
				case MetadataType.Int64:
				case MetadataType.UInt64:
				case MetadataType.Single:
				case MetadataType.Double:
				case MetadataType.String:
					return true;
				default:
					return false;
			}
		}
	}

	public static class UnityEngineTypePredicates
	{
		public static bool IsGUIStyle(TypeReference type)
		{
			return type.FullName == "UnityEngine.GUIStyle";
		}

		public static bool IsAnimationCurve(TypeReference type)
		{
			return type.FullName == "UnityEngine.AnimationCurve";
		}

		public static bool IsGradient(TypeReference type)
		{
			return type.FullName == "UnityEngine.Gradient";
		}

		/// <summary>
		/// The engine's own structs (Vector3, Color, Rect, …): serialized although they do not
		/// carry [Serializable].
		/// </summary>
		public static bool ShouldHaveHadSerializableAttribute(TypeReference type)
		{
			return type.SafeNamespace() == "UnityEngine" && type.IsValueType && type.IsStruct();
		}

		/// <summary>
		/// UnityEngine.Object or a subclass, found by walking the base chain. MonoBehaviour and
		/// ScriptableObject are known by name, so user types derived from them need no engine.
		/// </summary>
		public static bool IsUnityEngineObject(TypeReference type)
		{
			if (!TypeReferenceExtensions.IsNamedType(type))
				return false;
			while (type != null)
			{
				switch (type.FullName)
				{
					case "UnityEngine.Object":
					case "UnityEngine.MonoBehaviour":
					case "UnityEngine.ScriptableObject":
						return true;
				}
				type = type.CheckedResolve().BaseType;
			}
			return false;
		}
	}
}
