/*
 * Persists the last sync time as XML in the application's isolated storage, under one fixed file
 * name, using DataContractSerializer. Write replaces the file. Read restores it. Both swallow
 * every exception: a failed write is silent, and a missing, unreadable or mismatched file yields a
 * fresh LocalInfo whose LastSync is null.
 */
using System;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.IO.IsolatedStorage;
using System.IO;

namespace Elrivan.Ux
{
    [DataContract]
    public class LocalInfo
    {
        // The last time the sessions were synchronized
        [DataMember]
        public DateTime? LastSync { get; set; }

        public void Write()
        {
            try
            {
                IsolatedStorageFile iso = IsolatedStorageFile.GetUserStoreForApplication();
                // FileMode.Create truncates any existing file, so each write fully replaces the
                // previous contents.
                using (IsolatedStorageFileStream isoFile = iso.OpenFile(FileName, System.IO.FileMode.Create))
                {
                    DataContractSerializer s = new DataContractSerializer(typeof(LocalInfo));
                    s.WriteObject(isoFile, this);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// The single file name shared by Read and Write.
        /// </summary>
        private static string FileName = "session";
        public static LocalInfo Read()
        {
            try
            {
                LocalInfo l = null;

                IsolatedStorageFile domain = IsolatedStorageFile.GetUserStoreForApplication();
                if (domain.FileExists(FileName))
                {
                    // A read or deserialization failure leaves l null, which falls through to the
                    // default below.
                    try
                    {
                        using (IsolatedStorageFileStream isoFile = domain.OpenFile(FileName, System.IO.FileMode.Open))
                        {
                            DataContractSerializer s = new DataContractSerializer(typeof(LocalInfo));
                            // If the stored object is not a LocalInfo, as yields null and a
                            // default instance is returned.
                            l = s.ReadObject(isoFile) as LocalInfo;
                        }
                    }
                    catch
                    { }
                }
                // Callers always receive a non-null instance.
                return l ?? new LocalInfo();
            }
            catch
            {
                return new LocalInfo();
            }
        }
    }
}
