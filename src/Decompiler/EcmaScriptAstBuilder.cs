using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using cil2as.Configuration;
using ICSharpCode.Decompiler;
using ICSharpCode.Decompiler.Ast;
using ICSharpCode.Decompiler.Ast.Transforms;
using ICSharpCode.NRefactory.CSharp;
using Mono.Cecil;
using cil2as.Decompiler;
using cil2as.Decompiler.Transforms;
using cil2as.Decompiler.Transforms.Generics;

namespace cil2as.Decompiler
{
    internal class EcmaScriptAstBuilder
    {
        private readonly IServiceProvider _serviceProvider;
        private readonly PackageNameProvider _packageNameProvider;
        /// <summary>
        /// Filter applied to every transform in both pipelines; it is fixed when the builder is
        /// constructed.
        /// </summary>
        private readonly Predicate<IAstTransform> _isEnabledTransform;
        /// <summary>
        /// Null until the first conversion; after that, the same transform instances are reused for
        /// every later type and body.
        /// </summary>
        private IAstTransform[] _cachedTransformationPipeline;
        private readonly ITransformationPipelineProvider _transformationPipelineProvider;

        public EcmaScriptAstBuilder(
            IServiceProvider serviceProvider,
            PackageNameProvider packageNameProvider,
            DisabledTransforms disabledTransforms,
			ITransformationPipelineProvider transformationPipelineProvider)
        {
            _serviceProvider = serviceProvider;
            _packageNameProvider = packageNameProvider;
            _transformationPipelineProvider = transformationPipelineProvider;

            _isEnabledTransform = TransformEnablementPredicateFor(disabledTransforms.Value);
        }

        /// <summary>
        /// Matches on the transform's short class name only, without its namespace. For example, a
        /// setting of {"EraseGotos"} skips any transform whose class is named EraseGotos.
        /// </summary>
        private static Predicate<IAstTransform> TransformEnablementPredicateFor(string[] disabledTransforms)
        {
            // A null or empty list enables every transform.
            if (disabledTransforms != null && disabledTransforms.Length > 0)
            {
                var disabledSet = new HashSet<string>(disabledTransforms);
                return t => !disabledSet.Contains(t.GetType().Name);
            }

            return _ => true;
        }

        public SyntaxTree AstFor(TypeDefinition type)
        {
            var decompiledCompilationUnit = Decompile(type);
            ApplyTransformationPipelineTo(decompiledCompilationUnit);
            return decompiledCompilationUnit;
        }

        /// <summary>
        /// Builds only the body of the method, using a context for its declaring type, and runs the
        /// same two stages on that block instead of on a whole compilation unit.
        /// </summary>
        public BlockStatement AstForBodyOf(MethodDefinition method)
        {
            var decompilerContext = NewDecompilerContext(method.DeclaringType);
           
            var block = AstMethodBodyBuilder.CreateMethodBody(method, decompilerContext, null);
            ApplyDecompilationPipelineTo(block, decompilerContext);
            ApplyTransformationPipelineTo(block);

            return block;
        }

        private SyntaxTree Decompile(TypeDefinition type)
        {
            var decompilerContext = NewDecompilerContext(type);
            var cu = Decompile(type, decompilerContext);
            ApplyDecompilationPipelineTo(cu, decompilerContext);
            return cu;
        }

        /// <summary>
        /// The cast assumes CreateType returns a type declaration for the given definition.
        /// </summary>
        private SyntaxTree Decompile(TypeDefinition type, DecompilerContext decompilerContext)
        {
            var decompiledType = (TypeDeclaration) new AstBuilder(decompilerContext).CreateType(type);

            if (DumpDecompiledTypes)
            {
                var textOutput = new PlainTextOutput(Console.Out);
                var astBuilder = new AstBuilder(decompilerContext);
                astBuilder.AddType(type);
                astBuilder.GenerateCode(textOutput);
            }

            return AsCompilationUnit(PackageFor(type), decompiledType);
        }

