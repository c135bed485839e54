using System;
using System.Collections.Generic;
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
