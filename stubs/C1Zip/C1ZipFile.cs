// Stand-in for ComponentOne's zip library (C1.C1Zip), which is not served: only the members the
// execution engine calls, written over System.IO.Compression.
using System.IO;
using System.IO.Compression;

namespace C1.C1Zip
{
    /// <summary>
    /// A zip archive on disk. The constructor creates a new, empty archive at the path.
    /// </summary>
    public class C1ZipFile
    {
        public C1ZipFile(string fileName)
        {
            FileName = fileName;
            using (ZipFile.Open(fileName, ZipArchiveMode.Create))
            {
            }
            Entries = new C1ZipEntryCollection(this);
        }

        public string FileName { get; }

        public C1ZipEntryCollection Entries { get; }
    }

    /// <summary>
    /// The entries of an archive; adding a file stores it in the archive at once.
    /// </summary>
    public class C1ZipEntryCollection
    {
        private readonly C1ZipFile _zip;

        internal C1ZipEntryCollection(C1ZipFile zip)
        {
            _zip = zip;
        }

        public void Add(string fileName)
        {
            using (var archive = ZipFile.Open(_zip.FileName, ZipArchiveMode.Update))
            {
                archive.CreateEntryFromFile(fileName, Path.GetFileName(fileName));
            }
        }
    }
}
