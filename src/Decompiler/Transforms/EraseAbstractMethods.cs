/*
 * Gives every abstract method a body holding a single ThrowError statement with a fixed message.
 * It then swaps the abstract modifier for virtual, so the method has a body that subclasses can
 * still override.
 */
namespace cil2as.Decompiler.Transforms
{
    using ICSharpCode.NRefactory.CSharp;
    using Extensions;

    class EraseAbstractMethods : DepthFirstAstTransform
    {
        public override object VisitMethodDeclaration(MethodDeclaration methodDeclaration, object data)
        {
            base.VisitMethodDeclaration(methodDeclaration, data);
            // Non-abstract methods are left unchanged once their children have been visited.
            if (!methodDeclaration.IsAbstract())
            {
                return null;
            }
            methodDeclaration.Body = new BlockStatement
            {
                ActionScriptAstNodeBuilder.ThrowError("Abstract methods should never be called".ToExpression())
            };
            methodDeclaration.RemoveModifier(Modifiers.Abstract);
            methodDeclaration.AddModifier(Modifiers.Virtual);
            return null;
        }
    }
}
