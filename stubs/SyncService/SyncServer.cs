// Stand-in for the conference's sync service (not part of the project), which is not to be had here.
// A small HTTP server on 127.0.0.1 that serves one SyncStore in the two formats of the offline library:
//   POST /json/GetChanges/{clientId}     POST /json/UploadChanges/{clientId}     (JsonServiceChanges)
//   POST /odata/GetChanges/{clientId}    POST /odata/UploadChanges/{clientId}    (OData Atom feed)
// GetChanges takes the client's anchor as a JSON string, or nothing on its first sync, and answers the
// changes after it, at most 100, with the new anchor. GET /clientaccesspolicy.xml lets the Silverlight app
// call it from another site. GET /ServiceStatus.txt answers the text of ServiceStatus.txt beside the program
// (AVAILABLE, or what the app is to show its user). Given the app's build folder, it also answers GET of the
// files in it (Elrivan.xap, TestPage.html), so that the app and the service share one site. Anything else is
// answered 404.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;
using System.Xml.Linq;

namespace SyncService
{
    public class SyncServer : IDisposable
    {
        private static readonly XNamespace Atom = "http://www.w3.org/2005/Atom";
        private static readonly XNamespace Metadata = "http://schemas.microsoft.com/ado/2007/08/dataservices/metadata";
        private static readonly XNamespace Data = "http://schemas.microsoft.com/ado/2007/08/dataservices";
        private static readonly XNamespace Sync = "http://odata.org/sync";
        private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        private const string ClientAccessPolicy = "<?xml version=\"1.0\" encoding=\"utf-8\"?><access-policy><cross-domain-access><policy>"
            + "<allow-from http-request-headers=\"*\"><domain uri=\"*\"/></allow-from><grant-to><resource path=\"/\" include-subpaths=\"true\"/></grant-to>"
            + "</policy></cross-domain-access></access-policy>";

        private readonly HttpListener listener = new HttpListener();
        private readonly SyncStore store;
        private readonly string siteFolder;

        public SyncServer(SyncStore store, int port, string siteFolder = null)
        {
            this.store = store;
            this.siteFolder = siteFolder;
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        }

