using ICSharpCode.NRefactory.CSharp;
using cil2as.Extensions;

namespace cil2as.Decompiler.Transforms
{
	/// <summary>
	/// ActionScript has no structs: after PreserveValueTypeSemantics has given them their copy
	/// members, structs are declared as classes deriving from System.CLIObject, whose
	/// Object_Equals_Object their Equals overrides.
	/// </summary>
	class ConvertStructs : DepthFirstAstTransform
	{
		public override object VisitTypeDeclaration(TypeDeclaration typeDeclaration, object data)
		{
			if (typeDeclaration.ClassType == ClassType.Struct)
			{
				typeDeclaration.ClassType = ClassType.Class;
				IntroduceCLIObjectBaseType.InsertCLIObjectBaseType(typeDeclaration, typeDeclaration.Definition().BaseType);
			}
			return base.VisitTypeDeclaration(typeDeclaration, data);
		}
	}
}
