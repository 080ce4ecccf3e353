/*
 * Fixes the TypeReference annotations on type syntax so generic uses carry a GenericInstanceType
 * built from their written type arguments. Simple types and member types whose annotation is not
 * yet a generic instance get it replaced, and member chains such as A<int>.B<string> gather
 * arguments from every level. Nullable types written T? are replaced by Nullable<T> nodes that
 * keep their array specifiers. Children are visited first, so arguments are already fixed when an
 * enclosing type uses them.
 */
using System.Collections.Generic;
using cil2as.Configuration;
using cil2as.Decompiler.Core;
using ICSharpCode.NRefactory.CSharp;
using ICSharpCode.NRefactory;
using Mono.Cecil;
using cil2as.Extensions;
using System.Linq;
using System;

namespace cil2as.Decompiler.Transforms
{
    internal class NormalizeGenericInstanceTypeReferences : DepthFirstAstTransform
    {
        readonly TypeReference _nullableTypeDefinition;

        public NormalizeGenericInstanceTypeReferences(ITypeSystemProvider typeSystemProvider)
        {
            // The open Nullable<> reference from the type system, instantiated per use in
            // VisitComposedType.
            _nullableTypeDefinition = typeSystemProvider.TypeReferenceFor(typeof (Nullable<>));
        }

        public override object VisitSimpleType(SimpleType simpleType, object data)
        {
            base.VisitSimpleType(simpleType, data);
            if (! simpleType.IsGenericInstance()) return null;

            var selfTypeRef = simpleType.MandatoryTypeReference();
            // An annotation that is already a generic instance is kept, and only non-instance
            // references are instantiated.
            if (selfTypeRef.IsGenericInstance) return null; //doesn't need fixing

            ReplaceTypeReferenceOf(simpleType, InstantiateGenericType(selfTypeRef, simpleType.TypeArguments));
            return null;
        }

		//Eg: A<int>.B<string> needs to be fixed too
		public override object VisitMemberType(MemberType memberType, object data)
		{
		    base.VisitMemberType(memberType, data);
			// Arguments come outer-first, so A<int>.B<string> gives [int, string], the order in
			// which a nested generic type lists its enclosing type's parameters before its own.
			var genericArgs = GenericArgumentsFor(memberType).ToList();

			// A chain with no type arguments at any level keeps its annotation.
			if (genericArgs.Count > 0)
				ReplaceTypeReferenceOf(memberType, InstantiateGenericType(memberType.MandatoryTypeReference(), genericArgs));
			return null;
		}

		public override object VisitComposedType(ComposedType composedType, object data)
		{
		    base.VisitComposedType(composedType, data);
            if (!composedType.HasNullableSpecifier) return null;

            // The base type's own annotation becomes the single type argument, so int? becomes
            // Nullable<Int32>.
            var typeArg = composedType.BaseType.MandatoryTypeReference();
            
			var nullableType = AstTypeFor(_nullableTypeDefinition.InstantiateGenericType(new[] { typeArg }));
            // Each array specifier is put back around the Nullable instance, with its rank and in
            // its order (MakeArrayType adds the outermost level, hence the reversed walk).
            composedType.ReplaceWith(composedType.ArraySpecifiers.Reverse().Aggregate(nullableType, (t, s) => t.MakeArrayType(s.Dimensions)));
			return null;
		}

        private static AstType AstTypeFor(TypeReference type)
        {
            return ActionScriptAstNodeBuilder.AstTypeFor(type);
        }

	    private static IEnumerable<AstType> GenericArgumentsFor(MemberType type)
        {
            return GenericArgumentsFor(type.Target).Concat(type.TypeArguments);
        }

        private static IEnumerable<AstType> GenericArgumentsFor(AstType targetType)
        {
            var target = targetType as SimpleType;
            if (target != null) return target.TypeArguments;

            var memberType = targetType as MemberType;
            if (memberType != null) return GenericArgumentsFor(memberType);

            // Any other target contributes no arguments.
            return new AstType[0];
        }

        private static void ReplaceTypeReferenceOf(IAnnotatable astType, GenericInstanceType genericInstanceType)
        {
            // Removing first leaves a single TypeReference annotation, so later readers see only
            // the instance.
            astType.RemoveAnnotations<TypeReference>();
            astType.AddAnnotation(genericInstanceType);
        }

        private static GenericInstanceType InstantiateGenericType(TypeReference typeRef, IEnumerable<AstType> typeArguments)
        {
            return typeRef.InstantiateGenericType(typeArguments.Select(GenericArgumentFrom));
        }

        private static TypeReference GenericArgumentFrom(AstType genericArg)
        {
            // A missing annotation is accepted only for array types. Each array specifier wraps
            // the element in one new ArrayType built without a rank, so an unannotated int[][]
            // whose int is annotated gives ArrayType(ArrayType(Int32)). Anything else throws
            // through Errors.InvalidNode.
            if (null == genericArg.OptionalTypeReference())
            {
                var composedType = genericArg as ComposedType;
                if (null == composedType || composedType.ArraySpecifiers.Count == 0)
                    throw Errors.InvalidNode(genericArg, string.Format("Invalid generic argument '{0}'", genericArg));

                var elementType = GenericArgumentFrom(composedType.BaseType);
                return composedType.ArraySpecifiers.Aggregate(elementType, (t,_) => new ArrayType(t));
            }

            return genericArg.MandatoryTypeReference();
        }
    }
}
