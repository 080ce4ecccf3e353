/*
 * Annotates simple type names in the syntax tree with the Cecil generic parameter they name. Each
 * type or method declaration pushes its generic parameter collection onto a stack while its
 * children are visited and pops it afterwards, so a name is resolved against every enclosing
 * generic scope. Names that already carry a type reference are not annotated.
 */
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using ICSharpCode.NRefactory.CSharp;
using Mono.Collections.Generic;
using cil2as.Extensions;

namespace cil2as.Decompiler.Transforms
{
	class AnnotateGenericParameterReferences : DepthFirstAstTransform
	{
		/// <summary>
		/// Holds one generic parameter collection per enclosing declaration, with the innermost on
		/// top.
		/// </summary>
		readonly Stack<Collection<GenericParameter>> _typeParametersStack = new Stack<Collection<GenericParameter>>(); 

	    public override object VisitTypeDeclaration(TypeDeclaration typeDeclaration, object data)
		{
			EnterGenericParameterProvider(typeDeclaration.Definition());
		    // The pop must follow the base visit so the parameters stay in scope for every nested
		    // member and type.
		    base.VisitTypeDeclaration(typeDeclaration, data);
			LeaveGenericParameterProvider();
			return null;
		}

		public override object VisitMethodDeclaration(MethodDeclaration methodDeclaration, object data)
		{
			EnterGenericParameterProvider(methodDeclaration.Definition());
		    base.VisitMethodDeclaration(methodDeclaration, data);
			LeaveGenericParameterProvider();
		    return null;
		}

		private void EnterGenericParameterProvider(IGenericParameterProvider genericParameterProvider)
		{
			_typeParametersStack.Push(genericParameterProvider.GenericParameters);
		}

		private void LeaveGenericParameterProvider()
		{
			_typeParametersStack.Pop();
		}

		public override object VisitSimpleType(SimpleType simpleType, object data)
		{
		    base.VisitSimpleType(simpleType, data);
		    // A name that already resolved to a type reference is not treated as a generic
		    // parameter.
		    if (simpleType.OptionalTypeReference() != null)
		        return null;

		    var genericParameter = ResolveTypeParameter(simpleType.Identifier);

		    if (genericParameter != null)
		        simpleType.AddAnnotation(genericParameter);
		    return null;
		}

		private GenericParameter ResolveTypeParameter(string identifier)
		{
			// Stack enumeration starts at the top, so a method's parameter shadows a same-named
			// parameter of its enclosing type; the result is null when nothing matches.
			return _typeParametersStack.SelectMany(a => a).FirstOrDefault(parameter => parameter.Name == identifier);
		}
	}
}
