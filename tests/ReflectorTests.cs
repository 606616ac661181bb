using System;
using System.IO;
using Xunit;

namespace EvviNix.Tests
{
	/// <summary>
	/// Runs the program through its entry point, mostly on this test assembly, whose sample types
	/// are in Samples.cs.
	/// </summary>
	public class ReflectorTests
	{
		/// <summary>
		/// The test assembly is itself the input.
		/// </summary>
		static readonly string samples = typeof(Samples.Shape).Assembly.Location;

		static int Start(params string[] args)
		{
			// The array is wrapped so that it reaches Main as its single string[] parameter,
			// instead of being spread over the parameters.
			return (int)typeof(BaseReflector).Assembly.EntryPoint.Invoke(null, new object[] { args });
		}

		static string Run(string assemblyFile, params string[] options)
		{
			string outputFile = Path.GetTempFileName();
			// The layout is input, output, then options; two options give four arguments.
			string[] args = new string[options.Length + 2];
			args[0] = assemblyFile;
			args[1] = outputFile;
			options.CopyTo(args, 2);
			// A failed load still exits with 0; only the log shows it.
			Assert.Equal(0, Start(args));
			string result = File.ReadAllText(outputFile);
			File.Delete(outputFile);
			return result;
		}

		static void AssertContainsAll(string text, params string[] parts)
		{
			foreach (string part in parts)
				Assert.Contains(part, text);
		}

		[Fact]
		public void PascalUnit()
		{
			string unit = Run(samples, "-Pascal");
			// The file begins with the log, here empty, and a newline.
			Assert.StartsWith(Environment.NewLine + "unit AssemblyExtractor.Tests;\r\n\r\ninterface\r\n\r\ntype\r\n", unit);
			AssertContainsAll(unit,
				"  IShape = interface\r\n    function Area(): Double; overload;\r\n",
				"  Shape = class abstract(&Object, IShape)\r\n  strict protected\r\n    &label: string;\r\n",
				"  public\r\n  class var\r\n    Count: Integer;\r\n  const\r\n    Corners = null; // Integer\r\n",
				"  strict private\r\n    class constructor Create(); static;\r\n",
				"    function Area(): Double; overload; virtual; abstract;\r\n",
				"    property &Label: string read get_Label write set_Label;\r\n",
				"    property Changed: Notify add add_Changed remove remove_Changed;\r\n",
				"  Square = class sealed(Shape, IShape)\r\n",
				"    procedure Resize(var size: Double; out changed: Boolean); overload;\r\n",
				"    class operator op_Addition(a: Square; b: Square): Square; static;\r\n",
				"    property Item[index: Integer]: Double read get_Item; default;\r\n",
				"  Helper = class(&Object)\r\n  public\r\n    constructor Create(); overload;\r\n",
				"\r\nimplementation\r\n\r\n",
				"\r\nconstructor Square.Create(side: Double);\r\nbegin\r\nend;\r\n",
				"class constructor Shape.Create();\r\nbegin\r\nend;\r\n",
				"class operator Square.op_Addition(a: Square; b: Square): Square;\r\nbegin\r\nend;\r\n");
			// Abstract methods get no implementation body.
			Assert.DoesNotContain("Shape.Area", unit);
			// Enums are not emitted.
			Assert.DoesNotContain("Tint", unit);
			Assert.EndsWith("\r\nend.\r\n", unit);
		}

		[Fact]
		public void PascalDelegates()
		{
			string unit = Run(samples, "-Pascal");
			AssertContainsAll(unit, "  Notify = procedure() of object;\r\n", "  Measure = function(text: string): Integer of object;\r\n");
			Assert.DoesNotContain("Notify = class", unit);
			// Delegates become procedure types, and their Invoke method is not listed.
			Assert.DoesNotContain("Invoke", unit);
		}

