using cil2as.Extensions;
using ICSharpCode.NRefactory.CSharp;
using Mono.Cecil;

namespace cil2as.Decompiler.Transforms
{
	/// <summary>
	/// Rewrites ++ and -- for operands that are read and written through different expressions
	/// (enum values, the value of a ByRef box). The targets are cloned, so they may still be in
	/// the tree.
	/// </summary>
	static class UnaryExpressionToClosureRewriter
	{
		const string OldValueName = "$old";

		/// <summary>
		/// write = read + 1 (or - 1), whose value is the updated one, as for ++x.
		/// </summary>
		public static Expression BinaryExpressionFor(UnaryOperatorExpression unary, Expression readTarget, Expression writeTarget)
		{
			return writeTarget.Clone().Assign(Step(unary.Operator, readTarget.Clone()));
		}

		/// <summary>
		/// Prefix forms become write = read ± 1; postfix forms, unless their value is discarded,
		/// a closure that stores the new value and returns the old one; any other operator is
		/// applied to the read target.
		/// </summary>
		public static void Rewrite(UnaryOperatorExpression unary, Expression readTarget, Expression writeTarget, TypeReference resultType)
		{
			switch (unary.Operator)
			{
				case UnaryOperatorType.Increment:
				case UnaryOperatorType.Decrement:
					unary.ReplaceWith(BinaryExpressionFor(unary, readTarget, writeTarget));
					break;
				case UnaryOperatorType.PostIncrement:
				case UnaryOperatorType.PostDecrement:
					unary.ReplaceWith(unary.Parent is ExpressionStatement
						? BinaryExpressionFor(unary, readTarget, writeTarget)
						: ClosureFor(unary, readTarget, writeTarget, resultType));
					break;
				default:
					unary.Expression.ReplaceWith(readTarget.Clone());
					break;
			}
		}

		/// <summary>
		/// (function(): T { var $old: T = read; write = $old + 1; return $old; })()
		/// </summary>
		static Expression ClosureFor(UnaryOperatorExpression unary, Expression readTarget, Expression writeTarget, TypeReference resultType)
		{
			var oldValue = OldValueName.ToIdentifier();
			var body = new BlockStatement
			{
				resultType != null
					? OldValueName.Declare(resultType, readTarget.Clone())
					: new VariableDeclarationStatement(AstType.Null, OldValueName, readTarget.Clone()),
				writeTarget.Clone().Assign(Step(unary.Operator, oldValue.Clone())).ToStatement(),
				oldValue.Return()
			};
			var closure = new AnonymousMethodExpression(body);
			if (resultType == null)
				return closure.Invoke();
			return closure.CastTo(resultType).Invoke().WithTypeInformation(resultType);
		}

		static Expression Step(UnaryOperatorType op, Expression value)
		{
			var isIncrement = op == UnaryOperatorType.Increment || op == UnaryOperatorType.PostIncrement;
			return new BinaryOperatorExpression(value, isIncrement ? BinaryOperatorType.Add : BinaryOperatorType.Subtract, 1.ToExpression());
		}
	}
}
