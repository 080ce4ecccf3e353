/*
 * Removes each checked(...) wrapper after visiting it, putting its inner expression in its place,
 * so no overflow-checking construct remains.
 */
using ICSharpCode.NRefactory.CSharp;
using cil2as.Extensions;

namespace cil2as.Decompiler.Transforms
{
	internal class EraseCheckedExpressions : DepthFirstAstTransform
	{
		public override object VisitCheckedExpression(CheckedExpression checkedExpression, object data)
		{
			base.VisitCheckedExpression(checkedExpression, data);
			checkedExpression.ReplaceWith(checkedExpression.Expression.Detach());
			return null;
		}
	}
}
