using ICSharpCode.NRefactory.CSharp;

namespace cil2as.Decompiler.Ast
{
	/// <summary>
	/// The target language's "delete Expression". It is a unary operator expression with an
	/// operator code outside C#'s, which the output visitor prints as "delete".
	/// </summary>
	public class DeleteExpression : UnaryOperatorExpression
	{
		public DeleteExpression()
		{
			Operator = EcmaScriptOutputVisitor.DeleteOperator;
		}
	}
}
