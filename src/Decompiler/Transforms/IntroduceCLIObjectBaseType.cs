/*
 * Makes System.CLIObject the first base type of each class whose Cecil base type is System.Object.
 * Non-class declarations and System.CLIObject itself are skipped. The insertion helper is internal
 * and static, so it can be called without running the visitor.
 */
using System;
using System.Linq;
using ICSharpCode.NRefactory.CSharp;
using cil2as.Extensions;
using Mono.Cecil;

namespace cil2as.Decompiler.Transforms
{
	internal class IntroduceCLIObjectBaseType : DepthFirstAstTransform
	{
		public override object VisitTypeDeclaration(TypeDeclaration typeDeclaration, object data)
		{
			// This visitor never calls the base visit, so types nested inside a declaration are
			// not reached.
			if (typeDeclaration.ClassType != ClassType.Class)
				return null;
			
			// Skipping CLIObject stops it from being given itself as its base.
			if (typeDeclaration.Definition().FullName == "System.CLIObject")
				return null;
			
			var baseTypeDefinition = typeDeclaration.Definition().BaseType;
			if (baseTypeDefinition.FullName != "System.Object")
				return null;
		
			InsertCLIObjectBaseType(typeDeclaration, baseTypeDefinition);
			return null;
		}

		/// <summary>
		/// Also gives the structs (ConvertStructs) and, in JavaScript, the interfaces their base.
		/// </summary>
		internal static void InsertCLIObjectBaseType(TypeDeclaration typeDeclaration, TypeReference baseTypeDefinition)
		{
			var baseType = ActionScriptAstNodeBuilder.AstTypeFor(new MappedTypeReference("System", "CLIObject", baseTypeDefinition));
			var baseTypes = typeDeclaration.BaseTypes;
			
			// Inserting before the first entry puts the class base ahead of any listed interfaces;
			// for example, [IFoo] becomes [CLIObject, IFoo].
			if (baseTypes.Count > 0) baseTypes.InsertBefore(baseTypes.First(), baseType);
			else baseTypes.Add(baseType);
		}
	}
}
