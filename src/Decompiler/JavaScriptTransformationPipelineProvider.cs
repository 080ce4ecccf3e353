using System;
using System.Linq;
using ICSharpCode.Decompiler.Ast.Transforms;
using cil2as.Configuration;
using cil2as.Decompiler.Transforms;

namespace cil2as.Decompiler
{
	/// <summary>
	/// The ActionScript sequence without the steps that only serve ActionScript's typed class
	/// syntax, which JavaScriptOutputVisitor does not write (declared types, modifiers, imports,
	/// the constructor), and without those that rely on ActionScript's class scope.
	/// </summary>
	class JavaScriptTransformationPipelineProvider : ActionScriptTransformationPipelineProvider
	{
		static readonly Type[] ActionScriptOnlySteps =
		{
			// Modifiers are not written: private, override and final (static classes).
			typeof(MakePrivateMembersPublic),
			typeof(FixOverrideModifiers),
			typeof(ConvertStaticClasses),
			// Declared types are not written.
			typeof(IntroduceCastForArrayAssignment),
			typeof(EraseTypeAttributeSupport),
			// A type is written as a bare constructor function, with no ActionScript constructor
			// to move the field initializers of generic types into; they stay on the fields.
			typeof(MoveFieldInitializersToActionScriptConstructor),
			// Static members live on the constructor function and instance members on the
			// prototype, so JavaScript reaches them only through the type name or this, never
			// by their bare name as an ActionScript class body does.
			typeof(RemoveEnclosingTypeReferences),
			typeof(RemoveThisReferencesFromAnonymousMethodsAndLambdas),
		};

		public JavaScriptTransformationPipelineProvider(ServiceProvider serviceProvider) : base(serviceProvider)
		{
		}

		/// <summary>
		/// There are no imports: types are written by their full name, as JavaScriptOutputVisitor
		/// declares them, so FullyQualifyTypes takes the place of OrganizeImports.
		/// </summary>
		public override IAstTransform[] ActivateTransformationPipeline()
		{
			return base.ActivateTransformationPipeline()
				.Where(step => !ActionScriptOnlySteps.Contains(step.GetType()))
				.Select(step => step is OrganizeImports ? Activate<FullyQualifyTypes>() : step)
				.ToArray();
		}
	}
}
