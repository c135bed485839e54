/*
 * Exercises mailbox import end to end against a live IMAP server. The test empties the inbox and
 * appends three messages whose attachments are invoices, a signed invoice, a receipt, a non-XML
 * file and a PDF. It then runs MainService once with the mailbox settings and checks the database
 * rows. Finally it checks that every message has left the inbox for a folder created fresh for
 * this test instance.
 */
using System;
using System.Linq;
using System.Text;
using MailKit;
using MailKit.Net.Imap;
using MimeKit;
using Xunit;
using XmlMapperDirectory.Dto;
using XmlMapperFatturePaAbstractProgram;

namespace XmlMapperFatturePa.Tests
{
  /// <summary>
  /// Needs the IMAP server that .ci/imap-server starts; IMAP_HOST, IMAP_PORT, IMAP_USER and
  /// IMAP_PASSWORD point at it.
  /// </summary>
  public class MailboxTests
  {
    /// <summary>
    /// An environment variable, when set, overrides the built-in default for a local server.
    /// </summary>
    private static string Setting(string name, string otherwise) => Environment.GetEnvironmentVariable(name) ?? otherwise;

    /// <summary>
    /// OldFolder gets a new GUID suffix per test instance, so the count of 3 checked at the end
    /// cannot include messages moved there by earlier runs.
    /// </summary>
    private readonly EmailConfiguration _mailbox = new EmailConfiguration
    {
      Host = Setting("IMAP_HOST", "127.0.0.1"),
      Port = int.Parse(Setting("IMAP_PORT", "10143")),
      Username = Setting("IMAP_USER", "fatture"),
      Password = Setting("IMAP_PASSWORD", "fatture"),
      OldFolder = "Importate" + Guid.NewGuid().ToString("N")
    };

    /// <summary>
    /// Each (name, bytes) tuple becomes one attachment under a plain-text body; with no tuples the
    /// message carries only the body.
    /// </summary>
    private static MimeMessage Message(string subject, params Tuple<string, byte[]>[] attachments)
    {
      var builder = new BodyBuilder { TextBody = "In allegato." };
      foreach (var attachment in attachments)
      {
        builder.Attachments.Add(attachment.Item1, attachment.Item2);
      }
      var message = new MimeMessage { Subject = subject, Body = builder.ToMessageBody() };
      message.From.Add(new MailboxAddress("SdI", "sdi@example.it"));
      message.To.Add(new MailboxAddress("Fatture", "fatture@example.it"));
      return message;
    }

    private static Tuple<string, byte[]> File(string name) => Tuple.Create(name, System.IO.File.ReadAllBytes(TestFolder.Data(name)));

    [Fact]
    public void Mailbox_ImportsXmlAndP7mAttachmentsAndMovesEachMessageToTheOldFolder()
    {
      using (var folder = new TestFolder())
      using (var client = new ImapClient())
      {
        // The false argument connects without SSL.
        client.Connect(_mailbox.Host, _mailbox.Port, false);
        client.Authenticate(_mailbox.Username, _mailbox.Password.Value);
        client.Inbox.Open(FolderAccess.ReadWrite);
        // Every UID in the full range is flagged deleted and then expunged; an empty inbox skips
        // this.
        if (client.Inbox.Count > 0)
        {
          client.Inbox.AddFlags(new UniqueIdRange(UniqueId.MinValue, UniqueId.MaxValue), MessageFlags.Deleted, true);
          client.Inbox.Expunge();
        }
        client.Inbox.Append(Message("Fatture", File("IT01234567890_FPA01.xml"), File("IT01234567890_FPA03.xml.p7m"), Tuple.Create("ordine.pdf", Encoding.ASCII.GetBytes("%PDF-1.4"))));
        client.Inbox.Append(Message("Ricevuta", File("IT01234567890_FPA01_RC_001.xml")));
        client.Inbox.Append(Message("Illeggibile", Tuple.Create("rotto.XML", Encoding.ASCII.GetBytes("non XML"))));
        client.Inbox.Close();

        new MainService(new Parameters { Imap = _mailbox, Db = folder.Db(), RunningAsService = true }).Execute();

        // The signed attachment is not counted here, since it ends up in FPA_ERRORI, so both rows
        // come from the FPA01 file.
        Assert.Equal(2, folder.Count("FPA_FATTURE"));
        Assert.Equal("RicevutaConsegna", folder.Query("SELECT TIPO FROM FPA_MESSAGGI").Single()[0]);
        // The PDF attachment appears in neither table, while the .XML attachment is tried and
        // fails despite its upper-case extension.
        Assert.Equal(new[] { "IT01234567890_FPA03.xml.p7m", "rotto.XML" }, folder.Query("SELECT PATH_FILE FROM FPA_ERRORI ORDER BY PATH_FILE").Select(r => r[0]));
        // The inbox was closed after appending, so Status asks the server for the current count
        // before it is read.
        client.Inbox.Status(StatusItems.Count);
        Assert.Equal(0, client.Inbox.Count);
        var old = client.GetFolder(_mailbox.OldFolder);
        old.Open(FolderAccess.ReadOnly);
        // All three messages are expected here, including the one whose only attachment failed.
        Assert.Equal(3, old.Count);
      }
    }
  }
}
