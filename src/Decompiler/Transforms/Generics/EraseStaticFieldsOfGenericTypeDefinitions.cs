/*
 * Rewrites static fields declared on generic type definitions so that each one holds a value per
 * instantiation. A matching field declaration is retyped to System.TypeLocalVariable and
 * initialized with a new TypeLocalVariable built from a generator. The generator is an anonymous
 * method that takes the instantiated type and returns the original initializer, or null when there
 * was none. Reads such as X.f become X.f.ValueFor(typeof(X)), and writes become
 * X.f.SetValueFor(typeof(X), value). A field matches when it is static on a type with generic
 * parameters, found from a FieldDeclaration's Cecil definition or from an expression's resolved
 * FieldReference annotation.
 */
using System.Linq;
using cil2as.Decompiler.Services;
using cil2as.Extensions;
using ICSharpCode.NRefactory.CSharp;
using Mono.Cecil;

namespace cil2as.Decompiler.Transforms.Generics
{
    internal class EraseStaticFieldsOfGenericTypeDefinitions : ErrorLoggingDepthFirstAstTransform
    {
        /// <summary>
        /// Supplies the Object type that the generator is cast to in AnonymousMethodGenerator.
        /// </summary>
        private readonly PrimitiveTypeBuilder _primitiveTypeBuilder;

        public EraseStaticFieldsOfGenericTypeDefinitions(PrimitiveTypeBuilder primitiveTypeBuilder)
        {
            _primitiveTypeBuilder = primitiveTypeBuilder;
        }

        public override object VisitFieldDeclaration(FieldDeclaration fieldDeclaration, object data)
        {
            // A rewritten declaration returns without visiting its children, so expressions inside
            // the moved initializer are not rewritten by this transform.
            if (IsStaticFieldOfGenericType(fieldDeclaration))
            {
                TransformFieldIntoTypeLocalVariable(fieldDeclaration);
                return null;
            }
            return base.VisitFieldDeclaration(fieldDeclaration, data);
        }

        public override object VisitMemberReferenceExpression(MemberReferenceExpression memberReferenceExpression, object data)
        {
            // Children are visited first, so nested references are rewritten before this node is
            // replaced by the ValueFor call wrapping its clone.
            base.VisitMemberReferenceExpression(memberReferenceExpression, data);
            if (IsReferenceToStaticFieldOfGenericType(memberReferenceExpression))
                ReplaceFieldReferenceByValueForInvocation(memberReferenceExpression);
            return null;
        }

        public override object VisitAssignmentExpression(AssignmentExpression assignmentExpression, object data)
        {
            // Only the right side is visited, because visiting the left would already turn it into
            // a ValueFor read and the assignment could then no longer become a SetValueFor call.
            if (IsReferenceToStaticFieldOfGenericType(assignmentExpression.Left))
            {
                assignmentExpression.Right.AcceptVisitor(this, data);
                ReplaceAssignmentBySetValueForInvocation(assignmentExpression);
                return null;
            }
            return base.VisitAssignmentExpression(assignmentExpression, data);
        }

        private static void ReplaceFieldReferenceByValueForInvocation(MemberReferenceExpression fieldReferenceExpression)
        {
            // The clone keeps the original target and member as the receiver, so Foo.count becomes
            // Foo.count.ValueFor(typeof(Foo)).
            fieldReferenceExpression.ReplaceWith(
                fieldReferenceExpression.Clone()
                    .Invoke("ValueFor", GenericTypeExpressionFor(fieldReferenceExpression)));
        }

