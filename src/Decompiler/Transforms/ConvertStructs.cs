using ICSharpCode.NRefactory.CSharp;

namespace cil2as.Decompiler.Transforms
{
	/// <summary>
	/// ActionScript has no structs: after PreserveValueTypeSemantics has given them their copy
	/// members, structs are declared as classes.
	/// </summary>
	class ConvertStructs : DepthFirstAstTransform
	{
		public override object VisitTypeDeclaration(TypeDeclaration typeDeclaration, object data)
		{
			if (typeDeclaration.ClassType == ClassType.Struct)
				typeDeclaration.ClassType = ClassType.Class;
			return base.VisitTypeDeclaration(typeDeclaration, data);
		}
	}
}
