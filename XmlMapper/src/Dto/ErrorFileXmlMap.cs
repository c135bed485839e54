/*
 * Stands in for a file that could not be parsed. The base constructor still requires the file to
 * exist and opens it, but the stream is ignored, the document is always a single empty Error
 * element, and InvalidFile is true.
 */
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace XmlMapper.Dto
{
    public class ErrorFileXmlMap : FileXmlMap
    {
        public ErrorFileXmlMap(string filePath)
            : base(filePath)
        { }

        /// <summary>
        /// Returns the XML document from the given stream.
        /// </summary>
        /// <param name="stream">The stream to parse.</param>
        /// <returns>The XML document.</returns>
        protected override XDocument ParseDocument(Stream stream)
        {
            return XDocument.Parse("<Error />");
        }

        public override bool InvalidFile
        {
            get
            {
                return true;
            }
        }
    }
}
