using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace cil2as.Tests
{
	/// <summary>
	/// Runs the converter as its users do, through Program.Main, on the sample assembly, and keeps
	/// what it wrote and printed.
	/// </summary>
	public class Conversion
	{
		public static readonly string ReferenceAssemblies = Path.Combine(
			Environment.GetEnvironmentVariable("NUGET_PACKAGES") ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".nuget", "packages"),
			"microsoft.netframework.referenceassemblies.net35", "1.0.3", "build", ".NETFramework", "v3.5");

		public static readonly string TestsDirectory = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", ".."));

		public static readonly string Samples = Path.Combine(TestsDirectory, "Samples", "bin",
			new DirectoryInfo(AppContext.BaseDirectory).Parent.Name, "net35", "Samples.dll");

		public readonly string OutputDir = Path.Combine(Path.GetTempPath(), "cil2as-tests", Guid.NewGuid().ToString("N"));
		public int ExitCode;
		public string Errors;

		public static Conversion Of(params string[] arguments)
		{
			return new Conversion().Run(arguments);
		}

		/// <summary>
		/// The sample assembly with the options, its references resolved from the .NET 3.5
		/// reference assemblies.
		/// </summary>
		public static Conversion OfSamples(params string[] options)
		{
			return Of(options.Concat(new[] { Samples, "--baseclasslibraries-directory:" + ReferenceAssemblies }).ToArray());
		}

		Conversion Run(string[] arguments)
		{
			var errors = new StringWriter();
			var standardError = Console.Error;
			Console.SetError(errors);
			try
			{
				// The output directory comes last, after any other argument.
				ExitCode = Program.Main(arguments.Length == 0 ? arguments : arguments.Concat(new[] { OutputDir }).ToArray());
			}
			finally
			{
				Console.SetError(standardError);
			}
			Errors = errors.ToString();
			return this;
		}

		/// <summary>
		/// Compiles a source file with Mono's mcs, which also writes the .mdb symbol file beside the
		/// assembly.
		/// </summary>
		public static string CompileWithMono(string sourceFile)
		{
			var assembly = Path.Combine(Path.GetTempPath(), "cil2as-tests", Guid.NewGuid().ToString("N"), Path.GetFileNameWithoutExtension(sourceFile) + ".dll");
			Directory.CreateDirectory(Path.GetDirectoryName(assembly));
			using (var mcs = System.Diagnostics.Process.Start("mcs", new[] { "-debug", "-target:library", "-out:" + assembly, sourceFile }))
				mcs.WaitForExit();
			Assert.True(System.IO.File.Exists(assembly + ".mdb"), "mcs wrote no " + assembly + ".mdb");
			return assembly;
		}

		public string File(string relativePath)
		{
			var path = Path.Combine(OutputDir, relativePath);
			Assert.True(System.IO.File.Exists(path), relativePath + " was not written. Errors:\n" + Errors);
			return System.IO.File.ReadAllText(path);
		}

		public IEnumerable<string> Files
		{
			get
			{
				return Directory.Exists(OutputDir)
					? Directory.GetFiles(OutputDir, "*", SearchOption.AllDirectories).Select(f => Path.GetRelativePath(OutputDir, f).Replace('\\', '/')).OrderBy(f => f)
					: Enumerable.Empty<string>();
			}
		}
	}
}
