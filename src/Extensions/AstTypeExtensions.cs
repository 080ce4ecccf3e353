/*
 * Answers questions about NRefactory syntax types by reading the Cecil TypeReference attached to
 * them as an annotation. Every type-kind check goes through OptionalTypeReference and returns
 * false when no reference is attached. MandatoryTypeReference throws instead of returning null.
 * IsGenericInstance looks only at the syntax node's own type arguments and never consults the
 * annotation.
 */
using System.Linq;
using ICSharpCode.NRefactory.CSharp;
using Mono.Cecil;
using Unity.CecilTools.Extensions;

namespace cil2as.Extensions
{
	static class AstTypeExtensions
	{
		public static bool IsGenericInstance(this AstType type)
		{
			// Only SimpleType and MemberType carry type arguments here; any other AstType, such as
			// a primitive or composed type, yields false.
			var simpleType = type as SimpleType;
			if (simpleType != null)
				return simpleType.TypeArguments.Any();
			
			var memberType = type as MemberType;
			if (memberType != null)
				return memberType.TypeArguments.Any();

			return false;
		}

		public static bool IsAssignableTo(this AstType astType, string typeName)
		{
			var reference = astType.OptionalTypeReference();
			return reference != null && reference.IsAssignableTo(typeName);
		}
		
		public static bool IsEnum(this AstType astType)
		{
			var reference = astType.OptionalTypeReference();
			return reference != null && reference.IsEnum();
		}

		public static bool IsDelegate(this AstType astType)
		{
			var reference = astType.OptionalTypeReference();
			return reference != null && reference.IsDelegate();
		}

		public static bool IsStruct(this AstType astType)
		{
			var reference = astType.OptionalTypeReference();
			return reference != null && reference.IsStruct();
		}

		public static bool IsInterface(this AstType astType)
		{
			// A node carrying the SyntheticInterface annotation counts as an interface even when
			// no type reference is attached.
			if (astType.HasAnnotation<Decompiler.Transforms.ActionScriptAstNodeBuilder.SyntheticInterface>()) return true;
			var reference = astType.OptionalTypeReference();
			
			return reference != null && reference.CheckedResolve().IsInterface;
		}

		public static TypeReference MandatoryTypeReference(this AstType type)
		{
			var result = type.OptionalTypeReference();
			// Throws InvalidOperationException naming the node, for callers that cannot continue
			// without a type.
			if (result == null)
				throw new System.InvalidOperationException(string.Format("Expecting a type reference for {0}!", type));
			return result;
		}

		public static TypeReference OptionalTypeReference(this AstType type)
		{
			return type.Annotation<TypeReference>();
		}
		
		public static bool IsTypeArgument(this SimpleType simpleType)
		{
			// True only when the node sits in the type-argument slot of its parent, as the T in
			// List<T> does.
			return simpleType.Role == Roles.TypeArgument;
		}
	}
}
