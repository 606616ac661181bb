using System;
using System.Collections;
using System.Reflection;
using System.Text;

namespace EvviNix
{
	/// <summary>
	/// Loads an assembly and walks its types and members, leaving the output language to the
	/// derived emitters. Failures are logged rather than thrown, so the log can be written in
	/// front of the output as comments.
	/// </summary>
	public abstract class BaseReflector
	{
		/// <summary>
		/// DeclaredOnly keeps inherited members out, so each member is emitted once, with the type
		/// that declares it. Both static and instance members, and both public and non-public ones,
		/// are listed; the visibility options filter them later.
		/// </summary>
		const BindingFlags memberFlags = BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

		protected StringBuilder output = new StringBuilder();
		protected string fileName;
		protected bool skipImplementation;
		protected Hashtable reservedWords;
		bool publicClasses;
		bool publicMembers;
		bool caseSensitive;
		StringBuilder log = new StringBuilder();

		protected BaseReflector(bool caseSensitive)
		{
			this.caseSensitive = caseSensitive;
			if (caseSensitive)
				reservedWords = new Hashtable();
			else
				reservedWords = new Hashtable(StringComparer.OrdinalIgnoreCase);
			// This virtual call runs before the derived constructor body, so an override can use
			// only its field initializers and the table created just above.
			LoadReservedWords();
		}

		public StringBuilder Output
		{
			get { return output; }
		}

		/// <summary>
		/// The options are kept on the instance for later calls. Output and log are never cleared
		/// here, so a second call appends to both.
		/// </summary>
		public void EmitFile(string fileName, bool publicClasses, bool publicMembers, bool skipImplementation)
		{
			this.fileName = fileName;
			this.publicClasses = publicClasses;
			this.publicMembers = publicMembers;
			this.skipImplementation = skipImplementation;

			Type[] types;
			try
			{
				types = Assembly.LoadFrom(fileName).GetTypes();
			}
			catch (ReflectionTypeLoadException e)
			{
				// The types that did load are still emitted; the others are null.
				types = e.Types;
				foreach (Exception loaderException in e.LoaderExceptions)
					LogWarning(loaderException.Message);
			}
			catch (Exception e)
			{
				LogWarning("Error loading " + fileName + ": " + e.Message);
				// When the assembly itself fails to load, not even BeforeEmitAssembly runs, so the
				// output stays empty and only the log holds the error.
				return;
			}

			BeforeEmitAssembly();
			foreach (Type type in types)
			{
				// The order matters. The visibility filter runs before anything is written, and a
				// type taken by EmitDelegate, or refused by EmitClassifier, gets no member walk or
				// Before/AfterEmitMembers.
				if (type == null || !IsClassifierHandled(type) || EmitDelegate(type) || !EmitClassifier(type))
					continue;
				BeforeEmitMembers();
				foreach (FieldInfo fieldInfo in type.GetFields(memberFlags))
					EmitField(fieldInfo);
				foreach (ConstructorInfo constructorInfo in type.GetConstructors(memberFlags))
					EmitMethod(constructorInfo);
				foreach (MethodInfo methodInfo in type.GetMethods(memberFlags))
					EmitMethod(methodInfo);
				// Properties and events follow the methods, as Pascal names the accessor methods
				// they use.
				foreach (PropertyInfo propertyInfo in type.GetProperties(memberFlags))
					EmitProperty(propertyInfo);
				foreach (EventInfo eventInfo in type.GetEvents(memberFlags))
					EmitEvent(eventInfo);
				AfterEmitMembers();
			}
			AfterEmitAssembly();
		}

		protected void LogWarning(string message)
		{
			// Trim drops the line break that messages may end with, so each entry ends with
			// exactly one CRLF, whatever Environment.NewLine is.
			log.Append("// " + message.Trim() + "\r\n");
		}

		public string LogAsString()
		{
			return log.ToString();
		}