        public void Start()
        {
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            listener.Close();
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return; // closed
                }
                ThreadPool.QueueUserWorkItem(o => Handle(context));
            }
        }

        private void Handle(HttpListenerContext context)
        {
            HttpListenerResponse response = context.Response;
            try
            {
                string[] path = context.Request.Url.AbsolutePath.Trim('/').Split('/');
                string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
                bool json = path[0] == "json";
                string file = siteFolder == null ? null : Path.Combine(siteFolder, string.Join("/", path));
                if (path[0] == "clientaccesspolicy.xml")
                {
                    // lets a Silverlight app from another site call the service
                    Answer(response, "text/xml", Encoding.UTF8.GetBytes(ClientAccessPolicy));
                }
                else if (context.Request.HttpMethod == "GET" && path.Length == 1 && path[0] == "ServiceStatus.txt")
                {
                    Answer(response, "text/plain", Encoding.UTF8.GetBytes(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "ServiceStatus.txt")).Trim()));
                }
                else if (context.Request.HttpMethod == "GET" && file != null && File.Exists(file))
                {
                    string extension = Path.GetExtension(file).ToLowerInvariant();
                    Answer(response, extension == ".xap" ? "application/x-silverlight-app" : extension == ".html" ? "text/html" : "application/octet-stream", File.ReadAllBytes(file));
                }
                else if (path.Length != 3 || context.Request.HttpMethod != "POST" || !(json || path[0] == "odata"))
                {
                    response.StatusCode = 404;
                }
                else if (path[1] == "GetChanges")
                {
                    string anchor;
                    List<Row> changes = store.GetChanges(path[2], body.Trim().Trim('"'), out anchor);
                    Answer(response, json ? "application/json" : "application/atom+xml", Encoding.UTF8.GetBytes(json ? WriteJson(changes, anchor) : WriteAtom(changes, anchor)));
                }
                else if (path[1] == "UploadChanges")
                {
                    store.Apply(path[2], json ? ReadJson(body) : ReadAtom(body));
                }
                else
                {
                    response.StatusCode = 404;
                }
            }
            catch (ObjectDisposedException)
            {
                return; // a request without a length, already answered 411 by the listener
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e);
                response.StatusCode = 400;
            }
            response.Close();
        }

        private static void Answer(HttpListenerResponse response, string contentType, byte[] content)
        {
            response.ContentType = contentType;
            response.OutputStream.Write(content, 0, content.Length);
        }

        /// <summary>
        /// A JsonServiceChanges as DataContractJsonSerializer writes it, each row a ChangeWrapper as a JSON string
        /// </summary>
        private static string WriteJson(List<Row> changes, string anchor)
        {
            var tables = changes.GroupBy(r => r.Table.Name).Select(g =>
                "{\"Key\":" + Quote(g.Key) + ",\"Value\":[" + string.Join(",", g.Select(r => Quote(
                    "{\"Entity\":{" + string.Join(",", r.Table.Columns.OrderBy(c => c.Key, StringComparer.Ordinal).Select(c =>
                        Quote(c.Key) + ":" + JsonValue(r.Values[c.Key]))) +
                    "},\"IsTombstone\":" + (r.IsTombstone ? "true" : "false") + "}"))) + "]}");
            return "{\"SerializedEncodedKnowledge\":" + Quote(anchor) + ",\"Tables\":[" + string.Join(",", tables) + "]}";
        }

        private static string JsonValue(object value)
        {
            if (value == null)
            {
                return "null";
            }
            if (value is DateTime)
            {
                return "\"\\/Date(" + (long)((DateTime)value - Epoch).TotalMilliseconds + ")\\/\"";
            }
            return Quote(Convert.ToString(value, CultureInfo.InvariantCulture));
        }

        private static string Quote(string text)
        {
            StringBuilder quoted = new StringBuilder("\"");
            foreach (char c in text)
            {
                if (c == '"' || c == '\\')
                {
                    quoted.Append('\\').Append(c);
                }
                else if (c < ' ')
                {
                    quoted.AppendFormat("\\u{0:x4}", (int)c);
                }
                else
                {
                    quoted.Append(c);
                }
            }
            return quoted.Append('"').ToString();
        }

        private List<Change> ReadJson(string body)
        {
            List<Change> changes = new List<Change>();
            using (JsonDocument doc = JsonDocument.Parse(body))
            {
                foreach (JsonElement table in doc.RootElement.GetProperty("Tables").EnumerateArray())
                {
                    Table known = store.GetTable(table.GetProperty("Key").GetString());
                    foreach (JsonElement item in table.GetProperty("Value").EnumerateArray())
                    {
                        using (JsonDocument row = JsonDocument.Parse(item.GetString()))
                        {
                            Change change = new Change { Table = known == null ? null : known.Name, IsTombstone = row.RootElement.GetProperty("IsTombstone").GetBoolean() };
                            foreach (JsonProperty p in row.RootElement.GetProperty("Entity").EnumerateObject())
                            {
                                string type = known == null ? null : known.ColumnType(p.Name);
                                if (type != null)
                                {
                                    change.Values[p.Name] = p.Value.ValueKind == JsonValueKind.Null ? null : ParseJsonValue(type, p.Value.GetString());
                                }
                            }
                            changes.Add(change);
                        }
                    }
                }
            }
            return changes;
        }

        private static object ParseJsonValue(string type, string text)
        {
            Match date = Regex.Match(text, @"^/Date\((-?\d+)([+-]\d{4})?\)/$");
            if (type == "DateTime" && date.Success)
            {
                return Epoch.AddMilliseconds(long.Parse(date.Groups[1].Value, CultureInfo.InvariantCulture));
            }
            return SyncStore.Parse(type, text);
        }

        /// <summary>
        /// An Atom feed holding the anchor and one entry a row, its table in a category labelled "table"
        /// </summary>
        private static string WriteAtom(List<Row> changes, string anchor)
        {
            string now = XmlConvert.ToString(DateTime.UtcNow, XmlDateTimeSerializationMode.Utc);
            XElement feed = new XElement(Atom + "feed",
                new XAttribute(XNamespace.Xmlns + "d", Data),
                new XAttribute(XNamespace.Xmlns + "m", Metadata),
                new XAttribute(XNamespace.Xmlns + "s", Sync),
                new XElement(Atom + "title", ""),
                new XElement(Atom + "id", "urn:sync:" + anchor),
                new XElement(Atom + "updated", now),
                new XElement(Sync + "anchor", anchor));

            foreach (Row row in changes)
            {
                XElement entry = new XElement(Atom + "entry",
                    new XElement(Atom + "title", new XAttribute("type", "text")),
                    new XElement(Atom + "id", "urn:" + row.Table.Name + ":" + string.Join(",", row.Table.Keys.Select(k => row.Values[k]))),
                    new XElement(Atom + "updated", now),
                    new XElement(Atom + "author", new XElement(Atom + "name")),
                    new XElement(Atom + "category", new XAttribute("term", row.Table.Name), new XAttribute("scheme", "http://odata.org/sync/scheme"), new XAttribute("label", "table")),
                    new XElement(Atom + "content", new XAttribute("type", "application/xml"),
                        new XElement(Metadata + "properties", row.Table.Columns.Select(c => AtomValue(c.Key, c.Value, row.Values[c.Key])))));
                if (row.IsTombstone)
                {
                    entry.Add(new XAttribute(Sync + "tombstone", 1));
                }
                feed.Add(entry);
            }
            return new XDocument(feed).ToString();
        }

        private static XElement AtomValue(string name, string type, object value)
        {
            XElement element = new XElement(Data + name, new XAttribute(Metadata + "type", "Edm." + type));
            if (value == null)
            {
                element.Add(new XAttribute(Metadata + "null", "true"));
            }
            else
            {
                element.Add(value is DateTime ? XmlConvert.ToString((DateTime)value, XmlDateTimeSerializationMode.Utc) : Convert.ToString(value, CultureInfo.InvariantCulture));
            }
            return element;
        }

        private List<Change> ReadAtom(string body)
        {
            List<Change> changes = new List<Change>();
            foreach (XElement entry in XDocument.Parse(body).Root.Elements(Atom + "entry"))
            {
                XElement category = entry.Elements(Atom + "category").First(c => (string)c.Attribute("label") == "table");
                Table table = store.GetTable((string)category.Attribute("term"));
                Change change = new Change { Table = table == null ? null : table.Name, IsTombstone = (string)entry.Attribute(Sync + "tombstone") == "1" };
                foreach (XElement property in entry.Element(Atom + "content").Element(Metadata + "properties").Elements())
                {
                    string type = table == null ? null : table.ColumnType(property.Name.LocalName);
                    if (type != null)
                    {
                        bool isNull = (string)property.Attribute(Metadata + "null") == "true";
                        change.Values[property.Name.LocalName] = isNull ? null
                            : type == "DateTime" ? XmlConvert.ToDateTime(property.Value, XmlDateTimeSerializationMode.Utc)
                            : SyncStore.Parse(type, property.Value);
                    }
                }
                changes.Add(change);
            }
            return changes;
        }
    }
}
