/*
 * Saves a ClientInfo with DataContractSerializer to a file named by FileName under a caller-given
 * isolated-storage directory, and reads it back. Both methods lock on the IsolatedStorageFile
 * instance, so callers sharing that instance never read and write the file at the same moment.
 * Both methods swallow IsolatedStorageException.
 */
using System.IO;
using System.IO.IsolatedStorage;
using System.Runtime.Serialization;

namespace Microsoft.Synchronization.Offline
{
    [DataContract]
    public class ClientInfo
    {
        // Will contain the account id or anonymous id.
        [DataMember]
        public string UserId { get; set; }

        [DataMember]
        public string ClientId { get; set; }

        [DataMember]
        public bool IsAuthenticated { get; set; }

        /// <summary>
        /// Public and not readonly, and Write and Read both build the path from it; for example,
        /// path "cache" gives "cache" plus the directory separator plus "user".
        /// </summary>
        public static string FileName = "user";

        public void Write(IsolatedStorageFile isoFile, string path)
        {
            lock (isoFile)
            {
                try
                {
                    // FileMode.Create replaces any earlier file. A storage failure leaves nothing
                    // written and is not reported to the caller.
                    using (IsolatedStorageFileStream store = isoFile.OpenFile(path + Path.DirectorySeparatorChar + ClientInfo.FileName, System.IO.FileMode.Create))
                    {
                        DataContractSerializer ser = new DataContractSerializer(typeof(ClientInfo));
                        ser.WriteObject(store, this);
                    }
                }
                catch (IsolatedStorageException)
                {
                }
            }
        }


        /// <summary>
        /// Returns null when the file is missing, when isolated storage fails, or when the content
        /// deserializes to something other than a ClientInfo.
        /// </summary>
        public static ClientInfo Read(IsolatedStorageFile isoFile, string path)
        {
            ClientInfo info = null;
            lock (isoFile)
            {
                if (isoFile.FileExists(path + Path.DirectorySeparatorChar + ClientInfo.FileName))
                {
                    try
                    {
                        using (IsolatedStorageFileStream stream = isoFile.OpenFile(path + Path.DirectorySeparatorChar + ClientInfo.FileName, System.IO.FileMode.Open))
                        {
                            DataContractSerializer ser = new DataContractSerializer(typeof(ClientInfo));
                            info = ser.ReadObject(stream) as ClientInfo;
                        }
                    }
                    catch (IsolatedStorageException)
                    {
                    }
                }
            }
            return info;
        }
    }
}
