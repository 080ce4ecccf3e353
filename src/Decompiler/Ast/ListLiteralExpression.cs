/*
 * Keeps the items of a target-language list literal as child expressions under Roles.Expression. A
 * visitor that implements its Visitor interface gets VisitListLiteralExpression; otherwise the
 * base class walks the items for depth-first visitors.
 */
using System.Collections.Generic;
using ICSharpCode.NRefactory;
using ICSharpCode.NRefactory.CSharp;

namespace cil2as.Decompiler.Ast
{
	/// <summary>
	/// A list literal of the target language: [a, b, c].
	/// </summary>
	public class ListLiteralExpression : EcmaScriptExpression
	{
		public interface Visitor
		{
			void VisitListLiteralExpression(ListLiteralExpression listLiteralExpression);
		}

		public ListLiteralExpression(IEnumerable<Expression> items)
		{
			Items.AddRange(items);
		}

		public AstNodeCollection<Expression> Items
		{
			get { return GetChildrenByRole(Roles.Expression); }
		}

		protected override Role ChildRole
		{
			get { return Roles.Expression; }
		}

		/// <summary>
		/// Returns whether the visitor took the call, so the base class skips its own walk of the
		/// items.
		/// </summary>
		protected override bool AcceptOwnVisitor(object visitor)
		{
			var own = visitor as Visitor;
			if (own != null)
				own.VisitListLiteralExpression(this);
			return own != null;
		}
	}
}
