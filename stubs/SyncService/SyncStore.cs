// Stand-in for the conference's sync service (not part of the project): its store.
// Versioned rows of each table, seeded from a data file; the changes after an anchor; uploads applied.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace SyncService
{
    public class Table
    {
        public string Name;
        public List<string> Keys = new List<string>();

        // column name and type (Guid, String or DateTime), in the data file's order
        public List<KeyValuePair<string, string>> Columns = new List<KeyValuePair<string, string>>();

        // by owner and key: the seeded rows have no owner, a client's uploads have its id
        public Dictionary<string, Row> Rows = new Dictionary<string, Row>();

        public string ColumnType(string column)
        {
            return Columns.Where(c => c.Key == column).Select(c => c.Value).FirstOrDefault();
        }
    }

    public class Row
    {
        public Table Table;
        public string Owner;
        public long Version;
        public bool IsTombstone;
        public Dictionary<string, object> Values = new Dictionary<string, object>();
    }

    /// <summary>
    /// A row as a client sends it: its table, its values, and whether it was deleted
    /// </summary>
    public class Change
    {
        public string Table;
        public bool IsTombstone;
        public Dictionary<string, object> Values = new Dictionary<string, object>();
    }

    public class SyncStore
    {
        public const int BatchSize = 100;

        private readonly Dictionary<string, Table> tables = new Dictionary<string, Table>();
        private long version;

        /// <summary>
        /// Reads the data file: { "tables": [ { "name", "keys": [...], "columns": { name: type }, "rows": [ { name: value } ] } ] }
        /// </summary>
        public static SyncStore Load(string dataFile)
        {
            SyncStore store = new SyncStore();
            using (JsonDocument doc = JsonDocument.Parse(File.ReadAllText(dataFile)))
            {
                foreach (JsonElement t in doc.RootElement.GetProperty("tables").EnumerateArray())
                {
                    Table table = new Table { Name = t.GetProperty("name").GetString() };
                    table.Keys.AddRange(t.GetProperty("keys").EnumerateArray().Select(k => k.GetString()));
                    table.Columns.AddRange(t.GetProperty("columns").EnumerateObject().Select(c => new KeyValuePair<string, string>(c.Name, c.Value.GetString())));
                    store.tables[table.Name] = table;

                    foreach (JsonElement r in t.GetProperty("rows").EnumerateArray())
                    {
                        Row row = new Row { Table = table, Version = ++store.version };
                        foreach (var column in table.Columns)
                        {
                            JsonElement value;
                            string text = r.TryGetProperty(column.Key, out value) ? value.GetString() : null;
                            row.Values[column.Key] = text == null ? null : Parse(column.Value, text);
                        }
                        table.Rows[RowId(null, table, row.Values)] = row;
                    }
                }
            }
            return store;
        }

        public Table GetTable(string name)
        {
            Table table;
            tables.TryGetValue(name, out table);
            return table;
        }

        /// <summary>
        /// The changes that the client has not seen since the anchor, at most BatchSize, and the anchor after them
        /// </summary>
        public List<Row> GetChanges(string clientId, string anchor, out string newAnchor)
        {
            lock (tables)
            {
                long after = string.IsNullOrEmpty(anchor) ? 0 : long.Parse(anchor, CultureInfo.InvariantCulture);
                List<Row> changes = tables.Values.SelectMany(t => t.Rows.Values)
                    .Where(r => r.Version > after && (r.Owner == null || r.Owner == clientId) && !(after == 0 && r.IsTombstone))
                    .OrderBy(r => r.Version)
                    .Take(BatchSize)
                    .ToList();
                newAnchor = (changes.Count > 0 ? changes.Last().Version : after).ToString(CultureInfo.InvariantCulture);
                return changes;
            }
        }

        /// <summary>
        /// Applies a client's uploaded rows: kept for that client, added, changed or deleted
        /// </summary>
        public void Apply(string clientId, IEnumerable<Change> changes)
        {
            lock (tables)
            {
                foreach (Change change in changes)
                {
                    Table table = GetTable(change.Table);
                    if (table == null)
                    {
                        continue;
                    }

                    string id = RowId(clientId, table, change.Values);
                    Row row;
                    if (!table.Rows.TryGetValue(id, out row))
                    {
                        if (change.IsTombstone)
                        {
                            continue;
                        }
                        row = new Row { Table = table, Owner = clientId };
                        table.Rows[id] = row;
                    }

                    foreach (var column in table.Columns)
                    {
                        object value;
                        change.Values.TryGetValue(column.Key, out value);
                        row.Values[column.Key] = value;
                    }
                    row.IsTombstone = change.IsTombstone;
                    row.Version = ++version;
                }
            }
        }

        /// <summary>
        /// The rows of the table that the client sees, less the deleted ones
        /// </summary>
        public List<Dictionary<string, object>> Rows(string tableName, string clientId)
        {
            lock (tables)
            {
                return GetTable(tableName).Rows.Values
                    .Where(r => !r.IsTombstone && (r.Owner == null || r.Owner == clientId))
                    .Select(r => new Dictionary<string, object>(r.Values))
                    .ToList();
            }
        }

        public static object Parse(string type, string text)
        {
            switch (type)
            {
                case "Guid":
                    return Guid.Parse(text);
                case "DateTime":
                    return DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
                default:
                    return text;
            }
        }

        private static string RowId(string owner, Table table, Dictionary<string, object> values)
        {
            object value;
            return owner + "/" + string.Join("/", table.Keys.Select(k => values.TryGetValue(k, out value) ? Convert.ToString(value, CultureInfo.InvariantCulture) : ""));
        }
    }
}
