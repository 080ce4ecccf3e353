using System;
using System.Linq;
using ICSharpCode.NRefactory.CSharp;
using cil2as.Extensions;

namespace cil2as.Decompiler.Transforms
{
	/// <summary>
	/// Rewrites static property accesses on generic types into accessor calls that take the type
	/// argument as an extra parameter.
	/// </summary>
	class IntroduceMethodsInvocationsForGenericStaticProperties : ErrorLoggingDepthFirstAstTransform
	{
		readonly CastValueForResultIntoGenericType _castVisitor;
		
		public IntroduceMethodsInvocationsForGenericStaticProperties()
		{
			_castVisitor = new CastValueForResultIntoGenericType ();
		}
		
		//we are replacing the call to "getter/setter" inside the getter/setter 
		//of the static class containing the accessors
		public override object VisitMethodDeclaration(MethodDeclaration methodDeclaration, object data)
		{
			base.VisitMethodDeclaration(methodDeclaration, data);
			var origMethod = methodDeclaration.Definition();
			if (origMethod == null) return null;
			// Only static accessors of generic types are changed; other methods keep their
			// annotations.
			if (!origMethod.IsStaticAccessorToGenericType()) return null;
			
			//remove other annotations
			if (methodDeclaration.HasAnnotation<MethodSemantic>())
			{
				// The method-semantic annotation is removed so the accessor is treated as a plain
				// method afterwards.
				methodDeclaration.RemoveAnnotations<MethodSemantic>();
			}
			
			if (origMethod.IsSetter || origMethod.IsGetter)
			{
				// Casts the static field ValueFor results inside the accessor body to the
				// accessor's return type.
				methodDeclaration.AcceptVisitor(_castVisitor, null);
				return null;
			}
			return null;
		}
		
		
		//we are replacing the call to getter/setter from the calling point Ex:
		//GenericStaticClass<string>.Foo;
		//with a invocation expression of getter/getter with the generic type as parameter ex:
		//GenericStaticClass<string>.getFoo(typeof(string));
		public override object VisitMemberReferenceExpression(MemberReferenceExpression memberReferenceExpression, object data)
		{
			base.VisitMemberReferenceExpression(memberReferenceExpression, data);
			if (!memberReferenceExpression.HasAnnotation<OriginalMethod>())
				return null;
			
			var originalMethod = memberReferenceExpression.Annotation<OriginalMethod>();
			if (!originalMethod.Definition.IsStaticAccessorToGenericType())
				return null;
			
			var typeExpression = memberReferenceExpression.Target as TypeReferenceExpression;
			if (typeExpression == null)
				return null;
			
			// When the property is an assignment target, the whole assignment becomes a setter
			// call with the value first and the type second.
			var assignExpression = memberReferenceExpression.Parent as AssignmentExpression;
			if (assignExpression != null && assignExpression.Left == memberReferenceExpression)
			{
				ReplaceAssignmentWithInvocation(assignExpression, typeExpression.Type);
				return null;
			}
			else 
			{
				ReplaceMemberReferenceWithInvocation(memberReferenceExpression, typeExpression.Type);
				return null;
			}
		}
		
		// The value is visited before the target, since a setter call on the target replaces
		// the whole assignment, and a value visited after that would be left out of the call.
		public override object VisitAssignmentExpression(AssignmentExpression assignmentExpression, object data)
		{
			assignmentExpression.Right.AcceptVisitor(this, data);
			assignmentExpression.Left.AcceptVisitor(this, data);
			return null;
		}
		
		static void ReplaceMemberReferenceWithInvocation(Expression expression, AstType type)
		{
			expression.ReplaceWith(expression
				.Clone()
				.Invoke(TypeExpressionFor(type)));
		}
		
		static void ReplaceAssignmentWithInvocation(AssignmentExpression expression, AstType type)
		{
			expression.ReplaceWith(expression.Left
				.Clone()
				.Invoke(expression.Right.Clone(), TypeExpressionFor(type)));
		}
		
		static Expression TypeExpressionFor(AstType type)
		{
			// Generic parameters are emitted as references rather than erased, so the runtime
			// receives the actual type.
			return new TypeExpressionBuilder { 
				GenericParameterReferences = TypeExpressionBuilder.GenericParameterErasure.Reference }.TypeExpressionFor(type);
		}
		
		internal class CastValueForResultIntoGenericType : DepthFirstAstTransform
		{
			public override object VisitInvocationExpression(InvocationExpression invocationExpression, object data)
			{
				if (!IsValueForInvocationOnStaticField(invocationExpression.Target))
					return null;
				
				var returnStatement = invocationExpression.Parent as ReturnStatement;
				// Only returned results are cast, and void-returning methods are skipped.
				if (returnStatement == null) //if not return statement, do not cast, we aren't using the return value anyway
					return null;
				
				var methodDeclaration = invocationExpression.EnclosingMethod();
				
				if (Corlib.IsVoid(methodDeclaration.ReturnType.MandatoryTypeReference()))
					return null;
				
				invocationExpression.ReplaceWith(invocationExpression
				                                 .Clone()
				                                 .CastTo(methodDeclaration.ReturnType.Clone()));
				
				return null;
			}

			static bool IsValueForInvocationOnStaticField(Expression expression)
			{
				var memberInvocation = expression as MemberReferenceExpression;
				if (memberInvocation == null)
					return false;
				
				// Matched by substring, so any member whose name contains ValueFor qualifies.
				if (!memberInvocation.MemberName.Contains("ValueFor"))
					return false;
				
				if (!memberInvocation.Target.HasAnnotation<Mono.Cecil.FieldReference>())
					return false;
				
				var fieldReference = memberInvocation.Target.Annotation<Mono.Cecil.FieldReference>();
				var fieldDefinition = fieldReference.Resolve();
				
				// Resolve may return null for fields that cannot be resolved; no guard exists
				// here.
				return fieldDefinition.IsStatic;
			}
		}
	}
}
