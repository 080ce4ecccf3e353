using ICSharpCode.NRefactory;
using ICSharpCode.NRefactory.CSharp;
using Mono.Cecil;

namespace cil2as.Extensions
{
	static class EntityDeclarationExtensions
	{
		public static TypeDeclaration DeclaringType(this EntityDeclaration node)
		{
			// Returns null when the parent is not a type declaration, for example a namespace.
			return node.Parent as TypeDeclaration;
		}

		public static bool IsOverride(this EntityDeclaration node)
		{
			return node.IsModifierSet(Modifiers.Override);
		}

		public static void RemoveModifier(this EntityDeclaration node, Modifiers modifier)
		{
			// Clearing with AND NOT leaves other flags intact; Public|Static with Static removed
			// leaves Public.
			node.Modifiers &= ~modifier;
		}
		
		public static void AddModifier(this EntityDeclaration node, Modifiers modifier)
		{
			node.Modifiers |= modifier;
		}

		public static bool IsConst(this EntityDeclaration node)
		{
			return node.IsModifierSet(Modifiers.Const);
		}

		public static bool IsPublic(this EntityDeclaration node)
		{
			return node.IsModifierSet(Modifiers.Public);
		}

		public static bool IsPrivate(this EntityDeclaration node)
		{
			return node.IsModifierSet(Modifiers.Private);
		}

		public static bool IsStatic(this EntityDeclaration node)
		{
			return node.IsModifierSet(Modifiers.Static);
		}

		public static bool IsSealed(this EntityDeclaration node)
		{
			return node.IsModifierSet(Modifiers.Sealed);
		}

		public static bool IsExtern(this EntityDeclaration node)
		{
			return node.IsModifierSet(Modifiers.Extern);
		}

		private static bool IsModifierSet(this EntityDeclaration node, Modifiers modifier)
		{
			// All bits of the argument must be set, so a combined flag such as Public|Static is
			// true only when both are present.
			return (node.Modifiers & modifier) == modifier;
		}

		public static bool IsPublicInstanceMember(this EntityDeclaration field)
		{
			return IsPublic(field) && !IsStatic(field);
		}

		public static bool IsAbstract(this EntityDeclaration node)
		{
			return node.IsModifierSet(Modifiers.Abstract);
		}
		
		public static Decompiler.Ast.Namespace Namespace(this AbstractAnnotatable annotatable)
		{
			return annotatable.Annotation<Decompiler.Ast.Namespace>();
		}

		public static string UniqueName(this EntityDeclaration node)
		{
			var generator = node.Annotation<Decompiler.Ast.UniqueNameGenerator>();
			// The generator is stored as an annotation on first request, so later calls reuse it
			// instead of starting a fresh one.
			if (generator == null)
				node.AddAnnotation(generator = new Decompiler.Ast.UniqueNameGenerator());
			return generator.UniqueName();
		}
	}
}
