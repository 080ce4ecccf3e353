/*
 * Extension helpers that read Cecil metadata attached as annotations to NRefactory parameter
 * declarations and build typed identifier expressions that refer to a parameter.
 */
using cil2as.Decompiler.Core;
using ICSharpCode.NRefactory.CSharp;
using ICSharpCode.NRefactory.Utils;
using Mono.Cecil;

namespace cil2as.Extensions
{
    static class ParameterDeclarationExtensions
    {
        /// <summary>
        /// Use this where a missing ParameterDefinition annotation means the AST is malformed. It
        /// throws through Errors.Unexpected instead of returning null.
        /// </summary>
        public static ParameterDefinition MandatoryDefinition(this ParameterDeclaration parameter)
        {
            var definition = parameter.Definition();
            if (null == definition) throw Errors.Unexpected(parameter, "ParameterDefinition missing from node.");
            return definition;
        }

        static ParameterDefinition Definition(this ParameterDeclaration parameter)
        {
            return parameter.Annotation<ParameterDefinition>();
        }

        public static IdentifierExpression Reference(this ParameterDeclaration parameter)
        {
            return parameter.Name.ToIdentifier().WithTypeInformation(parameter.ParameterType());
        }

        /// <summary>
        /// Prefers the parameter type from the Cecil definition. A declaration without that
        /// annotation falls back to its written type through OptionalTypeReference.
        /// </summary>
        static TypeReference ParameterType(this ParameterDeclaration parameter)
        {
            var definition = parameter.Definition();
            return null != definition ? definition.ParameterType : parameter.Type.OptionalTypeReference();
        }

        public static bool IsOut(this ParameterDeclaration parameter)
        {
            return parameter.ParameterModifier.HasFlag(ParameterModifier.Out);
        }
    }
}
