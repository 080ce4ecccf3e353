/*
 * Replaces simple and member type references that resolve to a delegate or callable type with the
 * primitive type Function, after visiting their children. Unresolved references and generic
 * parameters stay as they are.
 */
using ICSharpCode.NRefactory.CSharp;
using Mono.Cecil;
using Unity.CecilTools.Extensions;
using cil2as.Extensions;

namespace cil2as.Decompiler.Transforms
{
	class EraseDelegateTypeReferences : DepthFirstAstTransform
	{
		public override object VisitSimpleType (SimpleType simpleType, object data)
		{
			base.VisitSimpleType(simpleType, data);
			ReplaceDelegateType(simpleType);
			return null;
		}
		
		public override object VisitMemberType (MemberType memberType, object data)
		{
			base.VisitMemberType(memberType, data);
			ReplaceDelegateType(memberType);
			return null;
		}

		static void ReplaceDelegateType(AstType type)
		{
			var typeRef = type.OptionalTypeReference();
			
			if (typeRef == null || typeRef.IsGenericParameter)
				return;
			
			if (typeRef.IsDelegate() || typeRef.IsCallable())
				type.ReplaceWith(new PrimitiveType("Function"));
		}
	}
}