        private static bool DumpDecompiledTypes
        {
            get { return false; }
        }

        /// <summary>
        /// Produces a tree of the shape namespace &lt;package&gt; { &lt;type&gt; }, where the
        /// package name is stored as a SimpleType in the namespace-name role.
        /// </summary>
        private static SyntaxTree AsCompilationUnit(string package, TypeDeclaration decompiledType)
        {
            var compilationUnit = new SyntaxTree();
            var namespaceDeclaration = new NamespaceDeclaration {Members = {decompiledType}};
            namespaceDeclaration.AddChild(new SimpleType(package), NamespaceDeclaration.NamespaceNameRole);
            compilationUnit.AddChild<AstNode>(namespaceDeclaration, SyntaxTree.MemberRole);
            return compilationUnit;
        }

        private string PackageFor(TypeDefinition type)
        {
            return _packageNameProvider.PackageFor(type);
        }

        private void ApplyDecompilationPipelineTo(AstNode node, DecompilerContext decompilerContext)
        {
            ApplyTransforms(node, CreateDecompilationPipeline(decompilerContext));
        }

        /// <summary>
        /// Lazy cache: the provider is asked only once per builder, however many types are
        /// converted.
        /// </summary>
        private void ApplyTransformationPipelineTo(AstNode node)
        {
            if (_cachedTransformationPipeline == null)
                _cachedTransformationPipeline = ActivateTransformationPipeline();

            ApplyTransforms(node, _cachedTransformationPipeline);
        }

        private void ApplyTransforms(AstNode node, IEnumerable<IAstTransform> pipeline)
        {
            // Transforms run in sequence on the same node, so each one sees the changes made by
            // those before it.
            foreach (var transform in pipeline)
                if (IsEnabled(transform)) transform.Run(node);
        }

        private bool IsEnabled(IAstTransform transform)
        {
            return _isEnabledTransform(transform);
        }

        private static DecompilerContext NewDecompilerContext(TypeDefinition currentType)
        {
			var context = new DecompilerContext(currentType.Module);
			context.CurrentType = currentType;
			context.CancellationToken = CancellationToken.None;
			context.Settings.AnonymousMethods = true;
			context.Settings.UsingDeclarations = false;	
			context.Settings.AutomaticProperties = false;
			context.Settings.YieldReturn = false;
			context.Settings.ForEachStatement = false;
			context.Settings.UsingStatement = false;
			context.Settings.ObjectOrCollectionInitializers = false;
			context.Settings.SwitchStatementOnString = false;
			context.Settings.IntroduceIncrementAndDecrement = false;
			context.Settings.AutomaticEvents = false;
			return context;
        }

        private IAstTransform[] ActivateTransformationPipeline()
        {
            return _transformationPipelineProvider.ActivateTransformationPipeline();
        }

		/// <summary>
		/// Rebuilt on each call because the stock pipeline and the replacement operator transform
		/// both depend on the current context. RemoveFilteredOutMembers runs first,
		/// IntroduceExtensionMethods and AddCheckedBlocks are dropped, and
		/// ReplaceMethodCallsWithOperators is swapped for ReplaceSpecificMethodCallsWithOperators
		/// in the same position.
		/// </summary>
		private IEnumerable<IAstTransform> CreateDecompilationPipeline(DecompilerContext decompilerContext)
		{
			return new IAstTransform[] {Activate<RemoveFilteredOutMembers>()}.Concat(
						TransformationPipeline.CreatePipeline(decompilerContext)
							.Where (t => !(t is IntroduceExtensionMethods || t is AddCheckedBlocks))
			                .Select(t => t is ReplaceMethodCallsWithOperators ? new ReplaceSpecificMethodCallsWithOperators(decompilerContext) : t)
						);
		}

        
        /// <summary>
        /// Same service-provider lookup as the pipeline provider; here it is used only for
        /// RemoveFilteredOutMembers.
        /// </summary>
        private T Activate<T>()
        {
            return _serviceProvider.GetService<T>();
        }
    }
}
