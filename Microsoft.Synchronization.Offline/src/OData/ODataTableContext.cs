/*
 * Maps objects of type T to and from Atom entries for one table by reflection. The non-generic
 * base lets the serializer keep contexts for different T in one dictionary. On construction the
 * context caches the getters and setters of T's public read-write instance properties, its public
 * instance fields and its parameterless constructor. WriteObject expects a ChangeWrapper<T>,
 * derives the entry id and self link from the key delegate, and writes each cached property and
 * field as a typed child of m:properties; ReadObject builds a new T, sets members matched by
 * column local name, and wraps it with the tombstone flag.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Xml;
using System.Xml.Linq;

namespace Microsoft.Synchronization.Offline.OData
{
    internal abstract class ODataTableContext
    {
        public abstract void WriteObject(XElement element, object o);
        public abstract object ReadObject(IRow row, bool isTombstone);
    }

    internal class ODataTableContext<T> : ODataTableContext
    {
        string tableName;
        Func<T, object> keyDelegate;
        ConstructorInfo constructor;
        /// <summary>
        /// Setters and getters are filled from the same property set, so both maps hold the same
        /// names.
        /// </summary>
        Dictionary<string, MethodInfo> setPropertyMap;
        Dictionary<string, MethodInfo> getPropertyMap;
        /// <summary>
        /// Public instance fields, written and read alongside the properties.
        /// </summary>
        Dictionary<string, FieldInfo> fieldPropertyMap;

        public ODataTableContext(string tableName, Func<T, object> keyDelegate)
        {
            this.tableName = tableName;
            this.keyDelegate = keyDelegate;

            this.setPropertyMap = new Dictionary<string, MethodInfo>();
            this.getPropertyMap = new Dictionary<string, MethodInfo>();
            this.fieldPropertyMap = new Dictionary<string, FieldInfo>();
            // Reflection runs here, so a type without a parameterless constructor fails at
            // registration, not at the first read.
            DiscoverProperties();
        }

        public override void WriteObject(XElement element, object o)
        {
            // o must be a ChangeWrapper<T>; for any other object the as cast yields null and
            // reading Entity then throws.
            ChangeWrapper<T> wrapper = o as ChangeWrapper<T>;
            T item = wrapper.Entity;

            // Get the key value
            object key = keyDelegate(item);
            // The key becomes text used in both the id and the link; for table Orders and key 5
            // this gives id urn:Orders:5 and href Orders(5), while a Guid key is wrapped as
            // guid'…'.
            string quotedKey = Convert.ToString(key);
            if (key is Guid)
            {
                quotedKey = "guid'" + quotedKey + "'";
            }

            // The attribute is written only for deletions, with value 1, which is what ReadData
            // checks for.
            if (wrapper.IsTombstone)
            {
                element.Add(new XAttribute(AtomHelper.SyncNamespace + "tombstone", 1));
            }

            // Fill out entry info since we're the only one that knows it
            element.Add(new XElement(AtomHelper.AtomNamespace + "id", "urn:" + tableName + ":" + quotedKey),
            new XElement(AtomHelper.AtomNamespace + "link", new XAttribute("rel", "self"),
                                                            new XAttribute("title", tableName),
                                                            new XAttribute("href", tableName + "(" + quotedKey + ")")),
            new XElement(AtomHelper.AtomNamespace + "category", new XAttribute("term", tableName),
                                                                new XAttribute("scheme", "http://odata.org/sync/scheme"),
                                                                new XAttribute("label", "table")));

            // Write out the contents of the object
            XElement content = new XElement(AtomHelper.AtomNamespace + "content", new XAttribute("type", "application/xml"));
            // The property values sit inside an application/xml content element, under
            // m:properties.
            WriteProperties(content, item);
            element.Add(content);
        }

        void WriteProperties(XElement element, object o)
        {
            XElement properties = new XElement(AtomHelper.DataServicesMetadataNamespace + "properties");

            foreach (KeyValuePair<string, MethodInfo> kvp in this.getPropertyMap)
            {
                // Each getter is invoked with no arguments; its declared return type, not the
                // runtime value, picks the Edm type below.
                object value = kvp.Value.Invoke(o, new object[] { });
                WriteProperty(kvp.Key, value, kvp.Value.ReturnType, properties);
            }

            foreach (KeyValuePair<string, FieldInfo> kvp in this.fieldPropertyMap)
            {
                // Fields are written after all properties, using the field's declared type.
                WriteProperty(kvp.Key, kvp.Value.GetValue(o), kvp.Value.FieldType, properties);
            }

            element.Add(properties);
        }

        void WriteProperty(string name, object value, Type type, XElement element)
        {
            string tag;
            string rvalue;
            // Nullable types are unwrapped, so int? is written like int; a byte array's type name
            // is "Byte[]". Any type not listed, such as an enum, returns without writing an
            // element.
            switch ((Nullable.GetUnderlyingType(type) ?? type).Name)
            {
                case "String":
                    tag = "Edm.String";
                    // Invariant culture keeps numbers culture-independent, e.g. 1.5 stays "1.5"
                    // rather than "1,5"; a null value converts to a null string.
                    rvalue = (string)Convert.ChangeType(value, typeof(string), CultureInfo.InvariantCulture);
                    break;
                case "Byte":
                    tag = "Edm.Byte";
                    rvalue = (string)Convert.ChangeType(value, typeof(string), CultureInfo.InvariantCulture);
                    break;
                case "SByte":
                    tag = "Edm.SByte";
                    rvalue = (string)Convert.ChangeType(value, typeof(string), CultureInfo.InvariantCulture);
                    break;
                case "Int16":
                    tag = "Edm.Int16";
                    rvalue = (string)Convert.ChangeType(value, typeof(string), CultureInfo.InvariantCulture);
                    break;
                case "Int32":
                    tag = "Edm.Int32";
                    rvalue = (string)Convert.ChangeType(value, typeof(string), CultureInfo.InvariantCulture);
                    break;
                case "Int64":
                    tag = "Edm.Int64";
                    rvalue = (string)Convert.ChangeType(value, typeof(string), CultureInfo.InvariantCulture);
                    break;
                case "Double":
                    tag = "Edm.Double";
                    rvalue = (string)Convert.ChangeType(value, typeof(string), CultureInfo.InvariantCulture);
                    break;
                case "Single":
                    tag = "Edm.Single";
                    rvalue = (string)Convert.ChangeType(value, typeof(string), CultureInfo.InvariantCulture);
                    break;
                case "Boolean":
                    tag = "Edm.Boolean";
                    rvalue = (string)Convert.ChangeType(value, typeof(string), CultureInfo.InvariantCulture);
                    break;
                case "Decimal":
                    tag = "Edm.Decimal";
                    rvalue = (string)Convert.ChangeType(value, typeof(string), CultureInfo.InvariantCulture);
                    break;
                case "DateTime":
                    tag = "Edm.DateTime";
                    // DateTime values are written in UTC form; null skips the conversion and
                    // leaves rvalue null.
                    rvalue = value == null ? null : XmlConvert.ToString((DateTime)value, XmlDateTimeSerializationMode.Utc);
                    break;
                case "Byte[]":
                    tag = "Edm.Binary";
                    rvalue = value == null ? null : Convert.ToBase64String((byte[])value);
                    break;
                case "Guid":
                    tag = "Edm.Guid";
                    // A Guid uses its default hyphenated format, without braces or the guid''
                    // wrapper used in keys.
                    rvalue = value == null ? null : ((Guid)value).ToString();
                    break;
                case "DateTimeOffset":
                    tag = "Edm.DateTimeOffset";
                    rvalue = value == null ? null : XmlConvert.ToString((DateTimeOffset)value);
                    break;
                case "TimeSpan":
                    tag = "Edm.Time";
                    // TimeSpan is written as an xs:duration, e.g. 90 minutes becomes PT1H30M.
                    rvalue = value == null ? null : XmlConvert.ToString((TimeSpan)value);
                    break;
                default:
                    return;
            }

            // The element is named after the member in the data namespace; a null rvalue leaves it
            // empty.
            XElement child = new XElement(AtomHelper.DataServicesDataNamespace + name, rvalue);
            child.Add(new XAttribute(AtomHelper.DataServicesMetadataNamespace + "type", tag));
            // m:null="true" marks a null value, so it can be told apart from an empty string.
            if (value == null)
            {
                child.Add(new XAttribute(AtomHelper.DataServicesMetadataNamespace + "null", "true"));
            }
            element.Add(child);
        }

        public override object ReadObject(IRow row, bool isTombstone)
        {
            // Only columns in the data-services data namespace are treated as member values.
            IEnumerable<XName> colNames = row.Columns.Where(c => c.Namespace == AtomHelper.DataServicesDataNamespace);

            // Create the new instance with the cached constructor
            object newItem = constructor.Invoke(new object[] { });

            foreach (var col in colNames)
            {
                // The row value is passed to the member as-is, so its type must match the member
                // type or reflection throws ArgumentException.
                object value = row.GetValue(col);
                MethodInfo setMethod;

                // A property wins over a field of the same name; columns matching neither are
                // ignored.
                if (setPropertyMap.TryGetValue(col.LocalName, out setMethod))
                {
                    setMethod.Invoke(newItem, new object[] { value });
                }
                else
                {
                    FieldInfo fi;
                    if (fieldPropertyMap.TryGetValue(col.LocalName, out fi))
                    {
                        fi.SetValue(newItem, value);
                    }
                }
            }

            return new ChangeWrapper<T> { IsTombstone = isTombstone, Entity = (T)newItem };
        }

        private void DiscoverProperties()
        {
            Type objectType = typeof(T);
            // Only public instance properties with both a getter and a setter qualify, since
            // reading needs the setter and writing needs the getter.
            var validProperties = objectType.GetProperties(BindingFlags.Instance | BindingFlags.Public).Where(p => p.CanRead && p.CanWrite);

            foreach (var p in validProperties)
            {
                this.setPropertyMap.Add(p.Name, p.GetSetMethod());
                this.getPropertyMap.Add(p.Name, p.GetGetMethod());
            }


            // Discover any public fields in the type
            FieldInfo[] fields = objectType.GetFields(BindingFlags.Instance | BindingFlags.Public);
            foreach (var p in fields)
            {
                this.fieldPropertyMap.Add(p.Name, p);
            }

            // Get our cached constructor
            constructor = objectType.GetConstructor(new Type[] { });
            // Without a public parameterless constructor ReadObject could not create items, so
            // registration fails with ArgumentException.
            if (constructor == null)
            {
                throw new ArgumentException("Type: " + objectType.ToString() + " does not have a default constructor");
            }
        }
    }
}
