/*
 * Turns static reference-type fields that have an initializer into lazily initialized storage. The
 * field gets a leading underscore, and a static getter under the old name runs the initializer on
 * first read. Writable fields also get a static setter. Types whose definition is sealed are
 * skipped entirely.
 */
namespace cil2as.Decompiler.Transforms
{
    using System.Linq;
    using ICSharpCode.NRefactory.CSharp;
    using Mono.Cecil;
    using Extensions;

    class DeferStaticFieldInitializers : DepthFirstAstTransform
    {
        public override object VisitTypeDeclaration(TypeDeclaration typeDeclaration, object data)
        {
            var typeNode = typeDeclaration.Definition();
            if (typeNode.IsSealed)
                return null; // no need to defer initializers for static classes ('sealed' is ILSpy's way of representing 'static')
            return base.VisitTypeDeclaration(typeDeclaration, data);
        }

        public override object VisitFieldDeclaration(FieldDeclaration fieldDeclaration, object data)
        {
            if (!fieldDeclaration.IsStatic())
                return null;
            var memberRef = fieldDeclaration.Definition();
            // Value-type fields are skipped because the getter's lazy check compares the backing
            // field with null.
            if (memberRef == null || memberRef.FieldType.IsValueType)
                return null;
            // Single throws if a declaration holds more than one variable.
            var variable = fieldDeclaration.Variables.Single();
            var value = variable.Initializer;
            if (value.IsNull)
                return null;
            var fieldName = variable.Name;
            var renamedFieldName = "_" + fieldName;
            // For example, a field Foo becomes _Foo, and Foo becomes the name of the accessor
            // methods.
            variable.Name = renamedFieldName;
            var type = fieldDeclaration.ReturnType;
            var identifier = renamedFieldName.ToIdentifier();
            // The getter returns _Foo when it is not null; otherwise it assigns the initializer to
            // _Foo and returns it. Detaching moves the initializer out of the field, so it runs
            // only on first access.
            fieldDeclaration.DeclaringType().Members.Add(new MethodDeclaration
                {
                    Modifiers = Modifiers.Public | Modifiers.Static,
                    Name = fieldName,
                    ReturnType = type.Clone(),
                    Body = new BlockStatement { identifier.NotEqual(new NullReferenceExpression()).Conditional(identifier.Clone(), identifier.Clone().Assign(value.Detach())).Return() }
                }.WithAnnotation(MethodSemantic.Getter));
            // Readonly fields get no setter, so the old name can only be read.
            if (!memberRef.IsInitOnly)
            {
                var setterValue = new ParameterDeclaration(type.Clone(), "value", ParameterModifier.None);
                fieldDeclaration.DeclaringType().Members.Add(new MethodDeclaration
                    {
                        Modifiers = Modifiers.Public | Modifiers.Static,
                        Name = fieldName,
                        Parameters = { setterValue },
                        ReturnType = new PrimitiveType("void"),
                        Body = new BlockStatement { identifier.Clone().Assign(setterValue.Reference()) }
                    }.WithAnnotation(MethodSemantic.Setter));
            }
            return null;
        }
    }
}
