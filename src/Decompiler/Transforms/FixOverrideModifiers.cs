/*
 * Adds or removes the override modifier on each method of class declarations, to match the rule
 * decided from the Cecil definition. For an explicit interface implementation, override is set
 * only when the base type already implements the interface that declares the method. For other
 * methods, override is set when TypeHierarchyExplorer reports an override or when the method's
 * original declaration is in an interface the base type implements.
 */
using System.Linq;
using ICSharpCode.NRefactory.CSharp;
using Mono.Cecil;
using cil2as.Decompiler.Services;
using cil2as.Extensions;

namespace cil2as.Decompiler.Transforms
{
	class FixOverrideModifiers : DepthFirstAstTransform
	{
		public override object VisitTypeDeclaration(TypeDeclaration typeDeclaration, object data)
		{
			// Type declarations whose definition is not a class, such as interfaces, are not
			// descended into, so their methods keep their modifiers.
			if (typeDeclaration.Definition().IsClass)
				base.VisitTypeDeclaration(typeDeclaration, data);
			return null;
		}

		public override object VisitMethodDeclaration(MethodDeclaration methodDeclaration, object data)
		{
			var method = methodDeclaration.Definition();
			// Declarations without a MethodDefinition annotation are left untouched.
			if (method == null) return null;
			var hasOverride = ShouldMethodHaveOverride(methodDeclaration);
			if (hasOverride)
				methodDeclaration.AddModifier(Modifiers.Override);
			else
				methodDeclaration.RemoveModifier(Modifiers.Override);
			return null;
		}

		private static bool ShouldMethodHaveOverride(MethodDeclaration methodDeclaration)
		{
			var method = methodDeclaration.Definition();
			if (IsExplicitInterfaceImplementation(method))
				return MethodFromInheritedInterfaceIsExplicitlyImplementedBy(method);
			return IsOverride(method) || OriginalMethodIsDeclaredInInheritedInterface(methodDeclaration);
		}

		private static bool MethodFromInheritedInterfaceIsExplicitlyImplementedBy(MethodDefinition method)
		{
			var interfaceMethod = InterfaceMethodExplicitlyImplementedBy(method);
			// Example: if A implements IFoo and B : A explicitly implements IFoo.M, the base type
			// implements IFoo, so B's M gets override.
			return method.DeclaringType.BaseType.Implements(interfaceMethod.DeclaringType);
		}

		private static MethodReference InterfaceMethodExplicitlyImplementedBy(MethodDefinition method)
		{
			// SingleOrDefault throws if a method lists more than one override.
			return method.Overrides.SingleOrDefault();
		}

		private static bool IsExplicitInterfaceImplementation(MethodDefinition method)
		{
			return method.HasOverrides;
		}

		private static bool OriginalMethodIsDeclaredInInheritedInterface(MethodDeclaration methodDeclaration)
		{
			var original = OriginalMethod.For(methodDeclaration);
			var originatorType = original.DeclaringType;
			// A method implementing an interface member gets override only when the base type
			// already implements that interface.
			return originatorType.IsInterface &&
				methodDeclaration.Definition().DeclaringType.BaseType.Implements(originatorType);
		}

		private static bool IsOverride(MethodDefinition method)
		{
			return TypeHierarchyExplorer.IsOverride(method);
		}
	}
}
