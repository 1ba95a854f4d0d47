// Stand-in for Limilabs' Mail.dll (not served by NuGet): the members that mail_notifier calls, doing the work through MailKit.
using System.Collections.Generic;
using System.IO;
using System.Text;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Search;
using MimeKit;

namespace Limilabs.Client.IMAP
{
    public class Flag
    {
        public static readonly Flag Unseen = new Flag(SearchQuery.NotSeen);

        internal readonly SearchQuery query;

        Flag(SearchQuery q)
        {
            query = q;
        }
    }

    // one part of a mail, as the body structure names it
    public class MimeStructure
    {
        internal UniqueId uid;
        internal BodyPart part;
    }

    public class BodyStructure
    {
        public MimeStructure Text;
        public MimeStructure Html;
    }

    /*
      the inbox is opened read-only and every fetch peeks: nothing sets \Seen on the server
    */
    public class Imap : ClientBase
    {
        private IMailFolder inbox;

        public Imap() : base(new ImapClient(), 143, 993)
        {
        }

        public void SelectInbox()
        {
            inbox = ((ImapClient)client).Inbox;
            inbox.Open(FolderAccess.ReadOnly);
        }

        public List<long> Search(Flag flag)
        {
            var l = new List<long>();
            foreach (var uid in inbox.Search(flag.query))
                l.Add(uid.Id);
            return l;
        }

        public string GetHeadersByUID(long uid)
        {
            var ms = new MemoryStream();
            inbox.GetHeaders(new UniqueId((uint)uid)).WriteTo(ms);
            return Encoding.GetEncoding("iso-8859-1").GetString(ms.ToArray());
        }

        public BodyStructure GetBodyStructureByUID(long uid)
        {
            var id = new UniqueId((uint)uid);
            var summary = inbox.Fetch(new[] { id }, MessageSummaryItems.BodyStructure)[0];
            var bs = new BodyStructure();
            if (summary.TextBody != null)
                bs.Text = new MimeStructure { uid = id, part = summary.TextBody };
            if (summary.HtmlBody != null)
                bs.Html = new MimeStructure { uid = id, part = summary.HtmlBody };
            return bs;
        }

        public string GetTextByUID(MimeStructure s)
        {
            return ((TextPart)inbox.GetBodyPart(s.uid, s.part)).Text;
        }
    }
}
