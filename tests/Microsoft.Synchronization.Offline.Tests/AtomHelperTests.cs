/*
 * Checks how AtomHelper turns an AtomPub service document into a map from collection name to
 * absolute URI. Relative hrefs resolve against the document's xml:base while absolute hrefs are
 * kept, and once there is more than one workspace each name is qualified by its workspace.
 * Documents of the wrong kind, collections lacking a title or href, and repeated titles are
 * refused with ArgumentException or NotSupportedException.
 */
using System;
using System.Collections.Generic;
using Microsoft.Synchronization.Offline.OData;
using Xunit;

namespace Microsoft.Synchronization.Offline.Tests
{
    public class AtomHelperTests
    {
        private static string ServiceDocument(params string[] workspaces)
        {
            // The root's xml:base is the base that relative collection hrefs resolve against.
            return "<service xmlns='http://www.w3.org/2007/app' xmlns:atom='http://www.w3.org/2005/Atom' xml:base='http://127.0.0.1/sync/'>"
                + string.Concat(workspaces) + "</service>";
        }

        /// <summary>
        /// One titled workspace holding a relative and an absolute href, so both resolution cases
        /// are covered.
        /// </summary>
        private const string Sessions = "<workspace><atom:title>Mix</atom:title>"
            + "<collection href='speaker'><atom:title>speaker</atom:title></collection>"
            + "<collection href='http://127.0.0.1/other/tag'><atom:title>tag</atom:title></collection></workspace>";

        [Fact]
        public void OneWorkspaceNamesCollectionsByTitle()
        {
            Dictionary<string, Uri> collections = AtomHelper.CollectionsFromServiceDocument(ServiceDocument(Sessions));

            Assert.Equal(2, collections.Count);
            // "speaker" is relative and gets the document's base prepended; "tag" keeps its own
            // absolute address.
            Assert.Equal(new Uri("http://127.0.0.1/sync/speaker"), collections["speaker"]);
            Assert.Equal(new Uri("http://127.0.0.1/other/tag"), collections["tag"]);
        }

        [Fact]
        public void TwoWorkspacesQualifyCollectionsByWorkspace()
        {
            string unnamed = "<workspace><collection href='speaker'><atom:title>speaker</atom:title></collection></workspace>";

            Dictionary<string, Uri> collections = AtomHelper.CollectionsFromServiceDocument(ServiceDocument(Sessions, unnamed));

            // With two workspaces a key becomes title, hyphen, workspace name, as "speaker" in
            // "Mix" gives "speaker-Mix"; the untitled second workspace is expected as "unnamed_1".
            Assert.Equal(new[] { "speaker-Mix", "tag-Mix", "speaker-unnamed_1" }, collections.Keys);
            // The same title in two workspaces no longer collides once qualified, and still
            // resolves against the base.
            Assert.Equal(new Uri("http://127.0.0.1/sync/speaker"), collections["speaker-unnamed_1"]);
        }

        [Fact]
        public void RefusesInvalidDocuments()
        {
            // In order: a feed root instead of a service gives ArgumentException, a collection
            // without a title NotSupportedException, one without an href ArgumentException, and
            // two collections titled alike in one workspace NotSupportedException.
            Assert.Throws<ArgumentException>(() => AtomHelper.CollectionsFromServiceDocument("<feed xmlns='http://www.w3.org/2005/Atom'/>"));
            Assert.Throws<NotSupportedException>(() => AtomHelper.CollectionsFromServiceDocument(
                ServiceDocument("<workspace><collection href='speaker'/></workspace>")));
            Assert.Throws<ArgumentException>(() => AtomHelper.CollectionsFromServiceDocument(
                ServiceDocument("<workspace><collection><atom:title>speaker</atom:title></collection></workspace>")));
            Assert.Throws<NotSupportedException>(() => AtomHelper.CollectionsFromServiceDocument(
                ServiceDocument("<workspace><collection href='a'><atom:title>speaker</atom:title></collection>"
                    + "<collection href='b'><atom:title>speaker</atom:title></collection></workspace>")));
        }
    }
}
