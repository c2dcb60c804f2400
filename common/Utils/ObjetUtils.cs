/*
 * Copies public property values between objects by reflection and stamps an audit date. CopyClass
 * walks one object's properties into another, optionally building fresh child objects; DeepCopy
 * instead round-trips the whole graph through binary serialization; CopyProperties and
 * PropertyCopier match properties by name across two types. The helpers share no state, so they
 * can be called in any order.
 */
using System;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.IO;
using System.Reflection;
using System.Linq.Expressions;

namespace Service.common.Utils
{
    public static class ObjetUtils
    {
        public static void CopyClass<T>(T copyFrom, T copyTo, bool copyChildren)
        {

            if (copyFrom == null || copyTo == null)
                throw new Exception("Must not specify null parameters");

            // The list comes from the source's runtime type, so copyTo must be that type or a
            // subtype, or SetValue throws.
            PropertyInfo[] properties = copyFrom.GetType().GetProperties();
            foreach (var fromPropertyInfo in properties.Where(prop => prop.CanRead && prop.CanWrite))
            {
                // Strings are classes but are handled like value types, falling to the plain copy
                // below.
                if (fromPropertyInfo.PropertyType.IsClass && fromPropertyInfo.PropertyType != typeof(string))
                {
                    // With copyChildren false, class-typed properties on copyTo keep their current
                    // values.
                    if (!copyChildren)
                        continue;

                    // A collection's items cannot be rebuilt property by property (a list's
                    // indexer takes an argument), so the collection itself is copied.
                    if (typeof(System.Collections.IEnumerable).IsAssignableFrom(fromPropertyInfo.PropertyType))
                    {
                        // Both objects end up holding the same collection instance, not copies of
                        // its items.
                        fromPropertyInfo.SetValue(copyTo, fromPropertyInfo.GetValue(copyFrom));
                        continue;
                    }

                    // Requires a public parameterless constructor; a null source child is copied
                    // as null.
                    var locCopyTo = Activator.CreateInstance(fromPropertyInfo.PropertyType);
                    // The new instance was already built above even when this source child is
                    // null; it is then dropped.
                    var locCopyFrom = fromPropertyInfo.GetValue(copyFrom);
                    if (locCopyFrom == null)
                        locCopyTo = null;
                    else
                        CopyClass(locCopyFrom, locCopyTo, copyChildren);
                    fromPropertyInfo.SetValue(copyTo, locCopyTo);
                }
                else
                {
                    // Value types arrive boxed and are stored by value; strings are stored by
                    // reference.
                    var value = fromPropertyInfo.GetValue(copyFrom);
                    fromPropertyInfo.SetValue(copyTo, value);
                }
            }
        }

        public static T DeepCopy<T>(T other)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                // The Clone context state tells serialization callbacks this is a copy; any type
                // in the graph not marked serializable makes Serialize throw.
                BinaryFormatter formatter = new BinaryFormatter(null, new StreamingContext(StreamingContextStates.Clone));
                formatter.Serialize(ms, other);
                ms.Position = 0;
                return (T)formatter.Deserialize(ms);
            }
        }

        public static void CopyProperties(object objSource, object objDestination)
        {
            // If any this null throw an exception 
            PropertyInfo[] destProperties = objDestination.GetType().GetProperties();
            // For each source property the first destination property with the same name and an
            // assignable type wins; a read-only match is skipped without trying further
            // candidates.
            foreach (PropertyInfo item in objSource.GetType().GetProperties())
            {
                foreach (PropertyInfo childItem in destProperties)
                {
                    if (childItem.Name == item.Name && childItem.PropertyType.IsAssignableFrom(item.PropertyType))
                    {
                        if (childItem.PropertyType == childItem.PropertyType)
                        {
                            var value = item.GetValue(objSource, null);
                            if (childItem.CanWrite)
                                childItem.SetValue(objDestination, value, null);
                            break;
                        }
                    }
                }
            }
        }


        public class PropertyCopier<TParent, TChild> where TParent : class where TChild : class
        {
            /// <summary>
            /// Unlike CopyProperties, types must match exactly, and a read-only matching child
            /// property makes SetValue throw.
            /// </summary>
            public static void Copy(TParent parent, TChild child)
            {
                var parentProperties = parent.GetType().GetProperties();
                var childProperties = child.GetType().GetProperties();
                foreach (var parentProperty in parentProperties)
                {
                    foreach (var childProperty in childProperties)
                    {
                        if (parentProperty.Name == childProperty.Name && parentProperty.PropertyType == childProperty.PropertyType)
                        {
                            childProperty.SetValue(child, parentProperty.GetValue(parent));
                            break;
                        }
                    }
                }
            }
        }

        public class PropertyAudit<TParent> where TParent : class
        {
            public static void Assign(TParent parent)
            {
                // Only properties declared on the runtime type or its bases are examined; types
                // with no such property are left unchanged.
                var parentProperties = parent.GetType().GetProperties();
                foreach (var parentProperty in parentProperties)
                {
                    // Names are compared case-insensitively, so "FechaAudit" and "fechaaudit" both
                    // match; the audit date becomes the current local time.
                    switch (parentProperty.Name.ToLower())
                    {
                        case "fechaaudit":
                            parentProperty.SetValue(parent, DateTime.Now);
                            break;
                    }
                }
            }
        }
    }
}
