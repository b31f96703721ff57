// Stand-in for the archive server client: the archive is the folder at the setting ArchivePath,
// and a stored file is written there as "<file id>_<file name>".
using System;
using System.Configuration;
using System.IO;

namespace AlneDex.Archive.Client
{
    public class ClientArchive
    {
        /// <summary>Stores the bytes under a new file id and returns that id.</summary>
        public string StorePublicFileFromByteArr(string fileName, byte[] content)
        {
            var folder = ConfigurationManager.AppSettings["ArchivePath"];
            var fileId = Guid.NewGuid().ToString("N");
            Directory.CreateDirectory(folder);
            File.WriteAllBytes(Path.Combine(folder, fileId + "_" + fileName), content);
            return fileId;
        }
    }
}
