/*
 * Gives extern constructors and methods generated bodies while walking the syntax tree.
 * Parameterless extern constructors and all extern methods lose the extern modifier and get a body
 * from the matching body builder, which is passed the shared primitive type builder. Extern
 * constructors with parameters keep the modifier, get an unsupported-method body, and log a
 * warning that names their Cecil method definition.
 */
using ICSharpCode.NRefactory.CSharp;
using cil2as.Extensions;
using cil2as.Decompiler.Transforms.Marshalling;
using cil2as.Decompiler.Services;

namespace cil2as.Decompiler.Transforms
{
	internal class ImplementExternMethods : DepthFirstAstTransform
	{
		readonly PrimitiveTypeBuilder _primitiveTypeBuilder;
		readonly Configuration.Logger _logger;
		
		public ImplementExternMethods(PrimitiveTypeBuilder primitiveTypeBuilder, Configuration.Logger logger)
		{
			_primitiveTypeBuilder = primitiveTypeBuilder;
			_logger = logger;
		}
		
		public override object VisitConstructorDeclaration(ConstructorDeclaration constructorDeclaration, object data)
		{
			if (!constructorDeclaration.IsExtern()) return null;
			// A constructor that takes arguments keeps its extern modifier; only its body is
			// replaced before the warning is logged.
			if (constructorDeclaration.Parameters.Count > 0)
			{
				constructorDeclaration.Body = ExternMethodBodyBuilder.UnsupportedMethodBody();
				_logger.Warning(constructorDeclaration, "Extern constructor [with arguments] won't be invoked: {0}", constructorDeclaration.Annotation<Mono.Cecil.MethodDefinition>());
				return null;
			}
			
			RemoveExternModifierFrom(constructorDeclaration);
			constructorDeclaration.Body = ExternConstructorBodyFor(constructorDeclaration);
			return null;
		}
		
		BlockStatement ExternConstructorBodyFor(ConstructorDeclaration constructorDeclaration)
		{
			return ExternConstructorBodyBuilder.BodyFor (constructorDeclaration, _primitiveTypeBuilder);

		}
		
		public override object VisitMethodDeclaration(MethodDeclaration methodDeclaration, object data)
		{	
			
			// Neither visit method calls the base visit, so nodes nested inside any constructor or
			// method are never walked.
			if (!methodDeclaration.IsExtern()) return null;
			
			RemoveExternModifierFrom(methodDeclaration);
			methodDeclaration.Body = ExternMethodBodyFor(methodDeclaration);
			return null;
		}
		
		BlockStatement ExternMethodBodyFor(MethodDeclaration method)
		{
			return ExternMethodBodyBuilder.BodyFor(method,_primitiveTypeBuilder);
		}

		
		static void RemoveExternModifierFrom(EntityDeclaration methodDeclaration)
		{
			methodDeclaration.RemoveModifier(Modifiers.Extern);
		}
	}
}
