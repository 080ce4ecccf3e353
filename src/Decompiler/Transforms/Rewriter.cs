/*
 * Applies the first matching rewrite to a node whose MethodReference annotation resolves. Each
 * predicate is tested in list order against the resolved MethodDefinition, and the paired action
 * changes the node. RewriteInvocation reports whether any rewrite was applied.
 */
using System;
using System.Collections.Generic;
using ICSharpCode.NRefactory;
using ICSharpCode.NRefactory.CSharp;
using System.Linq;
using Mono.Cecil;

namespace cil2as.Decompiler.Transforms
{
    internal class Rewriter<T> where T:IAnnotatable
    {
        private readonly List<KeyValuePair<Predicate<MethodDefinition>, Action<T>>> _rewrites;

        public Rewriter(Dictionary<Predicate<MethodDefinition>, Action<T>> rewrites)
        {
            // The pairs are copied in the dictionary's enumeration order, which decides which
            // rewrite wins when several predicates match.
            _rewrites = rewrites.ToList();
        }

        public bool RewriteInvocation(T node)
        {
            var method = MethodDefinitionFor(node);
            // No annotation, or a reference that does not resolve, means no rewrite.
            if (null == method)
                return false;

            var rewrite =
                _rewrites.Where(pair => pair.Key(method)) //predicate
                    .Select(pair => pair.Value) //rewrite function
                    .FirstOrDefault();

            if (null == rewrite)
                return false;

            rewrite(node);
            return true;
        }

        private static MethodDefinition MethodDefinitionFor(T invocationExpression)
        {
            var methodReference = invocationExpression.Annotation<MethodReference>();
            return null != methodReference
                       ? methodReference.Resolve()
                       : null;
        }
    }
}
