/*
 * Hoists nested type declarations out of their enclosing types. Each one gets the full generic
 * parameter list of its Cecil definition and a name from NameErasure. It is then placed in a new
 * namespace declaration appended to the syntax tree. The visit records the syntax tree and the
 * most recently visited namespace, so each new namespace copies that namespace's name and using
 * declarations.
 */
using System.Linq;
using cil2as.Extensions;
using ICSharpCode.Decompiler;
using ICSharpCode.NRefactory.CSharp;
using Mono.Cecil;

namespace cil2as.Decompiler.Transforms
{
	class EraseNestedTypes : DepthFirstAstTransform
	{
		SyntaxTree _compilationUnit;
		NamespaceDeclaration _originalNamespaceDeclaration;

		public override object VisitSyntaxTree(SyntaxTree unit, object data)
		{
			_compilationUnit = unit;
			return base.VisitSyntaxTree(unit, data);
		}

		public override object VisitNamespaceDeclaration(NamespaceDeclaration namespaceDeclaration, object data)
		{
			_originalNamespaceDeclaration = namespaceDeclaration;
			return base.VisitNamespaceDeclaration(namespaceDeclaration, data);
		}

		public override object VisitTypeDeclaration(TypeDeclaration typeDeclaration, object data)
		{
			// Children go first, so types nested deeper are moved out before their containers.
			base.VisitTypeDeclaration(typeDeclaration, data);

			if (typeDeclaration.IsNestedType())
				EraseNestedType(typeDeclaration);

			return null;
		}

		void EraseNestedType(TypeDeclaration typeDeclaration)
		{
			DeclareGenericParameters(typeDeclaration);
			EraseNameOf(typeDeclaration);
			MoveToCompilationUnit(typeDeclaration);
		}

		static void DeclareGenericParameters(TypeDeclaration typeDeclaration)
		{
			// Declared type parameters are discarded and rebuilt from the definition, each one
			// annotated with its Cecil generic parameter.
			typeDeclaration.TypeParameters.Clear();
			typeDeclaration.TypeParameters.AddRange(typeDeclaration.Definition().GenericParameters.Select(TypeParameterDeclarationFromGenericParameter));
		}

		static TypeParameterDeclaration TypeParameterDeclarationFromGenericParameter(GenericParameter genericParameter)
		{
			var typeParameterDeclaration = new TypeParameterDeclaration { Name = genericParameter.Name };
			return typeParameterDeclaration.WithAnnotation(genericParameter);
		}

		static void EraseNameOf(TypeDeclaration typeDeclaration)
		{
			typeDeclaration.Name = NameErasure.ErasedNameFor(typeDeclaration.Definition());
		}

		void MoveToCompilationUnit(TypeDeclaration typeDeclaration)
		{
			_compilationUnit.AddChild(MoveToNewNamespaceDeclaration(typeDeclaration), SyntaxTree.MemberRole);
		}

		NamespaceDeclaration MoveToNewNamespaceDeclaration(TypeDeclaration typeDeclaration)
		{
			var newNamespaceDeclaration = NewNamespaceDeclaration();
			// Detach removes the type from its containing type before it joins the new namespace.
			newNamespaceDeclaration.AddMember(typeDeclaration.Detach());
			return newNamespaceDeclaration;
		}

		NamespaceDeclaration NewNamespaceDeclaration()
		{
			var ns = new NamespaceDeclaration();
			// Name and usings come from the last namespace visited; the usings are cloned so the
			// original keeps its own.
			ns.AddChild(new SimpleType(_originalNamespaceDeclaration.Name), NamespaceDeclaration.NamespaceNameRole);
			foreach (var usingDeclaration in _originalNamespaceDeclaration.Children.OfType<UsingDeclaration>())
				ns.AddMember(usingDeclaration.Clone());
			return ns;
		}
	}
}
