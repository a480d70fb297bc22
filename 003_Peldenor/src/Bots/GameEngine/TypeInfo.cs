using System;
using System.Reflection;
using System.Xml.Serialization;

namespace Peldenor.Bots.GameEngine
{
    /// <summary>
    /// Handy way to get at a type in C#
    /// </summary>
    [Serializable]
    public class TypeInfo
    {
        /// <summary>
        /// Instantiate a new type info
        /// </summary>
        public TypeInfo()
            : this(null)
        {
        }

        /// <summary>
        /// Instantiate a new type info based on C# type
        /// </summary>
        /// <param name="type"></param>
        internal TypeInfo(Type type)
        {
            // A null type leaves both identifiers empty, which makes IsEmpty true and Type return
            // null.
            if (type != null)
            {
                _assemblyInGAC = type.Assembly.GlobalAssemblyCache;
                if (_assemblyInGAC)
                {
                    // A GAC assembly can be loaded by full name only, which includes version,
                    // culture and public key token.
                    _assemblyID = type.Assembly.FullName;
                }
                else
                {
                    // For other assemblies the module's file path is kept so the file can be
                    // loaded from disk later.
                    _assemblyID = type.Module.FullyQualifiedName;
                }
                _typeFullName = type.FullName;
            }
        }

        /// <summary>
        /// Is this type info empty?
        /// </summary>
        public bool IsEmpty
        {
            get { return String.IsNullOrEmpty(_assemblyID) || String.IsNullOrEmpty(_typeFullName); }
        }

        /// <summary>
        /// ID of assembly (full name or file name)
        /// </summary>
        public string AssemblyID
        {
            get { return _assemblyID; }
            set { _assemblyID = value; }
        }

        /// <summary>
        /// Full name of type
        /// </summary>
        public string TypeFullName
        {
            get { return _typeFullName; }
            set { _typeFullName = value; }
        }

        /// <summary>
        /// Get the C# type represented by our info
        /// </summary>
        [XmlIgnore]
        public Type Type
        {
            get
            {
                // Resolved once and cached; the cache is not serialized, so it is resolved again
                // after deserialization.
                if (_type == null && !IsEmpty)
                {
                    try
                    {
                        if (AssemblyInGAC)
                        {
                            _type = Assembly.Load(_assemblyID).GetType(_typeFullName);
                        }
                        else
                        {
                            // The executing assembly is tried first, so engine types resolve
                            // without touching the file path.
                            _type = Assembly.GetExecutingAssembly().GetType(_typeFullName, false);
                            if (_type == null)
                            {
                                // Falls back to loading the stored file; throwOnError true turns a
                                // missing type into an exception, which is wrapped below.
                                _type = Assembly.LoadFrom(_assemblyID).GetType(_typeFullName, true);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        throw new GameEngineException(
                            String.Format("Cannot get type {0} from assembly {1}.", _typeFullName, _assemblyID), ex);
                    }
                }

                return _type;
            }
        }

        /// <summary>
        /// Is the assembly in the GAC? If so, the assemblyID property must be the full name
        /// which includes the properties [Assembly Version, Locale (Culture) and PublicKeyToken]
        /// </summary>
        public bool AssemblyInGAC
        {
            get { return _assemblyInGAC; }
            set { _assemblyInGAC = value; }
        }

        private string _assemblyID;
        private string _typeFullName;
        [NonSerialized]
        private Type _type;
        private bool _assemblyInGAC;
        
        internal object CreateInstance(params object[] args)
        {
            // Throws through Type when the type cannot be found; with an empty info Type is null.
            return Activator.CreateInstance(Type, args);
        }
    }
}
