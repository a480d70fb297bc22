/*
 * Reflection helpers that copy and compare objects member by member. DeepCopy builds a new
 * instance of the same type and fills it through DeepCopyMembers. DeepCopyMembers copies public
 * properties and fields by name and recurses into any value whose type implements IDeepCopy; other
 * reference values are shared, not copied. ArePropertiesEqual compares readable, writable
 * properties with Equals, either stopping at the first difference or collecting all of them.
 * XmlSerialize hands the object to the shared XML serializer.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Peldenor.Core
{
    public static class ObjectExtensions
    {
        /// <summary>
        /// GetInterface looks interfaces up by name, so the full name is computed once here.
        /// </summary>
        private static readonly string _deepCopyInterfaceName = typeof(IDeepCopy).FullName;

        public static object DeepCopy(this object obj)
        {
            Type objType = obj.GetType();
            // Needs a public parameterless constructor on the object's runtime type, and obj must
            // not be null.
            object target = Activator.CreateInstance(objType);
            DeepCopyMembers(obj, target);

            return target;
        }

        public static void DeepCopyMembers(this object obj, object target)
        {
            if (target == null) throw new ArgumentNullException("target");

            Type objType = obj.GetType();
            Type targetType = target.GetType();

            foreach (PropertyInfo prop in objType.GetProperties())
            {
                // Indexed properties are skipped because they cannot be read without index
                // arguments.
                if (prop.CanRead && prop.GetIndexParameters().Length == 0)
                {
                    // When the types differ, members are matched by name only. A same-named member
                    // of the other type receives the source value, and SetValue throws if the
                    // value does not fit that member's type.
                    PropertyInfo targetProp = objType == targetType ? prop :
                        targetType.GetProperty(prop.Name);

                    if (targetProp != null && targetProp.CanWrite)
                    {
                        object value = prop.GetValue(obj, null);

                        // If value is deep copiable, make a deep copy.
                        if (value != null && value.GetType().GetInterface(_deepCopyInterfaceName, false) != null)
                        {
                            // Values that do not implement IDeepCopy skip this step and are
                            // assigned as they are, so the copy shares that reference with the
                            // source.
                            value = value.DeepCopy();
                        }

                        targetProp.SetValue(target, value, null);
                    }
                }
            }

            foreach (FieldInfo field in objType.GetFields())
            {
                FieldInfo targetField = objType == targetType ? field :
                    targetType.GetField(field.Name);

                // Constants and readonly fields cannot be set, so they are skipped.
                if (targetField != null && !targetField.IsLiteral && !targetField.IsInitOnly)
                {
                    object value = field.GetValue(obj);

                    // If value is deep copiable, make a deep copy.
                    if (value != null && value.GetType().GetInterface(_deepCopyInterfaceName, false) != null)
                    {
                        value = value.DeepCopy();
                    }

                    targetField.SetValue(target, value);
                }
            }
        }

        public static bool ArePropertiesEqual(this object obj, object other)
        {
            Type objType = obj.GetType();
            Type otherType = other.GetType();

            foreach (PropertyInfo prop in objType.GetProperties())
            {
                // Only properties that are readable and writable on both objects are compared. A
                // property missing from other is ignored, so objects of different types can
                // compare equal.
                if (prop.CanRead && prop.CanWrite && prop.GetIndexParameters().Length == 0)
                {
                    PropertyInfo otherProp = otherType.GetProperty(prop.Name);

                    if (otherProp != null && otherProp.CanRead && otherProp.CanWrite)
                    {
                        object objProp = prop.GetValue(obj, null);
                        object otherProperty = otherProp.GetValue(other, null);

                        // Two nulls are equal, and a null against a non-null differs. Otherwise
                        // the source value's Equals decides, which is reference equality for types
                        // that do not override it.
                        if ((objProp == null) != (otherProperty == null)
                            || (objProp != null && !objProp.Equals(otherProperty)))
                        {
                            return false;
                        }
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Unlike the overload above, this one does not stop at the first difference. Every
        /// differing property of obj's type is added, and the result is true only when none were
        /// found.
        /// </summary>
        public static bool ArePropertiesEqual(this object obj, object other, out IList<PropertyInfo> differences)
        {
            differences = new List<PropertyInfo>();

            Type objType = obj.GetType();
            Type otherType = other.GetType();

            foreach (PropertyInfo prop in objType.GetProperties())
            {
                if (prop.CanRead && prop.CanWrite && prop.GetIndexParameters().Length == 0)
                {
                    PropertyInfo otherProp = otherType.GetProperty(prop.Name);

                    if (otherProp != null && otherProp.CanRead && otherProp.CanWrite)
                    {
                        object objProp = prop.GetValue(obj, null);
                        object otherProperty = otherProp.GetValue(other, null);

                        if ((objProp == null) != (otherProperty == null)
                            || (objProp != null && !objProp.Equals(otherProperty)))
                        {
                            differences.Add(prop);
                        }
                    }
                }
            }

            return differences.Count == 0;
        }

        public static string XmlSerialize(this object obj)
        {
            // Delegates to XmlObjectSerializer.Default, which decides the output format.
            return Runtime.Serialization.XmlObjectSerializer.Default.SerializeToString(obj);
        }
    }
}
