/*
 * Command-line entry point: the first two arguments are the assembly and the output file, and
 * later arguments are switches matched case-insensitively. It picks the Pascal or C# reflector,
 * has it emit the assembly, then writes the log, unless skipped, followed by the generated text.
 */
using System;
using System.IO;
using System.Reflection;

namespace EvviNix
{
	class ReflectorMain
	{
		
		/// 'main' method for the EvviNix console application
		[STAThread]
		static int Main(string[] args)
		{
			if (args.Length < 2)
			{
				Console.WriteLine("Assembly Extractor parameters: assemblyname\toutputfile [-Pascal] [-PublicClasses]");
				return 1;
			}

			bool pascalOutput = false;
			bool publicClasses = false;
			bool publicMembers = false;
			bool skipLog = false;
			bool skipImplementation = false;

			// Switches start at index 2; unknown ones are ignored.
			for (int i = 2; i < args.Length; i++)
			{
				if (args[i].ToLower() == "-pascal")
					pascalOutput = true;
				if (args[i].ToLower() == "-publicclasses")
					publicClasses = true;
				if (args[i].ToLower() == "-publicmembers")
					publicMembers = true;
				if (args[i].ToLower() == "-skiplog")
					skipLog = true;
				if (args[i].ToLower() == "-skipimplementation")
					skipImplementation = true;
			}
		
			BaseReflector reflector;
			if (pascalOutput)
				reflector = new PascalReflector();
			else
				reflector = new CSReflector();
			reflector.EmitFile(args[0], publicClasses, publicMembers, skipImplementation);

			using(StreamWriter outputStream = new StreamWriter(args[1]))
			{
				if (skipLog == false)
					outputStream.WriteLine(reflector.LogAsString());
				outputStream.Write(reflector.Output.ToString());
			}

			return 0;
		}
	}
}
