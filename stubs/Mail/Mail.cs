// Stand-in for Limilabs' Mail.dll (not served by NuGet): the members that mail_notifier calls, doing the work through MimeKit.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using MimeKit;
using Limilabs.Mail.Headers;

namespace Limilabs.Mail.Headers
{
    public class MailBox
    {
        public string Name;
        public string Address;
    }

    public class HeaderCollection
    {
        internal HeaderList headers;

        // null when the mail has no such header
        public string this[string name]
        {
            get { return headers[name]; }
        }
    }
}

namespace Limilabs.Mail
{
    public class MimeBase
    {
        public HeaderCollection Headers;
    }

    public class MimeDocument
    {
        public MimeBase Root;
    }

    public interface IMail
    {
        IList<MailBox> From { get; }
        string Subject { get; }
        string Text { get; }
        string GetTextFromHtml();
        DateTime? Date { get; }
        MimeDocument Document { get; }
    }

    class mail : IMail
    {
        private readonly MimeMessage msg;

        public mail(MimeMessage m)
        {
            msg = m;
        }

        public IList<MailBox> From
        {
            get
            {
                var l = new List<MailBox>();
                foreach (var mb in msg.From.Mailboxes)
                    l.Add(new MailBox { Name = mb.Name, Address = mb.Address });
                return l;
            }
        }

        public string Subject
        {
            get { return msg.Subject ?? ""; }
        }

        public string Text
        {
            get { return msg.TextBody; }
        }

        public string GetTextFromHtml()
        {
            if (msg.HtmlBody == null)
                return null;
            string s = Regex.Replace(msg.HtmlBody, @"<(script|style)[^>]*>.*?</\1>", " ", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            return WebUtility.HtmlDecode(Regex.Replace(s, "<[^>]*>", " "));
        }

        public DateTime? Date
        {
            get
            {
                if (msg.Headers[HeaderId.Date] == null)
                    return null;
                return msg.Date.LocalDateTime;
            }
        }

        public MimeDocument Document
        {
            get { return new MimeDocument { Root = new MimeBase { Headers = new HeaderCollection { headers = msg.Headers } } }; }
        }
    }

    public class MailBuilder
    {
        // eml: the message (or its header) byte for byte, one char a byte
        public IMail CreateFromEml(string eml)
        {
            var ms = new MemoryStream(Encoding.GetEncoding("iso-8859-1").GetBytes(eml));
            return new mail(MimeMessage.Load(ms));
        }
    }
}

namespace Limilabs.Mail.Licensing
{
    public enum LicenseStatus
    {
        Valid,
        NoLicense
    }

    public static class LicenseHelper
    {
        // the stand-in holds no licence: it never answers Valid
        public static LicenseStatus GetLicenseStatus()
        {
            return LicenseStatus.NoLicense;
        }
    }
}
