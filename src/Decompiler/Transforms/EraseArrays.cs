/*
 * Lowers C# arrays to a CLI array representation for ActionScript: creation expressions become
 * calls on the CLI array factory, indexers become reads and writes of an elements member or calls
 * to CLIArray_GetValue/SetValue methods, and array type syntax becomes the CLI byte-array or
 * object-array type. Element types come from the injected TypeInference, and byte arrays get their
 * own factory methods. Children are visited before a node is replaced, and nodes built here that
 * contain types or casts go through VisitedNode, so they are lowered as well. Subexpressions are
 * moved into the new nodes with Detach rather than cloned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ICSharpCode.Decompiler.Ast;
using cil2as.Decompiler.Core;
using cil2as.Decompiler.Services;
using cil2as.Extensions;
using Mono.Cecil;
using ICSharpCode.NRefactory.CSharp;

namespace cil2as.Decompiler.Transforms
{
	internal class EraseArrays : ErrorLoggingDepthFirstAstTransform
	{
		private readonly TypeInference _typeInference;
		private readonly PrimitiveTypeBuilder _primitiveTypeBuilder;

		public EraseArrays(TypeInference typeInference, PrimitiveTypeBuilder primitiveTypeBuilder)
		{
			_typeInference = typeInference;
			_primitiveTypeBuilder = primitiveTypeBuilder;
		}

		public override object VisitArrayCreateExpression(ArrayCreateExpression arrayObjectCreateExpression, object data)
		{
			// Visiting first lowers nested arrays inside the initializer and the size expressions
			// before they are moved.
			base.VisitArrayCreateExpression(arrayObjectCreateExpression, data);
			if (!arrayObjectCreateExpression.Initializer.IsNull)
			{
				// A multidimensional array is flattened into one element list plus a list of
				// dimension lengths, whatever its element type.
				if (IsMultidimensionalArray(arrayObjectCreateExpression))
					arrayObjectCreateExpression.ReplaceWith(NewFlattenedMultidimArrayWithInitializer(arrayObjectCreateExpression));
				else
					arrayObjectCreateExpression.ReplaceWith(NewArrayWithInitializer(arrayObjectCreateExpression));
				return null;
			}

			// Without an initializer, a value-type element with no extra array specifiers takes
			// the value-type path; every other case takes the reference path, which passes only
			// sizes.
			var newArray = !IsArrayOfValueType(arrayObjectCreateExpression) ? NewArrayOfReferenceType(arrayObjectCreateExpression) : NewArrayOfValueType(arrayObjectCreateExpression);
			// Keeps the inferred array type of the original creation on the replacement call.
			arrayObjectCreateExpression.ReplaceWith(newArray.WithTypeInformation(TypeOf(arrayObjectCreateExpression)));
			return null;
		}

		private AstNode NewFlattenedMultidimArrayWithInitializer(ArrayCreateExpression arrayObjectCreateExpression)
		{
			// Only zero or one size argument is accepted. Example: new int[,] { {1,2,3}, {4,5,6} }
			// yields dimensions [2, 3] and flat elements [1,2,3,4,5,6].
			if(arrayObjectCreateExpression.Arguments.Count > 1) throw Errors.NotSupported(arrayObjectCreateExpression);
			// The byte variant takes no typeof argument; the general one takes typeof of the
			// element type first.
			if(IsByteArray(arrayObjectCreateExpression)) return CLIArrayFactory().Invoke("NewByteArrayWithDimensionsElements", GetMultidimensionalArrayDimensions(arrayObjectCreateExpression.Initializer), FlattenArrayInitializer(arrayObjectCreateExpression.Initializer));
			return CLIArrayFactory().Invoke("NewArrayWithDimensionsAndElements", TypeOfExpressionForElementType(arrayObjectCreateExpression), GetMultidimensionalArrayDimensions(arrayObjectCreateExpression.Initializer), FlattenArrayInitializer(arrayObjectCreateExpression.Initializer));
		}

		private Expression FlattenArrayInitializer(ArrayInitializerExpression arrayInitializerExpression)
		{
		    var expressions = new List<Expression>();
		    FlattenArrayElements(arrayInitializerExpression.Elements, expressions);
		    return ActionScriptAstNodeBuilder.ArrayLiteralWith(expressions);
		}

		private void FlattenArrayElements(IEnumerable<Expression> elements, ICollection<Expression> @out)
		{
			foreach(var element in elements)
				if (element is ArrayInitializerExpression) FlattenArrayElements((element as ArrayInitializerExpression).Elements, @out);
				else @out.Add(element.Detach());
		}

		private Expression GetMultidimensionalArrayDimensions(ArrayInitializerExpression arrayInitializerExpression)
		{
			var dimensions = new List<Expression>();
			ExtractMultidimensionalArrayDimensions(arrayInitializerExpression.Elements, dimensions);
			return ActionScriptAstNodeBuilder.ArrayLiteralWith(dimensions);
		}

		/// <summary>
		/// Adds the element count at each level, following only the first nested initializer, which
		/// is enough because C# rectangular initializers have equal rows. For {{1,2,3},{4,5,6}} it
		/// adds 2, then 3 from {1,2,3}, then stops because 1 is not an initializer.
		/// </summary>
		private void ExtractMultidimensionalArrayDimensions(AstNodeCollection<Expression> elements, ICollection<Expression> @out)
		{
			@out.Add(elements.Count().ToExpression());
			var elementsFirstOrNull = elements.FirstOrNullObject(null) as ArrayInitializerExpression;
			if (elementsFirstOrNull != null) ExtractMultidimensionalArrayDimensions(elementsFirstOrNull.Elements, @out);
		}

		private bool IsMultidimensionalArray(ArrayCreateExpression arrayObjectCreateExpression)
		{
			// Without a TypeInformation annotation the creation is treated as single-dimension.
			var annotation = arrayObjectCreateExpression.Annotation<TypeInformation>();
			if (annotation != null) {
				var type = annotation.InferredType as ArrayType;
				return 
					type != null
						&& type.Rank > 1;
			}
			return false;
		}

		public override object VisitIndexerExpression(IndexerExpression indexerExpression, object data)
		{
			base.VisitIndexerExpression(indexerExpression, data);
			// Indexers on targets of unknown or non-array type are left unchanged.
			var typeOfTarget = TypeOf(indexerExpression.Target);

		    if (typeOfTarget == null) return null;

			if (!typeOfTarget.IsArray) return null;

		    // The parent is replaced because SetValueFor casts it to an AssignmentExpression and
		    // uses its right side as the stored value.
		    if (indexerExpression.IsBeingAssignedTo())
			    indexerExpression.Parent.ReplaceWith(SetValueFor(indexerExpression));
		    else
		    {
		        var elementType = ElementTypeOf(typeOfTarget);

		        // Reads are cast back to the element type, using DirectCastTo for delegate and
		        // string elements and CastTo otherwise; the new node is visited again so its cast
		        // type is lowered too.
		        indexerExpression.ReplaceWith(!RequiresDirectCast(elementType)
		            ? VisitedNode(() => GetValueFor(indexerExpression).CastTo(elementType))
		            : VisitedNode(() => GetValueFor(indexerExpression).DirectCastTo(elementType)));
		    }
		    return null;
		}

        private static bool RequiresDirectCast(TypeReference elementType)
        {
            return elementType.IsDelegate() || IsStringType(elementType);
        }

        private static bool IsStringType(TypeReference elementType)
        {
            return elementType.FullName == "System.String";
        }

        /// <summary>
        /// Returns without visiting children, so an array type inside typeof is not replaced by a
        /// CLI array type.
        /// </summary>
        public override object VisitTypeOfExpression(TypeOfExpression typeOfExpression, object data)
		{
			return null;
		}

		public override object VisitComposedType(ComposedType composedType, object data)
		{
			base.VisitComposedType(composedType, data);
			var specifiers = composedType.ArraySpecifiers;
			int rank = specifiers.Count;
			// Composed types without array specifiers, such as nullable types, are left alone.
			if (rank == 0) return null;
			// byte[] maps to the byte array type, while int[] and byte[][] (two specifiers) both
			// map to the object array type.
			composedType.ReplaceWith(IsByteArray(composedType) ? CLIByteArray() : CLIObjectArray());
			return null;
		}

		private static AstNode CLIObjectArray()
		{
		    return ActionScriptAstNodeBuilder.CLIObjectArray();
		}

		private static AstNode CLIByteArray()
		{
		    return ActionScriptAstNodeBuilder.CLIByteArray();
		}
	
		private static bool IsByteArray(ComposedType composedType)
		{
			return composedType.ArraySpecifiers.Count < 2 && IsByte(composedType.BaseType);
		}

		private static bool IsByte(AstType type)
		{
			var typeReference = type.OptionalTypeReference();
		    // A type with no attached type reference counts as not byte.
		    return  typeReference != null && typeReference.MetadataType == MetadataType.Byte;
		}

	    /// <summary>
	    /// Builds a node and immediately runs this transform over it, so types and indexers inside
	    /// freshly created nodes are lowered as well.
	    /// </summary>
	    private TNode VisitedNode<TNode>(Func<TNode> producer) where TNode : AstNode
	    {
	        var value = producer();
	        value.AcceptVisitor(this,null);
	        return value;
	    }

	    /// <summary>
	    /// A single size argument is tolerated but not passed, only the elements are. Example: new
	    /// string[] {"a","b"} becomes NewArrayWithElements(typeof of string, "a", "b").
	    /// </summary>
	    private InvocationExpression NewArrayWithInitializer(ArrayCreateExpression arrayObjectCreateExpression)
		{
			if(arrayObjectCreateExpression.Arguments.Count > 1) throw Errors.NotSupported(arrayObjectCreateExpression);
			if(IsByteArray(arrayObjectCreateExpression))
				return CLIArrayFactory().Invoke("NewByteArrayWithElements", arrayObjectCreateExpression.Initializer.Elements.DetachAll());
			return CLIArrayFactory().Invoke("NewArrayWithElements", EnumerableExtensions.Prepend(arrayObjectCreateExpression.Initializer.Elements.DetachAll(), TypeOfExpressionForElementType(arrayObjectCreateExpression)));
		}

		private bool IsByteArray(ArrayCreateExpression arrayObjectCreateExpression)
		{
			var typeReference = TypeOf(arrayObjectCreateExpression);
			// An unknown or non-array inferred type is not a byte array.
			return typeReference != null && typeReference.IsArray && ((ArrayType) typeReference).ElementType.MetadataType == MetadataType.Byte;
		}

		private TypeReference TypeOf(Expression expression)
		{
			return _typeInference.TypeOf(expression);
		}

		private bool IsArrayOfValueType(ArrayCreateExpression arrayObjectCreateExpression)
		{
			return ElementTypeOf(arrayObjectCreateExpression).IsValueType && arrayObjectCreateExpression.AdditionalArraySpecifiers.Count == 0;
		}

        private TypeReference ElementTypeOf(ArrayCreateExpression arrayObjectCreateExpression)
        {
            return ElementTypeOf(TypeOf(arrayObjectCreateExpression));
        }

        private static TypeReference ElementTypeOf(TypeReference arrayType)
        {
            // Throws ArgumentException for a non-array type, which is why the indexer visitor
            // checks IsArray before calling this.
            if (!arrayType.IsArray) throw new ArgumentException();
            return ((ArrayType)arrayType).ElementType;
        }

        private Expression NewArrayOfReferenceType(ArrayCreateExpression arrayCreateExpression)
		{
			// One size argument calls NewArrayWithLength and several, as in new object[2,3], call
			// NewArrayWithDimensions; both get typeof of the element type first.
			var constructor = IsSingleDimension(arrayCreateExpression) ? "NewArrayWithLength" : "NewArrayWithDimensions";
			return CLIArrayFactory()
				.Invoke(constructor, CLIArrayCreationArgumentsFrom(arrayCreateExpression));
		}

		private static bool IsSingleDimension(ArrayCreateExpression arrayCreateExpression)
		{
			return arrayCreateExpression.Arguments.Count == 1;
		}

		private Expression NewArrayOfValueType(ArrayCreateExpression arrayCreateExpression)
		{
            var elementType = ElementTypeOf(arrayCreateExpression);
			// Primitive elements take NewArrayOfPrimitive; other value types call
			// NewArrayOfValueType with typeof and the sizes.
			if (elementType.IsPrimitive)
				return NewArrayOfPrimitive(arrayCreateExpression, elementType);
			return CLIArrayFactory().Invoke("NewArrayOfValueType", CLIArrayCreationArgumentsFrom(arrayCreateExpression));
		}

		private Expression NewArrayOfPrimitive(ArrayCreateExpression arrayCreateExpression, TypeReference elementType)
		{
			// Byte arrays take only the sizes; other primitives pass typeof, DefaultValueBuilder's
			// value for the type, then the sizes, so new int[5] becomes NewArrayOfPrimitive(typeof
			// int, that default, 5).
			if (elementType.MetadataType == MetadataType.Byte)
				return CLIArrayFactory().Invoke("NewByteArrayWithLength", arrayCreateExpression.Arguments.DetachAll());
			return CLIArrayFactory().Invoke(
				"NewArrayOfPrimitive",
				new Expression[] { TypeOfExpressionForElementType(arrayCreateExpression), DefaultValueBuilder.DefaultValueFor(elementType)}
					.Concat(arrayCreateExpression.Arguments.DetachAll()));
		}

        private IEnumerable<Expression> CLIArrayCreationArgumentsFrom(ArrayCreateExpression arrayCreateExpression)
        {
            // Sizes are detached from the creation and the element typeof is placed in front of
            // them.
            return EnumerableExtensions.Prepend(arrayCreateExpression.Arguments.DetachAll(), TypeOfExpressionForElementType(arrayCreateExpression));
        }

        private TypeOfExpression TypeOfExpressionForElementType(ArrayCreateExpression arrayCreateExpression)
		{
			return VisitedNode(() => new TypeOfExpression(AstTypeFor(ElementTypeOf(arrayCreateExpression))));
		}

		private static AstType AstTypeFor(TypeReference type)
		{
			return ActionScriptAstNodeBuilder.AstTypeFor(type);
		}

		private static AstType CLIArrayFactory()
		{
		    return ActionScriptAstNodeBuilder.CLIArrayFactory();
		}

	    private Expression GetValueFor(IndexerExpression indexerExpression)
	    {
	        // One index reads target.elements[i] directly; several, as in a[1,2], call
	        // CLIArray_GetValue_Vector$1 with the indices coerced to an int array.
	        if (IsSingleDimension(indexerExpression)) return RawElementsIndexerFor(indexerExpression);
	        return indexerExpression.Target.Detach().Invoke("CLIArray_GetValue_Vector$1", IndicesVectorFor(indexerExpression));
	    }

	    private Expression SetValueFor(IndexerExpression indexerExpression)
	    {
	        if (IsSingleDimension(indexerExpression)) return RawElementsIndexerFor(indexerExpression).Assign(RValueOf(indexerExpression).Detach());
	        // The multi-index setter takes the value first, then the index vector.
	        return indexerExpression.Target.Detach().Invoke("CLIArray_SetValue_Object_Vector$1", RValueOf(indexerExpression).Detach(), IndicesVectorFor(indexerExpression));
	    }

	    private Expression IndicesVectorFor(IndexerExpression indexerExpression)
	    {
	        return ArrayCoercionBuilder.CoerceToArrayOf(_primitiveTypeBuilder.Int(), ActionScriptAstNodeBuilder.ArrayLiteralWith(indexerExpression.Arguments.DetachAll()));
	    }

	    private static IndexerExpression RawElementsIndexerFor(IndexerExpression indexerExpression)
	    {
	        return indexerExpression.Target.Detach().Member("elements").Indexer(indexerExpression.Arguments.DetachAll());
	    }

	    private static bool IsSingleDimension(IndexerExpression indexerExpression)
	    {
	        return indexerExpression.Arguments.Count == 1;
	    }

	    private static Expression RValueOf(IndexerExpression indexerExpression)
	    {
	        // Valid only when the parent is an AssignmentExpression; any other parent throws
	        // InvalidCastException.
	        return ((AssignmentExpression)indexerExpression.Parent).Right;
	    }
	}
}
