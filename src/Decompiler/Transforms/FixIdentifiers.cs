/*
 * Passes the names of type declarations, methods, parameters, identifier expressions, member
 * references, variable initializers and simple types through ActionScriptIdentifiers.Fix. Each
 * override renames its node and then calls the base visit, so the walk carries on into nested
 * members and expressions. Declarations and the places that refer to them go through the same Fix,
 * so a renamed method and its calls are rewritten together.
 */
using ICSharpCode.NRefactory.CSharp;

namespace cil2as.Decompiler.Transforms
{
	class FixIdentifiers : DepthFirstAstTransform
	{
		public override object VisitTypeDeclaration(TypeDeclaration typeDeclaration, object data)
		{
			// The type is renamed before its members are visited; the members are then reached by
			// the base call.
			typeDeclaration.Name = Fix(typeDeclaration.Name);
			return base.VisitTypeDeclaration(typeDeclaration, data);
		}

		public override object VisitMethodDeclaration(MethodDeclaration methodDeclaration, object data)
		{
			methodDeclaration.Name = Fix(methodDeclaration.Name);
			return base.VisitMethodDeclaration(methodDeclaration, data);
		}

		public override object VisitParameterDeclaration(ParameterDeclaration parameterDeclaration, object data)
		{
			parameterDeclaration.Name = Fix(parameterDeclaration.Name);
			return base.VisitParameterDeclaration(parameterDeclaration, data);
		}

		public override object VisitIdentifierExpression(IdentifierExpression identifierExpression, object data)
		{
			// Uses of a name are rewritten by the same Fix as its declaration, keeping references
			// in step with renamed declarations.
			identifierExpression.Identifier = Fix(identifierExpression.Identifier);
			return base.VisitIdentifierExpression(identifierExpression, data);
		}

		public override object VisitMemberReferenceExpression(MemberReferenceExpression memberReferenceExpression, object data)
		{
			// Only the member name changes; the target expression is renamed separately when the
			// base visit reaches it.
			memberReferenceExpression.MemberName = Fix(memberReferenceExpression.MemberName);
			return base.VisitMemberReferenceExpression(memberReferenceExpression, data);
		}

		public override object VisitVariableInitializer(VariableInitializer variableInitializer, object data)
		{
			variableInitializer.Name = Fix(variableInitializer.Name);
			return base.VisitVariableInitializer(variableInitializer, data);
		}

		public override object VisitSimpleType(SimpleType simpleType, object data)
		{
			// Type names in declarations, casts and generic arguments are all reached here as
			// simple types.
			simpleType.Identifier = Fix(simpleType.Identifier);
			return base.VisitSimpleType(simpleType, data);
		}

		static string Fix(string identifier) => ActionScriptIdentifiers.Fix(identifier);
	}
}
