using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Xml.Linq;

namespace XmlMapper.Dto
{
    /// <summary>
    /// Treats a text content as XML file.
    /// </summary>
    public class ErrorTextXmlMap : TextXmlMap
    {


        //*************** Constructor ***************


        /// <summary>
        /// Initialize the document.
        /// </summary>
        /// <param name="content">The content to analyze.</param>
        /// <param name="fileName">The XML file name. (Can be <code>null</code> to give an default name based on a generated md5 hash.)</param>
        /// <param name="filePath">The XML file path. (Same as the <code>fileName</code> if <code>null</code>.)</param>
        public ErrorTextXmlMap(byte[] content, string fileName = null, string filePath = null)
            : base(content, fileName, filePath)
        { }

        /// <summary>
        /// Initialize the document.
        /// </summary>
        /// <param name="content">The content to analyze.</param>
        /// <param name="fileName">The XML file name. (Can be <code>null</code> to give an default name based on a generated md5 hash.)</param>
        /// <param name="filePath">The XML file path. (Same as the <code>fileName</code> if <code>null</code>.)</param>
        public ErrorTextXmlMap(string content, string fileName = null, string filePath = null)
            : base(content, fileName, filePath)
        { }

        /// <summary>
        /// Initialize the document.
        /// </summary>
        /// <param name="content">The stream of content to analyze.</param>
        /// <param name="fileName">The XML file name. (Can be <code>null</code> to give an default name based on a generated md5 hash.)</param>
        /// <param name="filePath">The XML file path. (Same as the <code>fileName</code> if <code>null</code>.)</param>
        public ErrorTextXmlMap(Stream content, string fileName = null, string filePath = null)
            : base(content, fileName, filePath)
        { }


        /// <summary>
        /// Returns the XML document from the given stream.
        /// </summary>
        /// <param name="stream">The stream to parse.</param>
        /// <returns>The XML document.</returns>
        protected override XDocument ParseDocument(Stream stream)
        {
            // Called from the base constructor before this class's constructor body runs. It reads
            // no fields, so it gives the same result whatever state the object is in at that
            // point.
            return XDocument.Parse("<Error />");
        }

        /// <summary>
        /// Fixed at true for every instance, whatever content it was built from.
        /// </summary>
        public override bool InvalidFile
        {
            get
            {
                return true;
            }
        }
    }
}
