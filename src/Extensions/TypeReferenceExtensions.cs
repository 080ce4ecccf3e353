/*
 * Type tests and helpers over Cecil type references: interface implementation, generic
 * instantiation, and classification as nullable, delegate, callable, array, sealed, integer or
 * floating-point types. Several tests resolve the reference to its definition with CheckedResolve
 * before reading flags. IsFake marks references that have no module, and the delegate and callable
 * tests reject those before looking further.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Unity.CecilTools.Extensions;
using Unity.CecilTools;

namespace cil2as.Extensions
{
    static class TypeReferenceExtensions
    {
        public static TypeReference MakeArrayType(this TypeReference type)
        {
            return new ArrayType(type);
        }

        public static bool Implements(this TypeReference typeRef, TypeReference @interface)
        {
            return typeRef.CheckedResolve().Implements(@interface);
        }

        public static bool Implements(this TypeDefinition typeDef, TypeReference @interface)
        {
            return typeDef.Implements(@interface.FullName);
        }

        /// <summary>
        /// Walks up the chain of base types and checks each level's directly listed interfaces by
        /// full name, so a match on any ancestor counts. The loop ends with false once a type has
        /// no base type.
        /// </summary>
        static bool Implements(this TypeDefinition typeDef, string interfaceFullName)
        {
            while (true)
            {
                if (typeDef.Interfaces.Any(a => a.FullName == interfaceFullName)) return true;

                var baseType = typeDef.BaseType;
                if (null == baseType)
                {
                    break;
                }
                typeDef = baseType.CheckedResolve();
            }

            return false;
        }

        /// <summary>
        /// Checks the argument count before building the instance; for example, List`1 given two
        /// arguments throws an ArgumentException that lists them. A null argument throws while it
        /// is being added.
        /// </summary>
        public static GenericInstanceType InstantiateGenericType(this TypeReference genericType, IEnumerable<TypeReference> genericArguments)
        {
            var typeArguments = genericArguments.ToArray();
            if (genericType.GenericParameters.Count != typeArguments.Length) throw new ArgumentException(string.Format("{0} requires {1} arguments only ({2}) provided.", genericType, genericType.GenericParameters.Count, typeArguments.CommaSeparatedListOf(t => t.FullName)));
            var instance = new GenericInstanceType(genericType);
            foreach (var typeArgument in typeArguments)
            {
                if (null == typeArgument) throw new ArgumentNullException(string.Format("Null generic argument in instantiation of '{0}'", genericType));
                instance.GenericArguments.Add(typeArgument);
            }
            return instance;
        }

        /// <summary>
        /// Only a closed instance such as Nullable&lt;int&gt; matches. The open Nullable`1
        /// definition is not a GenericInstanceType and returns false.
        /// </summary>
        public static bool IsNullable(this TypeReference type)
        {
            var genericInstance = type as GenericInstanceType;
            return null != genericInstance && genericInstance.ElementType.FullName == "System.Nullable`1";
        }

        public static bool IsDelegate(this TypeReference type)
        {
            return !type.IsFake() && type.IsAssignableTo("System.Delegate");
        }

        public static bool IsCallable(this TypeReference type)
        {
            // Compares the full name, so only the non-generic Boo.Lang.ICallable itself matches,
            // not types that implement it.
            return !type.IsFake() && !type.IsGenericInstance && type.FullName == "Boo.Lang.ICallable";
        }

        public static bool IsArrayOfTypeWhich(this TypeReference type, Predicate<TypeReference> elementTypePredicate)
        {
            var arrayType = type as ArrayType;
            return null != arrayType && elementTypePredicate(arrayType.ElementType);
        }


        public static bool IsFake(this MemberReference type)
        {
            return type.Module == null;
        }

        public static bool IsSealed(this TypeReference declaringType)
        {
            // Value types count as sealed without being resolved. Other types are resolved and
            // their definition's flag is read.
            return declaringType.IsValueType || declaringType.CheckedResolve().IsSealed;
        }


        /// <summary>
        /// Strips the generic arity suffix after the last backtick, so "Dictionary`2" becomes
        /// "Dictionary". Names without a backtick are returned unchanged.
        /// </summary>
        public static string SimpleName(this TypeReference type)
        {
            var name = type.Name;
            var aritySeparatorIndex = name.LastIndexOf("`");
            return aritySeparatorIndex >= 0 ? name.Substring(0, aritySeparatorIndex) : name;
        }

        public static bool IsInterface(this TypeReference type)
        {
            return type.CheckedResolve().IsInterface;
        }

        public static MethodDefinition MandatoryDefaultConstructor(this TypeReference baseType)
        {
            return baseType.CheckedResolve().MandatoryDefaultConstructor();
        }

        /// <summary>
        /// Reads the element type of any type specification, not only arrays, and compares its
        /// metadata type to Byte.
        /// </summary>
        public static bool IsByteArray(this TypeSpecification arrayType)
        {
            return arrayType.ElementType.MetadataType == MetadataType.Byte;
        }

        /// <summary>
        /// Covers the eight signed and unsigned integer types from SByte to UInt64. Char, Boolean,
        /// IntPtr and UIntPtr fall to the default branch and return false.
        /// </summary>
        public static bool IsIntegerType(this TypeReference type)
        {
            switch (type.MetadataType)
            {
                case MetadataType.Int32:
                case MetadataType.Byte:
                case MetadataType.Int16:
                case MetadataType.Int64:
                case MetadataType.SByte:
                case MetadataType.UInt16:
                case MetadataType.UInt32:
                case MetadataType.UInt64:
                    return true;
                default:
                    return false;
            }
        }

        public static bool IsFloatingPointType(this TypeReference type)
        {
            var elementType = type.MetadataType;
            if (elementType == MetadataType.Double || elementType == MetadataType.Single) return true;
            return false;
        }

        public static bool IsPrimitiveNumber(this TypeReference type)
        {
            return type.IsIntegerType() || type.IsFloatingPointType();
        }
    }
}
