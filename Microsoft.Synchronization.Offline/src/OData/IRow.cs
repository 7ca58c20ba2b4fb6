namespace Microsoft.Synchronization.Offline.OData
{
    using System;
    using System.Collections.Generic;
    using System.Windows;
    using System.Xml.Linq;

    /// <summary>
    /// Interface containing methods required to get data in a row
    /// </summary>
    public interface IRow
    {
        /// <summary>
        /// GetValue, GetColumnType and GetTypeName take the same namespace-qualified names listed
        /// here.
        /// </summary>
        IEnumerable<XName> Columns { get; }

        Int32 ColumnCount { get; }

        object GetValue(XName name);

        Type GetColumnType(XName name);

        String GetTypeName(XName name);

        String TableName { get; }
    }
}
