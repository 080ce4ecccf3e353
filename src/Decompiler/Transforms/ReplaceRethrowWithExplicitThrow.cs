/*
 * Turns a bare throw inside a catch clause into a throw of the clause's variable. A clause that
 * has no variable is first given a generated name, so a later catch (Exception) { throw; } becomes
 * catch (Exception name) { throw name; }.
 */
using cil2as.Extensions;
using ICSharpCode.Decompiler.Ast.Transforms;
using ICSharpCode.NRefactory.CSharp;

namespace cil2as.Decompiler.Transforms
{
	class ReplaceRethrowWithExplicitThrow : DepthFirstAstTransform
	{
		public override object VisitThrowStatement(ThrowStatement throwStatement, object data)
		{
			base.VisitThrowStatement(throwStatement, data);

			// Throws that already carry an expression stay unchanged.
			if (!HasNullExpression(throwStatement)) return null;

			var enclosingCatch = FindEnclosingCatchClause(throwStatement);
			// A bare throw with no enclosing catch clause is left as it is.
			if (enclosingCatch == null) return null;

			// A clause that declares only a type is given a variable to throw.
			if (string.IsNullOrEmpty(enclosingCatch.VariableName))
				enclosingCatch.VariableName = throwStatement.Enclosing<EntityDeclaration>().UniqueName();
			throwStatement.Expression = enclosingCatch.VariableName.ToIdentifier();
			return null;
		}

		static bool HasNullExpression(ThrowStatement throwStatement)
		{
			return throwStatement.Expression == null || throwStatement.Expression.IsNull;
		}

		static CatchClause FindEnclosingCatchClause(AstNode throwStatement)
		{
			// Walks up from the throw statement, so the nearest enclosing catch clause wins; in
			// nested catches, the inner variable is rethrown.
			for (var node = throwStatement; node != null; node = node.Parent)
			{
				if (node.Parent is CatchClause)
					return node.Parent as CatchClause;
			}
			return null;
		}
	}
}
