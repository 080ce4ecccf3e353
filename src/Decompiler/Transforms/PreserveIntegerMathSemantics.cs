using ICSharpCode.NRefactory.CSharp;
using Mono.Cecil;
using cil2as.Extensions;

namespace cil2as.Decompiler.Transforms
{
	/// <summary>
	/// Restores C# integer division, where ActionScript division gives a fraction.
	/// </summary>
	internal class PreserveIntegerMathSemantics : ErrorLoggingDepthFirstAstTransform
	{
		readonly TypeInference _typeInference;

		public PreserveIntegerMathSemantics(TypeInference typeInference)
		{
			_typeInference = typeInference;
		}

		public override object VisitBinaryOperatorExpression(BinaryOperatorExpression binaryOperatorExpression, object data)
		{
			// Inner divisions are fixed first, so a / b / c is truncated at each step.
			base.VisitBinaryOperatorExpression(binaryOperatorExpression, data);

			switch (binaryOperatorExpression.Operator)
			{
				case BinaryOperatorType.Divide:
					IntroduceCastToResultingIntegerType(binaryOperatorExpression);
					break;
			}
			return null;
		}

		private void IntroduceCastToResultingIntegerType(BinaryOperatorExpression binaryOperatorExpression)
		{
			// Only divisions inferred as integer are changed; an unknown type leaves the
			// expression alone.
			var type = _typeInference.TypeOf(binaryOperatorExpression);
			if (type == null || !type.IsIntegerType())
				return;
			var expression = new BinaryOperatorExpression(binaryOperatorExpression.Left.Detach(), binaryOperatorExpression.Operator, binaryOperatorExpression.Right.Detach()).WithTypeInformation(type);
			// 64-bit integers are held as doubles, so Math.floor is used instead of a cast; for
			// example 7 / 2 becomes Math.floor(7 / 2) = 3. A signed quotient is truncated toward
			// zero as in C#, so -7 / 2 gives -3 and not the -4 of Math.floor.
			binaryOperatorExpression.ReplaceWith(Is64BitIntegerToConvertedDouble(type) ? (type.MetadataType == MetadataType.Int64 ? TruncateTowardZero(expression, type) : MathFloor(expression)) : expression.CastTo(type));
		}

		static InvocationExpression MathFloor(Expression expression)
		{
			return ExpressionExtensions.ToIdentifier("Math").Member("floor").Invoke(expression);
		}

		/// <summary>
		/// (function($q: Number): Number { return $q < 0 ? Math.ceil($q) : Math.floor($q); })(expression),
		/// so the quotient is worked out once.
		/// </summary>
		static Expression TruncateTowardZero(Expression expression, TypeReference type)
		{
			var quotient = ExpressionExtensions.ToIdentifier("$q");
			var body = new BlockStatement { quotient.LessThan(0.ToExpression()).Conditional(ExpressionExtensions.ToIdentifier("Math").Member("ceil").Invoke(quotient.Clone()), MathFloor(quotient.Clone())).Return() };
			return new AnonymousMethodExpression(body, new ParameterDeclaration(ActionScriptAstNodeBuilder.AstTypeFor(type), "$q")).CastTo(type).Invoke(expression);
		}

		private static bool Is64BitIntegerToConvertedDouble(TypeReference type)
		{
			return type.MetadataType == MetadataType.Int64 || type.MetadataType == MetadataType.UInt64;
		}
	}
}
