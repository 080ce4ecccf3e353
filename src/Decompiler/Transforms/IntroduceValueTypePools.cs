/*
 * Visits type declarations after their children and hands each one whose definition passes
 * ValueTypePoolBuilder.IsPoolableStruct to the injected builder, which changes the declaration in
 * place.
 */
using ICSharpCode.NRefactory.CSharp;
using cil2as.Decompiler.Services;
using cil2as.Extensions;

namespace cil2as.Decompiler.Transforms
{
    internal class IntroduceValueTypePools : ErrorLoggingDepthFirstAstTransform
    {			
        readonly ValueTypePoolBuilder _valueTypePoolBuilder;
        public IntroduceValueTypePools(ValueTypePoolBuilder valueTypePoolBuilder)
        {
            _valueTypePoolBuilder = valueTypePoolBuilder;
        }

        public override object VisitTypeDeclaration(TypeDeclaration typeDeclaration, object data)
        {
            // Children, including nested types, are visited before this type is tested.
            base.VisitTypeDeclaration(typeDeclaration, data);
            var typeDef = typeDeclaration.Definition();
            if (! ValueTypePoolBuilder.IsPoolableStruct(typeDef)) return null;

            _valueTypePoolBuilder.IntroduceValueTypePool(typeDeclaration);
            return null;
        }
    }
}
