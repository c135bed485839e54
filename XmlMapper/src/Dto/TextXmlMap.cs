/*
 * Wraps XML held in memory rather than on disk. The byte constructor does the work: it picks a
 * name, parses the bytes through the overridable ParseDocument and keeps the array as Content. The
 * string and stream constructors convert their input to bytes and chain to it. There is no file,
 * so Info stays null and LastWriteTime reports the current time.
 */
using System;
using System.IO;
using System.Xml.Linq;
using static XmlMapper.Utils;

namespace XmlMapper.Dto
{
    /// <summary>
    /// Treats a text content as XML file.
    /// </summary>
    public class TextXmlMap : AbstractXmlMap
    {


        public override XDocument Document
        {
            get;
        }

        public override string FilePath
        {
            get;
        }

        public override string FileName
        {
            get;
        }

        public override FileInfo Info
        {
            // Never assigned, so it is always null for this class.
            get;
        }

        public override byte[] Content
        {
            get;
        }

        public override DateTime LastWriteTime
        {
            get
            {
                // Read anew on each call, so two reads return different times.
                return DateTime.Now;
            }
        }



        //*************** Constructor ***************


        /// <summary>
        /// Initialize the document.
        /// </summary>
        /// <param name="content">The content to analyze.</param>
        /// <param name="fileName">The XML file name. (Can be <code>null</code> to give an default name based on a generated md5 hash.)</param>
        /// <param name="filePath">The XML file path. (Same as the <code>fileName</code> if <code>null</code>.)</param>
        public TextXmlMap(byte[] content, string fileName = null, string filePath = null)
        {
            // Without a name, one is built from the MD5 hash of the content, so the same bytes
            // always give the same name. When a name is given, the hash is not computed.
            FileName = fileName ?? "TEST." + Utils.CalculateMd5Hash(content) + ".XML";
            // A null path falls back to the file name.
            FilePath = filePath ?? FileName;
            using (var stream = new MemoryStream(content))
            {
                // If parsing throws, the constructor throws and no instance is produced. The
                // memory stream is disposed right after parsing.
                Document = ParseDocument(stream);
            }
            // The caller's array is kept as it is, not copied.
            Content = content;
        }
        /// <summary>
        /// Initialize the document.
        /// </summary>
        /// <param name="content">The content to analyze.</param>
        /// <param name="fileName">The XML file name. (Can be <code>null</code> to give an default name based on a generated md5 hash.)</param>
        /// <param name="filePath">The XML file path. (Same as the <code>fileName</code> if <code>null</code>.)</param>
        public TextXmlMap(string content, string fileName = null, string filePath = null)
            : this(content: Utils.EncodeUtf8(content), 
                  fileName: fileName,
                  filePath: filePath)
        { }
        /// <summary>
        /// Initialize the document.
        /// </summary>
        /// <param name="content">The stream of content to analyze.</param>
        /// <param name="fileName">The XML file name. (Can be <code>null</code> to give an default name based on a generated md5 hash.)</param>
        /// <param name="filePath">The XML file path. (Same as the <code>fileName</code> if <code>null</code>.)</param>
        public TextXmlMap(Stream content, string fileName = null, string filePath = null)
            : this(content: Utils.ReadStream(content),
                  fileName: fileName,
                  filePath: filePath)
        { }
    }
}
