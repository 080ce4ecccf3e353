/*
 * Adds marshalling support to each type declaration whose Cecil definition passes the
 * MarshallingSupport check. Such a type gets IMarshallable from the UnityEngine.Marshalling
 * namespace as a base type. It also gets three members built by MarshallingMethodBuilder from its
 * mutable instance fields: a marshal-to method, an unmarshal-from method and a size-of member. The
 * base visit runs first, so nested types are extended before their container.
 */
using System.Collections.Generic;
using System.Linq;
using ICSharpCode.NRefactory.CSharp;
using cil2as.Extensions;
using cil2as.Decompiler.Services;
using cil2as.Decompiler.Transforms.Marshalling;

namespace cil2as.Decompiler.Transforms
{
	class ImplementSequentialLayoutMarshalling : DepthFirstAstTransform
	{
		readonly PrimitiveTypeBuilder _primitiveTypeBuilder;
		
		public ImplementSequentialLayoutMarshalling(PrimitiveTypeBuilder primitiveTypeBuilder)
		{
			_primitiveTypeBuilder = primitiveTypeBuilder;
		}
		
		public override object VisitTypeDeclaration(TypeDeclaration typeDeclaration, object data)
		{
			base.VisitTypeDeclaration(typeDeclaration, data);
			
			if (!IsMarshallingSupportedFor(typeDeclaration)) return null;
			
			// The interface is appended after any existing base types, and the three members are
			// added at the end of the member list.
			typeDeclaration.BaseTypes.Add(IMarshallable());
			var builder = new MarshallingMethodBuilder(MarshallableFieldsOf(typeDeclaration), _primitiveTypeBuilder);
			typeDeclaration.Members.Add(builder.BuildMarshalTo());
			typeDeclaration.Members.Add(builder.BuildUnmarshalFrom());
			typeDeclaration.Members.Add(builder.SizeOf());
			
			return null;
		}
		
		
		static bool IsMarshallingSupportedFor(TypeDeclaration typeDeclaration)
		{
			return MarshallingSupport.IsSupported(typeDeclaration.Definition());
		}
		
		static AstType IMarshallable()
		{
			return  ActionScriptAstNodeBuilder.AstTypeFor ("UnityEngine.Marshalling", "IMarshallable", true);
		}
		
		static IEnumerable<FieldDeclaration> MarshallableFieldsOf(TypeDeclaration typeDeclaration)
		{
			var fields = typeDeclaration.MutableInstanceFields();
			// A type marked with the only-marshall-first-field attribute marshals just its first
			// mutable instance field; for example, fields a, b, c yield only a.
			if (ShouldOnlyMarshallFirstFieldOf(typeDeclaration))
				return fields.Take(1);
			
			return fields;
		}
		
		static bool ShouldOnlyMarshallFirstFieldOf(TypeDeclaration typeDeclaration)
		{
			return MarshallingSupport.IsAnnotatedWithOnlyMarshallFirstFieldAttribute(typeDeclaration.Definition());
		}
	}
}
