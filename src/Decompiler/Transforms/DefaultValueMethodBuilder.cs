/*
 * Builds a public static method named DefaultValue that returns the given type and only returns
 * the given expression. DefaultValueBuilder invokes this same name on enum types.
 */
namespace cil2as.Decompiler.Transforms
{
    using ICSharpCode.NRefactory.CSharp;
    using Extensions;

    class DefaultValueMethodBuilder
    {
        public const string DefaultValueMethodName = "DefaultValue";

        public static MethodDeclaration DefaultValueMethodFor(TypeDeclaration type, Expression defaultValue)
        {
            var body = new BlockStatement();
            body.AddReturnStatement(defaultValue);
            return new MethodDeclaration
            {
                Name = DefaultValueMethodName,
                Modifiers = Modifiers.Public | Modifiers.Static,
                ReturnType = type.Reference(),
                Body = body
            };
        }
    }
}
