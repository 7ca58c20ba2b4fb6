/*
 * Turns one Atom/OData entry XElement into a DefaultRow of named, typed cells. LoadRow picks the
 * row (a reused one after Reset, or a new one) and keeps it in currentRow for that call only. It
 * then runs four loaders in a fixed order: table name from categories, data-services properties,
 * standard Atom elements, and finally every non-Atom child element. Each loader ends in
 * AppendColumn, which calls DefaultRow.AddCell, so a repeated name gets a numbered variant instead
 * of overwriting. Because currentRow is shared instance state, one instance should serve one
 * LoadRow call at a time.
 */
namespace Microsoft.Synchronization.Offline.OData
{
    using System;
    using System.Xml.Linq;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Xml;

    /// <summary>
    /// Default cracker: represents a row as a dictionary
    /// </summary>
    internal class DefaultRowCracker : IRowCracker
    {
        /// <summary>
        /// The row being filled by the current LoadRow call; every Append helper writes into it,
        /// and it is null outside a call.
        /// </summary>
        private DefaultRow currentRow;
	
        public DefaultRowCracker()
        {
        }

        /// <summary>
        /// Throws ArgumentNullException for a null entry. A non-null reuseRow must be a DefaultRow
        /// or the cast throws, and that same object is filled and returned.
        /// </summary>
        public IRow LoadRow(XElement entry, Uri baseUrl, IRow reuseRow)
        {
            if (entry == null)
            {
                throw new ArgumentNullException("entry");
            }

            try
            {
                // Reset clears only the cells, so a reused row keeps its previous TableName unless
                // LoadTableName finds a table category in this entry.
                if (reuseRow != null)
                {
                    // Reuse the existing row
                    this.currentRow = (DefaultRow)reuseRow;

                    // Clear it
                    this.currentRow.Reset();
                }
                else
                {
                    this.currentRow = new DefaultRow();
                }

                // Cells are keyed by the full XName, namespace included, so names collide only
                // within one namespace, and the loader that runs first keeps the unsuffixed name.
                // An m:properties element placed directly under entry is not in the Atom
                // namespace, so LoadCustomElements also flattens it as a complex element.
                this.LoadTableName(entry);
                this.LoadDataServicesContent(entry);
                this.LoadAtomElements(entry, baseUrl);
                this.LoadCustomElements(entry);

                return this.currentRow;
            }
            finally
            {
                // Runs even when a loader throws (for example on a bad numeric or date value), so
                // the cracker never holds on to a half-filled row; a reuseRow passed in is still
                // left partly filled for the caller.
                this.currentRow = null;
            }
        }
        /// <summary>
        /// Get all the xml elements whose namespace is not Atom.
        /// </summary>
        /// <param name="elements">Element set to examine.</param>
        private IEnumerable<XElement> GetNonAtomElements(IEnumerable<XElement> elements)
        {
            // Filters into a new list eagerly, so the result does not depend on later changes to
            // the source sequence.
            List<XElement> filteredItems = new List<XElement>();

            foreach (XElement item in elements)
            {
                // Elements in any other namespace pass, including elements with no namespace at
                // all.
                if (item.Name.Namespace != AtomHelper.AtomNamespace)
                {
                    filteredItems.Add(item);
                }
            }

            return filteredItems;
        }
        private IEnumerable<XElement> GetValidNameSpaces(IEnumerable<XElement> elements)
        {
            List<XElement> filteredItems = new List<XElement>();

            foreach (XElement item in elements)
            {
            }

            return filteredItems;
        }
        
