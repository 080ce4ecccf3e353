/*
 * Treats a FieldDeclaration as one named field, reading and renaming its single variable and
 * building expressions that reference, assign or call through it. The Single calls assume one
 * variable per declaration, so a declaration such as int a, b; throws InvalidOperationException.
 */
using System.Linq;
using ICSharpCode.NRefactory.CSharp;
using Mono.Cecil;

namespace cil2as.Extensions
{
	static class FieldDeclarationExtensions
	{
		public static FieldDefinition Definition(this FieldDeclaration field)
		{
			return field.Annotation<FieldDefinition>();
		}

		public static Expression Reference(this FieldDeclaration field)
		{
            // Instance fields are reached through this and static or const fields through the
            // declaring type, giving this.count versus Foo.MAX.
            var memberRef = !(field.IsStatic() || field.IsConst())
                    ? new ThisReferenceExpression().Member(field.FieldName())
                    : field.DeclaringType().Reference().Member(field.FieldName());
            return memberRef.WithAnnotations(field);
		}

		public static string FieldName(this FieldDeclaration field)
		{
			return field.Variables.Single().Name;
		}

		public static void SetFieldName(this FieldDeclaration field,  string fieldName)
		{
			field.Variables.Single().Name = fieldName;
		}

		public static Expression Assign(this FieldDeclaration field, Expression expression)
		{
			return field.Reference().Assign(expression);
		}

		public static Expression Invoke(this FieldDeclaration field, string name, params Expression[] expressions)
		{
			return field.Reference().Invoke(name, expressions);
		}

		public static bool HasInitializer(this FieldDeclaration f)
		{
			// IsNull is true for NRefactory's null-object expression, so a field declared without
			// an initializer gives false.
			return !f.Initializer().IsNull;
		}

		public static Expression Initializer(this FieldDeclaration f)
		{
			return f.Variables.Single().Initializer;
		}
	}
}
