/*
 * Rewrites each static constructor so that its statements run inside an anonymous method that is
 * cast to void and invoked right away. Instance constructors are left unchanged. The visitor picks
 * out static constructors. The helper then moves the body's statements into a new block, wraps
 * that block, and appends the invocation back into the same body.
 */
using System;
using cil2as.Extensions;
using cil2as.Decompiler.Services;
using ICSharpCode.NRefactory.CSharp;

namespace cil2as.Decompiler.Transforms
{
    // This transform transforms:
    //
    // static
    // {
    //   @this = new Foo();
    // }
    //
    // into:
    //
    // static
    // {
    //   ((void)() => 
    //   {
    //     @this = new Foo();
    //   })();
    // }
	internal class PreserveStaticConstructorSemantics : DepthFirstAstTransform
	{
	    /// <summary>
	    /// Supplies the void type that the wrapper is cast to.
	    /// </summary>
	    readonly PrimitiveTypeBuilder _primitiveTypeBuilder;

	    public PreserveStaticConstructorSemantics(PrimitiveTypeBuilder primitiveTypeBuilder)
	    {
	        _primitiveTypeBuilder = primitiveTypeBuilder;
	    }

	    public override object VisitConstructorDeclaration(ConstructorDeclaration constructorDeclaration, object data)
		{
            // Non-static constructors are returned without any rewrite.
            if (!constructorDeclaration.IsStatic())
			{
				return null;
			}

            WrapWithAnonymousFunction(constructorDeclaration.Body);

			return null;
		}

        void WrapWithAnonymousFunction(BlockStatement body)
        {
            // The statements are taken out of the body before the call is added, so they are moved
            // rather than copied.
            var innerBody = new BlockStatement()
                .WithStatements(body.DetachAll<Statement>());

		    var anonFunction = new AnonymousMethodExpression(innerBody)
                .CastTo(_primitiveTypeBuilder.Void());
                
            // The original body now holds the single wrapped invocation.
            body.Add(anonFunction.Invoke());
        }
	}
}