        /// <summary>
        /// Each direct non-Atom child of entry becomes columns: a child with children is flattened
        /// recursively, and a leaf honours its m:type and m:null the same way data-services
        /// properties do, defaulting to string.
        /// </summary>
        private void LoadCustomElements(XElement entry)
        {
            
            IEnumerable<XElement> customElements = entry.Elements();
            customElements = GetNonAtomElements(customElements);

            foreach (XElement element in customElements)
            {
                if (element.HasElements)
                {
                    this.AppendColumnsFromComplexElement(element.Name.LocalName, element, element.Name.Namespace);
                }
                else
                {
                    this.AppendColumnFromTypedElement(element, null);
                }

                // Every attribute on the element adds a column, including m:type and m:null
                // themselves. The helper looks the element up again through entry.Element, which
                // returns the first child with that name, and matches the attribute by local name
                // only. A namespaced attribute therefore gets the value of an unqualified
                // attribute with the same local name, or null.
                foreach (XAttribute att in element.Attributes())
                {
                    this.AppendColumnFromAttribute(entry, element.Name, att.Name, null);
                }
            }
        }

        private void LoadAtomElements(XElement entry, Uri baseUrl)
        {
            // When content carries m:properties, LoadDataServicesContent has already produced
            // those columns, so the content-type, src and text columns below are skipped.
            XElement contentElem = entry.Element(AtomHelper.AtomNamespace + "content");
            if (contentElem == null || contentElem.Element(AtomHelper.DataServicesMetadataNamespace + "properties") == null)
            {
                // content/type element
                this.AppendColumnFromAttribute(entry, AtomHelper.AtomNamespace + "content", "type", null);

                // content/src element. The src attribute should be present since for non-media-linked feeds the contents should otherwise be inlined
                XAttribute srcAttribute = contentElem == null ? null : contentElem.Attribute("src");
                if (srcAttribute != null)
                {
                    // The src value is resolved against baseUrl: a relative reference becomes
                    // absolute, and an absolute one stays as it is.
                    this.AppendColumnFromAttribute(entry, AtomHelper.AtomNamespace + "content", "src", baseUrl);

                    // look for the media edit link
                    XElement mediaEditLink = null;
                    IEnumerable<XElement> links = entry.Elements(AtomHelper.AtomNamespace + "link");
                    if (links != null)
                    {
                        // The first link whose rel is exactly "edit-media" (a case-sensitive
                        // comparison) and that has an href wins; later ones are ignored.
                        foreach (XElement link in links)
                        {
                            if (link.Attribute("rel") != null && link.Attribute("rel").Value == "edit-media" && link.Attribute("href") != null)
                            {
                                mediaEditLink = link;
                                break;
                            }
                        }
                    }

                    string hrefValue = null;
                    // The link_edit_media column is added whenever src exists, holding null when
                    // no edit-media link was found. The link's own xml:base is applied through
                    // ComputeBaseUrl before its href is resolved.
                    if (mediaEditLink != null)
                    {
                        // update the base URL as appropriate
                        baseUrl = AtomHelper.ComputeBaseUrl(baseUrl, mediaEditLink);

                        // store the link
                        hrefValue = new Uri(baseUrl, mediaEditLink.Attribute("href").Value).ToString();
                    }

                    // append the column for the media edit link
                    this.AppendColumn("link_edit_media", AtomHelper.AtomNamespace, typeof(string), typeof(string).Name, hrefValue);
                }
                else
                {
                    // content/text element
                    this.AppendColumnFromStringElement(entry, AtomHelper.AtomNamespace + "content");
                }
            }

            // id element
            this.AppendColumnFromStringElement(entry, AtomHelper.AtomNamespace + "id");

            // published element
            this.AppendColumnFromDateTimeElement(entry, AtomHelper.AtomNamespace + "published");

            // rights element
            this.AppendColumnFromStringElement(entry, AtomHelper.AtomNamespace + "rights");

            // summary element
            this.AppendColumnFromStringElement(entry, AtomHelper.AtomNamespace + "summary");

            // title element
            this.AppendColumnFromStringElement(entry, AtomHelper.AtomNamespace + "title");

            //subTitle element
            this.AppendColumnFromStringElement(entry, AtomHelper.AtomNamespace + "subtitle");

            // updated element
            this.AppendColumnFromDateTimeElement(entry, AtomHelper.AtomNamespace + "updated");

            // author element
            foreach (XElement authorElem in entry.Elements(AtomHelper.AtomNamespace + "author"))
            {
                // Each author yields author_name, author_uri and author_email cells in the Atom
                // namespace, with a null string when the subelement is missing. A second author's
                // cells get numbered names from AddCell. The name override is needed because the
                // element may be null.
                this.AppendColumnFromTypedElement(authorElem.Element(AtomHelper.AtomNamespace + "name"), XName.Get(string.Format(CultureInfo.InvariantCulture, "{0}_{1}", "author", "name"), AtomHelper.AtomNamespace.NamespaceName));
                this.AppendColumnFromTypedElement(authorElem.Element(AtomHelper.AtomNamespace + "uri"), XName.Get(string.Format(CultureInfo.InvariantCulture, "{0}_{1}", "author", "uri"), AtomHelper.AtomNamespace.NamespaceName));
                this.AppendColumnFromTypedElement(authorElem.Element(AtomHelper.AtomNamespace + "email"), XName.Get(string.Format(CultureInfo.InvariantCulture, "{0}_{1}", "author", "email"), AtomHelper.AtomNamespace.NamespaceName));
            }

            // category element
            foreach (XElement category in entry.Elements(AtomHelper.AtomNamespace + "category"))
            {
                // Every category, including the one LoadTableName used, adds three string columns
                // named from "category" and the attribute local name; repeated categories are
                // disambiguated by AddCell.
                this.AppendColumnFromAttribute(category, AtomHelper.AtomNamespace + "label");
                this.AppendColumnFromAttribute(category, AtomHelper.AtomNamespace + "scheme");
                this.AppendColumnFromAttribute(category, AtomHelper.AtomNamespace + "term");
            }
        }

