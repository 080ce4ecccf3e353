/*
 * Inside the bodies of anonymous methods and lambdas, replaces this.Member with a bare Member
 * identifier. The outer walker hands each body to a fresh inner walker and does not descend
 * further itself. The inner walker covers the whole body, including any lambdas nested in it.
 */
using cil2as.Extensions;
using ICSharpCode.Decompiler.Ast.Transforms;
using ICSharpCode.NRefactory.CSharp;

namespace cil2as.Decompiler.Transforms
{
	class RemoveThisReferencesFromAnonymousMethodsAndLambdas : DepthFirstAstTransform
	{
		public override object VisitAnonymousMethodExpression(AnonymousMethodExpression anonymousMethodExpression, object data)
		{
			anonymousMethodExpression.Body.AcceptVisitor(new RemoveThisReferences(), null);
			return null;
		}

		public override object VisitLambdaExpression(LambdaExpression lambdaExpression, object data)
		{
			lambdaExpression.Body.AcceptVisitor(new RemoveThisReferences(), null);
			return null;
		}

		class RemoveThisReferences : DepthFirstAstTransform
		{
			public override object VisitMemberReferenceExpression(MemberReferenceExpression memberReferenceExpression, object data)
			{
				// Only direct this targets are stripped, and deeper chains are walked; for
				// example, this.a.b becomes a.b.
				if (memberReferenceExpression.Target is ThisReferenceExpression)
					memberReferenceExpression.ReplaceWith(memberReferenceExpression.MemberName.ToIdentifier());
				else
					base.VisitMemberReferenceExpression(memberReferenceExpression, data);
				return null;
			}
		}
	}
}
