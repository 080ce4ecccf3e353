using System.Linq;
using cil2as.Extensions;
using ICSharpCode.NRefactory.CSharp;
using Mono.Cecil;

namespace cil2as.Decompiler.Transforms
{
	/// <summary>
	/// Builds the expression for the runtime System.Type of a type: Type.ForClass(Foo) for a
	/// class, Type.ForClass(List$1).MakeGenericType(...) for a generic instance,
	/// element.MakeArrayType() for an array. Generic parameters of methods are the Type
	/// parameters EraseGenerics adds; those of types are the GenericTypeParameter static fields
	/// (Reference) or their argument in the generic instance type (Value).
	/// </summary>
	class TypeExpressionBuilder
	{
		public enum GenericParameterErasure
		{
			Value,
			Reference
		}

		public GenericParameterErasure GenericParameterReferences { get; set; }

		/// <summary>
		/// The field or parameter holding the generic instance type (see GenericTypeProcessor).
		/// </summary>
		public string GenericInstanceTypeFieldName { get; set; }

		public TypeExpressionBuilder()
		{
			GenericParameterReferences = GenericParameterErasure.Value;
			GenericInstanceTypeFieldName = "$$genericInstanceType";
		}

		/// <summary>
		/// A type without a TypeReference annotation is taken as it is written.
		/// </summary>
		public Expression TypeExpressionFor(AstType type)
		{
			var reference = type.OptionalTypeReference();
			return reference != null ? TypeExpressionFor(reference) : ForClass(type);
		}

		Expression TypeExpressionFor(TypeReference type)
		{
			var genericParameter = type as GenericParameter;
			if (genericParameter != null)
				return GenericParameterReferences == GenericParameterErasure.Reference
					? GenericParameterReferenceFor(genericParameter)
					: GenericParameterValueExpressionFor(genericParameter);

			var arrayType = type as ArrayType;
			if (arrayType != null)
			{
				var elementType = TypeExpressionFor(arrayType.ElementType);
				return arrayType.Rank == 1
					? elementType.Invoke("MakeArrayType")
					: elementType.Invoke("MakeArrayType", arrayType.Rank.ToExpression());
			}

			var genericInstance = type as GenericInstanceType;
			if (genericInstance != null)
				return ForClass(ActionScriptAstNodeBuilder.AstTypeFor(genericInstance.ElementType))
					.Invoke("MakeGenericType", genericInstance.GenericArguments.Select(a => TypeExpressionFor(a)));

			return ForClass(ActionScriptAstNodeBuilder.AstTypeFor(type));
		}

		/// <summary>
		/// The actual type argument: a method's own Type parameter, or for a type parameter its
		/// argument in the generic instance type, $$genericInstanceType.GetGenericArgument(T).
		/// </summary>
		public Expression GenericParameterValueExpressionFor(GenericParameter genericParameter)
		{
			if (genericParameter.Owner.GenericParameterType == GenericParameterType.Method)
				return GenericParameterReferenceFor(genericParameter);
			return GenericInstanceTypeFieldName.ToIdentifier().Invoke("GetGenericArgument", GenericParameterReferenceFor(genericParameter));
		}

		static Expression GenericParameterReferenceFor(GenericParameter genericParameter)
		{
			return genericParameter.Name.ToIdentifier();
		}

		static Expression ForClass(AstType type)
		{
			return ActionScriptAstNodeBuilder.SystemType().Invoke("ForClass", new TypeOfExpression(type));
		}
	}
}
