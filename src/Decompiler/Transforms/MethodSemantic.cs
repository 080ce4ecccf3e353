/*
 * Two stateless shared instances that tell setter from getter only by identity.
 */
namespace cil2as.Decompiler.Transforms
{
	class MethodSemantic
	{
		public static MethodSemantic Setter = new MethodSemantic();
		public static MethodSemantic Getter = new MethodSemantic();
	}
}
