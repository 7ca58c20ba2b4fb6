/*
 * Converts between an Atom feed and ODataServiceChanges. WriteData builds a feed root, adds an
 * s:anchor element, then appends one entry per item in each table; each item is handed to the
 * ODataTableContext registered for its table by AddTableMapping. ReadData walks elements from a
 * FeedCursor, keeps the anchor element's value as the anchor, and turns every other element into a
 * row that the registered context converts back into an object, grouped by table name. Tables must
 * be mapped before either direction is used: writing an unmapped table throws, while reading skips
 * its rows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace Microsoft.Synchronization.Offline.OData
{
    public class ODataAtomSerializer
    {
        /// <summary>
        /// Table name to the typed context that writes and reads that table's objects; filled only
        /// by AddTableMapping.
        /// </summary>
        Dictionary<string, ODataTableContext> tableContextMap;

        /// <summary>
        /// Creates a new instance of the ODataAtomSerializer class
        /// </summary>
        public ODataAtomSerializer()
        {
            this.tableContextMap = new Dictionary<string, ODataTableContext>();
        }

        public void AddTableMapping<T>(string tableName, Func<T, object> keyDelegate)
        {
            // Dictionary.Add throws ArgumentException if the same table name is registered twice,
            // and building the context reflects over T, which throws if T lacks a public
            // parameterless constructor.
            this.tableContextMap.Add(tableName, new ODataTableContext<T>(tableName, keyDelegate));
        }

        public void WriteData(string baseUri, ODataServiceChanges items, Stream stream)
        {
            // An empty baseUri is rejected along with null, both as ArgumentNullException.
            if (string.IsNullOrEmpty(baseUri))
            {
                throw new ArgumentNullException("baseUri");
            }

            if (items == null)
            {
                throw new ArgumentNullException("items");
            }

            if (stream == null)
            {
                throw new ArgumentNullException("stream");
            }

            if (!stream.CanWrite)
            {
                throw new ArgumentException("Stream must have write access");
            }

            XDocument doc = new XDocument();
            XElement root = CreateRootElement(baseUri);
            // The anchor is added before any entry, so it follows the feed header elements and
            // precedes every entry in the output.
            WriteAnchor(items, root);
            doc.Add(root);

            WriteData(root, items);

            // Write out the feed to the stream
            doc.Save(stream);
        }

        /// <summary>
        /// Reads the changes contained in the feed from the stream
        /// </summary>
        /// <param name="s">The stream to read</param>
        /// <returns>The entries and the anchor contained in the feed</returns>
        public ODataServiceChanges ReadData(Stream s)
        {
            ODataServiceChanges changes = new ODataServiceChanges();
            // Data starts empty, so a table appears in the result only once a row of a mapped
            // table is read.
            changes.Data = new Dictionary<string, List<object>>();

            FeedCursor feedCursor = new FeedCursor(s);
            DefaultRowCracker rowCracker = new DefaultRowCracker();
            IRow previousRow = null;

            // Crack the feed
            while (feedCursor.MoveNext())
            {
                XElement current = feedCursor.Current;
                // If more than one anchor element occurs, the last one read wins.
                if (current.Name.Namespace == AtomHelper.SyncNamespace && current.Name.LocalName == "anchor")
                {
                    changes.Anchor = current.Value;
                    continue;
                }
                else
                {
                    // Each row is loaded with the previous row passed in, and the result becomes
                    // the previous row for the next element.
                    previousRow = rowCracker.LoadRow(current, feedCursor.BaseUrl, previousRow);

                    XAttribute tombstoneAttr = current.Attribute(AtomHelper.SyncNamespace + "tombstone");
                    // Only a numeric tombstone value of 1 marks a deletion: s:tombstone="1" gives
                    // true, "0" or a missing attribute gives false, and non-numeric text makes
                    // Convert.ToInt32 throw FormatException.
                    bool isTombstone = (tombstoneAttr != null ? Convert.ToInt32(tombstoneAttr.Value) == 1 : false);

                    // Add the item to the changes
                    ReadItemFromRow(previousRow, isTombstone, changes);
                }
            }

            return changes;
        }

        private XElement CreateRootElement(string baseUri)
        {
            // The string converts implicitly to an XNamespace and is written as the feed's
            // xml:base.
            XNamespace localNamespace = baseUri;
            XNamespace atomNamespace = AtomHelper.AtomNamespace;

            // Create the root element shared by all feed implementations
            XElement element = new XElement(AtomHelper.AtomNamespace + "feed",
                new XAttribute(XNamespace.Xml + "base", localNamespace),
                new XAttribute("xmlns", AtomHelper.AtomNamespace),
                new XAttribute(XNamespace.Xmlns + "d", AtomHelper.DataServicesDataNamespace),
                new XAttribute(XNamespace.Xmlns + "m", AtomHelper.DataServicesMetadataNamespace),
                new XAttribute(XNamespace.Xmlns + "s", AtomHelper.SyncNamespace));

            // Add main attributes
            element.Add(new XElement(atomNamespace + "title", ""));
            // Every written feed gets a fresh random id in braced ("B") format.
            element.Add(new XElement(atomNamespace + "id", Guid.NewGuid().ToString("B")));

            // The updated stamp is the current local time converted to UTC.
            element.Add(new XElement(atomNamespace + "updated", XmlConvert.ToString(DateTime.Now, XmlDateTimeSerializationMode.Utc)));
            element.Add(new XElement(atomNamespace + "link", new XAttribute("rel", "self"), new XAttribute("href", "")));

            return element;
        }

        /// <summary>
        /// Writes the anchor to the serialized stream
        /// </summary>
        /// <param name="items">The items we're serializing</param>
        /// <param name="element">The root element</param>
        private void WriteAnchor(ODataServiceChanges items, XElement element)
        {
            // A null Anchor produces an empty anchor element, since null content is ignored by
            // XElement.
            element.Add(new XElement(AtomHelper.SyncNamespace + "anchor", items.Anchor));
        }

        private void WriteData(XElement element, ODataServiceChanges items)
        {
            string tableName;
            foreach (var table in items.Data)
            {
                tableName = table.Key;
                foreach (var item in table.Value)
                {
                    // Entries come out table by table, in the dictionary's enumeration order.
                    element.Add(GetEntryForItem(tableName, item));
                }
            }
        }

        private XElement GetEntryForItem(string tableName, object o)
        {
            ODataTableContext context;
            if (!this.tableContextMap.TryGetValue(tableName, out context))
            {
                // Any table name without a mapping aborts the whole write before the stream is
                // touched.
                throw new InvalidOperationException("Table not previously specified");
            }

            XElement element = new XElement(AtomHelper.AtomNamespace + "entry");
            element.Add(new XElement(AtomHelper.AtomNamespace + "title", new XAttribute("type", "text")),
                        new XElement(AtomHelper.AtomNamespace + "updated", XmlConvert.ToString(DateTime.Now, XmlDateTimeSerializationMode.Utc)),
                        new XElement(AtomHelper.AtomNamespace + "author", new XElement(AtomHelper.AtomNamespace + "name")));

            // Only the generic header elements are added here; the context adds the id, link,
            // category, content and any tombstone attribute.
            context.WriteObject(element, o);

            return element;
        }

        private void ReadItemFromRow(IRow row, bool isTombstone, ODataServiceChanges items)
        {
            // Rows whose table has no mapping are dropped silently.
            if (!tableContextMap.ContainsKey(row.TableName))
            {
                return;
            }

            List<object> tableItems;
            // The list for a table is created on its first row and reused for later rows.
            if (!items.Data.TryGetValue(row.TableName, out tableItems))
            {
                tableItems = new List<object>();
                items.Data.Add(row.TableName, tableItems);
            }
            tableItems.Add(tableContextMap[row.TableName].ReadObject(row, isTombstone));
        }
    }
}
