/*
 * Replaces each `typeof(T)` with the type expression TypeExpressionBuilder builds from the
 * detached type node.
 */
using ICSharpCode.NRefactory.CSharp;
using cil2as.Extensions;

namespace cil2as.Decompiler.Transforms
{
    internal class EraseTypeOfExpressions : DepthFirstAstTransform
    {
		public override object VisitTypeOfExpression(TypeOfExpression typeOfExpression, object data)
		{
			typeOfExpression.ReplaceWith(new TypeExpressionBuilder()
				.TypeExpressionFor(typeOfExpression.Type.Detach()));
			return null;
		}
	}
}
