/*
 * Checks that raw ActionScript text and generated temporaries print where they occur, and that the
 * flash platform's operator calls become in, delete and <<. It also checks that a failure inside a
 * transform reports the type, the exception chain and the source position.
 */
using System.IO;
using Xunit;

namespace cil2as.Tests
{
	/// <summary>
	/// The target-language nodes and the errors of the core (Samples/Core.cs, Data/FlashPlatform.cs).
	/// </summary>
	public class CoreTests
	{
		/// <summary>
		/// Compiles FlashPlatform.cs anew on each call and converts only that assembly, limited to
		/// the given types.
		/// </summary>
		static Conversion OfFlashPlatform(string types)
		{
			var flashPlatform = Conversion.CompileWithMono(Path.Combine(Conversion.TestsDirectory, "Data", "FlashPlatform.cs"));
			return Conversion.Of(flashPlatform, "--baseclasslibraries-directory:" + Conversion.ReferenceAssemblies, "--types:" + types);
		}

		[Fact]
		public void RawTextAndTemporariesArePrintedInPlace()
		{
			var raw = Conversion.OfSamples("--types:Samples.Core.Raw").File("Samples/Core/Raw.as");

			Assert.Contains("trace(text, this.Raw$count$);\n\t\t\treturn text.length as int;", raw);
			Assert.Contains("return ($tmp1 = this.Raw_Name()) != null ? $tmp1 : (($tmp0 = this.Raw_Name()) != null ? $tmp0 : text);", raw);
		}

		[Fact]
		public void FlashPlatformOperatorCallsBecomeInAndDelete()
		{
			var operators = OfFlashPlatform("Samples.Core.Operators").File("Samples/Core/Operators.as");

			Assert.Contains("return \"x\" in o;", operators);
			Assert.Contains("delete this.Operators$cache$;", operators);
			Assert.Contains("return a << 2;", operators);
		}

		[Fact]
		public void AFailureInsideATransformIsLoggedAtItsStatement()
		{
			var conversion = OfFlashPlatform("Samples.Core.Power");

			Assert.Equal(1, conversion.ExitCode);
			// Carriage returns are removed so the multi-line exception text matches on any
			// platform. FlashPlatform.cs(53) is the op_Exponentiation call in Power.Raise, and
			// because its only type failed, nothing is written.
			Assert.Contains("ERROR: Failed to convert type 'Samples.Core.Power': Binary operator op_Exponentiation\ncil2as.Decompiler.Core.ConversionException: Binary operator op_Exponentiation\n ---> System.NotSupportedException", conversion.Errors.Replace("\r", ""));
			Assert.Contains("FlashPlatform.cs(53) ", conversion.Errors);
			Assert.Empty(conversion.Files);
		}
	}
}