		[Fact]
		public void OptionRules()
		{
			// Option names are matched in any case.
			string all = Run(samples, "-pascal");
			AssertContainsAll(all, "  Helper = class", "    hidden: Integer;", "    function Hidden(): Integer;", "begin");

			string publicOnly = Run(samples, "-PASCAL", "-publicClasses", "-PublicMembers");
			AssertContainsAll(publicOnly, "  Square = class", "    function Area(): Double;");
			Assert.DoesNotContain("Helper", publicOnly);
			Assert.DoesNotContain("hidden", publicOnly);
			Assert.DoesNotContain("Hidden", publicOnly);

			string declarations = Run(samples, "-Pascal", "-SKIPIMPLEMENTATION");
			Assert.Contains("implementation\r\n\r\n\r\nend.\r\n", declarations);
			Assert.DoesNotContain("begin", declarations);

			string notAssembly = Path.GetTempFileName();
			// With -skipLog, a file that fails to load leaves the output empty.
			Assert.Equal("", Run(notAssembly, "-Pascal", "-skipLog"));
			File.Delete(notAssembly);
		}

		[Fact]
		public void UsageAndBadInput()
		{
			TextWriter console = Console.Out;
			StringWriter printed = new StringWriter();
			Console.SetOut(printed);
			try
			{
				Assert.Equal(1, Start("only-one-argument"));
			}
			finally
			{
				// Restoring in finally keeps a failed assert from leaving Console redirected for
				// other tests.
				Console.SetOut(console);
			}
			Assert.StartsWith("Assembly Extractor parameters: ", printed.ToString());

			string notAssembly = Path.GetTempFileName();
			File.WriteAllText(notAssembly, "not an assembly");
			string log = Run(notAssembly, "-Pascal");
			File.Delete(notAssembly);
			Assert.StartsWith("// Error loading " + notAssembly + ": ", log);
			// The log line ends with CRLF, and then comes the newline written after the log.
			Assert.EndsWith("\r\n" + Environment.NewLine, log);
			Assert.DoesNotContain("\n", log.TrimEnd());
		}

		[Fact]
		public void CSharpSource()
		{
			string source = Run(samples);
			Assert.StartsWith(Environment.NewLine + "namespace AssemblyExtractor.Tests\r\n{\r\n", source);
			AssertContainsAll(source,
				"\tdelegate void Notify();\r\n",
				"\tdelegate int Measure(string text);\r\n",
				"\tinterface IShape\r\n\t{\r\n\t\tdouble Area();\r\n\t\tstring Label { get; }\r\n\t}\r\n",
				"\tabstract class Shape : object, IShape\r\n\t{\r\n\t\tprotected string label;\r\n\t\tprivate int hidden;\r\n\t\tprivate Notify Changed;\r\n",
				"\t\tpublic static int Count;\r\n\t\tpublic const int Corners = default(int);\r\n\t\tstatic Shape() { }\r\n\t\tprotected Shape() { }\r\n",
				"\t\tinternal int Hidden() { }\r\n\t\tpublic string Label { get; set; }\r\n\t\tpublic event Notify Changed;\r\n\t}\r\n",
				"\tsealed class Square : Shape, IShape\r\n\t{\r\n\t\tprivate double side;\r\n\t\tpublic Square(double side) { }\r\n",
				"\t\tpublic void Resize(ref double size, out bool changed) { }\r\n",
				"\t\tpublic static Square op_Addition(Square a, Square b) { }\r\n",
				"\t\tpublic double this[int index] { get; }\r\n");
			Assert.DoesNotContain("class Notify", source);
			Assert.EndsWith("\t}\r\n\r\n}\r\n", source);
		}

		[Fact]
		public void CSharpAccessorsAndBodies()
		{
			string source = Run(samples, "-PublicMembers");
			// Accessor methods never appear, even when public, since properties and events stand
			// for them.
			AssertContainsAll(source, "\t\tpublic abstract double Area();\r\n", "\t\tpublic virtual double Area() { }\r\n");
			foreach (string accessor in new string[] { "get_", "set_", "add_", "remove_" })
				Assert.DoesNotContain(accessor, source);

			string declarations = Run(samples, "-SkipImplementation");
			AssertContainsAll(declarations, "\t\tpublic virtual double Area();\r\n", "\t\tstatic Shape();\r\n");
			Assert.DoesNotContain("{ }", declarations);
		}
	}
}
