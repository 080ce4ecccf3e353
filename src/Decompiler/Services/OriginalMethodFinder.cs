using System.Linq;
using Mono.Cecil;

namespace cil2as.Decompiler.Services
{
	/// <summary>
	/// The declaration that gives a method its name: the interface method it implements or the
	/// first base declaration of the slot it overrides, followed to the end; the method itself when
	/// it does neither. Null only when the reference cannot be resolved.
	/// </summary>
	static class OriginalMethodFinder
	{
		public static MethodDefinition OriginalMethodFor(MethodReference method)
		{
			var definition = method.Resolve();
			return definition == null ? null : RootOf(definition);
		}

		static MethodDefinition RootOf(MethodDefinition method)
		{
			// An explicit implementation names the method it implements.
			if (method.HasOverrides)
			{
				var implemented = method.Overrides[0].Resolve();
				if (implemented != null)
					return RootOf(implemented);
			}

			var baseMethod = TypeHierarchyExplorer.BaseMethodOverriddenBy(method);
			if (baseMethod != null)
				return RootOf(baseMethod);

			return InterfaceMethodImplementedBy(method) ?? method;
		}

		/// <summary>
		/// The method of an interface listed on the declaring type that the method implements
		/// implicitly: a public instance method of the same name and signature.
		/// </summary>
		static MethodDefinition InterfaceMethodImplementedBy(MethodDefinition method)
		{
			if (!method.IsPublic || method.IsStatic || method.IsConstructor || method.DeclaringType.IsInterface)
				return null;

			return method.DeclaringType.Interfaces
				.Select(@interface => TypeHierarchyExplorer.MethodMatching(method, null, @interface, m => !m.IsStatic))
				.FirstOrDefault(m => m != null);
		}
	}
}
