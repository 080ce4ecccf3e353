/*
 * A Rewriter over invocation expressions: it passes its predicate-to-rewrite table straight to
 * Rewriter<InvocationExpression> and adds nothing of its own.
 */
using System;
using System.Collections.Generic;
using ICSharpCode.NRefactory.CSharp;
using Mono.Cecil;

namespace cil2as.Decompiler.Transforms
{
    internal class InvocationRewriter : Rewriter<InvocationExpression>
    {
        public InvocationRewriter(Dictionary<Predicate<MethodDefinition>, Action<InvocationExpression>> invocationRewrites)
            : base(invocationRewrites)
        {
        }
    }
}