        private static void ReplaceAssignmentBySetValueForInvocation(AssignmentExpression assignmentExpression)
        {
            // The left side must be a member reference; any other expression kind carrying a field
            // annotation makes this cast throw.
            var left = (MemberReferenceExpression)assignmentExpression.Left;
            var value = assignmentExpression.Right.Detach();
            // A compound assignment stores the field's current value combined with the right side.
            if (assignmentExpression.Operator != AssignmentOperatorType.Assign)
                value = new BinaryOperatorExpression(left.Clone().Invoke("ValueFor", GenericTypeExpressionFor(left)),
                    BinaryOperator.ForAssignmentOperator(assignmentExpression.Operator), value);

            // For Foo.n += 2 this yields Foo.n.SetValueFor(typeof(Foo),
            // Foo.n.ValueFor(typeof(Foo)) + 2); the read above used a clone because the left node
            // itself is detached here to become the receiver.
            assignmentExpression.ReplaceWith(left.Detach()
                .Invoke("SetValueFor", GenericTypeExpressionFor(left), value));
        }

        private static Expression GenericTypeExpressionFor(MemberReferenceExpression fieldReferenceExpression)
        {
            // The field must be accessed through a type name, since any other kind of target makes
            // this cast throw; the type is cloned so it can appear at a second place in the tree.
            return new TypeOfExpression(((TypeReferenceExpression)fieldReferenceExpression.Target).Type.Clone());
        }

        private bool IsReferenceToStaticFieldOfGenericType(Expression expression)
        {
            var fieldReference = expression.Annotation<FieldReference>();
            // Annotations hold references, so the field is resolved to its definition before the
            // static and generic checks.
            return fieldReference != null && IsStaticFieldOfGenericType(fieldReference.Resolve());
        }

        private static bool IsStaticFieldOfGenericType(FieldDeclaration fieldDeclaration)
        {
            var definition = fieldDeclaration.Definition();
            // Declarations without a Cecil definition are left untouched.
            return definition != null && IsStaticFieldOfGenericType(definition);
        }

        private static bool IsStaticFieldOfGenericType(FieldDefinition definition)
        {
            return definition.IsStatic && definition.DeclaringType.HasGenericParameters;
        }

        private void TransformFieldIntoTypeLocalVariable(FieldDeclaration fieldDeclaration)
        {
            // Single throws when one declaration lists several variables, so every erased field
            // must be declared alone.
            var singleVariable = fieldDeclaration.Variables.Single();
            // The new initializer is built from the old one before the old one is overwritten, so
            // the order of these two assignments matters.
            singleVariable.Initializer = TypeLocalVariableInitializerFor(singleVariable);
            fieldDeclaration.ReturnType = TypeLocalVariable();
        }

        private Expression TypeLocalVariableInitializerFor(VariableInitializer variableInitializer)
        {
            return new ObjectCreateExpression(
                TypeLocalVariable(),
                DefaultGeneratorFor(variableInitializer.Initializer));
        }

        private Expression DefaultGeneratorFor(Expression initializer)
        {
            // A field with no initializer gets a null generator instead of an anonymous method.
            if (initializer.IsNull)
                return Null();
            return AnonymousMethodGenerator(initializer);
        }

        private CastExpression AnonymousMethodGenerator(Expression initializer)
        {
            var body = new BlockStatement();
            // The initializer is cloned because the original node stays attached to the variable
            // until it is replaced.
            body.Add(initializer.Clone().Return());
            return new AnonymousMethodExpression(
                body,
                GenericInstanceTypeParameter()).CastTo(Object());
        }

        private static ParameterDeclaration GenericInstanceTypeParameter()
        {
            // The generator receives the instantiated System.Type under this parameter name.
            return new ParameterDeclaration(SystemType(), "$$genericInstanceType");
        }

        private AstType Object()
        {
            return _primitiveTypeBuilder.Object();
        }

        private static AstType SystemType()
        {
            return ActionScriptAstNodeBuilder.SystemType();
        }

        private static AstType TypeLocalVariable()
        {
            return ActionScriptAstNodeBuilder.AstTypeFor("System", "TypeLocalVariable");
        }

        private static NullReferenceExpression Null()
        {
            return new NullReferenceExpression();
        }
    }
}
