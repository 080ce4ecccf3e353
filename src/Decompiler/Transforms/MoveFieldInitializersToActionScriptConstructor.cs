using ICSharpCode.NRefactory.CSharp;
using cil2as.Extensions;
using System.Linq;
using System.Collections.Generic;
using Mono.Cecil;

namespace cil2as.Decompiler.Transforms
{
	class MoveFieldInitializersToActionScriptConstructor : ErrorLoggingDepthFirstAstTransform
	{
		public override object VisitTypeDeclaration(TypeDeclaration typeDeclaration, object data)
		{
			if (typeDeclaration.IsInterface()) return null;
			if (!typeDeclaration.IsGenericTypeDefinition()) return null; //non generic types can keep their initializers

			MoveFieldInitializersToConstructor(typeDeclaration);
			return null;
		}

		private void MoveFieldInitializersToConstructor(TypeDeclaration typeDeclaration)
		{
			// Single() throws unless the type declares exactly one constructor.
			var constructorDecl = ActionScriptConstructorFor(typeDeclaration);
			foreach (var field in UserFieldsWithInitializerFrom(typeDeclaration)) 
				constructorDecl.Body.Add(field.Reference().Assign(field.Initializer().Detach()));
		}

		private static IEnumerable<FieldDeclaration> UserFieldsWithInitializerFrom(TypeDeclaration typeDeclaration)
		{
			// Only instance fields annotated with a FieldDefinition are moved, and only when they
			// have an initializer; static ones keep theirs, which must run once, not per instance.
			return typeDeclaration.Fields().Where(f => f.HasAnnotation<FieldDefinition>() && !f.IsStatic() && !f.IsConst() && f.HasInitializer());
		}

		private ConstructorDeclaration ActionScriptConstructorFor(TypeDeclaration typeDeclaration)
		{
			return typeDeclaration.ConstructorDeclarations().Single();
		}
	}
}
