using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;


namespace XmlMapper.Dto
{
    /// <summary>
    /// Manages documents used in imports.
    /// </summary>
    public interface IXmlMap
    {
        /// <summary>
        /// The file name of the document.
        /// </summary>
        string FileName
        {
            get;
        }

        /// <summary>
        /// The file path of the document.
        /// </summary>
        string FilePath
        {
            get;
        }

        /// <summary>
        /// The associated document.
        /// </summary>
        XDocument Document
        {
            get;
        }
        /// <summary>
        /// The file informations on the document.
        /// </summary>
        FileInfo Info
        {
            get;
        }
        /// <summary>
        /// The content of the document (or <code>null</code> if not applicable).
        /// </summary>
        byte[] Content
        {
            get;
        }

        /// <summary>
        /// The last datetime the document was modified at.
        /// </summary>
        DateTime LastWriteTime
        {
            get;
        }

        /// <summary>
        /// The root node name.
        /// </summary>
        string RootNode
        {
            get;
        }





        /// <summary>
        /// Putting all references in the given collection to have the same references values when cloning.
        /// </summary>
        /// <param name="toClone">The set of reference values to keep.</param>
        /// <returns>The list of keep reference values.</returns>
        IDictionary<string, object> PutFurtherRefValues(IDictionary<string, object> toClone);
        object this[string index] { get; set; }

        bool InvalidFile
        {
            get;
        }
        
    }
}
