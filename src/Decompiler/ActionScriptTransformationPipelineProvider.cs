using ICSharpCode.Decompiler.Ast.Transforms;
using cil2as.Decompiler;
using cil2as.Decompiler.Transforms;
using cil2as.Decompiler.Transforms.Generics;
using cil2as.Configuration;

namespace cil2as.Decompiler
{
    /// <summary>
    /// Pipeline provider for ActionScript output; its pipeline method is virtual, so a subclass can
    /// return a different or extended list.
    /// </summary>
    class ActionScriptTransformationPipelineProvider : ITransformationPipelineProvider
    {
		/// <summary>
		/// Source of every transform instance; the pipeline only works if each listed transform
		/// type is registered here.
		/// </summary>
		readonly ServiceProvider _serviceProvider;
        public ActionScriptTransformationPipelineProvider(ServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
        }

		/// <summary>
		/// Resolves one transform by type; protected so subclasses that override the pipeline
		/// method can resolve their own entries the same way.
		/// </summary>
		protected T Activate<T>()
		{
			return _serviceProvider.GetService<T>();
		}

        /// <summary>
        /// Returns a new array on each call, but EcmaScriptAstBuilder calls this once and reuses
        /// the result for every type and method body it converts, so the transforms returned here
        /// run many times.
        /// </summary>
        public virtual	IAstTransform[] ActivateTransformationPipeline()
		{
			return new IAstTransform[] {
						Activate<EraseCompoundAssignmentOperators>(),
						Activate<EraseIncAndDecOperatorsOnEnums>(),
						Activate<AnnotatePrimitiveTypes>(),
						Activate<AnnotateGenericParameterReferences>(),
						Activate<NormalizeGenericInstanceTypeReferences>(),
						Activate<AnnotateIndexerExpressionsWithTypeInformation>(), //this must run before ReplaceStringIndexer
						Activate<EraseLambdaExpressions>(),
						Activate<TypeAnonymousMethods>(),
						Activate<ReplaceOperatorsByMethods>(),
						Activate<ReplaceStringIndexer>(),
						Activate<IntroduceMissingInterfaceImplementations>(),
						Activate<ConvertPropertyAccessors>(),
						Activate<EraseEvents>(),
						Activate<UniquifyLocalVariables>(),
						Activate<RenameReservedNames>(),
						Activate<RawActionScriptRewriter>(),
						Activate<AnnotateOriginalMethodReferences>(),
						Activate<AnnotatePropertyDispatcherWithMethodSemantic>(),
						Activate<MakePrivateMembersPublic>(),
						Activate<FixOverrideModifiers>(),
						Activate<PreserveByRefSemantics>(),
						Activate<EraseNullableTypes>(),
						Activate<EraseNestedTypes>(),
						Activate<EraseNestedTypeReferences>(),
						Activate<EraseNullCoalescingOperators>(),
						Activate<EraseGenerics>(),
						Activate<EraseStaticFieldsOfGenericTypeDefinitions>(),
						Activate<ImplementExternMethods>(),
						Activate<EraseEnums>(),
						Activate<IntroduceDefaultEnumValueCheck>(),
						Activate<ApplyMemberMappings>(),
						Activate<IntroduceCastForArrayAssignment>(),
						Activate<PreserveValueTypeSemantics>(),
						Activate<ConvertStructs>(),
						Activate<ImplementDeserializationSupport>(),
						Activate<ImplementSequentialLayoutMarshalling>(),
						Activate<ReplaceRethrowWithExplicitThrow>(),
						Activate<EraseDelegates>(),
						Activate<EraseConstructors>(),
                        Activate<EraseNestedTypeReferences>(),
						Activate<IntroduceValueTypePools>(),
						Activate<ReplaceValueTypeConstructorsWithPooledInstances>(),
						Activate<EraseArrays>(),
            			Activate<ConvertStaticClasses>(),
						Activate<IntroduceCLIObjectBaseType>(),
						Activate<EraseGotos>(),
						Activate<EraseTypeOfExpressions>(),
						Activate<RecoverOperatorMethods>(),
						Activate<ApplyTypeMappings>(),
						Activate<PushNegation>(),
						Activate<PreserveIntegerMathSemantics>(),
						Activate<OptimizeCasts>(),
						Activate<EraseTypeAttributeSupport>(),
						Activate<EraseASOperatorsCalls>(),
						Activate<EraseAbstractMethods>(),
						Activate<EraseDuplicatedVariables>(),
						Activate<PreserveStaticConstructorSemantics>(),
						Activate<EraseCheckedExpressions>(),
						Activate<PreserveBitwiseOperatorSemantics>(),
						Activate<IntroduceMethodsInvocationsForGenericStaticProperties>(),
						Activate<MangleFieldNames>(),
						Activate<MangleMethodNames>(),
						Activate<FixIdentifiers>(),
						Activate<IntroduceReflectionType>(),
						Activate<EraseDelegateTypeReferences>(),
						Activate<RemoveEnclosingTypeReferences>(),
						Activate<OrganizeImports>(),
						Activate<EnsureStackTracesForThrownExceptions>(),
						Activate<DeferStaticFieldInitializers>(),
						Activate<MoveFieldInitializersToActionScriptConstructor>(),
						Activate<RemoveThisReferencesFromAnonymousMethodsAndLambdas>()
			           };
		}
    }
}
