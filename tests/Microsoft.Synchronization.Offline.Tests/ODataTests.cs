/*
 * Tests the Atom pieces of the OData sync path: FeedCursor walking a feed's entries and next-page
 * link through nested xml:base scopes, DefaultRowCracker typing Atom date elements, and
 * ODataAtomSerializer round-tripping an upload feed. Every feed is built in memory from a string
 * or written to a MemoryStream and read back, so no service is involved.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Microsoft.Synchronization.Offline.OData;
using Xunit;

namespace Microsoft.Synchronization.Offline.Tests
{
    /// <summary>
    /// The OData Atom feeds that the sync manager reads and writes
    /// </summary>
    public class ODataTests
    {
        private static FeedCursor Cursor(string feed)
        {
            // The feed string as UTF-8 bytes, read from the stream's start.
            return new FeedCursor(new MemoryStream(Encoding.UTF8.GetBytes(feed)));
        }

        [Fact]
        public void FeedCursorEndsEachBaseWithItsElement()
        {
            // Each nested element sets an xml:base; the entry after them must still be found, and
            // the end of the feed ends the walk.
            FeedCursor nested = Cursor("<feed xmlns='http://www.w3.org/2005/Atom'>"
                + "<a xml:base='http://127.0.0.1/one/'><b xml:base='two/'></b></a><entry><id>e</id></entry></feed>");
            Assert.True(nested.MoveNext());
            Assert.Equal(AtomHelper.AtomNamespace + "entry", nested.Current.Name);
            Assert.False(nested.MoveNext());

            FeedCursor empty = Cursor("<feed xmlns='http://www.w3.org/2005/Atom' xml:base='http://127.0.0.1/sync/'>"
                + "<a xml:base='one/'><b/></a><link rel='next' href='next'/></feed>");
            Assert.False(empty.MoveNext());
            // "next" resolves against the feed's base, not the inner "one/", which shows that base
            // ended with its element.
            Assert.Equal(new Uri("http://127.0.0.1/sync/next"), empty.NextPageLink);
        }

        [Fact]
        public void RowCrackerTypesAtomDates()
        {
            XElement entry = XElement.Parse("<entry xmlns='http://www.w3.org/2005/Atom'><published>2010-03-15T09:00:00Z</published></entry>");

            IRow row = new DefaultRowCracker().LoadRow(entry, null, null);

            XName published = AtomHelper.AtomNamespace + "published";
            // An Atom date with a "Z" suffix comes back as a UTC DateTime with column type
            // DateTime, not as text.
            Assert.Equal(new DateTime(2010, 3, 15, 9, 0, 0, DateTimeKind.Utc), row.GetValue(published));
            Assert.Equal(typeof(DateTime), row.GetColumnType(published));
        }

        /// <summary>
        /// Covers a byte array, a TimeSpan, a nullable int, a nullable DateTime and a public field
        /// beside the properties.
        /// </summary>
        public class Recording
        {
            public Guid Id { get; set; }
            public byte[] Data { get; set; }
            public TimeSpan Length { get; set; }
            public int? Rating { get; set; }
            public DateTime? Heard { get; set; }
            public string Note;
        }

        [Fact]
        public void UploadFeedKeepsEveryValue()
        {
            ODataAtomSerializer serializer = new ODataAtomSerializer();
            serializer.AddTableMapping<Recording>("recording", r => r.Id);
            Recording full = new Recording { Id = Guid.NewGuid(), Data = new byte[] { 1, 2, 3 }, Length = TimeSpan.FromMinutes(75), Rating = 4, Heard = new DateTime(2010, 3, 15, 9, 0, 0, DateTimeKind.Utc), Note = "encore" };
            // Only Id is set, so Data, Rating, Heard and Note are null and Length is zero.
            Recording blank = new Recording { Id = Guid.NewGuid() };
            ODataServiceChanges changes = new ODataServiceChanges();
            changes.Data["recording"] = new List<object> { new ChangeWrapper<Recording> { Entity = full }, new ChangeWrapper<Recording> { Entity = blank } };
            MemoryStream feed = new MemoryStream();

            serializer.WriteData("http://127.0.0.1/sync/", changes, feed);

            // Entries are read back in the order written, each wrapped as
            // ChangeWrapper<Recording>.
            List<Recording> read = serializer.ReadData(new MemoryStream(feed.ToArray())).Data["recording"].Select(o => ((ChangeWrapper<Recording>)o).Entity).ToList();
            Assert.Equal(full.Data, read[0].Data);
            Assert.Equal(full.Length, read[0].Length);
            Assert.Equal(full.Rating, read[0].Rating);
            Assert.Equal(full.Heard, read[0].Heard);
            Assert.Equal(full.Note, read[0].Note);
            Assert.Equal(blank.Id, read[1].Id);
            // Unset nullable values must come back null, not as defaults or empty values.
            Assert.Null(read[1].Data);
            Assert.Null(read[1].Rating);
            Assert.Null(read[1].Heard);
            Assert.Null(read[1].Note);
        }
    }
}
