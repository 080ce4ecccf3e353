/*
 * Prefixes "$" to any name found in ReservedNames; for example, a local named "function" becomes
 * "$function". This applies to variable declarations, identifier expressions, method, type and
 * property names, and every Identifier token. Each visit also continues into the children.
 */
using System.Collections.Generic;
using ICSharpCode.Decompiler.Ast.Transforms;
using ICSharpCode.NRefactory.CSharp;

namespace cil2as.Decompiler.Transforms
{
	class RenameReservedNames : DepthFirstAstTransform
	{
		/// <summary>
		/// Lookups use the default case-sensitive comparer, so "Function" or "Class" are left
		/// unchanged.
		/// </summary>
		static readonly ISet<string> ReservedNames = new HashSet<string>
			{
				"break", "case", "continue", "default", "do", "else", "for", "in", "each", "if",
				"label", "return", "super", "switch", "throw", "try", "catch", "finally", "while",
				"with", "dynamic", "final", "internal", "native", "override", "private", "protected",
				"public", "static", "class", "const", "extends", "function", "get", "implements",
				"namespace", "package", "set", "var", "import", "include", "use", "false", "null",
				"this", "true", "delete"
			};

		public override object VisitVariableInitializer(VariableInitializer variableInitializer, object data)
		{
			variableInitializer.Name = SafeNameFor(variableInitializer.Name);
			return base.VisitVariableInitializer(variableInitializer, data);
		}

		public override object VisitIdentifierExpression(IdentifierExpression identifierExpression, object data)
		{
			identifierExpression.Identifier = SafeNameFor(identifierExpression.Identifier);
			return base.VisitIdentifierExpression(identifierExpression, data);
		}

		public override object VisitMethodDeclaration(MethodDeclaration methodDeclaration, object data)
		{
			methodDeclaration.Name = SafeNameFor(methodDeclaration.Name);
			return base.VisitMethodDeclaration(methodDeclaration, data);
		}

		public override object VisitTypeDeclaration(TypeDeclaration typeDeclaration, object data)
		{
			typeDeclaration.Name = SafeNameFor(typeDeclaration.Name);
			return base.VisitTypeDeclaration(typeDeclaration, data);
		}

		/// <summary>
		/// Identifier tokens also cover names that the other visits do not reach, such as
		/// parameters.
		/// </summary>
		public override object VisitIdentifier(Identifier identifier, object data)
		{
			identifier.Name = SafeNameFor(identifier.Name);
			return base.VisitIdentifier(identifier, data);
		}

		public override object VisitPropertyDeclaration(PropertyDeclaration propertyDeclaration, object data)
		{
			propertyDeclaration.Name = SafeNameFor(propertyDeclaration.Name);
			return base.VisitPropertyDeclaration(propertyDeclaration, data);
		}

		static bool IsReserved(string name)
		{
			return ReservedNames.Contains(name);
		}

		static string SafeNameFor(string identifier)
		{
			// Adding the prefix is idempotent because no "$"-prefixed name is in the set. A name
			// reached both through its declaration and through its Identifier token therefore gets
			// only one "$".
			return IsReserved(identifier) ? "$" + identifier : identifier;
		}
	}
}
