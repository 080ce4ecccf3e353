/*
 * Rewrites increment and decrement operators whose operand has an enum type, as inferred by the
 * injected TypeInference, through UnaryExpressionToClosureRewriter. Other unary operators, and
 * operands of unknown or non-enum type, are left unchanged.
 */
using ICSharpCode.Decompiler;
using ICSharpCode.NRefactory.CSharp;
using Mono.Cecil;
using Unity.CecilTools.Extensions;

namespace cil2as.Decompiler.Transforms
{
	class EraseIncAndDecOperatorsOnEnums : DepthFirstAstTransform
	{
		readonly TypeInference _typeInference;

		public EraseIncAndDecOperatorsOnEnums(TypeInference typeInference)
		{
			_typeInference = typeInference;
		}

		public override object VisitUnaryOperatorExpression(UnaryOperatorExpression unaryOperatorExpression, object data)
		{
			// Children are rewritten first, so nested operators are handled before this one.
			base.VisitUnaryOperatorExpression(unaryOperatorExpression, data);

			var target = unaryOperatorExpression.Expression;

			if (!IsOfEnumType(target)) return null;

			var op = unaryOperatorExpression.Operator;

			if (op == UnaryOperatorType.Increment|| op == UnaryOperatorType.Decrement)
			{
				// Prefix forms become a binary expression on the same operand.
				unaryOperatorExpression.ReplaceWith(UnaryExpressionToClosureRewriter.BinaryExpressionFor(unaryOperatorExpression, target, target));
				return null;
			}

			// Postfix forms need the inferred type of the whole expression for their rewrite.
			var finalType = _typeInference.TypeOf(unaryOperatorExpression);
	
			if (op == UnaryOperatorType.PostIncrement || op == UnaryOperatorType.PostDecrement)
			{
				UnaryExpressionToClosureRewriter.Rewrite(unaryOperatorExpression, target, target, finalType);
				return null;
			}
			return null;
		}

		bool IsOfEnumType(Expression target)
		{
			var type = TypeOf(target);
			if (type == null) return false;
			return type.IsEnum();
		}

		TypeReference TypeOf(Expression expression)
		{
			return _typeInference.TypeOf(expression);
		}
	}
}
