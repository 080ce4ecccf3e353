/*
 * Parses the arguments into options, builds the services from them and runs the converter. It
 * returns the converter's failed-type count, or 1 when any exception escapes.
 */
using System;
using cil2as.Configuration;

namespace cil2as
{
	public static class Program
	{
		public static int Main(params string[] args)
		{
			try
			{
				var conversionOptions = ConversionOptions.Parse(args);
				var serviceProvider = ServiceProviderConfiguration.From(conversionOptions);
				return serviceProvider.GetService<AssemblyConverter>().Run();
			}
			catch (Exception exception)
			{
				Console.Error.WriteLine(exception);
				return 1;
			}
		}
	}
}
