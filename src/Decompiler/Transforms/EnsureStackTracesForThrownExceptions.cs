namespace cil2as.Decompiler.Transforms
{
    using ICSharpCode.NRefactory.CSharp;
    using ICSharpCode.NRefactory.PatternMatching;
    using Extensions;

    class EnsureStackTracesForThrownExceptions : DepthFirstAstTransform
    {
        /// <summary>
        /// Matches new Error(...) with or without an argument.
        /// </summary>
        static readonly INode PrimitiveErrorPattern = new ObjectCreateExpression(new PrimitiveType("Error"), new OptionalNode(new AnyNode()));

        public override object VisitThrowStatement(ThrowStatement throwStatement, object data)
        {
            base.VisitThrowStatement(throwStatement, data);
            // Native Error objects already carry a stack trace, so they are thrown unchanged, as is
            // a rethrow with no expression.
            if (throwStatement.Expression.IsNull || PrimitiveErrorPattern.IsMatch(throwStatement.Expression))
                return null;
            // Children are visited first, so nested throws are rewritten before this one.
            throwStatement.Expression.ReplaceWith(throwStatement.Expression.Clone().Invoke("WithStackTrace"));
            return null;
        }
    }
}
