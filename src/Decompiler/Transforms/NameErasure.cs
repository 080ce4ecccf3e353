/*
 * Builds generic-erased names for types and methods. A generic definition gets $ and its parameter
 * count in place of type arguments. Nested types are prefixed with their erased declaring type and
 * an underscore. Types with the not-renamed attribute keep their SimpleName.
 */
using Mono.Cecil;
using cil2as.Extensions;

namespace cil2as.Decompiler.Transforms
{
    static class NameErasure
    {
        public static string ErasedNameFor(TypeReference type)
        {
            if (AttributePredicates.IsNotRenamed(type))
                return type.SimpleName();

            // A generic instance is reduced to its definition, so its arguments vanish. For
            // example, Inner<int> nested in non-generic Outer yields Outer's SimpleName, an
            // underscore, Inner's SimpleName and $1.
            var elementType = !type.IsGenericInstance ? type : ((GenericInstanceType) type).ElementType;
            return !elementType.IsNested ? ErasedGenericNameFor(elementType) : NestedTypeNameFor(elementType);
        }

        public static string ErasedNameFor(MethodDefinition method)
        {            
            // Simple property accessors are named after their property. A generic method Map<T,U>
            // yields Map$2.
            var originalName = !method.IsSimplePropertyAccessor() ? method.Name : method.PropertyName();
            return ErasedGenericNameFor(method, originalName);
        }

        private static string ErasedGenericNameFor(MethodDefinition method, string originalName)
        {
            return ErasedGenericNameForProvider(method, originalName);
        }

        private static string ErasedGenericNameFor(TypeReference type)
        {
            return ErasedGenericNameForProvider(type, type.SimpleName());
        }



        private static string ErasedGenericNameForProvider(IGenericParameterProvider provider, string currentName)
        {
            return
                !provider.HasGenericParameters
                    ? currentName
                    : currentName + "$" + provider.GenericParameters.Count;
        }

        private static string NestedTypeNameFor(TypeReference type)
        {
            return ErasedNameFor(type.DeclaringType) + "_" + ErasedGenericNameFor(type);
        }
    }
}
