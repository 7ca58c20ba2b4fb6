/*
 * Parses an AtomPub service document into a map from collection name to absolute collection URI.
 * It also offers helpers that match Atom and sync elements on an XmlReader and that resolve
 * xml:base. The string and Stream overloads both feed the private XmlReader overload, which loads
 * the whole document, walks the workspaces and their collections, and resolves each href against
 * xml:base through ComputeBaseUrl.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace Microsoft.Synchronization.Offline.OData
{
    using System.IO;

    public class AtomHelper
    {
        // Atom XML namespaces.
        public static XNamespace AtomNamespace = XNamespace.Get(Constants.AtomNamespaceUri);
        private static XNamespace AtomPubNamespace = XNamespace.Get(Constants.AtomPubNamespaceUri);
        private static XName AtomEntry = AtomNamespace + "entry";
        private static XName AtomFeed = AtomNamespace + "feed";
        public static XNamespace DataServicesMetadataNamespace = XNamespace.Get(Constants.DataServicesMetadataNamespaceUri);
        public static XNamespace DataServicesDataNamespace = XNamespace.Get(Constants.DataServicesDataNamespaceUri);
        public static XNamespace SyncNamespace = XNamespace.Get(Constants.SyncNamespaceUri);
        public static Dictionary<string, Uri> CollectionsFromServiceDocument(string document)
        {
            // The private overload loads the whole document before returning, so the memory stream
            // can be disposed as soon as it returns.
            byte[] bytes = Encoding.UTF8.GetBytes(document);
            using (MemoryStream stream = new MemoryStream())
            {
                stream.Write(bytes, 0, bytes.Length);
                stream.Position = 0;

                return CollectionsFromServiceDocument(XmlReader.Create(stream));
            }
        }

        public static Dictionary<string, Uri> CollectionsFromServiceDocument(Stream document)
        {
            return CollectionsFromServiceDocument(XmlReader.Create(document));
        }

        private static Dictionary<string, Uri> CollectionsFromServiceDocument(XmlReader reader)
        {
            XDocument doc = XDocument.Load(reader);
            Dictionary<string, Uri> collections = new Dictionary<string, Uri>();

            XElement service = doc.Element(AtomPubNamespace + "service");
            if (service == null)
            {
                throw new ArgumentException("Invalid service doucment");
            }

            // Counted first because names get a workspace suffix only when the document has more
            // than one workspace.
            int workspaces = service.Elements(AtomPubNamespace + "workspace").Count();
            int workspace_number = 1;

            XName workspaceTitle = AtomNamespace + "title";

            foreach (XElement ws in service.Elements(AtomPubNamespace + "workspace"))
            {
                // Untitled workspaces are numbered in order as unnamed_1, unnamed_2 and so on; the
                // counter advances only for untitled ones.
                string workspace_name = ws.Element(workspaceTitle) == null ? "unnamed_" + workspace_number++ : ws.Element(workspaceTitle).Value;

                foreach (XElement c in ws.Elements(AtomPubNamespace + "collection"))
                {
                    if (c.Element(workspaceTitle) == null)
                    {
                        throw new NotSupportedException("Invalid server document");
                    }

                    string name = c.Element(workspaceTitle).Value;

                    if (workspaces > 1)
                    {
                        // Example: collection Orders in workspace Sales becomes Orders-Sales.
                        name = string.Format(CultureInfo.InvariantCulture, Constants.CollectionWithWorkspaceFormat, name, workspace_name);
                    }

                    // A repeated name, such as two collections titled Orders in one workspace,
                    // throws instead of overwriting.
                    if (collections.ContainsKey(name))
                    {
                        throw new NotSupportedException("Clashing collection names");
                    }

                    Uri baseUrl = ComputeBaseUrl(null, c);

                    XAttribute hrefAttribute = c.Attribute("href");
                    if (hrefAttribute == null)
                    {
                        throw new ArgumentException("Invalid server document");
                    }

                    collections[name] = baseUrl == null ? new Uri(hrefAttribute.Value, UriKind.Absolute) : new Uri(baseUrl, hrefAttribute.Value);
                }
            }

            return collections;
        }

        internal static bool IsAtomElement(XmlReader reader, string name)
        {
            // Matches on local name and namespace URI only, so the prefix is ignored.
            return reader.NodeType == XmlNodeType.Element && reader.LocalName == name && reader.NamespaceURI == Constants.AtomNamespaceUri;
        }

        internal static bool IsSyncElement(XmlReader reader, string name)
        {
            return reader.NodeType == XmlNodeType.Element && reader.LocalName == name && reader.NamespaceURI == Constants.SyncNamespaceUri;
        }

        internal static Uri ComputeBaseUrl(Uri baseUrl, XElement e)
        {
            if (e.Parent != null)
            {
                baseUrl = ComputeBaseUrl(baseUrl, e.Parent);
            }

            // xml:base of the current element
            XAttribute xmlBase = e.Attribute(XNamespace.Xml + "base");
            if (xmlBase != null)
            {
                // e.BaseUri will get us the complete absolute URI; but, if the xml:base was relative, then we're already
                // walked all of the relative path elements, since we first do the parent. (This behavior differs slightly
                // from the BaseUri, which starts at the top of the tree and walks down to the current element.)
                baseUrl = baseUrl != null ? new Uri(baseUrl, xmlBase.Value) : new Uri(xmlBase.Value, UriKind.Absolute);
            }

            return baseUrl;
        }
    }
}
