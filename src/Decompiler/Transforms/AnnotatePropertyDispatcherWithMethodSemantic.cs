/*
 * Marks methods whose original method is a simple property accessor as MethodSemantic.Getter or
 * MethodSemantic.Setter. It depends on the OriginalMethod annotations being present. Declarations
 * that already have a semantic are skipped, and children are never visited.
 */
using cil2as.Extensions;
using ICSharpCode.NRefactory.CSharp;

namespace cil2as.Decompiler.Transforms
{
    class AnnotatePropertyDispatcherWithMethodSemantic : DepthFirstAstTransform
    {
        public override object VisitMethodDeclaration(MethodDeclaration methodDeclaration, object data)
        {
            if (methodDeclaration.HasAnnotation<MethodSemantic>())
                return null;
            var originalMethod = OriginalMethod.For(methodDeclaration);
            if (originalMethod == null || !originalMethod.IsSimplePropertyAccessor())
                return null;
            methodDeclaration.AddAnnotation(originalMethod.IsGetter ? MethodSemantic.Getter : MethodSemantic.Setter);

            return null;
        }
    }
}
