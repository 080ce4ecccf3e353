/*
 * Rewrites a generic type declaration into a non-generic form that carries its instantiation at
 * run time. Run first replaces the name with its erased name and stops there for interfaces. Other
 * types get a private System.Type field $$genericInstanceType, one static GenericTypeParameter
 * field per type parameter, a constructor that stores the instantiated type into that field, and
 * an Object_GetType override that returns it. The order in Run matters: the constructor looks the
 * field up by name, so the field has to be added first.
 */
using System.Linq;
using cil2as.Extensions;
using ICSharpCode.NRefactory.CSharp;
using Mono.Cecil;

namespace cil2as.Decompiler.Transforms.Generics
{
    internal class GenericTypeProcessor
    {
        /// <summary>
        /// The declaration is changed in place, and each Run call adds another set of members to
        /// it.
        /// </summary>
        private readonly TypeDeclaration _genericType;

        public GenericTypeProcessor(TypeDeclaration genericType)
        {
            _genericType = genericType;
        }

        public void Run()
        {
            EraseGenericName();
            // Interfaces get only the name erasure, with no fields, constructor or override.
            if (IsInterface())
                return;
            IntroduceGenericInstanceTypeField();
            IntroduceFieldsForGenericParameters();
            IntroduceConstructor();
            IntroduceObjectTypeOverride();
        }

        private void EraseGenericName()
        {
            _genericType.Name = NameErasure.ErasedNameFor(_genericType.Definition());
        }

        private bool IsInterface()
        {
            return _genericType.IsInterface();
        }

        private void IntroduceConstructor()
        {
            // The field is looked up by name, which is why IntroduceGenericInstanceTypeField has
            // to run earlier in Run.
            var genericTypeConstructorInitializing = GenericTypeConstructorInitializing(GenericInstanceTypeField());
            if (_genericType.IsSubclassOfGenericType())
            {
                // For a subclass of a generic type, a base call with the result of GetBaseType on
                // the received type is put before the field assignment.
                genericTypeConstructorInitializing.Body.InsertFirst(new BaseReferenceExpression().Invoke(genericTypeConstructorInitializing.Parameters.First().Reference().Invoke("GetBaseType")));
            }
            // The constructor is inserted as the first member of the type.
            _genericType.Members.InsertFirst(genericTypeConstructorInitializing);
        }

        private void IntroduceObjectTypeOverride()
        {
            // The override returns the instance field, so it reports whatever type the constructor
            // stored.
            var methodDeclaration = new MethodDeclaration
            {
                Name = "Object_GetType",
                Modifiers = Modifiers.Override,
                ReturnType = SystemType(),
                Body = new BlockStatement
                {
                    GenericInstanceTypeField().Reference().Return()
                }
            };
            _genericType.Members.Add(methodDeclaration);
        }

        private FieldDeclaration GenericInstanceTypeField()
        {
            return _genericType.FieldByName("$$genericInstanceType");
        }

        private void IntroduceFieldsForGenericParameters()
        {
            var i = 0;
            // Positions count from zero in declaration order; for Pair<K, V> this gives K = new
            // GenericTypeParameter(0, "K") and V = new GenericTypeParameter(1, "V").
            foreach (var t in _genericType.TypeParameters)
                _genericType.Members.Add(FieldDeclarationForTypeParameter(i++, t));
        }

        private void IntroduceGenericInstanceTypeField()
        {
            var genericInstanceTypeField = NewSystemTypeField("$$genericInstanceType");
            _genericType.Members.Add(genericInstanceTypeField);
        }

        private static ConstructorDeclaration GenericTypeConstructorInitializing(FieldDeclaration genericInstanceTypeField)
        {
            var genericInstanceTypeParameter = new ParameterDeclaration(SystemType(), "genericInstanceType");
            return new ConstructorDeclaration
                {
                    Parameters = {genericInstanceTypeParameter},
                    Body = new BlockStatement
                        {
                            genericInstanceTypeField.Assign(genericInstanceTypeParameter.Reference()).ToStatement()
                        }
                };
        }

        private static FieldDeclaration FieldDeclarationForTypeParameter(int genericParameterPosition, TypeParameterDeclaration p)
        {
            var genericTypeParameterDeclaration = new FieldDeclaration { ReturnType = SystemGenericTypeParameter() };
            genericTypeParameterDeclaration.Variables.Add(new VariableInitializer(p.Name, GenericParameterCreation(genericParameterPosition, p.Name)));
            // The field is static and readonly, giving one shared descriptor per type parameter of
            // the erased type, named after that parameter.
            genericTypeParameterDeclaration.Modifiers = Modifiers.Static | Modifiers.Private | Modifiers.Readonly;
            return genericTypeParameterDeclaration;
        }

        private static FieldDeclaration NewSystemTypeField(string fieldName)
        {
            var field = new FieldDeclaration { ReturnType = SystemType() };
            // There is no initializer, because the value is set only by the introduced
            // constructor.
            field.Variables.Add(new VariableInitializer(fieldName));
            field.Modifiers = Modifiers.Private;
            return field;
        }

        private static ObjectCreateExpression GenericParameterCreation(int genericParameterPosition, string name)
        {
            return new ObjectCreateExpression(
                SystemGenericTypeParameter(),
                genericParameterPosition.ToExpression(),
                name.ToExpression());
        }

        private static AstType SystemGenericTypeParameter()
        {
            return ActionScriptAstNodeBuilder.AstTypeFor("System", "GenericTypeParameter");
        }

        private static AstType SystemType()
        {
            return ActionScriptAstNodeBuilder.SystemType();
        }
    }
}
