using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml.Linq;

namespace Microsoft.Synchronization.Offline.OData
{
    /// <summary>
    /// Default implementation of IRow
    /// </summary>
    internal class DefaultRow : IRow
    {
        /// <summary>
        /// Cell definition
        /// </summary>
        public class Cell
        {
            /// <summary>
            /// Value, EDM-derived type name and CLR type are stored per cell so callers can read
            /// each back by column name.
            /// </summary>
            public object value;
            public string typeName;
            public Type type;

            public Cell(object value, string typeName, Type type)
            {
                this.value = value;
                this.typeName = typeName;
                this.type = type;
            }
        }

        /// <summary>
        /// Table name
        /// </summary>
        private string tableName = "";

        /// <summary>
        /// The cell hash table
        /// </summary>
        private Dictionary<XName, Cell> cells = new Dictionary<XName, Cell>();

        /// <summary>
        /// This is the live dictionary; entries added through it skip the renaming that AddCell
        /// does.
        /// </summary>
        public Dictionary<XName, Cell> Cells
        {
            get { return cells; }
        }

        /// <summary>
        /// Add a new cell to the row. Duplicate names are appended with "1", "2" etc.
        /// </summary>
        public void AddCell(XName name, object value, string typeName, Type type)
        {
            // Duplicate names get a suffix, so a row never drops a value. Columns added earlier
            // keep the plain name.
            if (cells.ContainsKey(name))
            {
                // We need to create a qualified name. Try to follow the original name, forming a new name by appending a number to the name
                int uniquer = 1;
                // Counters are tried from 1 upward in the same namespace. If "x" and its suffix-1
                // name already exist, the new cell takes suffix 2.
                while (true)
                {
                    XName uniqueName = XName.Get(string.Format(CultureInfo.InvariantCulture, Constants.DisambiguatedColumnName, name.LocalName, uniquer), name.NamespaceName);
                    if (!cells.ContainsKey(uniqueName))
                    {
                        name = uniqueName;
                        break;
                    }

                    uniquer++;
                }
            }

            // The name is unique by now, so this never overwrites an existing cell.
            cells[name] = new Cell(value, typeName, type);
        }

        public void Reset()
        {
            // Only the cells are cleared; TableName keeps its last value until something sets it
            // again.
            this.cells.Clear();
        }

        /// <summary>
        /// The collection of column names
        /// </summary>
        public IEnumerable<XName> Columns
        {
            get { return cells.Keys; }
        }

        public int ColumnCount
        {
            get { return cells.Count; }
        }

        /// <summary>
        /// Returns the requested column value
        /// </summary>
        public object GetValue(XName name)
        {
            Cell value = null;
            // A missing column and a column whose value is null both return null; use Columns to
            // tell them apart.
            if (cells.TryGetValue(name, out value))
            {
                return value.value;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Returns a column's type
        /// </summary>
        public Type GetColumnType(XName name)
        {
            Cell value = null;
            if (cells.TryGetValue(name, out value))
            {
                return value.type;
            }
            else
            {
                return null;
            }
        }

        public string GetTypeName(XName name)
        {
            Cell value = null;
            if (cells.TryGetValue(name, out value))
            {
                return value.typeName;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// The table name
        /// </summary>
        public string TableName
        {
            get { return tableName; }
            set { tableName = value; }
        }
    }
}
