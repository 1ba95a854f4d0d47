// Stand-in for Limilabs' Mail.dll (not served by NuGet): the members that mail_notifier calls, doing the work through MailKit.
using System.Collections.Generic;
using System.IO;
using System.Text;
using MailKit.Net.Pop3;
using MailKit.Security;

namespace Limilabs.Client.POP3
{
    public class Pop3 : ClientBase
    {
        private IList<string> uids;

        public Pop3() : base(new Pop3Client(), 110, 995)
        {
        }

        public void StartTLS()
        {
            start(SecureSocketOptions.StartTls);
        }

        public List<string> GetAll()
        {
            uids = ((Pop3Client)client).GetMessageUids();
            return new List<string>(uids);
        }

        // the message text, byte for byte, as MailBuilder.CreateFromEml reads it
        string get(string uid, bool headers_only)
        {
            if (uids == null)
                GetAll();
            var ms = new MemoryStream();
            ((Pop3Client)client).GetStream(uids.IndexOf(uid), headers_only).CopyTo(ms);
            return Encoding.GetEncoding("iso-8859-1").GetString(ms.ToArray());
        }

        public string GetHeadersByUID(string uid)
        {
            return get(uid, true);
        }

        public string GetMessageByUID(string uid)
        {
            return get(uid, false);
        }
    }
}
