/*
 * Turns null literals whose annotated inferred type is nullable into default-value expressions of
 * the matching ActionScript type. Null literals without TypeInformation, or of other types, are
 * left unchanged.
 */
using cil2as.Extensions;
using ICSharpCode.Decompiler;
using ICSharpCode.Decompiler.Ast;
using ICSharpCode.NRefactory.CSharp;
using Mono.Cecil;

namespace cil2as.Decompiler.Transforms
{
	class EraseNullableTypes : DepthFirstAstTransform
	{
		public override object VisitNullReferenceExpression(NullReferenceExpression nullReferenceExpression, object data)
		{
			var typeInformation = nullReferenceExpression.Annotation<TypeInformation>();
			if (typeInformation == null) return null;
			if (!typeInformation.InferredType.IsNullable()) return null;

			nullReferenceExpression.ReplaceWith(new DefaultValueExpression(AstTypeFor(typeInformation.InferredType)));
			return null;
		}

		static AstType AstTypeFor(TypeReference type)
		{
			return ActionScriptAstNodeBuilder.AstTypeFor(type);
		}
	}
}
