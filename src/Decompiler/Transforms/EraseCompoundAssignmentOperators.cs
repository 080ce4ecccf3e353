/*
 * Expands compound assignments such as a += b into a = a + b after visiting children. The left
 * side is cloned into the new binary expression, so it appears twice in the result. The left
 * side's TypeInformation and the assignment's MethodReference annotation are copied onto the
 * binary expression.
 */
using ICSharpCode.NRefactory.CSharp;
using ICSharpCode.Decompiler.Ast;
using cil2as.Extensions;
using Mono.Cecil;

namespace cil2as.Decompiler.Transforms
{	
	internal class EraseCompoundAssignmentOperators : DepthFirstAstTransform
	{
		public override object VisitAssignmentExpression(AssignmentExpression assignmentExpression, object data)
		{
			base.VisitAssignmentExpression(assignmentExpression, data);
			if (assignmentExpression.Operator != AssignmentOperatorType.Assign)
			{
				var binaryAssignment = new BinaryOperatorExpression(
					assignmentExpression.Left.Clone(),
					BinaryOperator.ForAssignmentOperator(assignmentExpression.Operator),
					assignmentExpression.Right.Clone());

				if (assignmentExpression.Left.HasAnnotation<TypeInformation>()) binaryAssignment.AddAnnotation(assignmentExpression.Left.Annotation<TypeInformation>());
				if (assignmentExpression.HasAnnotation<MethodReference>()) binaryAssignment.AddAnnotation(assignmentExpression.Annotation<MethodReference>());

				// Replacing only the right side and resetting the operator keeps the original
				// assignment node and its own annotations.
				assignmentExpression.Right.ReplaceWith(binaryAssignment);
				assignmentExpression.Operator = AssignmentOperatorType.Assign;
			}
			return null;
		}
	}
}
