using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Hashing;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Xml;
using System.Xml.Serialization;
using C1.C1Zip;

namespace Brimerel.MIP.Platform.Domain.FileSerialization
{
    public static class SerializationMethods
    {
        /// <summary>
        /// Writes the object as DataContract XML and returns the SHA-256 of the file.
        /// </summary>
        public static byte[] DcSaveToFileAndHash<T>(this T item, string path, IEnumerable<Type> knownTypes, bool indent)
        {
            var serializer = new DataContractSerializer(typeof(T), knownTypes);
            return SaveAndHash(path, indent, writer => serializer.WriteObject(writer, item));
        }

        /// <summary>
        /// Writes the container through XmlSerializer and returns the SHA-256 of the file.
        /// </summary>
        public static byte[] XmlSaveToFileAndHash(this SessionContainer container, string path, Type[] extraTypes, bool indent)
        {
            var serializer = new XmlSerializer(typeof(SessionContainer), extraTypes);
            return SaveAndHash(path, indent, writer => serializer.Serialize(writer, container));
        }

        /// <summary>
        /// The CRC-32 of the archive file; false when it can't be read.
        /// </summary>
        public static bool CalculateCrc(C1ZipFile zip, out uint crc)
        {
            try
            {
                crc = Crc32.HashToUInt32(File.ReadAllBytes(zip.FileName));
                return true;
            }
            catch (IOException)
            {
                crc = 0;
                return false;
            }
        }

        private static byte[] SaveAndHash(string path, bool indent, Action<XmlWriter> write)
        {
            using (var writer = XmlWriter.Create(path, new XmlWriterSettings { Indent = indent }))
            {
                write(writer);
            }
            return SHA256.HashData(File.ReadAllBytes(path));
        }
    }
}