        /// <summary>
        /// Always adds exactly one string column, with a null value when the element or the
        /// attribute is absent. The name is formatted through Constants.ColumnFromAttributeName
        /// from the element and attribute local names and placed in the attribute's namespace,
        /// which is empty for a plain string such as "type".
        /// </summary>
        private void AppendColumnFromAttribute(XElement entry, XName elementName, XName attributeName, Uri baseUrl)
        {
            string value = null;
            XElement element = entry.Element(elementName);
            if (element != null)
            {
                // Matches the attribute by local name without its namespace.
                XAttribute attribute = element.Attribute(attributeName.LocalName);
                if (attribute != null)
                {
                    value = attribute.Value;

                    // adjust the relative URI values if the base url is specified
                    if (value != null && baseUrl != null)
                    {
                        value = new Uri(baseUrl, value).ToString();
                    }
                }
            }

            this.AppendColumn(string.Format(CultureInfo.InvariantCulture, Constants.ColumnFromAttributeName, elementName.LocalName, attributeName.LocalName), attributeName.NamespaceName, typeof(string), typeof(string).Name, value);
        }
        
        /// <summary>
        /// Reads the attribute straight from the given element, with no URL resolution. The column
        /// is named from that element's own local name and the attribute's local name.
        /// </summary>
        private void AppendColumnFromAttribute(XElement e, XName attributeName)
        {
            string value = null;
            XAttribute attribute = e.Attribute(attributeName.LocalName);
            if (attribute != null)
            {
                value = attribute.Value;
            }

            this.AppendColumn(string.Format(CultureInfo.InvariantCulture, Constants.ColumnFromAttributeName, e.Name.LocalName, attributeName.LocalName), attributeName.NamespaceName, typeof(string), typeof(string).Name, value);

        }