		protected abstract bool EmitDelegate(Type delegateType);
		protected abstract bool EmitClassifier(Type classifier);
		protected abstract void EmitField(FieldInfo fieldInfo);
		protected abstract void EmitProperty(PropertyInfo propertyInfo);
		protected abstract void EmitEvent(EventInfo eventInfo);
		protected abstract void EmitMethod(MethodBase methodInfo);
		protected abstract void BeforeEmitAssembly();
		protected abstract void AfterEmitAssembly();
		protected abstract void BeforeEmitMembers();
		protected abstract void AfterEmitMembers();
		protected abstract string ConvertType(Type type);
		protected abstract string UnresolvedType();
		protected abstract void LoadReservedWords();

		protected bool IsClassifierHandled(Type classifier)
		{
			// IsVisible is also false for a public type nested in a non-public one.
			return !publicClasses || classifier.IsVisible;
		}

		protected bool CheckMethodVisibility(MethodBase methodInfo)
		{
			// Only Public passes; protected and internal members are dropped too.
			return !publicMembers || methodInfo.IsPublic;
		}

		protected bool CheckFieldVisibility(FieldInfo fieldInfo)
		{
			return !publicMembers || fieldInfo.IsPublic;
		}

		protected Visibility MethodVisibility(MethodAttributes attributes)
		{
			return AccessVisibility((int)(attributes & MethodAttributes.MemberAccessMask));
		}

		protected Visibility FieldVisibility(FieldAttributes attributes)
		{
			return AccessVisibility((int)(attributes & FieldAttributes.FieldAccessMask));
		}

		/// <summary>
		/// Methods and fields share the access values of the metadata, from Private (1) to
		/// Public (6).
		/// </summary>
		private Visibility AccessVisibility(int access)
		{
			// The field access values match the method ones, so the method constants serve both.
			// Zero, PrivateScope, falls to visDefault.
			switch (access)
			{
				case (int)MethodAttributes.Private:
					return Visibility.visPrivate;
				case (int)MethodAttributes.Assembly:
					return Visibility.visInternal;
				case (int)MethodAttributes.FamANDAssem:
					return Visibility.visInternalAndProtected;
				case (int)MethodAttributes.Family:
					return Visibility.visProtected;
				case (int)MethodAttributes.FamORAssem:
					return Visibility.visInternalOrProtected;
				case (int)MethodAttributes.Public:
					return Visibility.visPublic;
				default:
					return Visibility.visDefault;
			}
		}

		protected string GetMethodReturnTypeName(MethodBase methodInfo)
		{
			// Constructors are not MethodInfo, so they read as returning void.
			MethodInfo method = methodInfo as MethodInfo;
			// The lambda defers the ReturnType read into ReadTypeName's try block.
			return ReadTypeName(delegate { return method != null ? method.ReturnType : typeof(void); });
		}

		protected string GetPropertyTypeName(PropertyInfo propertyInfo)
		{
			return ReadTypeName(delegate { return propertyInfo.PropertyType; });
		}

		protected string GetEventHandlerTypeName(EventInfo eventInfo)
		{
			return ReadTypeName(delegate { return eventInfo.EventHandlerType; });
		}

		protected string GetFieldTypeName(FieldInfo fieldInfo)
		{
			return ReadTypeName(delegate { return fieldInfo.FieldType; });
		}

		/// <summary>
		/// ConvertType of the type that readType gives; reading a member's type throws where it
		/// lives in an assembly that can't be loaded.
		/// </summary>
		private string ReadTypeName(Func<Type> readType)
		{
			try
			{
				return ConvertType(readType());
			}
			catch (Exception e)
			{
				return RecoverTypeName(e);
			}
		}

		protected string RecoverTypeName(Exception e)
		{
			LogWarning("Error reading type: " + e.Message);
			TypeLoadException typeLoadException = e as TypeLoadException;
			// The missing type's name is kept in the output in place of the generic unresolved
			// marker.
			if (typeLoadException != null)
				return typeLoadException.TypeName;
			return UnresolvedType();
		}

		protected bool IsReservedWord(string word)
		{
			return reservedWords.ContainsKey(word);
		}

		protected bool SameText(string a, string b)
		{
			// With ignoreCase set, this is a culture-sensitive comparison, unlike the ordinal
			// reserved-word table.
			return string.Compare(a, b, !caseSensitive) == 0;
		}

		protected bool IsEmptyString(string value)
		{
			return string.IsNullOrEmpty(value);
		}
	}
}
