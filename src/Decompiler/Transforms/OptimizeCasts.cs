/*
 * Simplifies cast expressions after their operands have been processed. Casts to System.Object are
 * dropped, leaving the operand. Casts between primitive numeric types become a call to the builtin
 * ActionScript type name that TypeMapper gives the target type. Casts of anonymous methods, and
 * all other casts, stay as they are. Spotting a numeric cast needs both the cast type's annotation
 * and a type from the injected TypeInference.
 */
using ICSharpCode.NRefactory;
using ICSharpCode.NRefactory.CSharp;
using cil2as.Extensions;

namespace cil2as.Decompiler.Transforms
{
    internal class OptimizeCasts : ErrorLoggingDepthFirstAstTransform
    {
        private readonly TypeInference _typeInference;

        public OptimizeCasts(TypeInference typeInference)
        {
            _typeInference = typeInference;
        }


        public override object VisitCastExpression(CastExpression castExpression, object data)
        {
            // Inner casts are rewritten first, so castExpression.Expression may already be a
            // replacement node.
            base.VisitCastExpression(castExpression, data);
            if (IsAnonymousMethod(castExpression.Expression)) return null;

            if (CanOptimizeCastAway(castExpression))
            {
                // Detach lifts the operand out of the cast before the cast node is replaced by it.
                castExpression.ReplaceWith(castExpression.Expression.Detach());
                return null;
            }
            if (IsNumericCast(castExpression))
            {
                // Example: for (int)someDouble, the name for System.Int32 is looked up by full
                // name, and the cast becomes a call of that name with the operand as its only
                // argument.
                var actionScriptType = ActionScriptTypeFor(castExpression.Type);
                castExpression.ReplaceWith(actionScriptType.ToIdentifier().Invoke(castExpression.Expression.Detach()));
                return null;
            }
            return null;
        }

        private static bool IsAnonymousMethod(Expression expression)
        {
            return expression is AnonymousMethodExpression;
        }

        private static bool CanOptimizeCastAway(CastExpression castExpression)
        {
            return IsCastToObject(castExpression);
        }

        private static string ActionScriptTypeFor(AstType type)
        {
            var typeName = type.MandatoryTypeReference().FullName;
            return ActionScriptTypeFor(typeName);
        }

        private static bool IsCastToObject(CastExpression castExpression)
        {
            return IsObject(castExpression.Type);
        }

        private static string ActionScriptTypeFor(string fullName)
        {
            return TypeMapper.BuiltinActionScriptTypeNameFor(fullName);
        }

        private bool IsNumericCast(CastExpression castExpression)
        {     
            var castTypeRef = castExpression.Type.OptionalTypeReference();
            // Without a cast-type annotation or an inferred operand type, the cast counts as
            // non-numeric and is kept.
            if (null == castTypeRef) return false;

            var exprTypeRef = _typeInference.TypeOf(castExpression.Expression);
            if (null == exprTypeRef) return false;

            return castTypeRef.IsPrimitiveNumber() && exprTypeRef.IsPrimitiveNumber();
        }

        private static bool IsObject(AstType type)
        {
            var typeRef = type.OptionalTypeReference();
            return typeRef != null && Corlib.IsSystemObject(typeRef);
        }
    }
}
