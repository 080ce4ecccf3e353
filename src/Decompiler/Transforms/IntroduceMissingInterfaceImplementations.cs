/*
 * After visiting nested types, adds to each type declaration one method per pair reported by
 * MissingMethodDelegationsAnalysis; the method is named after the interface method and forwards to
 * its implementing method. The forwarder reads or assigns a property when the implementer is a
 * simple getter or setter, and otherwise calls it, on this or base depending on where the
 * implementer is declared.
 */
using System;
using System.Linq;
using cil2as.Decompiler.Services;
using cil2as.Extensions;
using ICSharpCode.NRefactory.CSharp;
using Mono.Cecil;

namespace cil2as.Decompiler.Transforms {
	class IntroduceMissingInterfaceImplementations : DepthFirstAstTransform	{
		public override object VisitTypeDeclaration (TypeDeclaration typeDeclaration, object data)
		{
			// Nested types are visited first, so they receive their own forwarders before this
			// declaration's member list grows.
			base.VisitTypeDeclaration (typeDeclaration, data);

			var type = typeDeclaration.Definition ();
			// Types with no base type are skipped and get no forwarders.
			if (type.BaseType == null)
				return null;
			foreach (var missingMethodDelegation in MissingMethodDelegationsOn(type))
				typeDeclaration.Members.Add(DelegatingMethodFor (missingMethodDelegation.Declaration, missingMethodDelegation.Implementation, type));

			return null;
		}

		private static System.Collections.Generic.IEnumerable<MissingMethodDelegationsAnalysis.DeclarationImplementationPair> MissingMethodDelegationsOn(TypeDefinition typeDefinition)
		{
			return MissingMethodDelegationsAnalysis.For (typeDefinition);
		}

		static MethodDeclaration DelegatingMethodFor (MethodDefinition interfaceMethod, MethodDefinition implementingMethod, TypeDefinition typeDefinition)
		{
			var delegation = DelegationOf(implementingMethod, typeDefinition);
			var methodDeclaration = new MethodDeclaration
			{
				Name = interfaceMethod.Name,
				ReturnType = AstTypeFor (interfaceMethod.ReturnType),
				Body = new BlockStatement { interfaceMethod.HasNonVoidReturnType () ? delegation.Return () : delegation.ToStatement () }
			}.WithAnnotation (new OriginalMethod (interfaceMethod));
			// Parameters are copied from the implementing method, so their names match the
			// parameter references DelegationOf builds.
			foreach (var parameter in implementingMethod.Parameters)
				methodDeclaration.Parameters.Add (new ParameterDeclaration (AstTypeFor (parameter.ParameterType), parameter.Name).WithAnnotation(parameter));

			return methodDeclaration;
		}

		static Expression DelegationOf (MethodDefinition implementingMethod, TypeDefinition typeDefinition)
		{
			var instanceExpression = InstanceExpressionFor (implementingMethod, typeDefinition);
			if (implementingMethod.IsSimpleGetter())
				return PropertyReferenceExpressionFor(implementingMethod, instanceExpression);
			if (implementingMethod.IsSimpleSetter())
				return PropertyReferenceExpressionFor(implementingMethod, instanceExpression).Assign(implementingMethod.Parameters.Single().Reference ());
			return instanceExpression.Invoke(implementingMethod.Name, implementingMethod.Parameters.Select(p=>p.Reference())).WithAnnotation (implementingMethod);
		}

		static Expression InstanceExpressionFor (MethodDefinition implementingMethod, TypeDefinition typeDefinition)
		{
			// An implementer declared on this type is reached through this; an inherited one is
			// reached through base.
			return implementingMethod.DeclaringType == typeDefinition ? (Expression)new ThisReferenceExpression () : new BaseReferenceExpression ();
		}

		static MemberReferenceExpression PropertyReferenceExpressionFor(MethodDefinition propertyAccessor, Expression instanceExpression)
		{
			return instanceExpression
				.Member (propertyAccessor.Name)
				.WithAnnotation (propertyAccessor)
				.WithAnnotation (PropertyDefinitionFor(propertyAccessor));
		}

		static PropertyDefinition PropertyDefinitionFor(MethodDefinition accessor)
		{
			// Single throws if no property, or more than one, owns this accessor.
			return accessor.DeclaringType.Properties.Single(p => p.GetMethod == accessor || p.SetMethod == accessor);
		}

		static AstType AstTypeFor (TypeReference type)
		{
			return ActionScriptAstNodeBuilder.AstTypeFor(type);
		}
	}
}
