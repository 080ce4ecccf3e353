/*
 * Attaches an OriginalMethod annotation to method declarations, invocations and member references.
 * The annotation carries the definition that OriginalMethodFinder returns for the node's
 * MethodReference annotation. A member reference that is an invocation's target reads that
 * reference from its parent invocation. A member reference annotated with a property uses the
 * property's setter when assigned to, and its getter otherwise. Nodes that have no method
 * reference, or for which no original method is found, get no annotation.
 */
using ICSharpCode.NRefactory;
using ICSharpCode.NRefactory.CSharp;
using Mono.Cecil;
using cil2as.Decompiler.Services;
using cil2as.Extensions;

namespace cil2as.Decompiler.Transforms
{
	class AnnotateOriginalMethodReferences : DepthFirstAstTransform
	{
		public override object VisitMethodDeclaration(MethodDeclaration methodDeclaration, object data)
		{
			// The declaration is annotated before its body is visited.
			AnnotateWithOriginalMethod(methodDeclaration);
			return base.VisitMethodDeclaration(methodDeclaration, data);
		}

		public override object VisitInvocationExpression(InvocationExpression invocationExpression, object data)
		{
			AnnotateWithOriginalMethod(invocationExpression);
			return base.VisitInvocationExpression(invocationExpression, data);
		}

		public override object VisitMemberReferenceExpression(MemberReferenceExpression memberReferenceExpression, object data)
		{
			base.VisitMemberReferenceExpression(memberReferenceExpression, data);
			var property = memberReferenceExpression.Annotation<PropertyDefinition>();
			if (property != null)
			{
				// For example, in "x.P = 1" the node gets P's setter, while in "var y = x.P" it
				// gets P's getter.
				var method = memberReferenceExpression.IsBeingAssignedTo() ? property.SetMethod : property.GetMethod;
				AnnotateWithOriginalMethod(memberReferenceExpression, method);
				return null;
			}
			AnnotateWithOriginalMethod(memberReferenceExpression);
			return null;
		}

		/// <summary>
		/// This is public and static, so a single node can be annotated outside a tree walk.
		/// </summary>
		public static void AnnotateWithOriginalMethod(AstNode candidateNode)
		{
			AnnotateWithOriginalMethod(candidateNode, MethodReferenceFrom(candidateNode));
		}

		private static void AnnotateWithOriginalMethod(AbstractAnnotatable candidateNode, MethodReference methodRef)
		{
			if (methodRef == null)
				return;
			var originalMethod = OriginalMethodFinder.OriginalMethodFor(methodRef);
			if (originalMethod == null)
				return;

			Annotate(candidateNode, originalMethod);
		}

		private static MethodReference MethodReferenceFrom(AstNode memberReference)
		{
			// For "a.M()", the target node "a.M" takes the MethodReference stored on the enclosing
			// invocation, not one of its own.
			return IsTargetOfInvocationExpression(memberReference) ? memberReference.Parent.Annotation<MethodReference>() : memberReference.Annotation<MethodReference>();
		}

		private static bool IsTargetOfInvocationExpression(AstNode e)
		{
			return e.Parent is InvocationExpression && e.Role == Roles.TargetExpression;
		}

		private static void Annotate(IAnnotatable node, MethodDefinition originalMethod)
		{
			node.AddAnnotation(new OriginalMethod(originalMethod));
		}
	}

    /// <summary>
    /// Wrapping the definition gives it a distinct annotation type.
    /// Annotation&lt;OriginalMethod&gt;() therefore finds it separately from any MethodDefinition
    /// annotation on the same node.
    /// </summary>
    class OriginalMethod
	{
		private readonly MethodDefinition _definition;

		public static MethodDefinition For(AbstractAnnotatable node)
		{
			var originalMethodReference = node.Annotation<OriginalMethod>();
			// Returns null when the node was never annotated.
			return originalMethodReference == null ? null : originalMethodReference._definition;
		}

		public OriginalMethod(MethodDefinition definition)
		{
			_definition = definition;
		}

		public MethodDefinition Definition
		{
			get { return _definition; }
		}
	}
}
