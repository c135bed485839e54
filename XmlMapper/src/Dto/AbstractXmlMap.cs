/*
 * Base class for an XML input. Subclasses supply the path, bytes, name, file info and parsed
 * document, while this class parses streams and keeps a per-instance bag of reference values. A
 * file whose extension is .p7m, in any case, is copied to a temporary file and verified and
 * extracted by Chilkat Crypt2 into a second temporary file, which is then parsed; any other stream
 * is parsed directly. The static constructor unlocks the Chilkat bundle before the type is first
 * used.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using Chilkat;
using System.Xml.Linq;

namespace XmlMapper.Dto
{
    public abstract class AbstractXmlMap : IXmlMap
    {
        public abstract string FilePath { get; }

        public abstract byte[] Content { get; }

        public abstract XDocument Document { get; }
        
        public abstract string FileName { get; }

        public abstract FileInfo Info { get; }
        /// <summary>
        /// The getter reads the dictionary directly, so an unknown key throws KeyNotFoundException;
        /// the setter adds the key or replaces its value.
        /// </summary>
        public object this[string index]
        {
            get
            {
                return this._refValues[index];
            }
            set
            {
                this._refValues[index] = value;
            }
        }

        /// <summary>
        /// Requires a loaded document with a root element.
        /// </summary>
        public string RootNode => Document.Root.Name.LocalName;
        
        public abstract DateTime LastWriteTime { get; }

        private readonly Dictionary<string, object> _refValues = new Dictionary<string, object>(); 

        static AbstractXmlMap()
        {
            Chilkat.Global glob = new Global();
            glob.UnlockBundle("CHILKAT_UNLOCK_CODE");
        }

        /// <summary>
        /// Returns a new dictionary holding toClone's entries, with this map's values winning on a
        /// shared key; toClone itself is not changed.
        /// </summary>
        public IDictionary<string, object> PutFurtherRefValues(IDictionary<string, object> toClone)
        {
            var ret = new Dictionary<string, object>();

            foreach(var item in toClone)
            {
                ret[item.Key] = item.Value;
            }

            foreach(var item in this._refValues)
            {
                ret[item.Key] = item.Value;
            }

            return ret;
        }

        protected virtual XDocument ParseDocument(Stream stream)
        {
            XDocument doc;
            // Upper-casing makes the check match .p7m, .P7M and mixed-case forms alike.
            if (Path.GetExtension(FileName).ToUpperInvariant()==".P7M" )
            {
                // GetTempFileName also creates an empty file without the extension; both are
                // removed below with the files that carry the extension.
                var tempP7m = Path.GetTempFileName();
                var tempXML = Path.GetTempFileName();
                var pathP7m = tempP7m + ".P7M";
                var pathXML = tempXML + ".xml";
                try
                {
                    using (var fileStream = File.OpenWrite(pathP7m))
                    {
                        // Copies from the stream's current position to its end.
                        stream.CopyTo(fileStream); 
                    }
                    // Throws NotValidP7MException if verification fails; the finally block still
                    // deletes every temporary file.
                    GetXMLFromP7M(pathP7m, pathXML);
                    using (var xmlStream = File.OpenRead(pathXML))
                    {
                        doc = LoadDocument(xmlStream);
                    }
                }
                finally
                {
                    if (File.Exists(pathP7m))
                    {
                        File.Delete(pathP7m);
                    }
                    if (File.Exists(pathXML))
                    {
                        File.Delete(pathXML);
                    }
                    File.Delete(tempP7m);
                    File.Delete(tempXML);
                }
            }
            else
            {
                doc = LoadDocument(stream);
            }
            return doc;
        }

        private static XDocument LoadDocument(Stream stream)
        {
            // DTDs are parsed, and with a null resolver no external resources are fetched while
            // reading.
            var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Parse, XmlResolver = null };
            using (var reader = XmlReader.Create(stream, settings))
            {
                return XDocument.Load(reader);
            }
        }

        private void GetXMLFromP7M(string pathP7M, string pathXML)
        {
            var crypt = new Chilkat.Crypt2();
            // VerifyP7M returns false on failure, and that result becomes an exception here.
            bool success = crypt.VerifyP7M(pathP7M, pathXML);
            if (!success)
            {
                throw new NotValidP7MException();
            }
           
        }

        /// <summary>
        /// Subclasses may override this to mark an input as unusable; by default no file is
        /// invalid.
        /// </summary>
        public virtual bool InvalidFile => false;
    }

    /// <summary>
    /// Thrown when a .p7m file cannot be verified or extracted.
    /// </summary>
    public class NotValidP7MException : Exception
    {
        public NotValidP7MException():base("FIle .P7M non valido") { }
    }
}
