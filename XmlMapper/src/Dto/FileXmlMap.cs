/*
 * Loads an XML document from a path on disk. The constructor checks that the file exists, stores
 * its path and name, and parses it once through the overridable ParseDocument. The raw bytes and
 * the FileInfo are read lazily on first use and then cached for later calls.
 */
using System;
using System.IO;
using System.Xml.Linq;
using static XmlMapper.Utils;

namespace XmlMapper.Dto
{
    /// <summary>
    /// Treats a XML file as XML file.
    /// </summary>
    public class FileXmlMap : AbstractXmlMap
    {
        public override string FilePath
        {
            get;
        }

        public override string FileName
        {
            get;
        }

        private FileInfo _file = null;
        public override FileInfo Info
        {
            get
            {
                // Created on first access and then reused. The constructor already triggers it
                // when it opens the file for parsing.
                if (_file == null)
                    _file = new FileInfo(FilePath);
                return _file;
            }
        }

        private readonly XDocument _document;
        public override XDocument Document
        {
            get
            {
                return _document;
            }
        }

        private byte[] _content;

        public override byte[] Content
        {
            get
            {
                // Read from disk on first access, not at parse time, so it reflects the file as it
                // is then. Later calls return the cached array.
                if (_content == null)
                {
                    using (var stream = Info.OpenRead())
                    {
                        _content = Utils.ReadStream(stream);
                    }
                }
                return _content;
            }
        }
        
        public override DateTime LastWriteTime
        {
            get
            {
                // Comes from the cached FileInfo, which keeps the attributes it first loaded until
                // it is refreshed.
                return Info.LastWriteTime;
            }
        }





        public FileXmlMap(string filePath)
        {
            // A missing file fails here with an IOException naming the path, before anything is
            // parsed.
            if (!File.Exists(filePath))
                throw new IOException(string.Format("The file \"{0}\" doesn't exists", filePath));
            
            FilePath = filePath;
            FileName = Path.GetFileName(filePath);

            using (var stream = Info.OpenRead())
            {
                // ParseDocument is virtual, so a subclass override runs here, before the subclass
                // constructor body. The stream is closed right after parsing.
                _document = ParseDocument(stream);
            }
        }
    }
}
