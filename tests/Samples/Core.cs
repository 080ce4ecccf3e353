/*
 * Script-embedding calls with empty bodies, plus a class that calls them with {0}, {1}
 * placeholders lined up with the arguments that follow the script.
 */
namespace Samples.Core
{
	public static class ActionScript
	{
		public static void Statement(string script, params object[] arguments)
		{
		}

		public static T Expression<T>(string script, params object[] arguments)
		{
			return default(T);
		}
	}

	public class Raw
	{
		private int count;

		public int Trace(string text)
		{
			ActionScript.Statement("trace({0}, {1});", text, count);
			return ActionScript.Expression<int>("{0}.length", text);
		}

		public string First(string text)
		{
			// Both Name calls return null, so First always returns text.
			return Name() ?? Name() ?? text;
		}

		string Name()
		{
			return null;
		}
	}
}
