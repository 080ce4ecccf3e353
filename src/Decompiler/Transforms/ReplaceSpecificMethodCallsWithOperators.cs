/*
 * Narrows the library's ReplaceMethodCallsWithOperators. Calls to op_ methods stay as calls and
 * only their children are visited. Assignments are never converted. Other annotated calls get the
 * base handling.
 */
using cil2as.Extensions;
using ICSharpCode.Decompiler;
using ICSharpCode.NRefactory.CSharp;

namespace cil2as.Decompiler.Transforms
{
	class ReplaceSpecificMethodCallsWithOperators : ICSharpCode.Decompiler.Ast.Transforms.ReplaceMethodCallsWithOperators
	{
		public ReplaceSpecificMethodCallsWithOperators(DecompilerContext context) : base(context) { }

		public override object VisitInvocationExpression(InvocationExpression invocationExpression, object data)
		{
			var method = invocationExpression.Annotation<Mono.Cecil.MethodReference>();
			// Invocations without a method annotation are returned without visiting their
			// children.
			if (method == null) return null;
			if (method.Name.StartsWith("op_"))
			{
				VisitChildren(invocationExpression, data);
				return null;
			}
			return base.VisitInvocationExpression(invocationExpression, data);
		}

		public override object VisitAssignmentExpression(AssignmentExpression assignment, object data)
		{
			// The base handling of assignments is bypassed entirely; only the sides are visited.
			VisitChildren(assignment, data);
			return null;
		}
	}
}
