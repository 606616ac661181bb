/*
 * Produces a Pascal unit that describes a .NET assembly's types, built from reflection metadata.
 * BeforeEmitAssembly writes the unit and interface headers. The per-type overrides append
 * declarations to the inherited output buffer, and AfterEmitAssembly closes the unit with an
 * implementation section. EmitMethod collects method body stubs separately in implementation, so
 * every method must be emitted before AfterEmitAssembly flushes that buffer. Section headers are
 * written only when needed: the type keyword once per instance, and visibility and field-kind
 * headers only when the value changes, tracked in curVisibility and curFieldType, which
 * BeforeEmitMembers resets for each type.
 */
using System;
using System.Reflection;
using System.Text;

namespace EvviNix
{
	public class PascalReflector : BaseReflector
	{
		/// <summary>
		/// Kinds of field section; SetFieldType writes var, class var or const when the kind
		/// changes.
		/// </summary>
		internal enum FieldType
		{
			fieldInstance,
			fieldStatic,
			fieldConstant
		}
		/// <summary>
		/// Chooses the keyword GetMethodDeclaration writes and whether a return type follows; only
		/// functions and operators get one.
		/// </summary>
		internal enum MethodKind
		{
			mkConstructor,
			mkOperator,
			mkFunction,
			mkProcedure
		}
		
		const string unresolvedType = "_UNRESOLVED_TYPE_ /* TODO: Check type */ ";
		
		/// <summary>
		/// Visibility section currently open; visDefault means none has been written for this type,
		/// so any non-default visibility on the first member writes a header.
		/// </summary>
		Visibility curVisibility = Visibility.visDefault;
		/// <summary>
		/// Field section currently open; instance means plain fields need no header, which matches
		/// the state right after a visibility header.
		/// </summary>
		FieldType curFieldType = FieldType.fieldInstance;
		/// <summary>
		/// Collects stub bodies for the non-abstract class methods of the whole assembly; they are
		/// written out only in AfterEmitAssembly.
		/// </summary>
		StringBuilder implementation = new StringBuilder();
		/// <summary>
		/// Set by the first delegate or class emitted, so the unit gets a single type section.
		/// </summary>
		bool typeEmitted = false;
		
		public PascalReflector() : base(false)
		{
		}
		
