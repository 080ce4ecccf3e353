using System;
using System.Collections.Generic;
using ICSharpCode.NRefactory.CSharp;

namespace cil2as.Decompiler.Transforms
{
	/// <summary>
	/// The binary operator for an operator method name or a compound assignment.
	/// </summary>
	static class BinaryOperator
	{
		/// <summary>
		/// The CLS names (op_Addition) and Boo's names for the shifts (op_ShiftLeft).
		/// </summary>
		static readonly Dictionary<string, BinaryOperatorType> OperatorsByMethodName = new Dictionary<string, BinaryOperatorType>
			{
				{"op_Addition", BinaryOperatorType.Add},
				{"op_Subtraction", BinaryOperatorType.Subtract},
				{"op_Multiply", BinaryOperatorType.Multiply},
				{"op_Division", BinaryOperatorType.Divide},
				{"op_Modulus", BinaryOperatorType.Modulus},
				{"op_BitwiseAnd", BinaryOperatorType.BitwiseAnd},
				{"op_BitwiseOr", BinaryOperatorType.BitwiseOr},
				{"op_ExclusiveOr", BinaryOperatorType.ExclusiveOr},
				{"op_LeftShift", BinaryOperatorType.ShiftLeft},
				{"op_RightShift", BinaryOperatorType.ShiftRight},
				{"op_ShiftLeft", BinaryOperatorType.ShiftLeft},
				{"op_ShiftRight", BinaryOperatorType.ShiftRight},
				{"op_Equality", BinaryOperatorType.Equality},
				{"op_Inequality", BinaryOperatorType.InEquality},
				{"op_LessThan", BinaryOperatorType.LessThan},
				{"op_LessThanOrEqual", BinaryOperatorType.LessThanOrEqual},
				{"op_GreaterThan", BinaryOperatorType.GreaterThan},
				{"op_GreaterThanOrEqual", BinaryOperatorType.GreaterThanOrEqual},
			};

		public static BinaryOperatorType ForMethodName(string methodName)
		{
			BinaryOperatorType result;
			if (!OperatorsByMethodName.TryGetValue(methodName, out result))
				throw new NotSupportedException("Binary operator " + methodName);
			return result;
		}

		/// <summary>
		/// += gives Add, and so on; a plain = has no binary operator and throws.
		/// </summary>
		public static BinaryOperatorType ForAssignmentOperator(AssignmentOperatorType op)
		{
			var result = AssignmentExpression.GetCorrespondingBinaryOperator(op);
			if (result == null)
				throw new NotSupportedException("Assignment operator " + op);
			return result.Value;
		}
	}
}
