/*
 * Renames fields at their declarations and at each identifier or member reference that carries a
 * FieldReference annotation, giving them the form DeclaringType$name$. Fields of sealed types keep
 * their names unless the name is a builtin ActionScript type name. Fields whose definition has the
 * not-renamed attribute are never touched. Declarations and references compute the same name from
 * the same FieldReference, so they stay in step.
 */
using System;
using System.Linq;
using ICSharpCode.NRefactory;
using ICSharpCode.NRefactory.CSharp;
using Mono.Cecil;
using cil2as.Extensions;

namespace cil2as.Decompiler.Transforms
{
    internal class MangleFieldNames : DepthFirstAstTransform
    {
        public override object VisitMemberReferenceExpression(MemberReferenceExpression memberReferenceExpression, object data)
        {
            // The target expression is renamed first, then this member name.
            base.VisitMemberReferenceExpression(memberReferenceExpression, data);
            MangleFieldName(memberReferenceExpression, mangled => memberReferenceExpression.MemberName = mangled);            
            return null;
        }

        public override object VisitIdentifierExpression(IdentifierExpression identifierExpression, object data)
        {
            MangleFieldName(identifierExpression, mangled => identifierExpression.Identifier = mangled);
            return null;
        }

        public override object VisitFieldDeclaration(FieldDeclaration fieldDeclaration, object data)
        {
            // The declaration takes the name its references get.
            MangleFieldName(fieldDeclaration, mangled => fieldDeclaration.Variables.Single().Name = mangled);
            return base.VisitFieldDeclaration(fieldDeclaration, data);
        }

        private static void MangleFieldName(AbstractAnnotatable fieldRef, Action<string> renameTo)
        {
            var field = PotentiallyConflictingFieldFor(fieldRef);
            // Null means there is no annotation or the field is exempt, and the node then keeps
            // its name.
            if (null == field) return;

            renameTo(MangledNameFor(field));            
        }

        private static FieldReference PotentiallyConflictingFieldFor(AbstractAnnotatable fieldRef)
        {
            var field = fieldRef.Annotation<FieldReference>();
            if (null == field) return null;
            if (IsNonConflictingFieldOfSealedType(field)) return null;
            if (AttributePredicates.HasNotRenamedAttribute(field.Resolve())) return null;
            return field;
        }

        private static bool IsNonConflictingFieldOfSealedType(FieldReference field)
        {
            return field.DeclaringType.IsSealed() && !ConflictsWithBuiltinName(field.Name);
        }

        private static bool ConflictsWithBuiltinName(string fieldName)
        {
            return ActionScriptIdentifiers.IsBuiltinTypeName(fieldName);
        }

        private static string MangledNameFor(FieldReference field)
        {
            // Example: field count declared in type Bag becomes Bag$count$. The declaring type's
            // Name is used as is, without its namespace.
            return string.Format("{0}${1}$", field.DeclaringType.Name, field.Name);
        }
    }
}
