/*
 * Reads the parts of a call written as obj.Method(...), returning either the member access or its
 * obj part.
 */
using ICSharpCode.NRefactory.CSharp;

namespace cil2as.Extensions
{
	static class InvocationExpressionExtensions
	{
		public static MemberReferenceExpression TargetMemberReferenceExpression(this InvocationExpression invocation)
		{
			// Direct cast: a call whose target is not a member access, such as a plain identifier,
			// throws InvalidCastException.
			return (MemberReferenceExpression) invocation.Target;
		}

		public static Expression TargetObject(this InvocationExpression invocation)
		{
			return invocation.TargetMemberReferenceExpression().Target;
		}
	}
}
