/*
 * Helpers for the first variable in a declaration statement: its name, and an identifier
 * expression typed from the statement's declared type.
 */
using ICSharpCode.NRefactory.CSharp;
using System.Linq;

namespace cil2as.Extensions
{
    static class VariableDeclarationStatementExtensions
    {
        public static string VariableName(this VariableDeclarationStatement variableDeclarationStatement)
        {
            // For "int a, b;" this returns "a". First throws on a declaration with no variables.
            return variableDeclarationStatement.Variables.First().Name;
        }

        public static Expression Reference(this VariableDeclarationStatement variableDeclarationStatement)
        {
            return VariableName(variableDeclarationStatement).ToIdentifier()
                .WithTypeInformation(variableDeclarationStatement.Type.OptionalTypeReference());
        }
    }
}
