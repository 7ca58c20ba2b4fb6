using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text;

namespace Microsoft.Synchronization.Offline
{
    /// <summary>
    /// Keeps the offline cache in a folder of the application's isolated storage. Every local change,
    /// every response from the service and every snapshot of the tables is written to a file of its own,
    /// numbered in the order it was written, so that ReadCache can replay them in that order.
    /// </summary>
    internal class CacheDiskManager : IDisposable
    {
        private const string LockFileName = "lock";
        /// <summary>
        /// The number is padded to ten digits: file 42 holding a response is "0000000042.Response",
        /// and a change to table Speakers adds its name, "0000000043.Change.Speakers".
        /// </summary>
        private const string FileNameFormat = "{0:D10}.{1}";

        private IsolatedStorageFile isoFile;
        private IsolatedStorageFileStream lockStream;
        private string cachePath;
        private bool isOdata;
        private long lastFileNumber;
        private Dictionary<string, Type> tableTypes;
        private Dictionary<string, CacheChangeReader> changeReaders;

        /// <summary>
        /// Opens the cache folder and holds it until Dispose, so that only one cache at a time uses it
        /// </summary>
        /// <param name="cachePath">The folder in isolated storage</param>
        /// <param name="isOdata">Whether the cache holds OData objects rather than JSON strings</param>
        public CacheDiskManager(string cachePath, bool isOdata)
        {
            this.cachePath = cachePath;
            this.isOdata = isOdata;
            this.tableTypes = new Dictionary<string, Type>();
            this.changeReaders = new Dictionary<string, CacheChangeReader>();
            this.isoFile = IsolatedStorageFile.GetUserStoreForApplication();

            try
            {
                this.isoFile.CreateDirectory(cachePath);
                // FileShare.None on the held lock file makes a second manager on the same folder
                // fail here until this one is disposed.
                this.lockStream = this.isoFile.OpenFile(GetPath(LockFileName), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            }
            catch (IsolatedStorageException e)
            {
                // Dispose will never run for an object that failed to construct, so the store is
                // released here.
                this.isoFile.Dispose();
                throw new OfflineCacheException("The cache " + cachePath + " is already open", e);
            }

            // Numbering continues after the highest stored file. An empty folder gives 0, so the
            // first file written is 1.
            this.lastFileNumber = GetCacheFiles().Select(f => GetFileNumber(f)).DefaultIfEmpty(0).Max();
        }

        public void AddTable<T>(string tableName)
        {
            this.tableTypes[tableName] = typeof(T);
            this.changeReaders[tableName] = new CacheChangeReader<T>();
        }

        public ClientInfo ReadClientInfo()
        {
            return ClientInfo.Read(this.isoFile, this.cachePath);
        }

        public void WriteClientInfo(ClientInfo info)
        {
            info.Write(this.isoFile, this.cachePath);
        }

        /// <summary>
        /// Deletes every change, response and snapshot stored for the cache
        /// </summary>
        public void ClearCache()
        {
            lock (this.isoFile)
            {
                // lastFileNumber + 1 removes every numbered file. Numbering is not reset, so later
                // files continue past the deleted ones.
                DeleteFilesBefore(this.lastFileNumber + 1);
            }
        }

        /// <summary>
        /// Stores one change made to an item of the table
        /// </summary>
        public void WriteChangeFile<T>(ItemChange<T> change, string tableName)
        {
            lock (this.isoFile)
            {
                // Split into at most three parts on reading, so a table name containing dots still
                // comes back whole.
                string fileName = NextFileName(FileType.Change) + "." + tableName;
                // CreateNew throws rather than overwrite a file that already has this number.
                using (IsolatedStorageFileStream stream = this.isoFile.OpenFile(GetPath(fileName), FileMode.CreateNew))
                {
                    new DataContractJsonSerializer(typeof(ItemChange<T>)).WriteObject(stream, change);
                }
            }
        }

        /// <summary>
        /// Stores the changes downloaded from the service, a JsonServiceChanges or an ODataServiceChanges
        /// </summary>
        public void WriteResponse(object changes)
        {
            lock (this.isoFile)
            {
                WriteChanges(NextFileName(FileType.Response), changes, typeof(ChangeWrapper<>));
            }
        }

        /// <summary>
        /// Stores a snapshot of all the tables, after which nothing stored before it is needed
        /// </summary>
        public void WriteCollection(object snapshot)
        {
            lock (this.isoFile)
            {
                string fileName = NextFileName(FileType.Collection);
                WriteChanges(fileName, snapshot, typeof(ItemChange<>));
                // The snapshot is written before older files are deleted. Only numbers below the
                // snapshot's are removed, so the snapshot itself stays.
                DeleteFilesBefore(GetFileNumber(fileName));
            }
        }

        /// <summary>
        /// Replays everything stored into the cache's tables, in the order it was written
        /// </summary>
        public void ReadCache(OfflineDataCache cache)
        {
            lock (this.isoFile)
            {
                foreach (string fileName in GetCacheFiles())
                {
                    string[] parts = fileName.Split(new char[] { '.' }, 3, StringSplitOptions.None);
                    // The case-sensitive parse matches because the name was written from the same
                    // enum value.
                    FileType fileType = (FileType)Enum.Parse(typeof(FileType), parts[1], false);

                    using (IsolatedStorageFileStream stream = this.isoFile.OpenFile(GetPath(fileName), FileMode.Open))
                    {
                        if (fileType == FileType.Change)
                        {
                            // AddTable must have been called for every table with stored changes,
                            // or this lookup throws.
                            cache.ItemRead(parts[2], this.changeReaders[parts[2]].ReadChange(stream));
                            continue;
                        }

                        // Responses and snapshots are both stored as JsonServiceChanges. ToOData
                        // is given the same change type that WriteResponse or WriteCollection
                        // wrote with.
                        JsonServiceChanges changes = (JsonServiceChanges)new DataContractJsonSerializer(typeof(JsonServiceChanges)).ReadObject(stream);
                        if (fileType == FileType.Response && this.isOdata)
                        {
                            cache.ProcessChanges(ToOData(changes, typeof(ChangeWrapper<>)));
                        }
                        else if (fileType == FileType.Response)
                        {
                            cache.ProcessChanges(changes);
                        }
                        else if (this.isOdata)
                        {
                            cache.ReadCollectionChanges(ToOData(changes, typeof(ItemChange<>)));
                        }
                        else
                        {
                            cache.ReadCollectionChanges(changes);
                        }
                    }
                }
            }
        }

        public void Dispose()
        {
            if (this.lockStream != null)
            {
                this.lockStream.Dispose();
                this.lockStream = null;
                // The store is disposed only together with the lock stream, so a second Dispose
                // does nothing.
                this.isoFile.Dispose();
            }
        }

        /// <summary>
        /// Writes the changes as a JsonServiceChanges; the objects of OData changes, each of the type
        /// <paramref name="changeType"/> made for its table, are written as JSON strings
        /// </summary>
        private void WriteChanges(string fileName, object changes, Type changeType)
        {
            JsonServiceChanges jsonChanges = changes as JsonServiceChanges;
            if (jsonChanges == null)
            {
                ODataServiceChanges odataChanges = (ODataServiceChanges)changes;
                // The OData anchor is stored in the knowledge field, and ToOData reads it back
                // from there.
                jsonChanges = new JsonServiceChanges { SerializedEncodedKnowledge = odataChanges.Anchor };
                foreach (var table in odataChanges.Data)
                {
                    // tableTypes must hold every table in the changes, or this lookup throws.
                    DataContractJsonSerializer serializer = new DataContractJsonSerializer(changeType.MakeGenericType(this.tableTypes[table.Key]));
                    List<string> items = new List<string>();
                    foreach (object item in table.Value)
                    {
                        using (MemoryStream stream = new MemoryStream())
                        {
                            serializer.WriteObject(stream, item);
                            items.Add(Encoding.UTF8.GetString(stream.ToArray(), 0, (int)stream.Length));
                        }
                    }

                    jsonChanges.Tables[table.Key] = items;
                }
            }

            using (IsolatedStorageFileStream stream = this.isoFile.OpenFile(GetPath(fileName), FileMode.CreateNew))
            {
                new DataContractJsonSerializer(typeof(JsonServiceChanges)).WriteObject(stream, jsonChanges);
            }
        }

        /// <summary>
        /// Reads the JSON strings written by WriteChanges back into the objects of OData changes
        /// </summary>
        private ODataServiceChanges ToOData(JsonServiceChanges changes, Type changeType)
        {
            ODataServiceChanges odataChanges = new ODataServiceChanges { Anchor = changes.SerializedEncodedKnowledge };
            foreach (var table in changes.Tables)
            {
                DataContractJsonSerializer serializer = new DataContractJsonSerializer(changeType.MakeGenericType(this.tableTypes[table.Key]));
                odataChanges.Data[table.Key] = table.Value
                    .Select(item => serializer.ReadObject(new MemoryStream(Encoding.UTF8.GetBytes(item))))
                    .ToList();
            }

            return odataChanges;
        }

        private string NextFileName(FileType fileType)
        {
            // The number is taken before the file is written, so a failed write leaves a gap.
            // Ordering by number does not depend on the numbers being consecutive.
            this.lastFileNumber++;
            return string.Format(CultureInfo.InvariantCulture, FileNameFormat, this.lastFileNumber, fileType);
        }

        private void DeleteFilesBefore(long fileNumber)
        {
            foreach (string fileName in GetCacheFiles().Where(f => GetFileNumber(f) < fileNumber))
            {
                this.isoFile.DeleteFile(GetPath(fileName));
            }
        }

        /// <summary>
        /// The numbered files of the cache, in the order they were written
        /// </summary>
        private IEnumerable<string> GetCacheFiles()
        {
            long number;
            return this.isoFile.GetFileNames(GetPath("*"))
                .Where(f => f.IndexOf('.') > 0 && long.TryParse(f.Substring(0, f.IndexOf('.')), NumberStyles.None, CultureInfo.InvariantCulture, out number))
                .OrderBy(f => GetFileNumber(f))
                .ToList();
        }

        private static long GetFileNumber(string fileName)
        {
            return long.Parse(fileName.Substring(0, fileName.IndexOf('.')), CultureInfo.InvariantCulture);
        }

        private string GetPath(string fileName)
        {
            return this.cachePath + Path.DirectorySeparatorChar + fileName;
        }
    }
}
