/*
 * Keeps a format string together with its argument expressions. The arguments are children under
 * Roles.Argument, so depth-first visitors and tree matching reach them. A visitor that implements
 * its Visitor interface gets VisitRawTextExpression.
 */
using System.Collections.Generic;
using ICSharpCode.NRefactory;
using ICSharpCode.NRefactory.CSharp;

namespace cil2as.Decompiler.Ast
{
	/// <summary>
	/// Target-language text written as it is, with "{n}" holes that the n-th argument node fills.
	/// </summary>
	public class RawTextExpression : EcmaScriptExpression
	{
		public interface Visitor
		{
			void VisitRawTextExpression(RawTextExpression rawTextExpression);
		}

		public RawTextExpression(string formatString, IEnumerable<Expression> arguments)
		{
			FormatString = formatString;
			Arguments.AddRange(arguments);
		}

		public string FormatString { get; private set; }

		public AstNodeCollection<Expression> Arguments
		{
			get { return GetChildrenByRole(Roles.Argument); }
		}

		protected override Role ChildRole
		{
			get { return Roles.Argument; }
		}

		protected override bool AcceptOwnVisitor(object visitor)
		{
			var own = visitor as Visitor;
			if (own != null)
				own.VisitRawTextExpression(this);
			return own != null;
		}

		/// <summary>
		/// The format string is the node's one plain value, so two nodes match only when their
		/// texts are equal and their arguments match in order.
		/// </summary>
		protected override bool MatchValues(EcmaScriptExpression other)
		{
			return FormatString == ((RawTextExpression) other).FormatString;
		}
	}
}
