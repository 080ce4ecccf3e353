/*
 * Builds an identifier expression for a Cecil parameter, annotated with an ILVariable that records
 * the parameter and its type.
 */
using ICSharpCode.Decompiler.ILAst;
using ICSharpCode.NRefactory.CSharp;
using Mono.Cecil;

namespace cil2as.Extensions
{
    static class ParameterDefinitionExtensions
    {
        public static IdentifierExpression Reference(this ParameterDefinition p)
        {
            return p.Name.ToIdentifier().WithAnnotation(new ILVariable
            {
                OriginalParameter = p,
                Type = p.ParameterType
            });
        }
    }
}
