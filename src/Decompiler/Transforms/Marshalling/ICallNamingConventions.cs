/*
 * Builds an internal-call name from the declaring type's name and the method's kind: getters and
 * setters use the property name, constructors repeat the type name, and other methods use their
 * own name.
 */
using Mono.Cecil;
using cil2as.Extensions;

namespace cil2as.Decompiler.Transforms.Marshalling
{
    static class ICallNamingConventions
    {
        public static string ICallNameFor(MethodDefinition method)
        {
            var type = method.DeclaringType.Name;
			if (method.IsGetter) return string.Format("{0}_Get_Custom_Prop{1}", type, method.PropertyName().ToPascalCase());
			if (method.IsSetter) return string.Format("{0}_Set_Custom_Prop{1}", type, method.PropertyName().ToPascalCase());
			// A constructor on type Foo yields Foo_CUSTOM_Foo, because {0} appears twice.
			if (method.IsConstructor) return string.Format("{0}_CUSTOM_{0}", type);
			return string.Format("{0}_CUSTOM_{1}", type, method.Name);
        }
    }
}
