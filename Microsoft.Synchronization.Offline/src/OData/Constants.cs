/*
 * Holds the namespace URIs for Atom, AtomPub, data services and sync, plus composite format
 * strings for building table and column names.
 */
using System.Xml;

namespace Microsoft.Synchronization.Offline.OData
{
    static class Constants
    {
        // Atom XML namespaces.
        public const string AtomNamespaceUri = "http://www.w3.org/2005/Atom";
        public const string AtomPubNamespaceUri = "http://www.w3.org/2007/app";
        public const string DataServicesMetadataNamespaceUri = "http://schemas.microsoft.com/ado/2007/08/dataservices/metadata";
        public const string DataServicesDataNamespaceUri = "http://schemas.microsoft.com/ado/2007/08/dataservices";
        public const string SyncNamespaceUri = "http://odata.org/sync";

        public const string DefaultTableName = "Data Feed Content";
        /// <summary>
        /// Collection title, then workspace title; for example, Orders-Sales.
        /// </summary>
        public const string CollectionWithWorkspaceFormat = "{0}-{1}";

        /// <summary>
        /// Joins two names around the XML-name-encoded form of '@'. It is computed at type load,
        /// which is why it is static readonly rather than const.
        /// </summary>
        public static readonly string ColumnFromAttributeName = "{0}" + XmlConvert.EncodeLocalName("@") + "{1}";
        public const string ComplexElementName = "{0}_{1}";

        public const string DisambiguatedColumnName = "{0}{1}";
        public const string DisambiguatedColumnNameQualified = "{0}#{1}";
    }
}
