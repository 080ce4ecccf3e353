using System.Collections.Generic;
using System.Linq;
using cil2as.Extensions;
using Mono.Cecil;

namespace cil2as.Decompiler.Services
{
	/// <summary>
	/// Finds the interface methods that a class implements through a method named after another
	/// declaration: an inherited method, an override of a base class method, or a method that
	/// already implements another interface's method. Each needs a forwarding method named after
	/// the interface method.
	/// </summary>
	class MissingMethodDelegationsAnalysis
	{
		public class DeclarationImplementationPair
		{
			public DeclarationImplementationPair(MethodDefinition declaration, MethodDefinition implementation)
			{
				Declaration = declaration;
				Implementation = implementation;
			}

			/// <summary>The interface method.</summary>
			public MethodDefinition Declaration { get; private set; }

			/// <summary>The method that implements it, declared in the type or inherited.</summary>
			public MethodDefinition Implementation { get; private set; }
		}

		public static IEnumerable<DeclarationImplementationPair> For(TypeDefinition typeDefinition)
		{
			// Interfaces that a base class implements already have their methods there.
			var interfaces = typeDefinition.Interfaces.Where(i => typeDefinition.BaseType == null || !typeDefinition.BaseType.Implements(i));
			foreach (var @interface in interfaces)
			{
				var interfaceDefinition = @interface.Resolve();
				if (interfaceDefinition == null)
					continue;

				foreach (var declaration in interfaceDefinition.Methods.Where(m => !m.IsStatic))
				{
					var implementation = ImplementationOf(declaration, @interface, typeDefinition);
					if (implementation != null && OriginalMethodFinder.OriginalMethodFor(implementation) != declaration)
						yield return new DeclarationImplementationPair(declaration, implementation);
				}
			}
		}

		/// <summary>
		/// An explicit implementation in the type first, then a public instance method of the same
		/// name and signature in the type or in its nearest base class.
		/// </summary>
		static MethodDefinition ImplementationOf(MethodDefinition declaration, TypeReference @interface, TypeDefinition type)
		{
			var explicitImplementation = type.Methods.FirstOrDefault(m => m.Overrides.Any(o => o.Name == declaration.Name && o.DeclaringType.FullName == @interface.FullName && o.Resolve() == declaration));
			if (explicitImplementation != null)
				return explicitImplementation;

			var context = @interface as GenericInstanceType;
			return TypeHierarchyExplorer.MethodMatching(declaration, context, type, IsPublicInstanceMethod)
				?? TypeHierarchyExplorer.InheritedMethodMatching(declaration, context, type, IsPublicInstanceMethod);
		}

		static bool IsPublicInstanceMethod(MethodDefinition method)
		{
			return method.IsPublic && !method.IsStatic && !method.IsConstructor;
		}
	}
}
