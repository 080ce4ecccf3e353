/*
 * Generates the ActionScript-side body of an extern method as a syntax tree that packs the
 * arguments into memory, calls the matching native function through UnityNative, and converts the
 * native result back. BodyFor first runs Filter over the method definition and falls back to a
 * body that throws when Filter refuses it. An accepted method gets a fresh builder whose
 * BuildSegments fills five statement blocks (declarations, data, invocation, post-invocation,
 * return), which ConsolidateBody then joins in that order. Strings, arrays, by-ref values and
 * struct returns need an extra data block: their byte lengths are declared first, summed to
 * request storage, laid out one after another through currentDataPtr, and the storage is released
 * after the call. Plain scalars, enums and object references are written straight into the
 * argument area addressed by argsPtr.
 */
namespace cil2as.Decompiler.Transforms.Marshalling
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using cil2as.Configuration;
    using cil2as.Decompiler.Core;
    using cil2as.Decompiler.Services;
    using cil2as.Extensions;
    using ICSharpCode.NRefactory.CSharp;
    using Mono.Cecil;
    using Unity.CecilTools;
    using Unity.CecilTools.Extensions;

    internal class ExternMethodBodyBuilder : MarshallingBuilderBase
    {
        /// <summary>
        /// Names of locals emitted into the generated body; dataPtr holds the start of the data
        /// block and currentDataPtr walks through it as each item is laid out.
        /// </summary>
        private const string DataPtrVariableName = "dataPtr";
        private const string CurrentDataPtrVariableName = "currentDataPtr";
        /// <summary>
        /// argsPtr addresses the argument area passed to the native function; the shared memory
        /// builder below writes every argument relative to it.
        /// </summary>
        private const string ArgsPtrVariableName = "argsPtr";

        /// <summary>
        /// Shared by every argument write, so its running offset grows with each write and is read
        /// at the end to choose the argsPtr initializer.
        /// </summary>
        private readonly UPPReplaceMemoryBuilder _uppReplaceMemoryBuilder = new UPPReplaceMemoryBuilder(ArgsPtrVariableName);
        /// <summary>
        /// Each segment collects statements for one phase of the generated body; they are filled
        /// independently, so helpers can append to any of them in any order and ConsolidateBody
        /// fixes the final order.
        /// </summary>
        private readonly BlockStatement _declarationSegment = new BlockStatement();
        private readonly BlockStatement _dataSegment = new BlockStatement();
        private readonly BlockStatement _invocationSegment = new BlockStatement();
        private readonly BlockStatement _postInvocationSegment = new BlockStatement();
        private readonly BlockStatement _returnSegment = new BlockStatement();
        private readonly MethodDeclaration _method;
        private string _returnVariableName;

        /// <summary>
        /// Private: instances come only from BodyFor, each used for a single Build, so segment
        /// state never mixes two methods.
        /// </summary>
        private ExternMethodBodyBuilder(MethodDeclaration method,
            PrimitiveTypeBuilder primitiveTypeBuilder)
            : base(primitiveTypeBuilder)
        {
            _method = method;
        }

        protected override UPPReplaceMemoryBuilder UppReplaceMemoryBuilder
        {
            get
            {
                return _uppReplaceMemoryBuilder;
            }
        }

        protected override string UniqueVariableName()
        {
            return _method.UniqueName();
        }

        /// <summary>
        /// Cached on first use so the declaration, the data pointer, the UnmarshalFrom call and the
        /// return statement all name the same local.
        /// </summary>
        private string ReturnValueVariableName
        {
            get
            {
                return _returnVariableName ?? (_returnVariableName = UniqueVariableName());
            }
        }

        /// <summary>
        /// Refused methods get the throwing body instead of a marshalling body, so no unsupported
        /// signature reaches the segment builders.
        /// </summary>
        public static BlockStatement BodyFor(MethodDeclaration method,
            PrimitiveTypeBuilder primitiveTypeBuilder)
        {
            return IsSupportedMethod(method)
                ? new ExternMethodBodyBuilder(method, primitiveTypeBuilder).Build()
                : UnsupportedMethodBody();
        }

        private static bool IsSupportedMethod(MethodDeclaration method)
        {
            return Filter(method.Definition()).HasBeenAccepted;
        }

        /// <summary>
        /// Public so other callers can emit the same body; the thrown error is its only statement.
        /// </summary>
        public static BlockStatement UnsupportedMethodBody()
        {
            var block = new BlockStatement();
            block.Add(ActionScriptAstNodeBuilder.ThrowError());
            return block;
        }

        /// <summary>
        /// The return type and the native function name are both read from this Cecil annotation.
        /// </summary>
        private MethodDefinition MethodDefinition
        {
            get
            {
                return _method.Annotation<MethodDefinition>();
            }
        }

        /// <summary>
        /// Each property builds a new member reference on every access, so the same result member
        /// can be used more than once without sharing a node. UnmarshallReturnValue reads r_g0 for
        /// integer-like, reference, string and array results, f_g0 for Single and d_g0 for Double.
        /// </summary>
        private static class Registers
        {
            public static MemberReferenceExpression r_g0 { get { return UnityNative("r_g0"); } }
            public static MemberReferenceExpression f_g0 { get { return UnityNative("f_g0"); } }
            public static MemberReferenceExpression d_g0 { get { return UnityNative("d_g0"); } }
        }

        /// <summary>
        /// BuildSegments must finish first, because it decides whether the data-block pointers
        /// exist before the segments are joined.
        /// </summary>
        private BlockStatement Build()
        {
            BuildSegments();
            return ConsolidateBody();
        }

        private void BuildSegments()
        {
            // A struct return travels as a hidden first argument: its data pointer is written
            // before this and the parameters, and the block is read back with UnmarshalFrom after
            // the call.
            var returnValueIsStruct = ReturnTypeReference.IsStruct();
            // Created without an initializer; it is set at the end because it depends on the
            // memory builder's offset after every argument write.
            VariableDeclarationStatement argsPtrDeclaration = IntVariableDeclaration(ArgsPtrVariableName);

            // Added first so argsPtr is declared before any write that uses it.
            InvocationSegment(argsPtrDeclaration);
            if (returnValueIsStruct)
            {
                InvocationSegment(MemoryWriteInt(DataPtrVariableNameFor(ReturnValueVariableName).ToIdentifier()));
                // The return local is declared in the post-invocation segment before
                // DeclarationAndDataForStruct appends its UnmarshalFrom call there, so the
                // declaration precedes its use.
                PostInvocationSegment(ReturnValueDeclaration(DefaultValueBuilder.DefaultValueFor(ReturnTypeReference)));
                DeclarationAndDataForStruct(ReturnValueVariableName, ReturnType, isOut: true);
            }

            if (!_method.IsStatic())
                InvocationSegment(MemoryWriteThis());

            // Each parameter may add data-block statements, then writes its argument slot; slots
            // follow declaration order after the optional struct-return pointer and this.
            foreach (var parameter in _method.Parameters)
            {
                DeclarationAndDataFor(parameter);
                InvocationSegment(MemoryWriteFor(parameter));
            }

            InvocationSegment(ExternInvocation());

            // May add post-invocation statements and at most one return statement; for Void it
            // adds nothing.
            UnmarshallReturnValue();

            // An empty declaration segment means no parameter or return value needs the data
            // block, so neither dataPtr nor currentDataPtr is declared and no storage is requested
            // or released.
            if (_declarationSegment.IsEmpty())
            {
                SetArgsPtrInitializer(argsPtrDeclaration, CurrentStackPointer());
            }
            else
            {
                SetArgsPtrInitializer(argsPtrDeclaration, CurrentStackPointer());

                DeclareDataPtr();
                DeclareCurrentDataPtr();
            }
        }

        private VariableDeclarationStatement ReturnValueDeclaration(Expression initializer)
        {
            return VariableDeclaration(ReturnType, ReturnValueVariableName, initializer);
        }

        private AstType ReturnType
        {
            get
            {
                return AstTypeFor(ReturnTypeReference);
            }
        }

        /// <summary>
        /// Maps the return type onto a read of the native result; Void adds nothing, so the
        /// generated body ends with the post-invocation statements.
        /// </summary>
        private void UnmarshallReturnValue()
        {
            switch (ReturnTypeReference.MetadataType)
            {
                case MetadataType.Void:
                    break;

                // References come back in r_g0 and are looked up through MarshallMapGetOb.
                case MetadataType.Class:
                case MetadataType.Object:
                    _returnSegment.Add(ReturnFromObMap());
                    break;

                case MetadataType.UInt32:
                    Return(Registers.r_g0.CastAs(AstTypeFor(ReturnTypeReference)));
                    break;

                case MetadataType.Char:
                case MetadataType.Int32:
                case MetadataType.IntPtr:
                    Return(Registers.r_g0);
                    break;

                case MetadataType.Single:
                    Return(Registers.f_g0);
                    break;

                case MetadataType.Double:
                    Return(Registers.d_g0);
                    break;

                // Any nonzero value becomes true, e.g. 2 gives true and 0 gives false.
                case MetadataType.Boolean:
                    Return(Registers.r_g0.NotEqual(0.ToExpression()));
                    break;

                // Enums are rebuilt from the integer in r_g0; other value types were read from the
                // data block into the return local set up in BuildSegments.
                case MetadataType.ValueType:
                    Return(ReturnTypeReference.IsEnum()
                        ? EnumMemberReferenceBuilder.ValueOf(ReturnTypeReference, Registers.r_g0)
                        : ReturnValueVariableName.ToIdentifier());
                    break;

                case MetadataType.String:
                    Return(GetStringFromPtr(Registers.r_g0));
                    break;

                case MetadataType.Array:
                    UnmarshallArrayReturnValue();
                    break;

                default:
                    throw Errors.NotSupported(_method,
                        "return value unmarshalling for " + ReturnTypeReference);
            }
        }

        /// <summary>
        /// The return local starts as null and is filled by the array unmarshalling code from the
        /// address in r_g0, all after the call.
        /// </summary>
        private void UnmarshallArrayReturnValue()
        {
            NullReferenceExpression nullPointer = Null();
            VariableDeclarationStatement declaration = ReturnValueDeclaration(nullPointer);
            PostInvocationSegment(declaration);
            PostInvocationSegment(ArrayUnmarshallingFor(Registers.r_g0, declaration.Reference(),
                (ArrayType)ReturnTypeReference));
            Return(declaration.Reference());
        }

        /// <summary>
        /// Keeps the body to a single return: a second call throws InvalidOperationException rather
        /// than emitting unreachable code.
        /// </summary>
        private void Return(Expression reference)
        {
            if (_returnSegment.Children.Any())
                throw new InvalidOperationException();
            _returnSegment.Add(reference.Return());
        }

        private TypeReference ReturnTypeReference
        {
            get
            {
                return MethodDefinition.ReturnType;
            }
        }

        /// <summary>
        /// Reads the shared builder's state, so it gives the right start only once every argument
        /// write has been emitted.
        /// </summary>
        private void SetArgsPtrInitializer(VariableDeclarationStatement argsPtrDeclaration, Expression stackPtr)
        {
            argsPtrDeclaration.Variables.Single().Initializer = UppReplaceMemoryBuilder.HasOutstandingPtrIncrement
                ? stackPtr.Minus(UppReplaceMemoryBuilder.CurrentOffset)
                : stackPtr;
        }

        private void DeclareCurrentDataPtr()
        {
            // Inserted at the front so every item's data pointer, declared later in the segment,
            // starts from dataPtr.
            _dataSegment.InsertFirst(IntVariableDeclaration(CurrentDataPtrVariableName, DataPtr()));
        }

        private void DeclareDataPtr()
        {
            // DataLength is evaluated before dataPtr itself joins the declaration segment, so the
            // sum covers only the length locals. The release call lands at the end of the
            // post-invocation segment, after any unmarshalling that still reads the block.
            DeclarationSegment(IntVariableDeclaration(DataPtrVariableName, UnityNative("GetStorageForDataBlock")
                .Invoke(DataLength())));
            PostInvocationSegment(UnityNative("ReleaseStorageForDataBlock").Invoke(DataPtr()));
        }

        private Expression DataLength()
        {
            // Adds up a reference to every local in the declaration segment; e.g. an int[] of 3
            // elements (16 bytes) plus a ref float (4 bytes) requests 20 bytes.
            return _declarationSegment.OfType<VariableDeclarationStatement>().Select(y => y.Reference()).Sum();
        }

        private static Expression DataPtr()
        {
            return DataPtrVariableName.ToIdentifier();
        }

        /// <summary>
        /// Only strings, by-ref values and arrays need room in the data block; every other type is
        /// passed by value in the argument area and adds nothing here.
        /// </summary>
        private void DeclarationAndDataFor(ParameterDeclaration parameter)
        {
            var type = TypeOf(parameter);
            switch (type.MetadataType)
            {
                case MetadataType.String:
                    DeclarationAndDataForString(parameter);
                    break;
                // By-ref primitives are copied in and read back; other by-ref types are handled as
                // structs, marshalled in unless the parameter is out.
                case MetadataType.ByReference:
                    if (((ByReferenceType)type).ElementType.IsPrimitive)
                    {
                        DeclarationAndDataForByRefPrimitive(parameter);
                    }
                    else
                        DeclarationAndDataForStruct(parameter);
                    break;
                case MetadataType.Array:
                    DeclarationAndDataForArray(parameter);
                    break;
            }
        }

        private static bool SupportsIMarshallable(TypeReference parameterType)
        {
            return MarshallingSupport.IsSupported(parameterType.CheckedResolve());
        }

        private void DeclarationAndDataForArray(ParameterDeclaration parameter)
        {
            var arrayType = (ArrayType)TypeOf(parameter);
            // A null array reserves 0 bytes; otherwise the length prefix plus the elements, e.g.
            // an int[] of 3 gives 3*4+4 = 16.
            VariableDeclarationStatement marshalledArrayLength = LengthInBytesVariableDeclarationFor(parameter,
                parameter.Reference().Equal(Null())
                    .Conditional(0.ToExpression(), MarshalledArrayLengthFor(arrayType,
                        parameter.Reference())));
            DeclarationSegment(marshalledArrayLength);

            // String arrays need a second region for the characters: it is laid out before the
            // array's own region, and its pointer local is attached to the parameter as an
            // annotation so StringArrayElementMarshalling can find it.
            if (arrayType.ElementType.MetadataType == MetadataType.String)
            {
                var uniqueVariableFor = UniqueVariableName();
                DeclarationSegment(LengthInBytesVariableDeclarationFor(uniqueVariableFor, MarshallerMembers.SizeOfStrings(parameter.Reference())));
                VariableDeclarationStatement dataPtrForStrings = DataPtrDeclarationFor(uniqueVariableFor, CurrentDataPtr());
                DataSegment(dataPtrForStrings);
                DataSegment(IncrementCurrentDataPtrBy(LengthInBytesVariableFor(uniqueVariableFor)));

                parameter.AddAnnotation(dataPtrForStrings);
            }

            // A null array passes 0 as its data pointer; currentDataPtr is still advanced, by the
            // 0-byte length.
            DataSegment(DataPtrDeclarationFor(parameter.Name,
                parameter.Reference().Equal(Null())
                    .Conditional(0.ToExpression(), CurrentDataPtr())));

            DataSegment(
                ArrayMarshallingOf(parameter, marshalledArrayLength.Reference()));

            DataSegment(IncrementCurrentDataPtrBy(LengthInBytesVariableFor(parameter)));
        }

        /// <summary>
        /// The element count is multiplied by the element size before the prefix is added; a byte[]
        /// of 10 needs 10*1+4 = 14 bytes.
        /// </summary>
        private static Expression MarshalledArrayLengthFor(ArrayType arrayType, Expression arrayReference)
        {
            return arrayReference.Member("Length")
                .Times(SizeOfArrayElementIn(arrayType))
                .Plus(4); // size_t as array length
        }

        private static Expression SizeOfArrayElementIn(ArrayType arrayType)
        {
            return SizeOf(arrayType.ElementType);
        }

        /// <summary>
        /// Element sizes in bytes: non-marshallable reference types take 4, marshallable classes
        /// and value types use their struct size, and unlisted types throw
        /// InvalidOperationException.
        /// </summary>
        private static Expression SizeOf(TypeReference type)
        {
            switch (type.MetadataType)
            {
                case MetadataType.Byte:
                    return 1.ToExpression();
                case MetadataType.Class:
                    return !SupportsIMarshallable(type.CheckedResolve())
                        ? 4.ToExpression()
                        : StructMarshallingNodeBuilder.SizeOf(type);
                case MetadataType.Single:
                case MetadataType.String:
                case MetadataType.Int32:
                case MetadataType.IntPtr:
                    return 4.ToExpression();
                case MetadataType.ValueType:
                    return StructMarshallingNodeBuilder.SizeOf(type);
                default:
                    throw new InvalidOperationException();
            }
        }

        /// <summary>
        /// For a non-null array, a fresh pointer local starts at the array's data pointer, the
        /// element count is written and the pointer advanced, then the elements follow; a separate
        /// memory builder on that local keeps these writes apart from the argsPtr offset.
        /// </summary>
        private Statement ArrayMarshallingOf(ParameterDeclaration parameter, Expression arrayLength)
        {
            var arrayExpression = parameter.Reference();
            var arrayPtrVariable = UniqueIntVariableInitializedTo(DataPtrFor(parameter.Name));
            var builder = new UPPReplaceMemoryBuilder(arrayPtrVariable.VariableName());

            var parameterType = (ArrayType)TypeOf(parameter);
            bool isByteArray = parameterType.IsByteArray();
            var arrayLengthVariable = UniqueIntVariableInitializedTo(parameter.Reference().Member("Length"));
            var variables = new List<Statement> { arrayPtrVariable, arrayLengthVariable };
            var sizeOfElementVariable = SizeOfElementVariable(parameterType, variables);

            // The array expression is cloned for each further use because the original already
            // sits in the null check.
            return new IfElseStatement(arrayExpression.NotEqual(Null()),
                Block(variables.Concat(new Statement[]
                {
                    builder.IntWrite(arrayLengthVariable.Reference()),
                    builder.PtrVariableIncrement().ToStatement(),
                    isByteArray
                        ? WriteBytesToHeap(arrayExpression.Clone(), arrayPtrVariable.Reference(),
                            arrayLengthVariable.Reference())
                        : ArrayMarshallingLoop(builder, arrayExpression.Clone(), arrayLengthVariable.Reference(),
                            y => ArrayElementMarshalling(builder, y, parameter,
                                parameter.Reference(), parameterType, sizeOfElementVariable))
                })));
        }

        /// <summary>
        /// Chooses the per-element write by element type; class elements are written as the int
        /// MarshallMapGetId gives, and any other element type throws InvalidOperationException.
        /// </summary>
        private IEnumerable<Statement> ArrayElementMarshalling(
            UPPReplaceMemoryBuilder builder,
            Expression loopVariable,
            ParameterDeclaration parameter,
            Expression array,
            TypeReference arrayType,
            Expression sizeOfElementVariable)
        {
            var arrayElement = array.Indexer(loopVariable);

            TypeReference arrayElementType = ElementType.For(arrayType);
            switch (arrayElementType.MetadataType)
            {
                case MetadataType.Byte:
                    return MemoryWriteComplexByteUsing(builder, arrayElement);
                case MetadataType.Int32:
                case MetadataType.IntPtr:
                    return MemoryWriteComplexIntUsing(builder, arrayElement);
                case MetadataType.Single:
                    return MemoryWriteComplexFloatUsing(builder, arrayElement);
                case MetadataType.Class:
                    return MemoryWriteComplexIntUsing(builder, MarshallMapGetId(arrayElement, arrayElementType));
                case MetadataType.String:
                    return StringArrayElementMarshalling(builder, arrayElement, parameter, arrayElementType);
                case MetadataType.ValueType:
                    return StructArrayElementMarshalling(builder, arrayElementType,
                        arrayElement, sizeOfElementVariable);
            }
            throw new InvalidOperationException();
        }

        /// <summary>
        /// Each slot gets the current strings pointer, or 0 for a null element, written without
        /// moving the offset; the offset then moves once by the pointer size, so both branches
        /// leave the builder at the same offset. The strings pointer advances by each string's
        /// marshalling length, packing the strings one after another.
        /// </summary>
        private IEnumerable<Statement> StringArrayElementMarshalling(UPPReplaceMemoryBuilder builder, Expression arrayElement,
            ParameterDeclaration parameter, TypeReference arrayElementType)
        {
            // The element is read once into a local so the null check and the copy see the same
            // value.
            VariableDeclarationStatement stringVariableDeclaration = UniqueVariableDeclarationOf(AstTypeFor(arrayElementType), arrayElement);
            yield return stringVariableDeclaration;
            // Set by DeclarationAndDataForArray for string arrays; it points into the strings
            // region.
            VariableDeclarationStatement dataPtrVariableDeclaration = parameter.Annotation<VariableDeclarationStatement>();
            yield return new IfElseStatement(
                stringVariableDeclaration.Reference().NotEqual(Null()),
                Block(
                    builder.IntWriteWithoutOffsetIncrement(dataPtrVariableDeclaration.Reference()),
                    PlaceStringOnStack(stringVariableDeclaration.Reference(), dataPtrVariableDeclaration.Reference()),
                    dataPtrVariableDeclaration.Reference().PlusAssign(StringMarshallingLengthFor(stringVariableDeclaration.Reference()))),
                Block(
                    builder.IntWriteWithoutOffsetIncrement(0.ToExpression())));
            // Runs only when the enumerator reaches it, so these statements must be enumerated in
            // order for the offset to match.
            builder.IncrementOffsetByPointerSize();
            yield return builder.PtrVariableIncrement().ToStatement();
        }

        /// <summary>
        /// Struct elements marshal themselves at the builder's pointer, then the pointer moves by
        /// the element size; the size expression is cloned because the same node is passed in for
        /// every element.
        /// </summary>
        private static IEnumerable<Statement> StructArrayElementMarshalling(UPPReplaceMemoryBuilder builder,
            TypeReference arrayElementType, IndexerExpression arrayElement, Expression sizeOfVariable)
        {
            yield return StructMarshallingOf(arrayElement, builder).ToStatement();
            yield return PtrIncrementByExpression(builder, sizeOfVariable.Clone());
        }

        private static InvocationExpression StructMarshallingOf(Expression expression,
            UPPReplaceMemoryBuilder builder)
        {
            return StructMarshallingInvocation(expression, "MarshalTo", builder);
        }

        private static TypeReference TypeOf(ParameterDeclaration parameter)
        {
            return parameter.MandatoryDefinition().ParameterType;
        }

        private static NullReferenceExpression Null()
        {
            return new NullReferenceExpression();
        }

        /// <summary>
        /// Reserves the element's size, copies the current value in before the call and assigns the
        /// value read back after it.
        /// </summary>
        private void DeclarationAndDataForByRefPrimitive(ParameterDeclaration parameter)
        {
            var parameterType = TypeOf(parameter);

            var identifier = parameter.Name;
            DeclarationSegment(LengthInBytesVariableDeclarationFor(identifier, 
                SizeOf(ElementType.For(parameterType))));

            DataSegment(DataPtrDeclarationFor(identifier));
            DataSegment(ByRefPrimitiveMarshallingOf(parameter));
            PostInvocationSegment(ByRefPrimitiveUnmarshallingOf(parameter));
            DataSegment(IncrementCurrentDataPtrBy(LengthInBytesVariableFor(identifier)));
        }

        private static Expression ByRefPrimitiveUnmarshallingOf(ParameterDeclaration parameter)
        {
            return ByRefMemberReferenceBuilder.Value(parameter.Reference())
                .Assign(ByRefMemoryReadFor(parameter));
        }

        /// <summary>
        /// Only Int32 and Single elements can be read back; others throw, even though SizeOf
        /// accepts more types.
        /// </summary>
        private static Expression ByRefMemoryReadFor(ParameterDeclaration parameter)
        {
            var builder = new UPPReplaceMemoryBuilder(DataPtrVariableNameFor(parameter.Name));
            MetadataType elementType = ElementTypeOf(parameter).MetadataType;
            switch (elementType)
            {
                case MetadataType.Int32:
                    return builder.IntRead();
                case MetadataType.Single:
                    return builder.FloatRead();
                default:
                    throw Errors.NotSupported(parameter);
            }
        }

        private static TypeReference ElementTypeOf(ParameterDeclaration parameter)
        {
            return ElementType.For(TypeOf(parameter));
        }

        /// <summary>
        /// The by-ref value is cast to the element type before writing; only Int32 and Single are
        /// handled.
        /// </summary>
        private IEnumerable<Statement> ByRefPrimitiveMarshallingOf(ParameterDeclaration parameter)
        {
            var builder = new UPPReplaceMemoryBuilder(DataPtrVariableNameFor(parameter.Name));
            TypeReference elementType = ElementTypeOf(parameter);
            CastExpression castExpression = ByRefMemberReferenceBuilder.Value(parameter.Reference()).CastTo(AstTypeFor(elementType));
            switch (elementType.MetadataType)
            {
                case MetadataType.Int32:
                    return MemoryWriteComplexIntUsing(builder, castExpression);
                case MetadataType.Single:
                    return MemoryWriteComplexFloatUsing(builder, castExpression);
                default:
                    throw Errors.NotSupported(parameter);
            }
        }

        private void DeclarationAndDataForStruct(ParameterDeclaration parameter)
        {
            DeclarationAndDataForStruct(parameter.Name, parameter.Type, parameter.IsOut());
        }

        /// <summary>
        /// Shared by struct parameters and the struct return value: in parameters are written with
        /// MarshalTo before the call, out ones are only read back with UnmarshalFrom after it; both
        /// reserve the struct size.
        /// </summary>
        private void DeclarationAndDataForStruct(string identifier, AstType type, bool isOut)
        {
            DeclarationSegment(LengthInBytesVariableDeclarationFor(identifier, StructMarshallingNodeBuilder.SizeOf(type)));

            DataSegment(DataPtrDeclarationFor(identifier));

            if (!isOut)
                DataSegment(StructMarshallingOf(identifier));
            else
                PostInvocationSegment(StructUnmarshallingOf(identifier));

            DataSegment(IncrementCurrentDataPtrBy(LengthInBytesVariableFor(identifier)));
        }

        /// <summary>
        /// The length comes from getStringMarshallingLength at run time; the bytes are placed only
        /// for a non-null string, while MemoryWriteFor gives the argument slot the data pointer or
        /// 0.
        /// </summary>
        private void DeclarationAndDataForString(ParameterDeclaration parameter)
        {
            DeclarationSegment(
                LengthInBytesVariableDeclarationFor(parameter, StringMarshallingLengthFor(parameter.Reference())));

            DataSegment(DataPtrDeclarationFor(parameter.Name));
            DataSegment(PlaceStringOnStackIfNotNull(parameter));

            DataSegment(IncrementCurrentDataPtrBy(LengthInBytesVariableFor(parameter)));
        }

        private static Statement StructMarshallingOf(string identifier)
        {
            return MarshallingInvocationFor(identifier, "MarshalTo").ToStatement();
        }

        private static InvocationExpression StructUnmarshallingOf(string identifier)
        {
            return MarshallingInvocationFor(identifier, "UnmarshalFrom");
        }

        /// <summary>
        /// The item's own data pointer is passed as the only argument, so each struct reads or
        /// writes just its region of the block.
        /// </summary>
        private static InvocationExpression MarshallingInvocationFor(string identifier, string methodName)
        {
            return identifier.ToIdentifier().Invoke(methodName, DataPtrFor(identifier));
        }

        private static Expression LengthInBytesVariableFor(ParameterDeclaration parameter)
        {
            return LengthInBytesVariableFor(parameter.Name);
        }

        private static Expression LengthInBytesVariableFor(string identifier)
        {
            return LengthInBytesVariableNameFor(identifier).ToIdentifier();
        }

        private static Statement IncrementCurrentDataPtrBy(Expression expression)
        {
            return CurrentDataPtr().PlusAssign(expression).ToStatement();
        }

        private Statement DataPtrDeclarationFor(string parameterName)
        {
            return DataPtrDeclarationFor(parameterName, CurrentDataPtr());
        }

        private VariableDeclarationStatement DataPtrDeclarationFor(string parameterName, Expression initializer)
        {
            return IntVariableDeclaration(DataPtrVariableNameFor(parameterName), initializer);
        }

        private static Expression CurrentDataPtr()
        {
            return CurrentDataPtrVariableName.ToIdentifier();
        }

        private static Statement PlaceStringOnStackIfNotNull(ParameterDeclaration parameter)
        {
            var nullReferenceExpression = new NullReferenceExpression();
            Expression condition = parameter.Reference().NotEqual(nullReferenceExpression);
            var trueStatement = new BlockStatement();
            trueStatement.Statements.Add(PlaceStringOnStack(parameter.Reference(), DataPtrFor(parameter.Name)));
            return new IfElseStatement(condition, trueStatement);
        }

        private static Statement PlaceStringOnStack(Expression stringRef, Expression dataPtr)
        {
            return UnityNative("placeStringOnStack").Invoke(stringRef, dataPtr).ToStatement();
        }

        private static Expression StringMarshallingLengthFor(Expression stringExpression)
        {
            return UnityNative("getStringMarshallingLength").Invoke(stringExpression);
        }

        private void DeclarationSegment(Statement statement)
        {
            _declarationSegment.Add(statement);
        }

        private void DataSegment(Statement statement)
        {
            _dataSegment.Add(statement);
        }

        private void DataSegment(IEnumerable<Statement> statements)
        {
            foreach (var statement in statements)
                DataSegment(statement);
        }

        private void InvocationSegment(IEnumerable<Statement> statements)
        {
            foreach (var statement in statements)
                InvocationSegment(statement);
        }

        private void InvocationSegment(Statement statement)
        {
            _invocationSegment.Add(statement);
        }

        private void PostInvocationSegment(Expression expression)
        {
            _postInvocationSegment.Add(expression);
        }

        private void PostInvocationSegment(Statement statement)
        {
            _postInvocationSegment.Add(statement);
        }

        /// <summary>
        /// Expressions are wrapped as statements; a node that is neither a statement nor an
        /// expression makes the cast throw.
        /// </summary>
        private void PostInvocationSegment(IEnumerable<AstNode> nodes)
        {
            _postInvocationSegment.AddRange(nodes.Select(n => (n as Statement) ?? ((Expression)n).ToStatement()));
        }

        /// <summary>
        /// Segment order is execution order; DetachAll removes the nodes from their segment blocks
        /// so they can be added to the new block.
        /// </summary>
        private BlockStatement ConsolidateBody()
        {
            var block = new BlockStatement();
            block.AddRange(
                _declarationSegment
                    .Concat(OptimizedDataSegment())
                    .Concat(_invocationSegment)
                    .Concat(_postInvocationSegment)
                    .Concat(_returnSegment)
                    .DetachAll());
            return block;
        }

        /// <summary>
        /// Drops the last data statement, which is always the final currentDataPtr increment
        /// because each data item ends with one; on an empty segment Take(-1) yields nothing.
        /// </summary>
        private IEnumerable<Statement> OptimizedDataSegment()
        {
            return _dataSegment.Take(_dataSegment.Statements.Count - 1);
        }

        /// <summary>
        /// this is written as a reference of the declaring type, in the same way as class
        /// parameters.
        /// </summary>
        private IEnumerable<Statement> MemoryWriteThis()
        {
            return MemoryWriteReference(new ThisReferenceExpression(), _method.DeclaringType().Definition());
        }

        private static Statement ReturnFromObMap()
        {
            return new ReturnStatement(MarshallMapGetOb(Registers.r_g0));
        }

        /// <summary>
        /// Writes one argument slot per parameter in the shared argsPtr builder; types that use the
        /// data block pass their data pointer instead of the value.
        /// </summary>
        private IEnumerable<Statement> MemoryWriteFor(ParameterDeclaration parameter)
        {
            var parameterType = TypeOf(parameter);
            switch (parameterType.MetadataType)
            {
                case MetadataType.Int32:
                case MetadataType.UInt32:
                case MetadataType.IntPtr:
                    return Cons(MemoryWriteInt(parameter.Reference()));
                case MetadataType.Int64:
                case MetadataType.UInt64:
                    return MemoryWriteInt64();
                case MetadataType.Char:
                    return Cons(MemoryWriteInt(parameter.Reference()));
                case MetadataType.Boolean:
                    // Booleans are passed as 1 or 0.
                    return MemoryWriteComplexInt(parameter.Reference().Conditional(1.ToExpression(), 0.ToExpression()));
                case MetadataType.Single:
                    return Cons(MemoryWriteFloat(parameter.Reference()));
                case MetadataType.ValueType:
                    // Only enums reach here, since FilterParameter refuses other value types
                    // passed by value.
                    return MemoryWriteEnum(parameter.Reference());
                case MetadataType.Object:
                case MetadataType.Class:
                    return MemoryWriteReference(parameter.Reference(), parameterType);
                case MetadataType.ByReference:
                case MetadataType.Array:
                    return MemoryWriteDataPtrFor(parameter);
                case MetadataType.String:
                    // A null string passes 0 instead of a data pointer.
                    return MemoryWriteComplexInt(parameter.Reference().NotEqual(Null())
                        .Conditional(DataPtrFor(parameter.Name), 0.ToExpression()));
            }
            throw Errors.NotSupported(parameter, "Marshalling for " + parameterType.MetadataType);
        }

        private IEnumerable<Statement> MemoryWriteDataPtrFor(ParameterDeclaration parameter)
        {
            return Cons(MemoryWriteInt(DataPtrFor(parameter.Name)));
        }

        private Statement MemoryWriteFloat(Expression expression)
        {
            return UppReplaceMemoryBuilder.FloatWrite(expression);
        }

        private Statement MemoryWriteInt(Expression expression)
        {
            return UppReplaceMemoryBuilder.IntWrite(expression);
        }

        private IEnumerable<Statement> MemoryWriteInt64()
        {
            yield return MemoryWriteInt(0.ToExpression());
            yield return MemoryWriteInt(0.ToExpression());
        }

        /// <summary>
        /// Calls the UnityNative member named by the icall naming convention with argsPtr as its
        /// only argument; the result is read afterwards from the members in Registers.
        /// </summary>
        private Statement ExternInvocation()
        {
            return UnityNative(NativeMethodName()).Invoke(ArgsPtrVariableName.ToIdentifier()).ToStatement();
        }

        private string NativeMethodName()
        {
            return ICallNamingConventions.ICallNameFor(MethodDefinition);
        }

        /// <summary>
        /// Instance methods of value types are refused outright; then parameters are checked lazily
        /// in declaration order, the scan stopping at the first refusal, and then the return type.
        /// The refusal text names the cause.
        /// </summary>
        public static FilteringResult Filter(MethodDefinition method)
        {
            if (method.DeclaringType.IsValueType && !method.IsStatic)
                return FilteringResult.Refused(
                    "it's an extern instance method of a struct");

            FilteringResult result = method.Parameters.Select(FilterParameter).FirstOrDefault(r => !r.HasBeenAccepted);
            if (!result.HasBeenAccepted)
                return result;
            return FilterReturnType(method);
        }

        private static FilteringResult FilterReturnType(MethodDefinition method)
        {
            return IsSupportedReturnType(method.ReturnType);
        }

        /// <summary>
        /// Accepts scalars, strings and references directly; Double is accepted here although
        /// FilterParameter has no case for it, while Int64 is accepted only as a parameter.
        /// Non-enum value types and arrays defer to MarshallingSupport.
        /// </summary>
        private static FilteringResult IsSupportedReturnType(TypeReference returnType)
        {
            switch (returnType.MetadataType)
            {
                case MetadataType.Void:
                case MetadataType.Boolean:
                case MetadataType.Char:
                case MetadataType.Int32:
                case MetadataType.UInt32:
                case MetadataType.Single:
                case MetadataType.Double:
                case MetadataType.String:
                case MetadataType.IntPtr:
                case MetadataType.Class:
                case MetadataType.Object:
                    return FilteringResult.Accepted;
                case MetadataType.ValueType:
                    return returnType.IsEnum()
                        ? FilteringResult.Accepted
                        : MarshallingSupport.Filter(returnType);
                case MetadataType.Array:
                    return MarshallingSupport.FilterArrayType((ArrayType)returnType);
            }
            return FilteringResult.Refused("of its return type");
        }

        /// <summary>
        /// Value types passed by value are accepted only as enums; by-ref parameters are judged by
        /// their element type, so both ref int and ref structs go through
        /// MarshallingSupport.Filter.
        /// </summary>
        private static FilteringResult FilterParameter(ParameterDefinition parameter)
        {
            var parameterType = parameter.ParameterType;
            switch (parameterType.MetadataType)
            {
                case MetadataType.Int32:
                case MetadataType.UInt32:
                case MetadataType.Int64:
                case MetadataType.UInt64:
                case MetadataType.Single:
                case MetadataType.String:
                case MetadataType.Class:
                case MetadataType.IntPtr:
                case MetadataType.Object:
                case MetadataType.Boolean:
                case MetadataType.Char:
                    return FilteringResult.Accepted;
                case MetadataType.ByReference:
                    return MarshallingSupport.Filter(
                        ((ByReferenceType)parameterType).ElementType);
                case MetadataType.ValueType:
                    return parameterType.IsEnum()
                        ? FilteringResult.Accepted
                        : FilteringResult.Refused("of icall parameter {0} (it's a struct passed by value)",
                        parameter.Name);
                case MetadataType.Array:
                    return MarshallingSupport.FilterArrayType((ArrayType)parameterType);
            }
            return FilteringResult.Refused("of icall parameter type '{0}'",
                parameterType);
        }
    }
}
