/*
 * Base for AST rewriting passes: a depth-first visitor that can be run as a transform on any node
 * and that also descends into the argument expressions of raw-text expressions.
 */
namespace cil2as.Decompiler.Transforms
{
    using ICSharpCode.Decompiler.Ast.Transforms;
    using ICSharpCode.NRefactory.CSharp;
    using cil2as.Decompiler.Ast;

    public class DepthFirstAstTransform : DepthFirstAstVisitor<object, object>, RawTextExpression.Visitor, IAstTransform
    {
        public void Run(AstNode node)
        {
            node.AcceptVisitor(this, null);
        }

        public void VisitRawTextExpression(RawTextExpression rawTextExpression)
        {
            foreach (var arg in rawTextExpression.Arguments)
                Run(arg);
        }
    }
}
