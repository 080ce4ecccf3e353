/*
 * Replaces each lambda with an anonymous method that carries the lambda's parameters and
 * annotations, after a ThisCapturer pass over the lambda. Children are visited first, so nested
 * lambdas are converted before the lambdas that contain them.
 */
using System;
using cil2as.Extensions;
using ICSharpCode.Decompiler;
using ICSharpCode.NRefactory.CSharp;

namespace cil2as.Decompiler.Transforms
{
    class EraseLambdaExpressions : DepthFirstAstTransform
    {
        public override object VisitLambdaExpression(LambdaExpression lambdaExpression, object data)
        {
            base.VisitLambdaExpression(lambdaExpression, data);

            CaptureThisReferencesIn(lambdaExpression);

            lambdaExpression.ReplaceWith(new AnonymousMethodExpression(
                AnonymousBodyFor(lambdaExpression.Body),
                lambdaExpression.Parameters.DetachAll()).WithAnnotations(lambdaExpression));

            return null;
        }

        static void CaptureThisReferencesIn(LambdaExpression lambdaExpression)
        {
            lambdaExpression.AcceptVisitor(new ThisCapturer(lambdaExpression));
        }

        private static BlockStatement AnonymousBodyFor(AstNode body)
        {
            // A block body is cloned as it is. An expression body becomes a block that returns it,
            // so x => x + 1 gets { return x + 1; }. Any other body throws.
            var blockStatement = body as BlockStatement;

            if (blockStatement != null)
                return (BlockStatement) blockStatement.Clone();

            var expression = body as Expression;

            if (expression == null)
                throw new InvalidOperationException();

            var statements = new BlockStatement();
            statements.Statements.Add(expression.Clone().Return());
            return statements;
        }
    }
}
