/*
 * Polls the configured POP3 and IMAP accounts, keeps a short list of recent messages per account,
 * and passes newly found ones to the shared notify queue and the tray menus. The constructor reads
 * a settings file that lists one JSON data file per account and loads each of them into ud.
 * check() then walks ud under a lock and connects with the protocol and encryption stored in each
 * account's creds. It skips known uids, old messages and messages matching the spam filter, and
 * turns the rest into items and queued notifications through process_mail. Credentials come from
 * get_mail_creds, which tries protocol and encryption combinations until a login succeeds, and
 * mail_creds_converter encrypts the password only in the JSON. The menu builders read the same ud
 * list and mark items read when an account's submenu is opened, and save_all keeps only read items
 * when it writes the account files.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Web.Script.Serialization;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Net.Security;


using Limilabs.Mail;
using Limilabs.Mail.Headers;
using Limilabs.Client;
using Limilabs.Client.POP3;
using Limilabs.Client.IMAP;

using System.Drawing;
using System.Drawing.Text;

namespace norbeza
{
    /// <summary>
    /// Mail implementation of notifier. ud holds one mail_user_data per configured account and is
    /// also the lock object shared by check(), re_notify, the menu builders and clear_all.
    /// </summary>
    class mail_notifier : notifier
    {
        /// <summary>
        /// Connection settings for one account as stored in its data file. get_mail_creds fills
        /// every field after a successful test login, and check() reads them to choose protocol,
        /// port and encryption.
        /// </summary>
        public class mail_creds
        {
            public string server;
            public string user;
            public string password;
            public int port = 0;    // 0 = unknown
            public bool is_pop3 = false;
            public int is_ssl;      // 0 = no, 1 = SSL, 2 = STARTTLS
            /// <summary>
            /// When true, get_mail_creds does not try the unencrypted IMAP and POP3 logins.
            /// </summary>
            public bool require_ssl = false;
            // ignore certificate errors
            public bool allow_self_signed = false;
        }



        // custom converter so that passwords are stored encrypted
        
        public class mail_creds_converter : JavaScriptConverter
        {
            /// <summary>
            /// Registering this converter makes JavaScriptSerializer route every mail_creds value,
            /// including the creds field inside mail_user_data, through Serialize and Deserialize
            /// below.
            /// </summary>
            public override IEnumerable<Type> SupportedTypes
            {
                get { return new Type[] { typeof(mail_creds) }; }
            }

            /// <summary>
            /// Builds a mail_creds from the parsed JSON dictionary by matching each public field
            /// name to a key. Fields with no key keep their initializer defaults, such as port 0
            /// and is_pop3 false, and the password value is decrypted before it is stored.
            /// </summary>
            public override object Deserialize(IDictionary<string, object> d, Type type, JavaScriptSerializer ser)
            {
                mail_creds o = new mail_creds();
                FieldInfo[] f = typeof(mail_creds).GetFields();
                object t;
                foreach (FieldInfo fi in f) {
                    if (d.TryGetValue(fi.Name, out t)) {
                        if (fi.Name == "password") {
                            fi.SetValue(o, Program.DecryptString((string)t));
                        }
                        else {
                            // The raw JSON value is assigned directly, so it must already have the
                            // field's type, for example a number for port and a bool for is_pop3,
                            // which is how Serialize writes them.
                            fi.SetValue(o, t);
                        }
                    }
                }
                return o;
            }

            /// <summary>
            /// Writes every public field of mail_creds under its own name and replaces only the
            /// password with its encrypted form, so Deserialize can reverse the result field by
            /// field.
            /// </summary>
            public override IDictionary<string, object> Serialize(object obj, JavaScriptSerializer ser)
            {
                mail_creds o = (mail_creds)obj;
                Dictionary<string, object> d = new Dictionary<string, object>();
                FieldInfo[] f = typeof(mail_creds).GetFields();
                foreach (FieldInfo fi in f) {
                    if (fi.Name == "password") {
                        d[fi.Name] = Program.EncryptString((string)fi.GetValue(o));
                    }
                    else {
                        d[fi.Name] = fi.GetValue(o);
                    }
                }
                return d;
            }
        }




        /// <summary>
        /// Upper bound on the items kept per account. check() trims the newest-first list to this
        /// many after each poll.
        /// </summary>
        static int max_mails = 300;
        /// <summary>
        /// Per-account state saved to its own JSON file: the credentials, the remembered messages
        /// and the spam filter settings.
        /// </summary>
        public class mail_user_data : user_data
        {
            /// <summary>
            /// One remembered message. check() matches uid against the server's uids, so a message
            /// is processed only once while it stays in items.
            /// </summary>
            public class _item
            {
                public string from;
                public string subject;
                public string text;
                public DateTime date;
                public string uid;  // need a string because ID can be very long for IMAP!

                /// <summary>
                /// Set for every item of the account when its tray submenu is opened. save_all
                /// drops items that are still false before saving.
                /// </summary>
                public bool read = false;
            };

            public mail_creds creds = new mail_creds();
            public List<_item> items = new List<_item>();
            /// <summary>
            /// Serializes the whole object with the password converter registered and overwrites
            /// filename, so the credentials, items and spam settings all end up in one file.
            /// </summary>
            public override void save()
            {
                JavaScriptSerializer ser = new JavaScriptSerializer();
                ser.RegisterConverters(new mail_creds_converter[] { new mail_creds_converter() });
                string js =  ser.Serialize(this);
                StreamWriter f = new StreamWriter(filename);
                f.Write(js);
                f.Close();
            }
            /// <summary>
            /// Name of the header that check() tests. When it is empty the spam test is skipped.
            /// </summary>
            public string spam_header;
            /// <summary>
            /// Case-insensitive regex matched against that header's value. A match hides the
            /// message.
            /// </summary>
            public string spam_value;

        }

    
    
        /// <summary>
        /// Loaded from settings_fn in the constructor and rewritten by save_settings whenever an
        /// account is added or removed.
        /// </summary>
        public settings_t settings;
        public class settings_t
        {
            /// <summary>
            /// Paths of the account data files, each of which the constructor loads into ud.
            /// </summary>
            public List<string> filenames = new List<string>();
            public string mail_app = "";
        };

        /// <summary>
        /// Path of mail.txt in the application data folder, set in the constructor.
        /// </summary>
        private string settings_fn;


        public List<mail_user_data> ud = new List<mail_user_data>();        // notification_data

        /// <summary>
        /// Logs an invalid mail library license but does not stop. It then reads the settings file
        /// if it exists, otherwise starts with no accounts, and loads every listed account file
        /// into ud.
        /// </summary>
        public mail_notifier(notify_queue nq) : base(nq)
        {
            var licenseStatus = Limilabs.Mail.Licensing.LicenseHelper.GetLicenseStatus();
            if (licenseStatus != Limilabs.Mail.Licensing.LicenseStatus.Valid) {
                Program.log("mail.dll license problem: " + licenseStatus);
            }

            check_interval = 2 * 60;
            icon = Program.load_icon("notification_tweets2.ico");

            settings_fn = Program.get_appdata_path() + "mail.txt";
            if (File.Exists(settings_fn))
            {
                var f = new StreamReader(settings_fn);
                var js = f.ReadToEnd();
                var ser = new JavaScriptSerializer();
                settings = ser.Deserialize<settings_t>(js);
                f.Close();
            }
            else {
                settings = new settings_t();
            }

            // A listed file that no longer exists still yields an account, with empty credentials,
            // because load falls back to a new mail_user_data.
            foreach (string filename in settings.filenames) {
                var u = load(filename);
                ud.Add(u);
            }
        }


        /// <summary>
        /// Deserializes one account file with the password converter, so creds.password comes back
        /// decrypted.
        /// </summary>
        mail_user_data load(string filename)
        {
            mail_user_data u;
            if (File.Exists(filename)) {
                var f = new StreamReader(filename);
                var js = f.ReadToEnd();
                var ser = new JavaScriptSerializer();
                ser.RegisterConverters(new mail_creds_converter[] { new mail_creds_converter() });
                u = ser.Deserialize<mail_user_data>(js);
                f.Close();
            }
            else {
                u = new mail_user_data();
            }
            // n and filename are set after deserializing so the account points at this notifier
            // and at the file it was read from, which save() writes back to.
            u.n = this;
            u.filename = filename;

            return u;
        }

        /// <summary>
        /// Writes only the account file list to mail.txt. Each account's contents are saved
        /// separately by mail_user_data.save.
        /// </summary>
        void save_settings()
        {
            var ser = new JavaScriptSerializer();
            var js = ser.Serialize(settings);
            StreamWriter f = new StreamWriter(settings_fn);
            f.Write(js);
            f.Close();
        }

        /// <summary>
        /// Turns one fetched message into a stored item and a pending notification for account u.
        /// When text is given, it is a body part already fetched by check() and takes the place of
        /// the message's own text.
        /// </summary>
        void process_mail(mail_user_data u, string uid, IMail email, string text)
        {
            IList<Limilabs.Mail.Headers.MailBox> from = email.From;
            // A message with no sender produces neither an item nor a notification.
            if (from.Count == 0)
                return; // ?!

            var m = new mail_user_data._item();
            m.uid = uid;
            string name = from[0].Name;
            m.from = String.IsNullOrEmpty(name) ? from[0].Address : (name + " <" + from[0].Address + ">");
            m.subject = email.Subject;
            // Preview text is built only when the subject is under 100 characters. Longer subjects
            // leave text null, and mail_menu then shows the subject alone.
            if (m.subject.Length < 100) {
                if (String.IsNullOrEmpty(text)) {
                    m.text = email.Text ?? email.GetTextFromHtml();
                }
                else {
                    m.text = text;
                }
                if (!String.IsNullOrEmpty(m.text)) {
                    // The body is cut to 100 characters before runs of whitespace are collapsed,
                    // so "Hi\r\n\r\n  there" becomes "Hi there" and the stored preview is never
                    // longer than 100 characters.
                    if (m.text.Length > 100) {
                        m.text = m.text.Substring(0, 100);
                    }
                    m.text = new Regex(@"\s+").Replace(m.text, " ").Trim();
                }
            }
            // A missing date becomes now and a future date is clamped to now, so the sort and the
            // age display never see times ahead of the clock.
            m.date = email.Date ?? DateTime.Now;
            if (m.date > DateTime.Now)
                m.date = DateTime.Now;
            u.items.Add(m);

            var ms = new notify_queue.n_msg();
            // The notification uses the display name alone when there is one. For "Alice" the text
            // is "Alice \n" plus the subject, and dt_idx is 6, the index of the line break.
            string fmsg = String.IsNullOrEmpty(name) ? from[0].Address : name;
            ms.text = fmsg + " \n" + m.subject;
            ms.dt_idx = fmsg.Length + 1;
            ms.dt = m.date;
            ms.id = m.uid;
            u.new_msg.Add(ms);
        }

        /// <summary>
        /// Polls every account in turn while holding ud, so the menus and re_notify wait until the
        /// poll ends. new_msg is rebuilt from scratch for each account and passed to the queue only
        /// if something new arrived.
        /// </summary>
        public override void check()
        {
            // Messages dated more than three days ago are skipped. Messages with no date pass this
            // test.
            DateTime min_date = DateTime.Now - new TimeSpan(3, 0 ,0 ,0);    // ignore very old messages
            lock (ud) {
                foreach (var u in ud) {
                    u.new_msg.Clear();
                    // Any failure for one account (connection, login or parsing) silently ends
                    // that account's pass, skips its sort, trim and notify, and moves on to the
                    // next account.
                    try {
                        var c = u.creds;
                        // POP3 lists every message on the server, so known uids are filtered out
                        // by searching items.
                        if (c.is_pop3) {
                            var pop3 = new Limilabs.Client.POP3.Pop3();
                            if (c.allow_self_signed) {
                                pop3.ServerCertificateValidate += new ServerCertificateValidateEventHandler(Validate);
                            }
                            // is_ssl 1 means SSL from the start. 2 means a plain connect followed
                            // by StartTLS before login, and 0 leaves the session unencrypted.
                            if (c.is_ssl == 1) {        // connect SSL
                                if (c.port != 0)
                                   pop3.ConnectSSL(c.server, c.port);
                                else
                                    pop3.ConnectSSL(c.server);
                            }
                            else {
                                if (c.port != 0)
                                   pop3.Connect(c.server, c.port);
                                else
                                    pop3.Connect(c.server);
                            }
                            if (c.is_ssl == 2) {        // use TLS
                                pop3.StartTLS();
                            }
                            pop3.UseBestLogin(c.user, c.password);

                            MailBuilder mb = new MailBuilder();
                            var uids = pop3.GetAll();
                            foreach (var uid in uids) {
                                int idx = u.items.FindIndex(i => i.uid == uid);
                                if (idx == -1) {    // new message!
                                    // Only the headers are downloaded first, so old and spam
                                    // messages cost no body transfer. Because they are not added
                                    // to items, their headers are fetched again on every poll.
                                    string header = pop3.GetHeadersByUID(uid);
                                    var m = mb.CreateFromEml(header);
                                    if (m.Date != null && m.Date < min_date)
                                        continue;

                                    // check for spam mail
                                    string hv = null;
                                    try {
                                        if (!string.IsNullOrEmpty(u.spam_header)) {
                                             // A failure while reading the header is swallowed and
                                             // treated as no header, which lets the message
                                             // through.
                                             hv = m.Document.Root.Headers[u.spam_header];
                                        }
                                    }
                                    catch (Exception) { }
                                    // A message is hidden only when all three hold: the header has
                                    // a value, a spam regex is set, and the regex matches. For
                                    // example, the value "yes" hides a header reading "YES" but
                                    // not one reading "no".
                                    if (String.IsNullOrEmpty(hv) || String.IsNullOrEmpty(u.spam_value) || !Regex.IsMatch(hv, u.spam_value, RegexOptions.IgnoreCase)) {    // show only 'ham'
                                   
                                        // The full message is downloaded only when it passes the
                                        // filter, and it is parsed again to replace the
                                        // header-only object.
                                        var eml = pop3.GetMessageByUID(uid);
                                        m = mb.CreateFromEml(eml);
                                        process_mail(u, uid, m, null);
                                    }
                                }
                            }
                            pop3.Close();
                        }
                        else {
                            // The IMAP branch searches only unseen messages in the inbox, so
                            // messages already read in another client are not reported.
                            var imap = new Limilabs.Client.IMAP.Imap();
                            if (c.allow_self_signed) {
                                imap.ServerCertificateValidate += new ServerCertificateValidateEventHandler(Validate);
                            }
                            if (c.is_ssl == 1) {        // connect SSL
                                if (c.port != 0)
                                   imap.ConnectSSL(c.server, c.port);
                                else
                                    imap.ConnectSSL(c.server);
                            }
                            else {
                                if (c.port != 0)
                                   imap.Connect(c.server, c.port);
                                else
                                    imap.Connect(c.server);
                            }
                            // There is no STARTTLS step for IMAP. get_mail_creds never stores IMAP
                            // with is_ssl 2.
                            imap.UseBestLogin(c.user, c.password);

                            MailBuilder mb = new MailBuilder();
                            imap.SelectInbox();
                            var uids = imap.Search(Flag.Unseen);
                            foreach (var uid0 in uids) {
                                // Numeric IMAP uids are turned into strings so they can be
                                // compared with the string uids kept in items.
                                var uid = uid0.ToString();
                                int idx = u.items.FindIndex(i => i.uid == uid);
                                if (idx == -1) {    // new message!
                                    string header = imap.GetHeadersByUID(uid0);
                                    var m = mb.CreateFromEml(header);
                                    if (m.Date != null && m.Date < min_date)
                                        continue;

                                    // check for spam mail
                                    string hv = null;
                                    try {
                                        if (!string.IsNullOrEmpty(u.spam_header)) {
                                            hv = m.Document.Root.Headers[u.spam_header];
                                        }
                                    }
                                    catch (Exception) { }
                                    if (String.IsNullOrEmpty(hv) || String.IsNullOrEmpty(u.spam_value) || !Regex.IsMatch(hv, u.spam_value, RegexOptions.IgnoreCase)) {    // show only 'ham'
                                   
                                        // The body structure is fetched so that just the plain
                                        // text part, or failing that the HTML part, is downloaded
                                        // instead of the whole message. When neither part exists,
                                        // process_mail builds its text from the header-only
                                        // message.
                                        var bs = imap.GetBodyStructureByUID(uid0);
                                        string t;
                                        if (bs.Text != null) {
                                            t = imap.GetTextByUID(bs.Text);
                                            process_mail(u, uid, m, t);
                                        }
                                        else if (bs.Html != null) {
                                            t = imap.GetTextByUID(bs.Html);
                                            process_mail(u, uid, m, t);
                                        }
                                        else {
                                            process_mail(u, uid, m, null);
                                        }
                                    }
                                }
                            }
                            imap.Close();
                        }

                        // Sorts newest first, then drops everything past max_mails, so with 305
                        // items the 5 oldest are removed.
                        u.items.Sort((it1, it2) => it2.date.CompareTo(it1.date));
                        if (u.items.Count > max_mails) {
                            u.items.RemoveRange(max_mails, u.items.Count - max_mails);
                        }
                        // The queue is notified only when this poll added messages.
                        if (u.new_msg.Count > 0) {
                            nq.notify(u);
                        }
                    }
                    catch (Exception) {
                    }
                }
            }
        }

        /// <summary>
        /// Replaces the account's pending messages with nd and queues it again. It takes the same
        /// lock as check(), so the resend cannot mix with a running poll.
        /// </summary>
        public override void re_notify(user_data u, List<notify_queue.n_msg> nd)
        {
            lock (ud) {
                u.new_msg = nd;
                nq.notify(u);
            }
        }


        // call back method, called by Validate method
        static void Validate(object sender, ServerCertificateValidateEventArgs e)
        {
            // Accepts the server certificate when its only problems are a host name mismatch,
            // chain errors or both, which covers self-signed certificates. Any other policy error,
            // such as no certificate at all, still fails. It is attached only when
            // allow_self_signed is set.
            e.IsValid = (e.SslPolicyErrors & ~(SslPolicyErrors.RemoteCertificateNameMismatch | SslPolicyErrors.RemoteCertificateChainErrors)) == 0;
        }

        /// <summary>
        /// Asks the user for server, user and password, then tries protocol and encryption
        /// combinations with a test login. It returns creds for the first combination that works,
        /// or null after showing a message.
        /// </summary>
        mail_creds get_mail_creds()
        {

            // Initial field values are an empty server, user and password, with require encryption
            // off and allow self-signed on. The results come back in l at indexes 0 to 4 in that
            // order.
            var l = new List<string>() { "", "", "", "0", "1" };
            DialogResult dr = Program.input_box("New Email Account", new List<string>() {
                    "Server (or server:port)", "#", "User", "#" , "Password", "?", " ", "+Require encrypted connection", "+Allow self-signed certificate"
                }, ref l);
            // Cancel, a short result list, or an empty server, user or password returns null
            // without any connection attempt.
            if (dr == DialogResult.Cancel || l.Count < 5 || String.IsNullOrEmpty(l[0]) || String.IsNullOrEmpty(l[1]) || String.IsNullOrEmpty(l[2])) {
                return null;
            }
        
            var mc = new mail_creds();  // return value
            mc.port = 0; // unknown
            mc.server = l[0].Trim();
            mc.user = l[1].Trim();
            mc.password = l[2].Trim();
            mc.require_ssl = l[3] == "1";
            mc.allow_self_signed = l[4] == "1";

            // check for a non-standard port
            int i = mc.server.IndexOf(':');
            // "host:993" splits into server "host" and port 993. If the part after the colon is
            // not a number, server has already been cut to "host" and port stays 0.
            if (i != 0) {
                try {
                    string s = mc.server;
                    mc.server = s.Substring(0, i).Trim();
                    mc.port = System.Convert.ToInt32(s.Substring(i + 1).Trim());
                }
                catch {
                    // ignore
                }
            }

            // test login

            bool success = false;
            // Bit flags that record which protocols got as far as a connection: 1 for IMAP, 2 for
            // POP3. They are used below to tell a failed login from a failed connection.
            int tr = 0;
            
            // Order tried: IMAP over SSL, POP3 over SSL, POP3 with STARTTLS, then, unless
            // require_ssl is set, plain IMAP and plain POP3. The first login that succeeds fixes
            // is_pop3 and is_ssl and skips the rest.
            try {       // IMAP / SSL
                var imap = new Limilabs.Client.IMAP.Imap();
                if (mc.allow_self_signed) {
                    imap.ServerCertificateValidate += new ServerCertificateValidateEventHandler(Validate);
                }
                if (mc.port != 0)
                    imap.ConnectSSL(mc.server, mc.port);
                else
                    imap.ConnectSSL(mc.server);
                // The flag is set after connecting but before login, so a later login failure
                // still shows up in tr.
                tr |= 1;
                imap.UseBestLogin(mc.user, mc.password);
                imap.Dispose();

                mc.is_pop3 = false;
                mc.is_ssl = 1;
                success = true;
            }
            catch (Exception e) {
                Program.log("get_mail_creds, IMAP/SSL: " + e.Message);
            }

            if (!success) {     // POP3 / SSL
                try {
                    var pop3 = new Limilabs.Client.POP3.Pop3();
                    if (mc.allow_self_signed) {
                        pop3.ServerCertificateValidate += new ServerCertificateValidateEventHandler(Validate);
                    }
                    if (mc.port != 0)
                        pop3.ConnectSSL(mc.server, mc.port);
                    else
                        pop3.ConnectSSL(mc.server);
                    tr |= 2;
                    pop3.UseBestLogin(mc.user, mc.password);
                    pop3.Dispose();

                    mc.is_pop3 = true;
                    mc.is_ssl = 1;
                    success = true;
                }
                catch (Exception e) {
                    Program.log("get_mail_creds, IPOP3/SSL: " + e.Message);
                }
            }
            
            if (!success) {     // POP3 / StartTLS
                try {
                    var pop3 = new Limilabs.Client.POP3.Pop3();
                    if (mc.allow_self_signed) {
                        pop3.ServerCertificateValidate += new ServerCertificateValidateEventHandler(Validate);
                    }
                    if (mc.port != 0)
                        pop3.Connect(mc.server, mc.port);
                    else
                        pop3.Connect(mc.server);
                    tr |= 2;
                    pop3.StartTLS();
                    pop3.UseBestLogin(mc.user, mc.password);
                    pop3.Dispose();

                    mc.is_pop3 = true;
                    mc.is_ssl = 2;
                    success = true;
                }
                catch (Exception e) {
                    Program.log("get_mail_creds, POP3/STARTTLS: " + e.Message);
                }
            }

            // The unencrypted attempts run only when encryption was not required. They do not hook
            // Validate, since no certificate is involved.
            if (!success && !mc.require_ssl) {
                try {    // IMAP without SSL
                    var imap = new Limilabs.Client.IMAP.Imap();
                    if (mc.port != 0)
                        imap.Connect(mc.server, mc.port);
                    else
                        imap.Connect(mc.server);
                    tr |= 1;
                    imap.UseBestLogin(mc.user, mc.password);
                    imap.Dispose();

                    mc.is_pop3 = false;
                    mc.is_ssl = 0;
                    success = true;
                }
                catch (Exception e) {
                    Program.log("get_mail_creds, IMAP: " + e.Message);
                }
            }

            if (!success && !mc.require_ssl) {
                try {    // POP3 without SSL
                    var pop3 = new Limilabs.Client.POP3.Pop3();
                    if (mc.port != 0)
                        pop3.Connect(mc.server, mc.port);
                    else
                        pop3.Connect(mc.server);
                    tr |= 2;
                    pop3.UseBestLogin(mc.user, mc.password);
                    pop3.Dispose();

                    mc.is_pop3 = true;
                    mc.is_ssl = 0;
                    success = true;
                }
                catch (Exception e) {
                    Program.log("get_mail_creds, POP3: " + e.Message);
                }
            }

            // A nonzero tr means some server accepted a connection but the login failed. Zero
            // means no attempt connected at all.
            if (!success) {
                if (tr != 0) {
                    MessageBox.Show("Could not login in to mail server " + mc.server, Program.title);
                }
                else {
                    MessageBox.Show("Could connect to mail server " + mc.server, Program.title);
                }
                return null;
            }

            return mc;
        }

        /// <summary>
        /// Menu item that runs get_mail_creds and rejects an account that already exists with the
        /// same server and user. Otherwise it saves the new data file and registers the account in
        /// ud and settings, then asks for an immediate check.
        /// </summary>
        ToolStripMenuItem option_new_mail_user()
        {
            return new ToolStripMenuItem("New Email Account", null, delegate (object _o, EventArgs _e)
            {
                // add new mail user
                var mc = get_mail_creds();
                if (mc == null || String.IsNullOrEmpty(mc.server) || String.IsNullOrEmpty(mc.user) || String.IsNullOrEmpty(mc.password)) {
                    return;
                }

                // An account is identified by server plus user. A duplicate is dropped without any
                // message.
                var idx = ud.FindIndex(u => u.creds.server == mc.server && u.creds.user == mc.user);
                if (idx != -1) {
                    return;
                }
                string filename = get_new_filename(Program.get_appdata_path() + "mail_data");
                var user= new mail_user_data();
                user.n = this;
                user.filename = filename;
                user.creds = mc;
                user.name = mc.user;
                // The data file is written before the account is listed in settings, so the file
                // named in mail.txt exists by the time save_settings runs.
                user.save();
                // ud and the file list change together under the lock, so a running check() never
                // sees the new account half added.
                lock (ud) {
                    ud.Add(user);
                    settings.filenames.Add(filename);
                    save_settings();
                }
                trigger_check();
            });
        }

        /// <summary>
        /// Builds the drop-down for one account: a large header item that opens the mail client,
        /// then one line per stored item, which check() keeps newest first.
        /// </summary>
        ContextMenuStrip mail_menu(mail_user_data u, int new_cnt)
        {
            var m = new ContextMenuStrip();

            string name = u.name;
            if (new_cnt > 0)
                name += " (" + new_cnt + " new)";
            var mi = new ToolStripMenuItem(name, null, delegate (object o, EventArgs e)
            {
                start_app();
            });
            mi.Font = new Font(mi.Font.FontFamily, mi.Font.Size * 1.5f);
            mi.BackColor = Color.FromArgb(217, 227, 236);   // same as mail app for User aka header line
            m.Items.Add(mi);

            int cnt = 0;
            foreach (var t in u.items) {
                string s = t.subject;
                // Subjects under 95 characters get the preview appended, and the result is cut to
                // 97 characters plus "...". A 90-character subject with a 100-character preview
                // gives 192 characters, shown as 100.
                if (s.Length < 95 && !string.IsNullOrEmpty(t.text)) {
                    s += "; " + t.text;
                    if (s.Length > 97)
                        s = s.Substring(0, 97) + "...";
                }
                string tm = t.from + " " + Program.ago_short(t.date) + "\n" + s;
                mi = new ToolStripMenuItem(tm);
                m.Items.Add(mi);
                // The counter is checked after each line is added, so at most 31 message lines are
                // shown.
                if (++cnt > 30) {
                    break;
                }
            }
            if (u.items.Count == 0) {
                m.Items.Add("<none>");
            }

            return m;
        }

        /// <summary>
        /// Adds a start entry for the mail client and one submenu per account. An account's entry
        /// is bold and shows a count when the queue reports new notifications for it.
        /// </summary>
        public override void do_build_menu(ref ContextMenuStrip cm)
        {
            string s = get_mailer_name();
            // Falls back to a generic label when the registry names no default mail client.
            if (String.IsNullOrEmpty(s)) {
                s = "Mail Client";
            }
            cm.Items.Add("Start " + s, null, delegate (object _o, EventArgs _e)
            {
                start_app();
            });
            
            lock (ud) {
                foreach (var u in ud) {
                    int new_cnt = nq.get_new_cnt(u);
                    var mc = mail_menu(u, new_cnt);
                    string n = u.name;
                    var mi = new ToolStripMenuItem(n);
                    if (new_cnt > 0) {
                        mi.Text = mi.Text + " (" + new_cnt + " new)";
                        make_bold(mi);
                        // if user sees notification - reset user's new counter
                        mc.Opened += new EventHandler(delegate (object o, EventArgs e) {
                            // Opening the submenu with Ctrl held does not count as viewing it.
                            // Otherwise every item is marked read, the queue counter is reset, and
                            // the entry's text and weight are restored.
                            if (System.Windows.Forms.Control.ModifierKeys == System.Windows.Forms.Keys.Control)
                                return; // <CTRL> is keydown - this is not 'selecting' the menu!!!
                            foreach (var m in u.items) {
                                m.read = true;
                            }
                            nq.reset_new_cnt(u);
                            make_unbold(mi);
                            mi.Text = n;
                        });
                    }

                    mi.DropDown = mc;
                    cm.Items.Add(mi);
                }
                // Adding an account is offered here only when none exist. Otherwise it appears in
                // options_menu.
                if (ud.Count == 0) {
                    cm.Items.Add(option_new_mail_user());
                }
            }
        }

        /// <summary>
        /// Builds the settings menu. Each account gets its notification options, a spam filter
        /// dialog and a remove entry, and an entry for adding an account comes last.
        /// </summary>
        public override ContextMenuStrip options_menu()
        {
            var cm = new ContextMenuStrip();
            lock (ud) {
                foreach (var u in ud) {
                    var it = new ToolStripMenuItem(u.creds.user);
                    var mc = new ContextMenuStrip();
                    u.add_notification_options(mc);
                    mc.Items.Add("Ignore SPAM...", null, new EventHandler( delegate (object o, EventArgs e)
                    {
                        lock (ud) {
                            var l = new List<string>() { "X-Spam-Level", "******" };
                            var dr = Program.input_box("Ignore mails", new List<string>() {
                                "Header name", "#", "Header value (regex)", "#"
                                }, ref l);
                            if (dr == DialogResult.Cancel)
                                return;
                            // New spam settings live only on the account object until its next
                            // save(). An empty field turns the test off in check().
                            u.spam_header = l.Count >= 1 ? l[0] : null;
                            u.spam_value = l.Count >= 2 ? l[1] : null;
                        }
                    }));
                    var mail = u.creds;
                    // Removal finds the first account with the same server and user, deletes its
                    // data file if settings lists it, and rewrites mail.txt.
                    mc.Items.Add("Remove " + mail.user + " (" + mail.server + ")", null, delegate (object o, EventArgs e)
                    {
                        lock (ud) {
                            for (int i = 0; i < ud.Count; i++) {
                                if (ud[i].creds.server == mail.server && ud[i].creds.user == mail.user) {
                                    int j = settings.filenames.FindIndex(f => f == ud[i].filename);
                                    if (j != -1) {
                                        try {
                                            // A failed delete is ignored, and the file is still
                                            // dropped from the list.
                                            File.Delete(settings.filenames[j]);
                                        }
                                        catch { }
                                        settings.filenames.RemoveAt(j);
                                    }
                                    ud.RemoveAt(i);
                                    save_settings();
                                    break;
                                }
                            }
                        }
                    });
                    it.DropDown = mc;
                    cm.Items.Add(it);
                }
                cm.Items.Add(option_new_mail_user());
                return cm;
            }
        }

        /// <summary>
        /// Empties every account's item list without touching the files.
        /// </summary>
        public override void clear_all()
        {
            lock (ud) {
                foreach (mail_user_data u in ud) {
                    u.items.Clear();
                }
            }
        }

        /// <summary>
        /// Drops items never marked read, then saves every account, so only read items persist.
        /// check() can report the unread ones again, since their uids are no longer in items.
        /// </summary>
        public override void save_all()
        {
            foreach (mail_user_data u in ud) {
                for (int i = 0; i < u.items.Count; ) {
                    if (!u.items[i].read) {
                        u.items.RemoveAt(i);
                    }
                    else {
                        i++;
                    }
                }
                u.save();
            }
        }

        /// <summary>
        /// Reads the default value of Clients\Mail, first for the current user and then for the
        /// machine. Any registry error gives null.
        /// </summary>
        string get_mailer_name()
        {
            try {
                var rk = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("SOFTWARE\\Clients\\Mail");
                string s = (rk == null) ? null : (string)rk.GetValue(null);
                if (String.IsNullOrEmpty(s)) {
                    if (rk != null) 
                        rk.Close();
                    rk = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\Clients\\Mail");
                    s = (rk == null) ? null : (string)rk.GetValue(null);
                }
                if (rk != null)
                    rk.Close();
                return s;
            }
            catch {
                return null;
            }
        }

        /// <summary>
        /// Runs the default mail client's open command from the registry, split into a program and
        /// its arguments. Errors are logged.
        /// </summary>
        public override void start_app()
        {
            try {
                string n = get_mailer_name();
                if (String.IsNullOrEmpty(n)) {
                    return;
                }
                var rk = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\Clients\\Mail\\" + n + "\\shell\\open\\command");
                string c = ((string)rk.GetValue(null)).Trim();
                if (String.IsNullOrEmpty(c)) {
                    return;
                }

                string txt = "";
                int i = 0;
                // For the command "C:\Mail\mail.exe" /x (quotes included), the closing quote is
                // found, and the first space after it separates the quoted program path from the
                // arguments "/x". An unquoted command is run whole with no arguments.
                if (c[0] == '"') {      // programm name "quoted" ?
                    i = c.IndexOf('"', 1);
                    if (i == -1) {
                        // With no closing quote, only the leading quote is removed and the command
                        // is not split.
                        c = c.Substring(1); // invalid, try to ignore
                    }
                    else {
                        i = c.IndexOf(' ', i + 1);
                    }
                    if (i != -1) {
                        txt = c.Substring(i + 1).Trim();
                        c = c.Substring(0, i);   // programm - cut arguments/file names
                    }
                }
                // c = program, txt = arguments
                Process.Start(Environment.OSVersion.Platform == PlatformID.Unix ? c.Trim('"') : c, txt);   // Mono takes no quoted name
            }
            catch (Exception e) {
                Program.log("start mail app: " + e.Message);
            }
        }

        public override string name()
        {
            return "eMail";
        }

    }
}
