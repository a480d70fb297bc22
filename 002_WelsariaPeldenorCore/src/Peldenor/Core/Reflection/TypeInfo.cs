using System;
using System.Globalization;
using System.Reflection;
using System.Xml.Serialization;

namespace Peldenor.Core.Reflection
{
	/// <summary>
	/// Defines a kind of "pointer" to a type, as to not include the target assembly as a dependency; thereby allowing dynamic loading of the type.
	/// </summary>
	[Serializable]
	public class TypeInfo
	{
		#region Empty

		/// <summary>
		/// Gets a value indicating whether this instance is empty.
		/// </summary>
		/// <value>
		/// 	<c>true</c> if this instance is empty; otherwise, <c>false</c>.
		/// </value>
		public bool IsEmpty
		{
			// Both parts are needed. For an empty instance Type returns null instead of trying a
			// load.
			get { return string.IsNullOrEmpty(_assemblyID) || string.IsNullOrEmpty(_typeFullName); }
		}

		#endregion

		#region Assembly ID

		private string _assemblyID;

		/// <summary>
		/// Gets or sets the assembly ID.
		/// </summary>
		/// <value>
		/// The assembly ID.
		/// </value>
		public string AssemblyID
		{
			get { return _assemblyID; }
			set { _assemblyID = value; }
		}

		#endregion

		#region Type Name

		private string _typeFullName;

		/// <summary>
		/// Gets or sets the type full name.
		/// </summary>
		/// <value>
		/// The type name.
		/// </value>
		public string TypeFullName
		{
			get { return _typeFullName; }
			set { _typeFullName = value; }
		}

		#endregion

		#region Type

		/// <summary>
		/// Not serialized. After deserialization the type is resolved again, lazily, from the two
		/// strings.
		/// </summary>
		[NonSerialized]
		private Type _type;

		/// <summary>
		/// Gets the <see cref="Type"/> of the object. 
		/// </summary>
		/// <value>
		/// The <see cref="Type"/>.
		/// </value>
		[XmlIgnore]
		public Type Type
		{
			get
			{
				// Only a successful lookup is cached. A failure is not stored, so every later
				// access tries again and throws again.
				if (_type == null && !IsEmpty)
				{
					// Try loading the assembly for this type.
					try
					{
						// The constructor stores a display name when the assembly is in the GAC
						// and a file path otherwise. This flag picks the matching Load or
						// LoadFrom.
						if (AssemblyInGAC)
						{
							// Load assembly from GAC. We only need the Display Name of the assembly to load it.
							_type = Assembly.Load(_assemblyID).GetType(_typeFullName);
						}
						else
						{
							// This library's own assembly is checked first, so its types resolve
							// without touching the stored path.
							_type = Assembly.GetExecutingAssembly().GetType(_typeFullName, false);
							if (_type == null)
							{
								// Load assembly from local path. We need the path so we can use LoadFrom so the reference will save the path.
								_type = Assembly.LoadFrom(_assemblyID).GetType(_typeFullName, true);
							}
						}
					}
					catch (Exception ex)
					{
						// Any load or lookup failure is rethrown with the type and assembly named;
						// the cause is kept as the inner exception.
						throw new Exception(string.Format(CultureInfo.CurrentCulture, "Cannot get type {0} from assembly {1}.", _typeFullName, _assemblyID), ex);
					}
				}

				return _type;
			}
		}

		#endregion

		#region Assembly In GAC

		private bool _assemblyInGAC;

		/// <summary>
		/// Gets or sets a value indicating whether the assembly is in the GAC.
		/// </summary>
		/// <value>
		/// 	<c>true</c> if assembly in GAC; otherwise, <c>false</c>.
		/// </value>
		public bool AssemblyInGAC
		{
			get { return _assemblyInGAC; }
			set { _assemblyInGAC = value; }
		}

		#endregion

		#region Contructors

		/// <overloads>
		/// <summary>
		/// Initializes a new instance of the <see cref="TypeInfo"/> class.
		/// </summary>
		/// </overloads>
		/// <summary>
		/// Initializes a new instance of the <see cref="TypeInfo"/> class.
		/// </summary>
		public TypeInfo()
			: this(null)
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="TypeInfo"/> class.
		/// </summary>
		/// <param name="type">The object type.</param>
		public TypeInfo(Type type)
		{
			if (type != null)
			{
				// The flag is decided at capture time. It chooses what AssemblyID holds, so it
				// must stay consistent with it.
				_assemblyInGAC = type.Assembly.GlobalAssemblyCache;

				if (_assemblyInGAC)
				{
					_assemblyID = type.Assembly.FullName;
				}
				else
				{
					// For assemblies outside the GAC, the module's file path is stored so the type
					// can later be loaded from disk.
					_assemblyID = type.Module.FullyQualifiedName;
				}

				_typeFullName = type.FullName;
			}
		}

		#endregion

		#region Public Methods

		/// <summary>
		/// Creates an instance of the represtened type using the parameters that best match those supplied.
		/// </summary>
		/// <param name="args">An array of arguments that match in number, order, and type the parameters of the constructor to invoke. If args is an empty array or null, the constructor that takes no parameters (the default constructor) is invoked.</param>
		/// <returns>
		/// An instance of this type, or <c>null</c> if an instance could not be created.
		/// </returns>
		/// <exception cref="ArgumentException">
		/// The Type is not a RuntimeType.-or-The current Type is an open generic type. -or-The Type is not a RuntimeType.-or-<paramref name="args"/> is NOT (a zero length array or <see langword="null"/>) AND (a parameter type doesn't match the runtime arguments in value or base type.
		/// </exception>
		/// <exception cref="MissingMethodException">
		/// The resulting instance cannot be created.
		/// </exception>
		public object CreateInstance(params object[] args)
		{
			// When Type is null (an empty instance), Activator throws ArgumentNullException.
			return Activator.CreateInstance(Type, args);
		}

		#endregion
	}
}
