using System;
using System.Linq;
using ICSharpCode.NRefactory.CSharp;
using ICSharpCode.Decompiler.Ast.Transforms;
using cil2as.Configuration;
using cil2as.Decompiler.Transforms;
using cil2as.Extensions;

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
				.SelectMany(step => step is IntroduceCLIObjectBaseType ? new[] { step, Activate<IntroduceCLIObjectBaseTypeOfInterfaces>() } : new[] { step })
				.ToArray();
		}
	}

	/// <summary>
	/// JavaScriptOutputVisitor writes every type, interfaces too, as a constructor function whose
	/// prototype comes from its first class base: an interface gets System.CLIObject, as the
	/// classes deriving from System.Object do.
	/// </summary>
	class IntroduceCLIObjectBaseTypeOfInterfaces : DepthFirstAstTransform
	{
		public override object VisitTypeDeclaration(TypeDeclaration typeDeclaration, object data)
		{
			if (typeDeclaration.ClassType != ClassType.Interface)
				return null;
			IntroduceCLIObjectBaseType.InsertCLIObjectBaseType(typeDeclaration, typeDeclaration.Definition().Module.TypeSystem.Object);
			return null;
		}
	}
}
