/*
 * Annotates each C# primitive type keyword in the tree with the matching Cecil TypeReference. Most
 * keywords come from the provider's type system. "decimal" and "struct" are looked up by CLR type
 * instead. Constraint clauses are not visited, so keywords inside them stay unannotated. A keyword
 * outside the switch throws NotImplementedException and stops the transform.
 */
using System;
using ICSharpCode.NRefactory.CSharp;
using Mono.Cecil;
using cil2as.Configuration;

namespace cil2as.Decompiler.Transforms
{
	class AnnotatePrimitiveTypes : DepthFirstAstTransform
	{
		private readonly ITypeSystemProvider _typeSystemProvider;

		public AnnotatePrimitiveTypes(ITypeSystemProvider typeSystemProvider)
		{
			_typeSystemProvider = typeSystemProvider;
		}

		public override object VisitPrimitiveType(PrimitiveType primitiveType, object data)
		{
			// The annotation is added before the base visit descends into any children.
			primitiveType.AddAnnotation(PrimitiveTypeReferenceFor(primitiveType.Keyword));
			return base.VisitPrimitiveType(primitiveType, data);
		}

        public override object VisitConstraint(Constraint constraint, object data)
        {
            // skip constraints since we output the constrained type directly after the type parameter
            // eg: struct SomeEnum<EnumUnderlyingType> where EnumUnderlyingType : int
            return null;
        }

		private TypeReference PrimitiveTypeReferenceFor(string keyword)
		{
			switch (keyword)
			{
				case "void":
					return TypeSystem().Void;
				case "bool":
					return TypeSystem().Boolean;
				case "char":
					return TypeSystem().Char;
				case "byte":
					return TypeSystem().Byte;
				case "sbyte":
					return TypeSystem().SByte;
				case "short":
					return TypeSystem().Int16;
				case "int":
					return TypeSystem().Int32;
				case "long":
					return TypeSystem().Int64;
				case "ulong":
					return TypeSystem().UInt64;
				case "ushort":
					return TypeSystem().UInt16;
				case "uint":
					return TypeSystem().UInt32;
				case "float":
					return TypeSystem().Single;
				case "double":
					return TypeSystem().Double;
				case "object":
					return TypeSystem().Object;
				case "string":
					return TypeSystem().String;
				case "decimal":
					return TypeReferenceFor<decimal>();
				// The "struct" keyword maps to System.ValueType, the base of all value types.
				case "struct":
					return TypeReferenceFor<ValueType>();
				default:
					// Any keyword missing from this switch ends the whole transform with this
					// exception rather than being skipped.
					throw new NotImplementedException("type reference for " + keyword);
			}
		}

		private TypeReference TypeReferenceFor<T>()
		{
			return _typeSystemProvider.TypeReferenceFor(typeof (T));
		}

		/// <summary>
		/// This is read from the provider on every lookup rather than being cached in the
		/// constructor.
		/// </summary>
		private TypeSystem TypeSystem()
		{
			return _typeSystemProvider.TypeSystem;
		}
	}
}
