using System.Linq;
using Mono.Cecil;
using cil2as.Extensions;

namespace cil2as.Decompiler.Transforms
{
	/// <summary>
	/// Recognises the cil2as marker attributes by name, from whatever assembly declares them:
	/// [NotRenamed] keeps the name of a type, field or method (and of the members and
	/// constructors of a type that carries it); [NewName("name")] gives a method an explicit
	/// name.
	/// </summary>
	static class AttributePredicates
	{
		const string NotRenamedAttributeName = "NotRenamedAttribute";
		const string NewNameAttributeName = "NewNameAttribute";

		/// <summary>
		/// False for references that do not resolve to a definition (generic parameters, fake
		/// references of runtime library types).
		/// </summary>
		public static bool IsNotRenamed(TypeReference type)
		{
			if (type.IsFake())
				return false;
			return HasNotRenamedAttribute(type.Resolve());
		}

		public static bool IsNotRenamed(MethodDefinition method)
		{
			return HasNotRenamedAttribute(method) || HasNotRenamedAttribute(method.DeclaringType);
		}

		public static bool HasNotRenamedAttribute(ICustomAttributeProvider definition)
		{
			return definition != null && definition.HasCustomAttribute(a => a.AttributeType.Name == NotRenamedAttributeName);
		}

		/// <summary>
		/// The string argument of [NewName], or null when the method has none.
		/// </summary>
		public static string NewNameOf(MethodDefinition method)
		{
			if (!method.HasCustomAttributes)
				return null;
			var attribute = method.CustomAttributes.FirstOrDefault(a => a.AttributeType.Name == NewNameAttributeName && a.ConstructorArguments.Count == 1);
			return attribute == null ? null : attribute.ConstructorArguments[0].Value as string;
		}
	}
}
