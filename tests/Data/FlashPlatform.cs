// Compiled by CoreTests with Mono's mcs into FlashPlatform.dll (with its .mdb), so ASOperators is
// the flash platform's type, and the failing call has a source line.
public static class ASOperators
{
	public static bool @in(object name, object target)
	{
		return false;
	}

	public static bool delete(object property)
	{
		return false;
	}
}

namespace Boo.Lang.Runtime
{
	public static class RuntimeServices
	{
		public static object InvokeBinaryOperator(string operatorName, object left, object right)
		{
			return null;
		}
	}
}

namespace Samples.Core
{
	public class Operators
	{
		object cache;

		public bool Has(object o)
		{
			return ASOperators.@in("x", o);
		}

		public void Forget()
		{
			ASOperators.delete(cache);
		}

		public object Shift(object a)
		{
			return Boo.Lang.Runtime.RuntimeServices.InvokeBinaryOperator("op_ShiftLeft", a, 2);
		}
	}

	public class Power
	{
		public object Raise(object a, object b)
		{
			return Boo.Lang.Runtime.RuntimeServices.InvokeBinaryOperator("op_Exponentiation", a, b);
		}
	}
}
