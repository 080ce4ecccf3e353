/*
 * Renders NRefactory syntax trees as prototype-based JavaScript, as a specialization of
 * EcmaScriptOutputVisitor. A namespace produces no wrapper of its own; each type declaration
 * registers its namespace with $namespace, defines a constructor function and a prototype created
 * from its parent class, then writes its members. Members go onto the prototype, or onto the type
 * itself when they are static or const. Methods annotated with MethodSemantic become getter
 * properties, and fields become assignments. Declared types, using declarations and array element
 * types are dropped, since the output carries no static types.
 */
using System;
using System.CodeDom.Compiler;
using System.Linq;
using cil2as.Decompiler;
using cil2as.Decompiler.Transforms;
using cil2as.Extensions;
using ICSharpCode.NRefactory.CSharp;
using Unity.CecilTools.Extensions;

namespace cil2as
{
	class JavaScriptOutputVisitor : EcmaScriptOutputVisitor
	{
		public JavaScriptOutputVisitor(IndentedTextWriter writer) : base(writer)
		{
		}

		public override object VisitNamespaceDeclaration(NamespaceDeclaration namespaceDeclaration, object data)
		{
			// Members are written directly, and each type declaration spells out its full dotted
			// name itself.
			Visit(namespaceDeclaration.Members);

			return null;
		}

		public override object VisitTypeDeclaration(TypeDeclaration typeDeclaration, object data)
		{
			var packageDeclaration = typeDeclaration.NamespaceDeclaration();

			// The first base type that resolves to a non-interface is taken as the parent; a type
			// with none (System.CLIObject) derives from Object.
			var parent = BaseTypeOf(typeDeclaration);
			
			if (!string.IsNullOrEmpty(packageDeclaration.Name))
			{
				WriteLine("$namespace('{0}');", packageDeclaration.Name);
				WriteLine();
			}

			// For type Bar in namespace Foo, this block writes "Foo.Bar = function () { return
			// this; };", then sets Foo.Bar.prototype to a new parent instance, then links
			// prototype.constructor back to Foo.Bar and prototype.base to the parent's prototype.
			Write(FullNameOf(typeDeclaration));
			WriteLine(" = function () { return this; };");

			Write(PrototypeOf(typeDeclaration));
			Write(" = new ");
			WriteType(parent);
			WriteLine("();");

			// The constructor is the type itself.
			Write(PrototypeOf(typeDeclaration));
			Write(".constructor");
			Write(" = ");
			Write(FullNameOf(typeDeclaration));
			WriteLine(";");

			Write(PrototypeOf(typeDeclaration));
			Write(".base");
			Write(" = ");
			WriteType(parent);
			Write(".prototype");
			WriteLine(";");
			WriteLine("");

			Visit(typeDeclaration.Members);

			return null;
		}

		/// <summary>
		/// Each base AST node is paired with its type reference, so the filter can resolve the
		/// reference while the node itself is still returned for WriteType. Base types with no type
		/// reference are skipped.
		/// </summary>
		private static AstType BaseTypeOf(TypeDeclaration typeDeclaration)
		{
			return typeDeclaration.BaseTypes.Select(t => new
				{
					AstType = t,
					TypeRef = t.OptionalTypeReference()
				})
				.Where(t => t.TypeRef != null && !t.TypeRef.CheckedResolve().IsInterface)
				.Select(t => t.AstType)
				.FirstOrDefault() ?? new SimpleType("Object");
		}

		private static string PrototypeOf(TypeDeclaration typeDeclaration)
		{
			return FullNameOf(typeDeclaration) + ".prototype";
		}

		private static string FullNameOf(TypeDeclaration typeDeclaration)
		{
			var ns = typeDeclaration.NamespaceDeclaration();
			return !string.IsNullOrEmpty(ns.Name) ? ns.Name + "." + typeDeclaration.Name : typeDeclaration.Name;
		}

