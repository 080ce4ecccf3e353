using Xunit;

namespace cil2as.Tests
{
	/// <summary>
	/// The JavaScript back end: its pipeline, its default values and its array creation.
	/// </summary>
	public class JavaScriptTests
	{
		[Fact]
		public void WritesATypeAsAPrototypeOfItsBaseWithItsFieldsConstructorAndMethods()
		{
			var conversion = Conversion.OfSamples("--javascript", "--types:Samples.Steps.Square,Samples.Shapes.Shape");

			var square = conversion.File("Samples/Steps/Square.js").Replace("\r", "");
			Assert.Contains("Samples.Steps.Square.prototype = new Samples.Shapes.Shape();", square);
			// Fields hold their C# default, types are written by their full name.
			Assert.Contains("Samples.Steps.Square.prototype.Square$sides$ = null;", square);
			Assert.Contains("Samples.Steps.Square.prototype.Square$turns$ = 0;", square);
			Assert.Contains("Samples.Steps.Square.prototype.Square$corner$ = new Samples.Shapes.Point();", square);
			Assert.Contains("Samples.Steps.Square.prototype.Square_Constructor = function () {\n\tthis.Shape_Constructor();\n"
				+ "\tthis.Square$sides$ = System.CLIArrayFactory.NewArrayOfPrimitive(System.Type.ForClass(int), 0, 4);", square);
			Assert.Contains("for (var i = 0; i < this.Square$sides$.Length; i = i + 1) {", square);
			// Static members are reached through the type name.
			Assert.Contains("Samples.Shapes.Shape.Shape$created$ = Samples.Shapes.Shape.Shape$created$ + 1;", conversion.File("Samples/Shapes/Shape.js"));

			// Arrays left to the output are JavaScript arrays.
			var arrays = Conversion.OfSamples("--javascript", "--types:Samples.Steps.Square,Samples.Shapes.Shape", "--disable-transforms:EraseArrays")
				.File("Samples/Steps/Square.js");
			Assert.Contains("this.Square$sides$ = new Array(4);", arrays);
			Assert.Contains("var array = [1, 2];", arrays);

			// A type left without a class base derives from Object.
			var root = Conversion.OfSamples("--javascript", "--types:Samples.Steps.Lamp", "--disable-transforms:IntroduceCLIObjectBaseType,IntroduceReflectionType");
			Assert.Contains("Samples.Steps.Lamp.prototype = new Object();", root.File("Samples/Steps/Lamp.js"));
		}
	}
}
