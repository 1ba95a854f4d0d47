using System;
using System.IO;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Search;
using MailKit.Security;
using MimeKit;
using Xunit;

namespace norbeza
{
    // against the local dovecot that tests/run starts (users alice, bob, carol; password "secret")
    public class mail_tests
    {
        /// <summary>
        /// Plain connection without TLS on the dovecot IMAP port; the caller disposes the client.
        /// </summary>
        static ImapClient login(string user)
        {
            var c = new ImapClient();
            c.Connect("127.0.0.1", 10143, SecureSocketOptions.None);
            c.Authenticate(user, "secret");
            return c;
        }

        /// <summary>
        /// Puts the message straight into the user's inbox, so it is there before any check;
        /// days_old moves the Date header back, and X-Spam-Level is added only when spam_level is
        /// given.
        /// </summary>
        static void append(string user, string subject, double days_old = 0, string spam_level = null)
        {
            var m = new MimeMessage();
            m.From.Add(new MailboxAddress("Carol Sender", "carol@example.org"));
            m.To.Add(new MailboxAddress(user, user + "@mail.test"));
            m.Subject = subject;
            m.Date = DateTimeOffset.Now.AddDays(-days_old);
            if (spam_level != null)
                m.Headers.Add("X-Spam-Level", spam_level);
            m.Body = new TextPart("plain") { Text = "Hello " + user + ", this is " + subject };
            using (var c = login(user)) {
                c.Inbox.Append(m);
                c.Disconnect(true);
            }
        }

        static mail_notifier.mail_user_data account(mail_notifier mn, string user, int port, bool pop3, int ssl)
        {
            var u = new mail_notifier.mail_user_data();
            u.n = mn;
            u.name = user;
            u.creds = new mail_notifier.mail_creds { server = "127.0.0.1", port = port, user = user, password = "secret", is_pop3 = pop3, is_ssl = ssl };
            mn.ud.Add(u);
            return u;
        }

        [Fact]
        public void imap_check_notifies_new_mail_but_not_spam_or_old_and_leaves_it_unseen()
        {
            append("alice", "New one");
            // Six asterisks contain a run of five, so the \*{5} pattern below matches and this one
            // counts as spam.
            append("alice", "Spam one", 0, "******");
            // Dated five days back, so the check has to pass over it as old.
            append("alice", "Old one", 5);
            var nq = helpers.setup();
            var mn = new mail_notifier(nq);
            var u = account(mn, "alice", 10143, false, 0);
            u.spam_header = "X-Spam-Level";
            // A regular expression on the header value: five literal asterisks anywhere in it.
            u.spam_value = @"\*{5}";

            mn.check();
            Assert.Equal(1, nq.get_new_cnt(u));
            Assert.Single(u.items);
            Assert.Equal("Carol Sender <carol@example.org>", u.items[0].from);
            Assert.Equal("New one", u.items[0].subject);
            Assert.Equal("Hello alice, this is New one", u.items[0].text);
            using (var c = login("alice")) {
                // Read-only, so this look does not set \Seen itself.
                c.Inbox.Open(FolderAccess.ReadOnly);
                // All three are still unseen, so the check must not mark anything it fetched.
                Assert.Equal(3, c.Inbox.Search(SearchQuery.NotSeen).Count);
            }

            // A second check finds nothing new, and the count stays at 1 because it was not reset.
            mn.check();
            Assert.Empty(u.new_msg);
            Assert.Equal(1, nq.get_new_cnt(u));
        }

        [Fact]
        public void pop3_over_starttls_needs_the_self_signed_certificate_allowed()
        {
            append("bob", "Pop one");
            var nq = helpers.setup();
            var mn = new mail_notifier(nq);
            var u = account(mn, "bob", 10110, true, 2);

            // Ssl mode 2 with the server's self-signed certificate refused: the check fails and
            // notifies nothing.
            mn.check();
            Assert.Equal(0, nq.get_new_cnt(u));

            // Same account, certificate now accepted, and the same message is notified.
            u.creds.allow_self_signed = true;
            mn.check();
            Assert.Equal(1, nq.get_new_cnt(u));
            Assert.Equal("Pop one", u.items[0].subject);
        }

        [Fact]
        public void new_email_account_probes_saves_without_plain_password_and_tells_failures()
        {
            var nq = helpers.setup();
            var mn = new mail_notifier(nq);
            mn.start();
            Func<string[], System.Collections.Generic.List<string>> add = texts =>
                helpers.answer_dialogs(() => helpers.find(mn.options_menu().Items, "New Email Account").PerformClick(), texts);

            Assert.Empty(add(new[] { "127.0.0.1:10110", "carol", "secret" }));
            mn.stop();
            var u = Assert.Single(mn.ud);
            Assert.True(u.creds.is_pop3);
            Assert.Equal(2, u.creds.is_ssl);     // POP3/STARTTLS, after IMAP/SSL and POP3/SSL failed
            Assert.Equal(10110, u.creds.port);
            // The saved account file must not hold the password in plain text.
            Assert.DoesNotContain("secret", File.ReadAllText(u.filename));
            // A fresh notifier reads the file back and must recover the password.
            Assert.Equal("secret", new mail_notifier(nq).ud[0].creds.password);

            // The text must match as it stands; a wrong password gives no new account.
            Assert.Equal(new[] { "Could not login in to mail server 127.0.0.1" }, add(new[] { "127.0.0.1:10110", "carol", "wrong" }));
            // Port 1 is expected to refuse the connection.
            Assert.Equal(new[] { "Could connect to mail server 127.0.0.1" }, add(new[] { "127.0.0.1:1", "carol", "secret" }));
            // Failed probes add nothing; only the first account remains.
            Assert.Single(mn.ud);
        }

        [Fact]
        public void start_mail_client_runs_the_registered_quoted_command_with_its_arguments()
        {
            // The folder name has a space, so the registered command only works if its quoted path
            // is kept whole.
            string dir = Path.Combine(Path.GetTempPath(), "mail client"), script = Path.Combine(dir, "client.sh"), got = Path.Combine(dir, "args");
            Directory.CreateDirectory(dir);
            File.Delete(got);
            // The script writes the arguments it got into the args file.
            File.WriteAllText(script, "#!/bin/sh\necho \"$@\" > '" + got + "'\n");
            System.Diagnostics.Process.Start("chmod", "+x '" + script + "'").WaitForExit();
            // tests/run points MONO_REGISTRY_PATH (LocalMachine) at its scratch folder
            using (var rk = Microsoft.Win32.Registry.LocalMachine.CreateSubKey("SOFTWARE\\Clients\\Mail"))
                rk.SetValue(null, "Test Mail");
            using (var rk = Microsoft.Win32.Registry.LocalMachine.CreateSubKey("SOFTWARE\\Clients\\Mail\\Test Mail\\shell\\open\\command"))
                rk.SetValue(null, "\"" + script + "\" -inbox");
            var cm = new System.Windows.Forms.ContextMenuStrip();
            new mail_notifier(helpers.setup()).do_build_menu(ref cm);

            helpers.find(cm.Items, "Start Test Mail").PerformClick();
            // The client starts in its own process; wait until it has written its arguments.
            helpers.pump_until(() => File.Exists(got) && new FileInfo(got).Length > 0);
            Assert.Equal("-inbox\n", File.ReadAllText(got));
        }
    }
}
