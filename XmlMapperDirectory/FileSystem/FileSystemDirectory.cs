using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using XmlMapper;
using XmlMapper.Dto;

namespace XmlMapperDirectory.FileSystem
{
  /// <summary>
  /// The *.xml and *.p7m files of a folder (any case); a handled file is moved into its "old"
  /// subfolder.
  /// </summary>
  public class FileSystemDirectory : IDirectory
  {
    private readonly string _path;
    private readonly string _oldPath;

    public FileSystemDirectory(string path)
    {
      _path = path;
      _oldPath = Path.Combine(path, "old");
    }

    public IEnumerable<IXmlMap> Documents
    {
      get
      {
        var files = Directory.GetFiles(_path)
          .Where(DocumentName.IsDocument)
          .OrderBy(f => f, StringComparer.Ordinal)
          .ToList();
        foreach (var file in files)
        {
          yield return Load(file);
        }
      }
    }

    private static IXmlMap Load(string file)
    {
      try
      {
        return new FileXmlMap(file);
      }
      catch (Exception)
      {
        return new ErrorFileXmlMap(file);
      }
    }

    public void PutAside(IXmlMap document)
    {
      Directory.CreateDirectory(_oldPath);
      var target = Path.Combine(_oldPath, document.FileName);
      if (File.Exists(target))
      {
        // a file of the same name was put aside before: keep both
        target = Utils.AppendPathSuffix(target, "_" + DateTime.Now.Ticks);
      }
      File.Move(document.FilePath, target);
    }

    public void Dispose()
    {
    }
  }
}
