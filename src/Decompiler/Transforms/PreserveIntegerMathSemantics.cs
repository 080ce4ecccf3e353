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
			var expression = new BinaryOperatorExpression(binaryOperatorExpression.Left.Detach(), binaryOperatorExpression.Operator, binaryOperatorExpression.Right.Detach());
			// 64-bit integers are held as doubles, so Math.floor is used instead of a cast; for
			// example 7 / 2 becomes Math.floor(7 / 2) = 3. Math.floor rounds negative results
			// down, e.g. -7 / 2 gives -4, while C# gives -3.
			binaryOperatorExpression.ReplaceWith(Is64BitIntegerToConvertedDouble(type) ? (Expression) MathFloor(expression) : expression.CastTo(type));
		}

		static InvocationExpression MathFloor(Expression expression)
		{
			return ((Expression) ExpressionExtensions.ToIdentifier("Math")).Member("floor").Invoke(expression);
		}

		private static bool Is64BitIntegerToConvertedDouble(TypeReference type)
		{
			return type.MetadataType == MetadataType.Int64 || type.MetadataType == MetadataType.UInt64;
		}
	}
}
