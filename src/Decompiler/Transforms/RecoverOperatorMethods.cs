/*
 * Turns binary operator expressions that carry a method reference, meaning user-defined operators,
 * back into static calls of the form Type.op_Name(left, right). Each operands is detached and
 * passed along, and the member is annotated with the original method found by
 * OriginalMethodFinder. Built-in operators have no annotation and are left as they are.
 */
using cil2as.Decompiler.Core;
using cil2as.Extensions;
using ICSharpCode.Decompiler.Ast.Transforms;
using ICSharpCode.NRefactory.CSharp;
using Mono.Cecil;
using cil2as.Decompiler.Services;

namespace cil2as.Decompiler.Transforms
{
	class InternalRecoverOperatorMethods { }

	class RecoverOperatorMethods : DepthFirstAstTransform
	{
		public override object VisitBinaryOperatorExpression(BinaryOperatorExpression binaryOperatorExpression, object data)
		{
			var method = binaryOperatorExpression.Annotation<MethodReference>();
			if (method == null) return null;

			binaryOperatorExpression.ReplaceWith(
				FullTypeNameOf(method.DeclaringType).ToIdentifier().Member(method.Name)
					.WithAnnotation(new OriginalMethod(OriginalMethodFinder.OriginalMethodFor(method)))
					.Invoke(binaryOperatorExpression.Left.Detach(), binaryOperatorExpression.Right.Detach()));
			return null;
		}

		static string FullTypeNameOf(TypeReference typeReference)
		{
			// Nested types are joined with underscores; for example, Inner declared in Outer gives
			// "Outer_Inner".
			if (typeReference.IsNested)
				return FullTypeNameOf(typeReference.DeclaringType) + "_" + typeReference.Name;
			return typeReference.Name;
		}
	}
}
