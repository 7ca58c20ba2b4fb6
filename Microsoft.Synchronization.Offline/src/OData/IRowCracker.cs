namespace Microsoft.Synchronization.Offline.OData
{
    using System;
    using System.Xml.Linq;

    /// <summary>
    /// Interface defining methods required to crack a row to extract
    /// both the data and metadata contained in a row
    /// </summary>
    public interface IRowCracker
    {
        /// <summary>
        /// Populates an object implementing the IRow interface with the 
        /// relevant metadata and data contained in the entry
        /// </summary>
        /// <param name="baseUrl">Uri containing the context uri of the service</param>
        /// <param name="entry">Element containing atom serialized table row containing
        /// metadata and entry data</param>
        /// <returns>An object which implements the IRow interface which contains the metadata 
        /// and data stored in an atom entry</returns>
        IRow LoadRow(XElement entry, Uri baseUrl, IRow reuseRow);
    }
}
