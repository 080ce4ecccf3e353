/*
 * Defines a second Samples.Shapes.Rectangle, and a Raw.Log that passes non-literal text to
 * ActionScript.Statement; the tests expect both to fail.
 */
namespace Samples.Shapes
{
	public class Rectangle
	{
	}
}

namespace Samples.Broken
{
	public static class ActionScript
	{
		public static void Statement(string script, params object[] arguments)
		{
		}
	}

	public class Raw
	{
		public void Log(string text, int x)
		{
			ActionScript.Statement("trace({0})", x);
			ActionScript.Statement(text);
		}
	}
}