		protected override void WriteMethodDeclaration(MethodDeclaration methodDeclaration)
		{
			if (methodDeclaration.HasAnnotation<MethodSemantic>())
			{
				WritePropertyDeclaration(methodDeclaration);
				return;
			}

			// An instance method Run(a, b) of Foo.Bar becomes "Foo.Bar.prototype.Run = function
			// (a, b) {...};". A static method becomes "Foo.Bar.Run = ...".
			Write("{0}.{1} = function ", DeclaringTypeOf(methodDeclaration), methodDeclaration.Name);
			WriteParenthesizedCommaSeparatedListOf(methodDeclaration.Parameters);
			Write(" ");
			WriteBlockOf(methodDeclaration.Body, false);
			WriteLine(";");
			WriteLine();
		}

		private static string DeclaringTypeOf(EntityDeclaration node)
		{
			// Static and const members live on the constructor function itself. All other members
			// live on the prototype, so every instance shares them.
			return node.IsStatic() || node.IsConst() ? FullNameOf(node.DeclaringType()) : PrototypeOf(node.DeclaringType());
		}

		/// <summary>
		/// Only a getter is produced, and the method body is used as its body.
		/// </summary>
		private void WritePropertyDeclaration(MethodDeclaration methodDeclaration)
		{
			Write("Object.defineProperty({0}, '{1}', ", DeclaringTypeOf(methodDeclaration), methodDeclaration.Name);
			BeginBlock();

			Write("get: function () ");
			WriteBlockOf(methodDeclaration.Body, true);

			// With newLine false, the overridden WriteBlockSuffix writes nothing, so the ")"
			// follows "}" directly and the line reads "});".
			EndBlock(false);
			WriteLine(");");
			WriteLine();
		}

		public override object VisitFieldDeclaration(FieldDeclaration fieldDeclaration, object data)
		{
			Write("{0}.{1} = ", DeclaringTypeOf(fieldDeclaration), fieldDeclaration.FieldName());

			// The initializer is read from the first declared variable. A field without one is set
			// to null.
			var initializer = fieldDeclaration.Variables.First().Initializer;

			if (!initializer.IsNull)
				initializer.AcceptVisitor(this, null);
			else
				Write("null");

			WriteLine(";");
			WriteLine();
			return null;
		}

		public override object VisitParameterDeclaration(ParameterDeclaration parameterDeclaration, object data)
		{
			// Only the name is written; the parameter's type is left out.
			Write(parameterDeclaration.Name);
			return null;
		}

		public override object VisitComposedType(ComposedType composedType, object data)
		{
			// Modifiers such as array ranks are dropped, and only the element type is written.
			WriteType(composedType.BaseType);
			return null;
		}

		public override object VisitUsingDeclaration(UsingDeclaration usingDeclaration, object data)
		{
			return null;
		}

		/// <summary>
		/// Arrays are untyped: with an initializer the array literal itself is written; without
		/// one, "new Array(n)" needs exactly one size argument.
		/// </summary>
		public override object VisitArrayCreateExpression(ArrayCreateExpression arrayCreateExpression, object data)
		{
			if (!arrayCreateExpression.Initializer.IsNull)
			{
				Visit(arrayCreateExpression.Initializer);
				return null;
			}
			// Any other argument count, including a multi-dimensional size list, throws
			// InvalidOperationException.
			if (arrayCreateExpression.Arguments.Count != 1)
				throw new InvalidOperationException();
			Write("new Array(");
			Visit(arrayCreateExpression.Arguments.Single());
			Write(")");
			return null;
		}

		/// <summary>
		/// Unlike the base behaviour, nothing is written when newLine is false, which lets
		/// punctuation follow a closing brace directly.
		/// </summary>
		protected override void WriteBlockSuffix(bool newLine)
		{
			if (newLine)
				WriteLine();
		}

		/// <summary>
		/// Left empty so variable declarations carry no type annotation.
		/// </summary>
		protected override void WriteDeclaredType(AstType varType)
		{
		}

		public override object VisitIdentifierExpression(IdentifierExpression identifierExpression, object data)
		{
			// Only the bare identifier is written, so type arguments are not output.
			Write(identifierExpression.Identifier);
			return null;
		}

		public override object VisitMemberReferenceExpression(MemberReferenceExpression memberReferenceExpression, object data)
		{
			Visit(memberReferenceExpression.Target);

			Write(".");
			// Only the target and the member name are written, so type arguments are not output.
			Write(memberReferenceExpression.MemberName);
       
			return null;
		}
	}
}
