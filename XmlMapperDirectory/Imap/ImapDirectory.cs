/*
 * Reads import documents from the INBOX of an IMAP mailbox. The constructor connects, logs in,
 * opens the INBOX for writing, and finds or creates the folder for handled messages. Documents
 * fetches the messages one at a time and turns each *.xml or *.p7m attachment into a document. It
 * also records which message each document came from and how many of that message's documents are
 * still open. PutAside counts a message down and moves it out of the INBOX once its last document
 * is handed back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Search;
using MimeKit;
using XmlMapper.Dto;
using XmlMapperDirectory.Dto;

namespace XmlMapperDirectory.Imap
{
  /// <summary>
  /// The *.xml and *.p7m attachments (any case) of every message in the INBOX of an IMAP mailbox; a
  /// message moves to the old folder once all its documents are put aside.
  /// </summary>
  public class ImapDirectory : IDirectory
  {
    private readonly ImapClient _client = new ImapClient();
    private readonly IMailFolder _oldFolder;
    /// <summary>
    /// Maps each yielded document to its message; PutAside looks documents up here, so it only
    /// accepts documents that Documents yielded.
    /// </summary>
    private readonly Dictionary<IXmlMap, UniqueId> _messageOf = new Dictionary<IXmlMap, UniqueId>();
    /// <summary>
    /// Counts the documents of each message that have not yet been put aside.
    /// </summary>
    private readonly Dictionary<UniqueId, int> _pending = new Dictionary<UniqueId, int>();

    public ImapDirectory(EmailConfiguration configuration)
    {
      _client.Connect(configuration.Host, configuration.Port, configuration.Ssl);
      _client.Authenticate(configuration.Username, configuration.Password?.Value);
      _client.Inbox.Open(FolderAccess.ReadWrite);
      try
      {
        _oldFolder = _client.GetFolder(configuration.OldFolder);
      }
      catch (FolderNotFoundException)
      {
        // The folder is created under the first personal namespace, as a folder that can hold
        // messages.
        _oldFolder = _client.GetFolder(_client.PersonalNamespaces[0]).Create(configuration.OldFolder, true);
      }
    }

    public IEnumerable<IXmlMap> Documents
    {
      get
      {
        foreach (var uid in _client.Inbox.Search(SearchQuery.All))
        {
          var message = _client.Inbox.GetMessage(uid);
          var documents = message.BodyParts.OfType<MimePart>()
            .Where(p => DocumentName.IsDocument(p.FileName))
            .Select(Load)
            .ToList();
          _pending[uid] = documents.Count;
          if (documents.Count == 0)
          {
            // A message with no documents is moved at once, because no PutAside call will ever
            // come for it.
            _client.Inbox.MoveTo(uid, _oldFolder);
          }
          foreach (var document in documents)
          {
            _messageOf[document] = uid;
            yield return document;
          }
        }
      }
    }

    private static IXmlMap Load(MimePart attachment)
    {
      using (var content = new MemoryStream())
      {
        // Removes the transfer encoding, so the document gets the attachment's raw bytes.
        attachment.Content.DecodeTo(content);
        var bytes = content.ToArray();
        try
        {
          return new TextXmlMap(bytes, attachment.FileName);
        }
        catch (Exception)
        {
          // An attachment that does not parse still yields a document, so it is logged and put
          // aside like the others.
          return new ErrorTextXmlMap(bytes, attachment.FileName);
        }
      }
    }

    public void PutAside(IXmlMap document)
    {
      var uid = _messageOf[document];
      // A message with two documents counts 2, then 1, then 0, so it moves only on the second
      // call.
      if (--_pending[uid] == 0)
      {
        _client.Inbox.MoveTo(uid, _oldFolder);
      }
    }

    public void Dispose()
    {
      if (_client.IsConnected)
      {
        _client.Disconnect(true);
      }
      _client.Dispose();
    }
  }
}