        /// <summary>
        /// Reads m:type and m:null from the element; m:null counts only when it equals "true",
        /// ignoring case. A missing element gives a null string cell, in which case nameOverride
        /// must supply the name.
        /// </summary>
        private void AppendColumnFromTypedElement(XElement element, XName nameOverride)
        {
            object typedValue;
            Type type;
            if (element != null)
            {
                XAttribute typeAttribute = element.Attribute(AtomHelper.DataServicesMetadataNamespace + "type");
                XAttribute nullAttribute = element.Attribute(AtomHelper.DataServicesMetadataNamespace + "null");
                this.GetTypedEdmValue(typeAttribute == null ? null : typeAttribute.Value, element.Value, nullAttribute != null && nullAttribute.Value.Equals("true", StringComparison.OrdinalIgnoreCase), out typedValue, out type);
            }
            else
            {
                type = typeof(string);
                typedValue = null;
            }

            // The stored type name is the CLR name, such as "Int32" for Edm.Int32, not the Edm
            // name.
            this.AppendColumn(nameOverride ?? element.Name, type, type.Name, typedValue);
        }

        /// <summary>
        /// A missing element gives null; a present but empty element gives an empty string.
        /// </summary>
        private void AppendColumnFromStringElement(XElement entry, XName name)
        {
            XElement element = entry.Element(name);
            this.AppendColumn(name, typeof(string), typeof(string).Name, element == null ? null : element.Value);
        }

        private void AppendColumnFromDateTimeElement(XElement entry, XName name)
        {
            XElement element = entry.Element(name);
            // A missing element gives a null value that is still typed DateTime. Text is parsed
            // with RoundtripKind, so a trailing "Z" yields a Utc kind; empty or malformed text
            // throws FormatException.
            this.AppendColumn(name, typeof(DateTime), typeof(DateTime).Name, element == null ? null : (object)XmlConvert.ToDateTime(element.Value, XmlDateTimeSerializationMode.RoundtripKind));
        }

        /// <summary>
        /// Contains all the primitive EDM type names.
        /// </summary>
        private static readonly Dictionary<string, string> edmPrimitives = InitEdmTypes();

        /// <summary>
        /// This method adds all the properties/fields of the RealTypeObject as Columns into the 
        /// table in hand. 
        /// </summary>
        /// <param name="namePrefix">The RealType object container property name.</param>
        /// <param name="e">The RealTypeObject</param>
        /// <param name="ns">Namepsace of that property</param>
        private void AppendColumnsFromComplexElement(string namePrefix, XElement e, XNamespace ns)
        {
            string fieldName;
            // Flattens a nested element into one column per leaf; a child with no children of its
            // own counts as a leaf. Recursion passes the name built so far as the new prefix, so
            // for Address/Geo/Lat the name is
            // ComplexElementName(ComplexElementName("Address","Geo"),"Lat"). Every column uses the
            // namespace ns of the top-level element, not that of the child.
            foreach (XElement element in e.Elements())
            {
                fieldName = string.Format(CultureInfo.InvariantCulture, Constants.ComplexElementName, namePrefix, element.Name.LocalName);
                if (element.HasElements)
                {
                    this.AppendColumnsFromComplexElement(fieldName, element, ns);
                }
                else
                {
                    this.AppendColumnFromTypedElement(element, XName.Get(fieldName, ns.NamespaceName));
                }
            }
        }

