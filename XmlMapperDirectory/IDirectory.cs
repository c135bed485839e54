using System;
using System.Collections.Generic;
using System.Linq;
using XmlMapper.Dto;

namespace XmlMapperDirectory
{
  /// <summary>
  /// A source of documents to import, which also puts each handled document aside so that the
  /// next scan does not take it again.
  /// </summary>
  public interface IDirectory : IDisposable
  {
    /// <summary>
    /// The documents waiting to be imported; one that does not parse comes as an error document.
    /// </summary>
    IEnumerable<IXmlMap> Documents { get; }

    /// <summary>
    /// Puts the handled document aside, imported or failed.
    /// </summary>
    void PutAside(IXmlMap document);
  }
}

namespace XmlMapperDirectory
{
  internal static class DocumentName
  {
    private static readonly string[] Extensions = { ".XML", ".P7M" };

    /// <summary>
    /// True for a *.xml or *.p7m name, in any case.
    /// </summary>
    public static bool IsDocument(string fileName)
    {
      return fileName != null && Extensions.Contains(System.IO.Path.GetExtension(fileName).ToUpperInvariant());
    }
  }
}
