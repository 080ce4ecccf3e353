/*
 * Rewrites calls to methods of a type named ActionScript into raw output. Statement and Expression
 * calls become a RawTextExpression built from a literal script string and the elements of an
 * inline object array, and Expression also casts that node to its generic argument. Import calls
 * add a using to the enclosing namespace, placed before its first type declaration, and the call
 * itself is removed. VisitNamespaceDeclaration keeps the current namespace in a field so that
 * Import knows where to insert.
 */
using System.Linq;
using cil2as.Decompiler.Ast;
using cil2as.Decompiler.Core;
using cil2as.Extensions;
using ICSharpCode.Decompiler.Ast.Transforms;
using ICSharpCode.NRefactory.CSharp;

namespace cil2as.Decompiler.Transforms
{
	internal class RawActionScriptRewriter : DepthFirstAstTransform
	{
		/// <summary>
		/// The innermost namespace being visited, or null outside any namespace.
		/// </summary>
		NamespaceDeclaration _currentNamespaceDeclaration;

		public override object VisitInvocationExpression(InvocationExpression invocationExpression, object data)
		{
			// Children are rewritten first, so ActionScript calls nested inside the arguments are
			// replaced before this node is replaced or removed.
			base.VisitInvocationExpression(invocationExpression, data);

			var method = invocationExpression.Annotation<Mono.Cecil.MethodReference>();
			if (method == null) return null;
			// Matches on the simple type name only, whatever its namespace, and any other method
			// name on that type is left unchanged.
			if (method.DeclaringType.Name != "ActionScript") return null;

			switch (method.Name)
			{
				case "Statement":
					EmitStatementFor(invocationExpression);
					break;
				case "Expression":
					EmitExpressionFor(invocationExpression);
					break;
				case "Import":
					EmitImportFor(invocationExpression);
					break;
			}
			return null;
		}

		public override object VisitNamespaceDeclaration(NamespaceDeclaration namespaceDeclaration, object data)
		{
			// Import needs the enclosing namespace to insert into; the outer one is restored on exit
			// so an Import outside any namespace is reported as an error.
			var outerNamespaceDeclaration = _currentNamespaceDeclaration;
			_currentNamespaceDeclaration = namespaceDeclaration;
			try
			{
				return base.VisitNamespaceDeclaration(namespaceDeclaration, data);
			}
			finally
			{
				_currentNamespaceDeclaration = outerNamespaceDeclaration;
			}
		}

		static void EmitStatementFor(InvocationExpression invocationExpression)
		{
			invocationExpression.ReplaceWith(RawTextExpressionFor(invocationExpression));
		}

		static void EmitExpressionFor(InvocationExpression invocationExpression)
		{
			// Expression is generic, and its first generic argument is the result type; for
			// example, Expression<int>(...) yields the raw text cast to int.
			var method = invocationExpression.Annotation<Mono.Cecil.GenericInstanceMethod>();
			invocationExpression.ReplaceWith(
				RawTextExpressionFor(invocationExpression)
					.CastTo(method.GenericArguments[0]));
		}

		static RawTextExpression RawTextExpressionFor(InvocationExpression invocationExpression)
		{
			var arguments = invocationExpression.Arguments.ToArray();
			// TrimEnd strips any run of trailing spaces and semicolons, so "x = 1; ;" becomes "x =
			// 1".
			var script = RemoveTrailingSemicolonFrom(StringFromInvocationArgument(arguments[0]));
			// A call with fewer than two arguments fails on this index before the null check runs.
			var argumentsArray = arguments[1] as ArrayCreateExpression;
			if (argumentsArray == null) throw Errors.InvalidNode(invocationExpression, "ActionScript.Statement and ActionScript.Expression can only be called with an in place object[] as 2nd argument.");
			// The elements are detached from the array so that they can be given the new node as
			// their parent.
			return new RawTextExpression(script, argumentsArray.Initializer.Elements.DetachAll());
		}

		void EmitImportFor(InvocationExpression invocationExpression)
		{
			if (_currentNamespaceDeclaration == null) throw Errors.Unexpected(invocationExpression, "ActionScript.Import outside a namespace declaration.");
			// Single throws unless the call has exactly one argument.
			var importName = StringFromInvocationArgument(invocationExpression.Arguments.Single());
			// First throws if the namespace holds no type declaration.
			_currentNamespaceDeclaration.InsertUsingBefore(FirstTypeDeclaration(), importName);
			RemoveExpression(invocationExpression);
		}

		TypeDeclaration FirstTypeDeclaration()
		{
			return _currentNamespaceDeclaration.Children.OfType<TypeDeclaration>().First();
		}

		static string StringFromInvocationArgument(Expression expression)
		{
			var primitiveExpression = expression as PrimitiveExpression;
			if (primitiveExpression == null || !(primitiveExpression.Value is string)) throw Errors.InvalidNode(expression, "ActionScript.Statement and ActionScript.Expression can only be called with a literal string as 1st argument");
			return (string)primitiveExpression.Value;
		}

		static void RemoveExpression(AstNode node)
		{
			// When the call forms its own statement, the whole statement is dropped so that no
			// empty statement remains.
			if (node.Parent is ExpressionStatement)
				node.Parent.Remove();
			else
				node.Remove();
		}

		static string RemoveTrailingSemicolonFrom(string str)
		{
			return str.TrimEnd(' ', ';');
		}
	}
}