        /// <summary>
        /// A category with label "table" sets TableName from its term attribute. Every match
        /// overwrites the last, so the final one wins; with no match the name is left unchanged.
        /// </summary>
        private void LoadTableName(XElement entry)
        {
            IEnumerable<XElement> categories = entry.Elements(AtomHelper.AtomNamespace + "category");
            foreach (XElement categoryElement in categories)
            {
                if (categoryElement.Attribute("label") != null && categoryElement.Attribute("label").Value == "table")
                {
                    this.currentRow.TableName = categoryElement.Attribute("term").Value;
                }
            }
        }
        /// <summary>
        /// Looks for m:properties inside atom:content first, then directly under entry. Only
        /// children in the data-services data namespace become columns; all others are skipped
        /// here.
        /// </summary>
        private void LoadDataServicesContent(XElement entry)
        {
            XElement propertiesElem = null;

            XElement contentElem = entry.Element(AtomHelper.AtomNamespace + "content");
            if (contentElem != null)
            {
                propertiesElem = contentElem.Element(AtomHelper.DataServicesMetadataNamespace + "properties");
            }

            // null element, try the properties element
            if (propertiesElem == null)
            {
                propertiesElem = entry.Element(AtomHelper.DataServicesMetadataNamespace + "properties");
            }

            if (propertiesElem != null)
            {
                XAttribute typeAttribute;
                foreach (XElement element in propertiesElem.Elements())
                {
                    if (element.Name.Namespace == AtomHelper.DataServicesDataNamespace)
                    {
                        typeAttribute = element.Attribute(AtomHelper.DataServicesMetadataNamespace + "type");
                        // A property is treated as complex only when m:type is present and is not
                        // one of the primitive names (compared ignoring case). A property without
                        // m:type goes down the typed path and becomes a string. A complex property
                        // with no children adds no columns.
                        if (typeAttribute != null && !DefaultRowCracker.IsEdmPrimitiveType(typeAttribute.Value))
                        {
                            this.AppendColumnsFromComplexElement(element.Name.LocalName, element, element.Name.Namespace);
                        }
                        else
                        {
                            this.AppendColumnFromTypedElement(element, null);
                        }
                    }
                }
            }
        }
        
        /// <summary>
        /// All columns pass through here into AddCell, which appends a number to a name that is
        /// already present.
        /// </summary>
        private void AppendColumn(XName name, Type type, string typeName, object value)
        {
            this.currentRow.AddCell(name, value, typeName, type);
        }

        private void AppendColumn(string name, XNamespace ns, Type type, string typeName, object value)
        {
            this.AppendColumn(XName.Get(name, ns.NamespaceName), type, typeName, value);
        }

