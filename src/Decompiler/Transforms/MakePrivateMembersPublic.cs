/*
 * Strips the private modifier from every field, method and type declaration in the tree. Each node
 * is handled before its children, and any other modifiers stay as they were.
 */
using ICSharpCode.NRefactory.CSharp;
using cil2as.Extensions;

namespace cil2as.Decompiler.Transforms
{
    internal class MakePrivateMembersPublic : DepthFirstAstTransform
    {
        public override object VisitFieldDeclaration(FieldDeclaration fieldDeclaration, object data)
        {
            MakePublic(fieldDeclaration);
            return base.VisitFieldDeclaration(fieldDeclaration, data);
        }

        public override object VisitMethodDeclaration(MethodDeclaration methodDeclaration, object data)
        {
            MakePublic(methodDeclaration);
            return base.VisitMethodDeclaration(methodDeclaration, data);
        }

        public override object VisitTypeDeclaration(TypeDeclaration typeDeclaration, object data)
        {
            MakePublic(typeDeclaration);
            return base.VisitTypeDeclaration(typeDeclaration, data);
        }

        private static void MakePublic(EntityDeclaration node)
        {
            // Declarations without Private are left untouched, and only that one modifier is
            // removed, so a private static member stays static.
            if (!node.IsPrivate()) return;
            node.RemoveModifier(Modifiers.Private);
        }
    }
}
