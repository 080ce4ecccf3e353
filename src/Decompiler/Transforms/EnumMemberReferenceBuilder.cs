/*
 * Builds expressions against an enum type's generated members: a call to its static ValueOf with
 * an argument, ValueOf referenced as a function value, or a read of an instance's value field. The
 * ValueOf call carries the enum's Cecil type as type information.
 */
namespace cil2as.Decompiler.Transforms
{
    using ICSharpCode.NRefactory.CSharp;
    using Mono.Cecil;
    using Extensions;

    static class EnumMemberReferenceBuilder
    {
        public const string ValueOfMethodName = "ValueOf";
        public const string ValueFieldName = "value";

        public static Expression ValueOf(AstType type, Expression argument)
        {
            return type.Invoke(ValueOfMethodName, argument).WithTypeInformation(type.MandatoryTypeReference());
        }

        public static Expression ValueOf(TypeReference enumType, Expression argument)
        {
            return ValueOf(ActionScriptAstNodeBuilder.AstTypeFor(enumType), argument);
        }

        public static Expression Value(Expression expression)
        {
            return expression.Member(ValueFieldName);
        }

        public static Expression ValueOfFunction(AstType enumType)
        {
            return enumType.Member(ValueOfMethodName);
        }
    }
}