        /// <summary>
        /// A null or empty type means Edm.String. ignoreValue leaves typedValue null when m:null is
        /// set or the text is empty, while clrType is still set, so a cell can be typed Int32 and
        /// hold null. Numbers are parsed with the invariant culture, so "3.5" as Edm.Double is 3.5
        /// under any thread culture, and "300" as Edm.Byte throws OverflowException. Any other type
        /// name, including a different letter case, throws NotSupportedException.
        /// </summary>
        private void GetTypedEdmValue(string type, string value, bool isnull, out object typedValue, out Type clrType)
        {
            typedValue = null;
            clrType = typeof(string);

            if (string.IsNullOrEmpty(type))
            {
                type = "Edm.String";
            }

            bool ignoreValue = isnull || string.IsNullOrEmpty(value);
            switch (type)
            {
                case "Edm.String":
                    // Only m:null gives null for strings; empty text stays an empty string.
                    if (!isnull)
                    {
                        typedValue = value;
                    }

                    clrType = typeof(string);
                    break;
                case "Edm.Byte":
                    if (!ignoreValue)
                    {
                        typedValue = Convert.ChangeType(value, typeof(byte), CultureInfo.InvariantCulture);
                    }

                    clrType = typeof(byte);
                    break;
                case "Edm.SByte":
                    if (!ignoreValue)
                    {
                        typedValue = Convert.ChangeType(value, typeof(sbyte), CultureInfo.InvariantCulture);
                    }

                    clrType = typeof(sbyte);
                    break;
                case "Edm.Int16":
                    if (!ignoreValue)
                    {
                        typedValue = Convert.ChangeType(value, typeof(Int16), CultureInfo.InvariantCulture);
                    }

                    clrType = typeof(Int16);
                    break;
                case "Edm.Int32":
                    if (!ignoreValue)
                    {
                        typedValue = Convert.ChangeType(value, typeof(Int32), CultureInfo.InvariantCulture);
                    }

                    clrType = typeof(Int32);
                    break;
                case "Edm.Int64":
                    if (!ignoreValue)
                    {
                        typedValue = Convert.ChangeType(value, typeof(Int64), CultureInfo.InvariantCulture);
                    }

                    clrType = typeof(Int64);
                    break;
                case "Edm.Double":
                    if (!ignoreValue)
                    {
                        typedValue = Convert.ChangeType(value, typeof(Double), CultureInfo.InvariantCulture);
                    }

                    clrType = typeof(Double);
                    break;
                case "Edm.Single":
                    if (!ignoreValue)
                    {
                        typedValue = Convert.ChangeType(value, typeof(Single), CultureInfo.InvariantCulture);
                    }

                    clrType = typeof(Single);
                    break;
                case "Edm.Boolean":
                    if (!ignoreValue)
                    {
                        // Convert.ChangeType uses Boolean parsing, so "true" or "False" are
                        // accepted but "1" throws FormatException.
                        typedValue = Convert.ChangeType(value, typeof(Boolean), CultureInfo.InvariantCulture);
                    }

                    clrType = typeof(Boolean);
                    break;
                case "Edm.Decimal":
                    if (!ignoreValue)
                    {
                        typedValue = Convert.ChangeType(value, typeof(Decimal), CultureInfo.InvariantCulture);
                    }

                    clrType = typeof(Decimal);
                    break;
                case "Edm.DateTime":
                    if (!ignoreValue)
                    {
                        typedValue = XmlConvert.ToDateTime(value, XmlDateTimeSerializationMode.RoundtripKind);
                    }

                    clrType = typeof(DateTime);
                    break;
                case "Edm.DateTimeOffset":
                    if (!ignoreValue)
                    {
                        typedValue = XmlConvert.ToDateTimeOffset(value);
                    }

                    clrType = typeof(DateTimeOffset);
                    break;
                case "Edm.Time":
                    if (!ignoreValue)
                    {
                        // The text must be an XML Schema duration: "PT1H30M" becomes 01:30:00.
                        typedValue = XmlConvert.ToTimeSpan(value);
                    }

                    clrType = typeof(TimeSpan);
                    break;
                case "Edm.Binary":
                    // Only m:null is checked here, so empty text decodes to an empty byte array
                    // rather than null.
                    if (!isnull)
                    {
                        typedValue = Convert.FromBase64String(value);
                    }

                    clrType = typeof(byte[]);
                    break;
                case "Edm.Guid":
                    if (!ignoreValue)
                    {
                        typedValue = new Guid(value);
                    }

                    clrType = typeof(Guid);
                    break;
                default:
                    throw new NotSupportedException("Unsupported type: " + type);
            }
        }

        /// <summary>
        /// Holds the 15 names that the switch in GetTypedEdmValue handles. The comparer ignores
        /// case, and Add would throw on a duplicate entry.
        /// </summary>
        private static Dictionary<string, string> InitEdmTypes()
        {
            string[] primitives = new string[]
            {
                    "Edm.String", 
                    "Edm.Byte", 
                    "Edm.SByte",
                    "Edm.Int16",
                    "Edm.Int32",
                    "Edm.Int64",
                    "Edm.Double",
                    "Edm.Single",
                    "Edm.Boolean",
                    "Edm.Decimal",
                    "Edm.DateTime",
                    "Edm.Binary", 
                    "Edm.Guid", 
                    "Edm.DateTimeOffset", 
                    "Edm.Time"
            };
            Dictionary<string, string> edm = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string primitive in primitives)
            {
                edm.Add(primitive, primitive);
            }

            return edm;
        }

        /// <summary>
        /// A case-insensitive membership test against edmPrimitives; the stored values are never
        /// read.
        /// </summary>
        private static bool IsEdmPrimitiveType(string name)
        {
            return DefaultRowCracker.edmPrimitives.ContainsKey(name);
        }
    }
}
