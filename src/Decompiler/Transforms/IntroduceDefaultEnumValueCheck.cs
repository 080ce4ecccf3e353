/*
 * Moves enum-typed default parameter values of constructors and methods into the body. A parameter
 * qualifies when its default is a member reference on a type annotated with an enum
 * TypeDefinition. Its default becomes null, and the body gains a leading if statement that assigns
 * the original default when the argument equals null. Children are visited before the parameters
 * are rewritten.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using cil2as.Extensions;
using ICSharpCode.NRefactory.CSharp;
using Mono.Cecil;

namespace cil2as.Decompiler.Transforms
{
	class IntroduceDefaultEnumValueCheck : DepthFirstAstTransform
	{
		public override object VisitConstructorDeclaration(ConstructorDeclaration constructorDeclaration, object data)
		{
			base.VisitConstructorDeclaration(constructorDeclaration, data);
			IntroduceDefaultEnumValueCheckInMethodDeclaration(constructorDeclaration.Parameters, constructorDeclaration.Body);
			return null;
		}
		
		static void IntroduceDefaultEnumValueCheckInMethodDeclaration(IEnumerable<ParameterDeclaration> parameters, BlockStatement body)
		{
			// Each check is inserted as the first statement, so with several qualifying parameters
			// the last parameter's check ends up on top.
			foreach (var parameterDeclaration in parameters)
			{
				if (!HasDefaultValue(parameterDeclaration))
					continue;
				
				// Literal defaults and type references without a TypeDefinition annotation yield
				// null along the lookup chain, so IsEnum is false and the parameter is skipped.
				if (!IsEnum(TypeDefinitionOf(TypeReferenceForParameterDefaultValue(parameterDeclaration))))
					continue;
				
				// create new IdentifierExpression that references parameter name, and remove it from explicit declaration
				var name = parameterDeclaration.Name.ToIdentifier();
				// Detaching lets the default move into the assignment; for example, (Color c =
				// Color.Red) becomes (Color c = null) with a body that starts with if (c == null)
				// { c = Color.Red; }.
				var defaultExpression = parameterDeclaration.DefaultExpression.Detach();
				
				//create if statement to check equal to null and set to parameter default
				var ifElseStatement = new IfElseStatement(name.ToExpression().Equal(Null()),
				                                          new BlockStatement().WithStatement(name.ToExpression().Assign(defaultExpression).ToStatement()));
				
				//insert check as first statement in body
				body.InsertFirst(ifElseStatement);
				
				//remove default value from parameter declaration
				parameterDeclaration.DefaultExpression = Null();
			}
		}
		
		static TypeReferenceExpression TypeReferenceForParameterDefaultValue(ParameterDeclaration parameterDeclaration)
		{
			var memberReferenceExpression = parameterDeclaration.DefaultExpression as MemberReferenceExpression;
			// Returns null unless the default has the form Type.Member, as in Color.Red.
			return memberReferenceExpression == null ? null : memberReferenceExpression.Target as TypeReferenceExpression;
		}
		
		static bool HasDefaultValue(ParameterDeclaration parameterDeclaration)
		{
			return !(null == parameterDeclaration.DefaultExpression);
		}
		
		static TypeDefinition TypeDefinitionOf(TypeReferenceExpression typeReference)
		{
			return typeReference == null ? null : typeReference.Type.Annotation<TypeDefinition>();
		}
		
		static NullReferenceExpression Null()
		{
			return new NullReferenceExpression();
		}
		
		static bool IsEnum(TypeDefinition typeDef) 
		{
			return (typeDef != null) && typeDef.IsEnum;
		}
		
		public override object VisitMethodDeclaration(MethodDeclaration methodDeclaration, object data)
		{
			base.VisitMethodDeclaration(methodDeclaration, data);
			IntroduceDefaultEnumValueCheckInMethodDeclaration(methodDeclaration.Parameters, methodDeclaration.Body);
			return null;
		}
	}
}
