namespace Microsoft.Synchronization.Offline.OData
{
    using System;
    using System.Xml;
    using System.IO;
    using System.Xml.Linq;
    using System.Collections.Generic;

    /// <summary>
    /// This is a convenience class used to parse an OData entityset XML stream.
    /// </summary>
    /// <remarks>
    /// The behavior of this class is to iterate over the underlying object context/OData feed in an effecient, low-memory scenario, where each
    /// call to MoveNext() is required to bring the next object into memory out of the stream. The accessor method for returning the underlying
    /// XElement object is the Current property.
    /// </remarks>
    internal class FeedCursor
    {
        /// <summary>
        /// The caller owns the stream; this class does not close it or the reader.
        /// </summary>
        private Stream stream;

        private XmlReader reader;

        private XElement current;

        /// <summary>
        /// True until the first MoveNext, which checks the root element.
        /// </summary>
        private bool bof = true;

        /// <summary>
        /// Depth counts the open elements inside the current xml:base scope. The scope ends when
        /// Depth returns to zero.
        /// </summary>
        private Pair baseUrl;

        /// <summary>
        /// Outer xml:base scopes wait here and are restored when the inner scope closes.
        /// </summary>
        private Stack<Pair> baseUrlStack;

        private Uri nextPageLink;

        public FeedCursor(Stream stream)
        {
            this.stream = stream;
            this.reader = XmlReader.Create(stream);
        }

        public Uri NextPageLink
        {
            get
            {
                return this.nextPageLink;
            }
            private set
            {
                this.nextPageLink = value;
            }
        }

        /// <summary>
        /// This is the xml:base in scope at the reader's position, for resolving relative links in
        /// Current.
        /// </summary>
        public Uri BaseUrl
        {
            get
            {
                if (this.baseUrl != null)
                {
                    return this.baseUrl.Url;
                }

                return null;
            }
        }

        public XElement Current
        {
            get
            {
                return this.current;
            }
        }

        public bool MoveNext()
        {
            if (this.bof)
            {
                this.bof = false;
                // A document whose root is a single entry returns that entry. The next call reads
                // to the end and returns false.
                this.reader.MoveToContent();
                if (AtomHelper.IsAtomElement(this.reader, "entry"))
                {
                    this.current = (XElement)XNode.ReadFrom(this.reader);
                    return true;
                }
                else if (!AtomHelper.IsAtomElement(this.reader, "feed"))
                {
                    // Any root other than an Atom feed or entry is rejected.
                    throw new InvalidOperationException("Not atom feed or entry");
                }

                this.HandleXmlBase();
            }

            do
            {
                // ReadFrom leaves the reader on the node after the element. That is why the loop
                // checks the current node before calling Read. Entries and anchors bypass
                // HandleXmlBase, so their own xml:base is not tracked, and links inside them never
                // reach the next-link check.
                if (AtomHelper.IsAtomElement(this.reader, "entry"))
                {
                    this.current = (XElement)XNode.ReadFrom(this.reader);
                    return true;
                }

                if (AtomHelper.IsSyncElement(this.reader, "anchor"))
                {
                    this.current = (XElement)XNode.ReadFrom(this.reader);
                    return true;
                }

                this.HandleXmlBase();

                // The last next link seen wins, and an empty href clears it. A relative href with
                // no base in scope makes new Uri throw UriFormatException.
                if (AtomHelper.IsAtomElement(this.reader, "link") && "next".Equals(this.reader.GetAttribute("rel"), StringComparison.OrdinalIgnoreCase))
                {
                    string href = this.reader.GetAttribute("href");
                    if (string.IsNullOrEmpty(href))
                    {
                        this.NextPageLink = null;
                    }
                    else
                    {
                        this.NextPageLink = this.baseUrl == null ? new Uri(href) : new Uri(this.baseUrl.Url, href);
                    }
                }
            } 
            while (this.reader.Read());

            return false;
        }

        private void HandleXmlBase()
        {
            if (this.reader.NodeType == XmlNodeType.Element)
            {
                string baseAttr;
                if ((baseAttr = this.reader.GetAttribute("xml:base")) != null)
                {
                    // An xml element with xml:base attribute, push the last base url onto an internal stack
                    if (this.baseUrl != null)
                    {
                        if (this.baseUrlStack == null)
                        {
                            this.baseUrlStack = new Stack<Pair>();
                        }

                        this.baseUrlStack.Push(this.baseUrl);
                    }

                    // An element carrying xml:base starts its own scope at depth 1. With no outer
                    // base, the value must be an absolute URI.
                    this.baseUrl = new Pair(this.baseUrl == null ? new Uri(baseAttr) : new Uri(this.baseUrl.Url, baseAttr), 1);
                }
                else if (this.baseUrl != null && !this.reader.IsEmptyElement)
                {
                    // An xml element without xml:base attribute, that has an end element, increase the depth
                    this.baseUrl.Depth++;
                }
            }
            else if (this.reader.NodeType == XmlNodeType.EndElement)
            {
                // Only non-empty elements raise the depth, so each end element lowers it by one.
                if (this.baseUrl != null)
                {
                    // An xml element closes, decrease the depth
                    this.baseUrl.Depth--;

                    // If the current element depth is 0, we step out of the current xml:base scope
                    if (this.baseUrl.Depth == 0)
                    {
                        // If any xml:base element is cached, retreive the last processed xml:base element as the current
                        this.baseUrl = this.baseUrlStack == null || this.baseUrlStack.Count == 0 ? null : this.baseUrlStack.Pop();
                    }
                }
            }
        }
        
        private class Pair
        {
            public Uri Url;

            public int Depth;

            public Pair(Uri url, int depth)
            {
                this.Url = url;
                this.Depth = depth;
            }
        }
    }
}
