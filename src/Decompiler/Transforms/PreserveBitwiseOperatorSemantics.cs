/*
 * Rewrites &, | and ^ when both operands infer as boolean. & and | become an int operation wrapped
 * in a Boolean conversion, so a & b becomes Boolean(int(a) & int(b)), and true & false gives
 * Boolean(1 & 0), which is false. ^ becomes !=, which gives the same result for two booleans; true
 * ^ true and true != true are both false.
 */
using ICSharpCode.NRefactory.CSharp;
using Mono.Cecil;
using cil2as.Configuration;
using cil2as.Extensions;

namespace cil2as.Decompiler.Transforms
{
	internal class PreserveBitwiseOperatorSemantics : DepthFirstAstTransform
	{
		private readonly TypeInference _typeInference;

		private readonly ITypeSystemProvider _typeSystemProvider;

		public PreserveBitwiseOperatorSemantics(TypeInference typeInference, ITypeSystemProvider typeSystemProvider)
		{
			_typeInference = typeInference;
			_typeSystemProvider = typeSystemProvider;
		}

		public override object VisitBinaryOperatorExpression(BinaryOperatorExpression expression, object data)
		{
			// Operands are rewritten first, so an inner rewritten operator is already a
			// Boolean(...) call when this one checks its operands.
			base.VisitBinaryOperatorExpression(expression, data);
			switch (expression.Operator)
			{
			  case BinaryOperatorType.BitwiseAnd:
			  case BinaryOperatorType.BitwiseOr:
			  {
			    if (IsBoolean(expression.Left) && IsBoolean(expression.Right))
  			    PreserveBitwiseBooleanOperatorSemantics(expression);
			    break;
			  }
			  case BinaryOperatorType.ExclusiveOr:
			  {
				  if (IsBoolean(expression.Left) && IsBoolean(expression.Right))
					  expression.Operator = BinaryOperatorType.InEquality;
				  break;
			  }
			}
		  return null;
		}

    private void PreserveBitwiseBooleanOperatorSemantics(BinaryOperatorExpression expression)
    {
      // Operands are detached so they can be moved under the new expression before the old one is
      // replaced.
      var left = CoercionToInt(expression.Left.Detach());
      var right = CoercionToInt(expression.Right.Detach());
      expression.ReplaceWith(
        CoercionToBoolean(new BinaryOperatorExpression(left, expression.Operator, right)));
    }

    InvocationExpression CoercionToBoolean(BinaryOperatorExpression binaryOperatorExpression)
    {
      return CoercionToPrimitiveType(TypeSystem().Boolean, "Boolean", binaryOperatorExpression);
    }

    private InvocationExpression CoercionToInt(Expression expression)
    {
      return CoercionToPrimitiveType(TypeSystem().Int32, "int", expression);
    }

		private TypeSystem TypeSystem()
		{
			return _typeSystemProvider.TypeSystem;
		}

		static InvocationExpression CoercionToPrimitiveType(TypeReference type, string primitiveTypeName, Expression e)
		{
      // The call gets the target type as type information, so the new node carries that type.
      return ExpressionExtensions.ToIdentifier(primitiveTypeName).Invoke(e).WithTypeInformation(type);
		}

		bool IsBoolean(Expression expression)
		{
			var type = _typeInference.TypeOf(expression);

			// When no type can be inferred, the operator is left unchanged.
			return type != null && type.MetadataType == MetadataType.Boolean;
		}
	}
}
