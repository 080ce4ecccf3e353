/*
 * Builds the statement body of an extern constructor that passes the object to a native call. The
 * body declares an int argsPtr and adds the memory writes for this, based on the declaring type's
 * definition. It then invokes UnityNative, passing argsPtr, with the icall name taken from the
 * constructor's MethodDefinition annotation. The argsPtr initializer is filled in last, from the
 * current stack pointer and the memory builder's offset.
 */
using System.Linq;
using cil2as.Decompiler.Services;
using cil2as.Extensions;
using ICSharpCode.NRefactory.CSharp;
using Mono.Cecil;

namespace cil2as.Decompiler.Transforms.Marshalling
{
    internal class ExternConstructorBodyBuilder : MarshallingBuilderBase
    {
        private const string ArgsPtrVariableName = "argsPtr";

        private readonly ConstructorDeclaration _constructorDeclaration;
        /// <summary>
        /// Each builder instance owns its own UPPReplaceMemoryBuilder, tied to the argsPtr name, so
        /// no offset state is shared between constructors.
        /// </summary>
        private readonly UPPReplaceMemoryBuilder _uppReplaceMemoryBuilder = new UPPReplaceMemoryBuilder(ArgsPtrVariableName);

        public ExternConstructorBodyBuilder(ConstructorDeclaration constructorDeclaration, PrimitiveTypeBuilder primitiveTypeBuilder)
            : base(primitiveTypeBuilder)
        {
            _constructorDeclaration = constructorDeclaration;
        }

        protected override UPPReplaceMemoryBuilder UppReplaceMemoryBuilder
        {
            get { return _uppReplaceMemoryBuilder; }
        }

        protected override string UniqueVariableName()
        {
            return _constructorDeclaration.UniqueName();
        }

        public static BlockStatement BodyFor(ConstructorDeclaration constructorDeclaration, PrimitiveTypeBuilder primitiveTypeBuilder)
        {
            return new ExternConstructorBodyBuilder(constructorDeclaration, primitiveTypeBuilder).Build();
        }

        private BlockStatement Build()
        {
            var body = new BlockStatement();
            var argsPtrDeclaration = IntVariableDeclaration(ArgsPtrVariableName);
            body.Add(argsPtrDeclaration);
            var writes = MemoryWriteReference(new ThisReferenceExpression(), _constructorDeclaration.DeclaringType().Definition());
            foreach (var write in writes)
                body.Add(write);
            body.Add(UnityNative(ICallNamingConventions.ICallNameFor(MethodDefinition)).Invoke(ArgsPtrVariableName.ToIdentifier()).ToStatement());
            // The initializer is chosen only after the writes have been generated, and the
            // declaration already in the body is patched in place.
            SetArgsPtrInitializer(argsPtrDeclaration, CurrentStackPointer());
            return body;
        }

        private void SetArgsPtrInitializer(VariableDeclarationStatement argsPtrDeclaration, Expression stackPtr)
        {
            // With an outstanding increment the offset is subtracted, so a CurrentOffset of 8
            // gives argsPtr = stackPtr - 8; otherwise argsPtr is the stack pointer itself.
            argsPtrDeclaration.Variables.Single().Initializer = !UppReplaceMemoryBuilder.HasOutstandingPtrIncrement ? stackPtr : stackPtr.Minus(UppReplaceMemoryBuilder.CurrentOffset);
        }

        private MethodDefinition MethodDefinition
        {
            get { return _constructorDeclaration.Annotation<MethodDefinition>(); }
        }
    }
}
