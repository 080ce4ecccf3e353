using ICSharpCode.NRefactory.CSharp;

namespace cil2as.Decompiler.Ast
{
	/// <summary>
	/// The target language's "Left in Right". It is a binary operator expression with an operator
	/// code outside C#'s, which the output visitor prints as "in".
	/// </summary>
	public class InExpression : BinaryOperatorExpression
	{
		public InExpression()
		{
			Operator = EcmaScriptOutputVisitor.InOperator;
		}
	}
}
