using ICSharpCode.NRefactory;
using ICSharpCode.NRefactory.CSharp;
using ICSharpCode.NRefactory.PatternMatching;

namespace cil2as.Decompiler.Ast
{
	/// <summary>
	/// Base of the expressions that only the target language has, so NRefactory's visitor
	/// interfaces have no method for them. A visitor that implements the node's own Visitor
	/// interface gets that call; a depth-first visitor walks into the children as it does for any
	/// node; every other visitor passes over the node and gets the default result.
	/// </summary>
	public abstract class EcmaScriptExpression : Expression
	{
		/// <summary>
		/// Calls the node's own visitor method and returns true when the visitor has one.
		/// </summary>
		protected abstract bool AcceptOwnVisitor(object visitor);

		/// <summary>
		/// The one role that all children of the node have.
		/// </summary>
		protected abstract Role ChildRole { get; }

		/// <summary>
		/// True when the plain values of the node (not its children) match the other node of the
		/// same class.
		/// </summary>
		protected virtual bool MatchValues(EcmaScriptExpression other)
		{
			return true;
		}

		public override void AcceptVisitor(IAstVisitor visitor)
		{
			if (AcceptOwnVisitor(visitor) || !(visitor is DepthFirstAstVisitor))
				return;
			for (AstNode child = FirstChild, next; child != null; child = next)
			{
				// The next sibling is read first, so the child may be replaced on the way.
				next = child.NextSibling;
				child.AcceptVisitor(visitor);
			}
		}

		public override T AcceptVisitor<T>(IAstVisitor<T> visitor)
		{
			if (AcceptOwnVisitor(visitor) || !(visitor is DepthFirstAstVisitor<T>))
				return default(T);
			for (AstNode child = FirstChild, next; child != null; child = next)
			{
				next = child.NextSibling;
				child.AcceptVisitor(visitor);
			}
			return default(T);
		}

		public override S AcceptVisitor<T, S>(IAstVisitor<T, S> visitor, T data)
		{
			if (AcceptOwnVisitor(visitor) || !(visitor is DepthFirstAstVisitor<T, S>))
				return default(S);
			for (AstNode child = FirstChild, next; child != null; child = next)
			{
				next = child.NextSibling;
				child.AcceptVisitor(visitor, data);
			}
			return default(S);
		}

		/// <summary>
		/// Same class, same values, and the children match in order.
		/// </summary>
		protected override bool DoMatch(AstNode other, Match match)
		{
			var o = other as EcmaScriptExpression;
			return o != null && o.GetType() == GetType() && MatchValues(o)
				&& Pattern.DoMatchCollection(ChildRole, FirstChild, o.FirstChild, match);
		}
	}
}
