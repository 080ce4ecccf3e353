using cil2as.Extensions;
using ICSharpCode.NRefactory.CSharp;

namespace cil2as.Decompiler.Transforms
{
	/// <summary>
	/// ActionScript has no static classes: the static modifier goes and the class becomes final
	/// (what static implies for inheritance); its members stay static.
	/// </summary>
	class ConvertStaticClasses : DepthFirstAstTransform
	{
		public override object VisitTypeDeclaration(TypeDeclaration typeDeclaration, object data)
		{
			if (typeDeclaration.IsStatic())
			{
				typeDeclaration.RemoveModifier(Modifiers.Static | Modifiers.Abstract);
				typeDeclaration.AddModifier(Modifiers.Sealed);
			}
			return base.VisitTypeDeclaration(typeDeclaration, data);
		}
	}
}