		/// <summary>
		/// Delegates become Pascal method-pointer types ("procedure(...) of object" or
		/// "function(...): T of object") built from the Invoke signature. Returns false for
		/// non-delegates, for types with own properties, or when reflection fails, so the caller can
		/// try another emitter.
		/// </summary>
		protected override bool EmitDelegate(Type delegateType)
		{
			MethodInfo invokeMethod = null;
			if (!delegateType.IsSubclassOf(typeof(MulticastDelegate)))
				return false;
			try
			{
				if (delegateType.GetProperties(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).Length > 0)
					return false;
				invokeMethod = delegateType.GetMethod("Invoke", BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
			}
			catch
			{
				return false;
			}
			if (invokeMethod == null)
				return false;
			
			string returnTypeName = GetMethodReturnTypeName(invokeMethod);
			MethodKind kind;
			// A return name matching void gives a procedure pointer and anything else a function
			// with the return type appended, e.g. a delegate taking x of type Int32 with return
			// name R becomes "  Name = function(x: Integer): R of object;".
			if (SameText(returnTypeName, "void"))
				kind = MethodKind.mkProcedure;
			else
				kind = MethodKind.mkFunction;
			// Writes the type keyword only if no type has been emitted yet in this unit.
			EmitTypeKeyword();
			output.Append("  ");
			output.Append(CheckIdentifier(delegateType.Name));
			output.Append(" = ");
			if (kind == MethodKind.mkFunction)
				output.Append("function");
			else
				output.Append("procedure");
			output.Append(GetMethodParameters(invokeMethod));
			if (kind == MethodKind.mkFunction)
			{
				output.Append(": ");
				output.Append(returnTypeName);
			}
			output.Append(" of object;\r\n");
			output.Append("\r\n");
			return true;
		}
		
		protected override void EmitProperty(PropertyInfo propertyInfo)
		{
			// Explicit interface implementations have dotted names such as IFoo.Bar; MemberName
			// keeps Bar, while interfacePrefix below keeps IFoo. so the accessors can be found by
			// their full names.
			string propertyName = MemberName(propertyInfo.Name);
			bool isIndexer = false;
			bool isStatic = false;
			MethodInfo getMethod = null;
			MethodInfo setMethod = null;
			string interfacePrefix = propertyInfo.Name;
			
			int lastDotPos = interfacePrefix.LastIndexOf('.');
			if (lastDotPos >= 0)
				interfacePrefix = interfacePrefix.Remove(lastDotPos + 1, interfacePrefix.Length - lastDotPos - 1);
			else
				interfacePrefix = "";
			
			if (propertyInfo.CanRead)
			{
				getMethod = propertyInfo.GetGetMethod();
				// GetGetMethod() without arguments returns only a public accessor, so a non-public
				// one is looked up by its compiler name, e.g. IFoo.get_Bar.
				if (getMethod == null)
					getMethod = propertyInfo.DeclaringType.GetMethod(interfacePrefix + "get_" + propertyName, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
			}
			if (propertyInfo.CanWrite)
			{
				setMethod = propertyInfo.GetSetMethod();
				if (setMethod == null)
					setMethod = propertyInfo.DeclaringType.GetMethod(interfacePrefix + "set_" + propertyName, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
			}

			// Interface members get no visibility section. Otherwise the getter, or the setter
			// when there is no getter, decides whether the property is shown at all, which section
			// it goes in and whether it is written as a class property.
			if (!propertyInfo.DeclaringType.IsInterface)
			{
				MethodInfo accessorMethod = (getMethod != null ? getMethod : setMethod);
				if (accessorMethod != null)
				{
					// use the get method to determine visibility
					if (!CheckMethodVisibility(accessorMethod))
						return;
					SetVisibility(MethodVisibility(accessorMethod.Attributes));
					// check if it's a static property
					isStatic = accessorMethod.IsStatic;
				}
				else
					SetVisibility(Visibility.visPublic);
			}
			
			output.Append("    ");
			if (isStatic)
				output.Append("class ");
			output.Append("property ");
			output.Append(CheckIdentifier(propertyName));
			
			// output indexer parameters
			ParameterInfo[] parameters = null;
			// Any index parameters make the property an indexer, written with its parameters in
			// brackets and marked default; if reading them throws, a marker is written and it is
			// treated as a plain property.
			try
			{
				parameters = propertyInfo.GetIndexParameters();
			}
			catch
			{
				LogWarning("Error reading indexer parameters for " + propertyInfo.DeclaringType.Name + "." + propertyName);
				output.Append(" { TODO: Check indexer parameters } ");
			}
			if (parameters != null && parameters.Length > 0)
			{
				isIndexer = true;
				output.Append("[");
				output.Append(GetParameterList(parameters));
				output.Append("]");
			}
			
			output.Append(": ");
			output.Append(GetPropertyTypeName(propertyInfo));
			// Read and write clauses name the accessor methods without any interface prefix, e.g.
			// read get_Bar write set_Bar.
			if (getMethod != null)
			{
				output.Append(" read ");
				output.Append(MemberName(getMethod.Name));
			}
			if (setMethod != null)
			{
				output.Append(" write ");
				output.Append(MemberName(setMethod.Name));
			}
			output.Append(";");
			if (isIndexer)
				output.Append(" default;");
			output.Append("\r\n");
		}
		
		protected override void EmitEvent(EventInfo eventInfo)
		{
			string eventName = MemberName(eventInfo.Name);
			MethodInfo addMethod = null;
			MethodInfo removeMethod = null;
			string interfacePrefix = eventInfo.Name;
			
			int lastDotPos = interfacePrefix.LastIndexOf('.');
			if (lastDotPos >= 0)
				interfacePrefix = interfacePrefix.Remove(lastDotPos + 1, interfacePrefix.Length - lastDotPos - 1);
			else
				interfacePrefix = "";
			
			// As with properties, a non-public accessor is found by its compiler name, e.g.
			// IFoo.add_Changed, when GetAddMethod() returns null.
			addMethod = eventInfo.GetAddMethod();
			if (addMethod == null)
				addMethod = eventInfo.DeclaringType.GetMethod(interfacePrefix + "add_" + eventName, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
			
			removeMethod = eventInfo.GetRemoveMethod();
			if (removeMethod == null)
				removeMethod = eventInfo.DeclaringType.GetMethod(interfacePrefix + "remove_" + eventName, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
			
			// Visibility comes from the add accessor, or from remove when add is missing;
			// interface events write no section.
			if (!eventInfo.DeclaringType.IsInterface)
			{
				MethodInfo methodInfo = (addMethod != null ? addMethod : removeMethod);
				if (methodInfo != null)
				{
					if (!CheckMethodVisibility(methodInfo))
						return;
					
					SetVisibility(MethodVisibility(methodInfo.Attributes));
				}
				else
					SetVisibility(Visibility.visPublic);
			}

			output.Append("    ");
			output.Append("property ");
			output.Append(CheckIdentifier(eventName));
			output.Append(": ");
			output.Append(GetEventHandlerTypeName(eventInfo));
			// With both accessors the event maps to add and remove clauses. Otherwise a field
			// named like the event is referenced with an F prefix, which matches the name
			// EmitField gives that field.
			if (addMethod != null && removeMethod != null)
			{
				output.Append(" add ");
				output.Append(MemberName(addMethod.Name));
				output.Append(" remove ");
				output.Append(MemberName(removeMethod.Name));
			}
			else
			{
				// try to find a field with the same name as the event
				FieldInfo fieldInfo = eventInfo.DeclaringType.GetField(eventInfo.Name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
				if (fieldInfo != null)
				{
					output.Append(" read F" + fieldInfo.Name);
					output.Append(" write F" + fieldInfo.Name);
				}
			}
			output.Append(";\r\n");
		}
		
		protected override void EmitField(FieldInfo fieldInfo)
		{
			// Fields rejected here return before SetVisibility or SetFieldType can write any
			// header.
			if (!CheckFieldVisibility(fieldInfo))
				return;
			// Visibility is set first because a new visibility header resets curFieldType to
			// instance; setting the field kind afterwards then writes class var or const where
			// needed.
			SetVisibility(FieldVisibility(fieldInfo.Attributes));
			SetFieldType(GetFieldType(fieldInfo.Attributes));
			
			string fieldName = fieldInfo.Name;
			// A field sharing its name with an event is renamed, e.g. Changed becomes FChanged, so
			// it does not collide with the event property and matches EmitEvent's read and write
			// clauses.
			if (fieldInfo.DeclaringType.GetEvent(fieldName, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic) != null)
				fieldName = "F" + fieldName;

			output.Append("    ");
			output.Append(CheckIdentifier(fieldName));
			// Literal fields are written with null as the value and their type after a line
			// comment; the constant's value is not read.
			if (fieldInfo.IsLiteral)
			{
				output.Append(" = null; // ");
				output.Append(GetFieldTypeName(fieldInfo));
			}
			else
			{
				output.Append(": ");
				output.Append(GetFieldTypeName(fieldInfo));
				output.Append(";");
			}
			output.Append("\r\n");
		}
		
		/// <summary>
		/// Only classes and interfaces are emitted; returns false for anything else, before "type"
		/// and the name are written.
		/// </summary>
		protected override bool EmitClassifier(Type classifier)
		{
			if (!IsClassifierHandled(classifier) || (!classifier.IsClass && !classifier.IsInterface))
				return false;
			EmitTypeKeyword();
			output.Append("  ");
			output.Append(CheckIdentifier(classifier.Name));
			output.Append(" = ");
			// Classes get sealed and abstract from their flags; a static C# class carries both,
			// giving class sealed abstract.
			if (classifier.IsClass)
			{
				output.Append("class");
				if (classifier.IsSealed)
					output.Append(" sealed");
				if (classifier.IsAbstract)
					output.Append(" abstract");
			}
			else
				output.Append("interface");
			
			StringBuilder ancestorList = new StringBuilder();
			try
			{
				// Only classes list a base type. Reflection writes nested names with +, e.g.
				// Outer+Inner, which becomes Outer_Inner. If the base type cannot be loaded,
				// RecoverTypeName's text is used instead.
				if (classifier.BaseType != null && classifier.IsClass)
					ancestorList.Append(CheckIdentifier(classifier.BaseType.Name.Replace('+', '_')));
			}
			catch (Exception e)
			{
				ancestorList.Append(RecoverTypeName(e));
			}
			
			try
			{
				Type[] interfaceArray = classifier.GetInterfaces();
				// A class with no base name gets System.Object, so an interface is never first in
				// a class's ancestor list. GetInterfaces also returns interfaces inherited through
				// base types, so those are listed here too, e.g. "  Foo = class(Bar,
				// IDisposable)".
				if (classifier.IsClass && ancestorList.Length == 0)
					ancestorList.Append("System.Object");
				for (int i = 0; i < interfaceArray.Length; i++)
				{
					if (ancestorList.Length > 0)
						ancestorList.Append(", ");
					ancestorList.Append(CheckIdentifier(interfaceArray[i].Name));
				}
			}
			catch (Exception e)
			{
				RecoverTypeName(e);
				output.Append(" /* TODO : Check interface support */ ");
			}
			
			// Parentheses are written only when there is an ancestor, so an interface with none
			// ends as a bare interface.
			if (ancestorList.Length > 0)
			{
				output.Append("(");
				output.Append(ancestorList.ToString());
				output.Append(")");
			}
			output.Append("\r\n");
			
			return true;
		}
		
		protected override void EmitMethod(MethodBase methodInfo)
		{
			if (!methodInfo.DeclaringType.IsInterface)
			{
				// check method visibility
				if (!CheckMethodVisibility(methodInfo))
					return;
				
				// change scope
				SetVisibility(MethodVisibility(methodInfo.Attributes));
			}
			
			string methodName = methodInfo.Name;
			MethodKind kind = MethodKind.mkProcedure;
			// The kind starts as procedure. Constructors and op_ methods override it, and a
			// non-void return name later turns a procedure into a function.
			if (methodInfo.IsConstructor)
				kind = MethodKind.mkConstructor;
			else if (methodInfo.IsSpecialName)
			{
				// method names for constructors and operators are prefixed with "op_" or ".cctor"
				if (methodName.StartsWith("op_"))
					kind = MethodKind.mkOperator;
				else if (SameText(methodName, ".cctor"))
					kind = MethodKind.mkConstructor;
			}
			
			methodName = MemberName(methodName);
			
			string returnTypeName = GetMethodReturnTypeName(methodInfo);
			if (kind == MethodKind.mkProcedure && !SameText(returnTypeName, "void"))
				kind = MethodKind.mkFunction;

			output.Append("    ");
			// output the method declaration part e.g. function String.ToString() : String;
			output.Append(GetMethodDeclaration(methodInfo, kind, returnTypeName, false));

			// overload; is added to hide-by-sig methods except operators and static constructors.
			if (kind != MethodKind.mkOperator)
			{
				if (kind != MethodKind.mkConstructor || !methodInfo.IsStatic)
				{
					if (methodInfo.IsHideBySig)
						output.Append(" overload;");
				}
			}

			// output method modifiers
			if (!methodInfo.DeclaringType.IsInterface)
				output.Append(BuildMethodModifiers(methodInfo.Attributes));
			output.Append("\r\n");

			// store the implementation part of the method
			if (!methodInfo.DeclaringType.IsInterface && !(methodInfo.IsAbstract))
			{
				implementation.Append(GetMethodDeclaration(methodInfo, kind, returnTypeName, true));
				implementation.Append("\r\nbegin\r\nend;\r\n\r\n");
			}
		}
		
		/// <summary>
		/// Literal is tested before Static because constants are also marked static in metadata.
		/// </summary>
		internal FieldType GetFieldType(FieldAttributes attributes)
		{
			if ((attributes & FieldAttributes.Literal) == FieldAttributes.Literal)
				return FieldType.fieldConstant;
			else if ((attributes & FieldAttributes.Static) == FieldAttributes.Static)
				return FieldType.fieldStatic;
			else
				return FieldType.fieldInstance;
		}
		
		/// <summary>
		/// Writes the end; that closes the current type declaration.
		/// </summary>
		protected override void AfterEmitMembers()
		{
			output.Append("  end;\r\n\r\n");
		}
		
		protected override void BeforeEmitMembers()
		{
			// Each type starts as if a "var" section were open, so its first instance field writes
			// no section header, and with no visibility section, so its first member writes one.
			curFieldType = FieldType.fieldInstance;
			curVisibility = Visibility.visDefault;
		}
		
		/// <summary>
		/// Bodies gathered by EmitMethod follow the implementation keyword unless
		/// skipImplementation is set; the section keyword and the final end. are written either
		/// way.
		/// </summary>
		protected override void AfterEmitAssembly()
		{
			output.Append("implementation\r\n\r\n");
			if (skipImplementation == false)
				output.Append(implementation.ToString());
			output.Append("\r\nend.\r\n");
		}
		
		/// <summary>
		/// The unit name is fileName without directory or extension, e.g. lib/Foo.dll gives unit
		/// Foo;.
		/// </summary>
		protected override void BeforeEmitAssembly()
		{
			output.Append("unit ");
			output.Append(System.IO.Path.GetFileNameWithoutExtension(fileName));
			output.Append(";\r\n\r\n");
			output.Append("interface\r\n\r\n");
		}
		
		/// <summary>
		/// Array wrappers are stripped down to the element type, so int[] and int[][] both become
		/// _array_of_Integer. By-ref and pointer marks are removed from the name, e.g. Int32&amp;
		/// becomes Integer, and var or out comes from GetParameterList.
		/// </summary>
		protected override string ConvertType(Type type)
		{
			bool isArray = false;
			// remove array types
			while (type.IsArray)
			{
				type = type.GetElementType();
				isArray = true;
			}
			string typeName = type.Name.Replace("*", "").Replace("&", "");
			// replace some common types with their Pascal counterparts
			switch (typeName)
			{
				case "Int16":
					typeName = "short";
					break;
				case "UInt16":
					typeName = "Word";
					break;
				case "Int32":
					typeName = "Integer";
					break;
				case "UInt32":
					typeName = "LongWord";
					break;
				case "Int64":
					typeName = "Int64";
					break;
				case "UInt64":
					typeName = "UInt64";
					break;
				case "SByte":
					typeName = "Short";
					break;
				case "Object":
					typeName = "System.Object";
					break;
				case "String":
				case "Void":
					typeName = typeName.ToLower();
					break;
			}
			typeName = CheckIdentifier(typeName);
			if (isArray)
				// mark array type in the generated file
				typeName = "_array_of_" + typeName;
			return typeName;
		}
		
		protected override string UnresolvedType()
		{
			return unresolvedType;
		}
		
		/// <summary>
		/// Fills reservedWords with the space-separated keywords; CheckIdentifier consults them
		/// through IsReservedWord to escape names with &amp;.
		/// </summary>
		protected override void LoadReservedWords()
		{
			const string reservedWordsString = "and array as asm begin case class const constructor destructor dispinterface div do downto else end except exports file final finalization finally for function goto if implementation in inherited initialization inline interface is label library mod nil not object operator of or out packed procedure program property raise record repeat resourcestring sealed set shl shr static then threadvar to try type unit unsafe until uses var while with xor";
			string[] reservedWordList = reservedWordsString.Split(' ');
			foreach (string s in reservedWordList)
				reservedWords.Add(s, null);
		}
		
		/// <summary>
		/// Builds one declaration for both the interface and implementation parts; implementation
		/// true puts the declaring type name before the method name. Static methods get the class
		/// prefix, constructors are always named Create, and only functions and operators get a
		/// return type, e.g. a static Count with no parameters and return name Integer gives class
		/// function Count(): Integer;.
		/// </summary>
		internal string GetMethodDeclaration(MethodBase methodInfo, MethodKind methodKind, string returnType, bool implementation)
		{
			string methodName = MemberName(methodInfo.Name);
			StringBuilder tmp = new StringBuilder();
			if (methodInfo.IsStatic)
				tmp.Append("class ");
			switch (methodKind)
			{
				case MethodKind.mkConstructor:
					tmp.Append("constructor ");
					methodName = "Create";
					break;
				case MethodKind.mkFunction:
					tmp.Append("function ");
					break;
				case MethodKind.mkProcedure:
					tmp.Append("procedure ");
					break;
				case MethodKind.mkOperator:
					tmp.Append("operator ");
					break;
			}
			if (implementation)
			{
				// prefix method name with class name
				tmp.Append(CheckIdentifier(methodInfo.DeclaringType.Name));
				tmp.Append(".");
			}
			tmp.Append(CheckIdentifier(methodName));
			tmp.Append(GetMethodParameters(methodInfo));
			if (methodKind == MethodKind.mkFunction || methodKind == MethodKind.mkOperator)
			{
				tmp.Append(": ");
				tmp.Append(returnType);
			}
			tmp.Append(";");
			return tmp.ToString();
		}
		
		/// <summary>
		/// Joins parameters with semicolons, each written as name: type, with var for by-ref and
		/// out for out parameters. Types that fail to convert take RecoverTypeName's text, and null
		/// input gives an empty string.
		/// </summary>
		private string GetParameterList(ParameterInfo[] parameters)
		{
			if (parameters == null)
				return "";
			StringBuilder result = new StringBuilder();
			for (int i = 0; i < parameters.Length; i++)
			{
				if (i > 0)
					result.Append("; ");
				ParameterInfo p = parameters[i];
				if (p.ParameterType.IsByRef)
				{
					if (p.IsOut)
						result.Append("out ");
					else
						result.Append("var ");
				}
				string argName = CheckIdentifier(parameters[i].Name);
				string typeName;
				try
				{
					typeName = ConvertType(parameters[i].ParameterType);
				}
				catch (Exception e)
				{
					typeName = RecoverTypeName(e);
				}
				// Pascal ignores case, so a name equal to its type name would collide; it gets an
				// A prefix, e.g. string of type String becomes Astring: string. Any leading &
				// escape is dropped first.
				if (SameText(argName.ToLower(), typeName.ToLower()))
				{
					if (argName.Length > 0 && argName[0] == '&')
						argName = argName.Remove(0, 1);
					argName = 'A' + argName;
				}
				result.Append(argName);
				result.Append(": ");
				result.Append(typeName);
			}
			return result.ToString();
		}

		/// <summary>
		/// Writes a header only when the visibility changes, mapping internal to private and
		/// private to strict private; both protected-internal combinations become protected.
		/// Switching to visDefault updates the state but writes nothing.
		/// </summary>
		private void SetVisibility(Visibility value)
		{
			if (curVisibility != value)
			{
				curVisibility = value;
				if (curVisibility != Visibility.visDefault)
				{
					output.Append("  ");
					switch (curVisibility)
					{
						case Visibility.visPublic:
							output.Append("public");
							break;
						case Visibility.visInternal:
							output.Append("private");
							break;
						case Visibility.visPrivate:
							output.Append("strict private");
							break;
						case Visibility.visProtected:
							output.Append("strict protected");
							break;
						case Visibility.visInternalAndProtected:
						case Visibility.visInternalOrProtected:
							output.Append("protected");
							break;
					}
					output.Append("\r\n");
					// NOTE: when changing visibility the field type must be reset
					// so that a compiler error (visibility already specified) is avoided.
					curFieldType = FieldType.fieldInstance;
				}
			}
		}
		
		/// <summary>
		/// Writes a header only on change, e.g. a static field after instance fields writes class
		/// var, and a later instance field writes var again.
		/// </summary>
		private void SetFieldType(FieldType value)
		{
			if (curFieldType != value)
			{
				output.Append("  ");
				curFieldType = value;
				switch (curFieldType)
				{
					case FieldType.fieldInstance:
						output.Append("var");
						break;
					case FieldType.fieldStatic:
						output.Append("class var");
						break;
					case FieldType.fieldConstant:
						output.Append("const");
						break;
				}
				output.Append("\r\n");
			}
		}

		/// <summary>
		/// Abstract methods get virtual; abstract; and other virtual ones get virtual;. A sealed
		/// override carries both Virtual and Final, giving virtual; final;. Static methods get
		/// static; in addition to the class prefix from GetMethodDeclaration.
		/// </summary>
		private string BuildMethodModifiers(MethodAttributes attributes)
		{
			StringBuilder tmp = new StringBuilder();
			if ((attributes & MethodAttributes.Static) == MethodAttributes.Static)
				tmp.Append(" static;");
			if ((attributes & MethodAttributes.Abstract) == MethodAttributes.Abstract)
				tmp.Append(" virtual; abstract;");
			else if ((attributes & MethodAttributes.Virtual) == MethodAttributes.Virtual)
				tmp.Append(" virtual;");
			if ((attributes & MethodAttributes.Final) == MethodAttributes.Final)
				tmp.Append(" final;");
			return tmp.ToString();
		}
		
		/// <summary>
		/// Keeps the text after the last dot, e.g. System.IDisposable.Dispose gives Dispose, then
		/// escapes it.
		/// </summary>
		private string MemberName(string value)
		{
			int dotPos = value.LastIndexOf('.');
			if (dotPos >= 0)
				return CheckIdentifier(value.Remove(0, dotPos + 1));
			else
				return CheckIdentifier(value);
		}
		
		/// <summary>
		/// Escapes a dotted name part by part. Empty parts become _empty_, and only the first part
		/// gets &amp; when it is a reserved word, e.g. type becomes &amp;type.
		/// </summary>
		private string CheckIdentifier(string Ident)
		{
			if (IsEmptyString(Ident))
				return "_empty_";
			
			string[] identifierParts = Ident.Split('.');
			StringBuilder result = new StringBuilder();
			for (int i = 0; i < identifierParts.Length; i++)
			{
				if (i > 0)
					result.Append('.');
				if (IsEmptyString(identifierParts[i]))
					result.Append("_empty_");
				else
				{
					if (i == 0 && IsReservedWord(identifierParts[i]))
						result.Append('&');
					result.Append(identifierParts[i]);
				}
			}
			return result.ToString();
		}
		
		/// <summary>
		/// Wraps the list in parentheses, so a method without parameters gets (). If reading the
		/// parameters throws, a warning is logged and marker parentheses keep the declaration in
		/// place.
		/// </summary>
		private string GetMethodParameters(MethodBase methodInfo)
		{
			try
			{
				return "(" + GetParameterList(methodInfo.GetParameters()) + ")";
			}
			catch
			{
				LogWarning("Error reading parameter list for " + methodInfo.DeclaringType.Name + "." + methodInfo.Name);
				return "( { TODO: Check Missing Parameters } )";
			}
		}
		/// <summary>
		/// typeEmitted is never reset, so one type section covers every delegate and class in the
		/// unit.
		/// </summary>
		private void EmitTypeKeyword()
		{
			if (!typeEmitted)
			{
				typeEmitted = true;
				output.Append("type\r\n");
			}
		}
	}
}
