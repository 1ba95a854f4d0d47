using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace norbeza
{
    static class helpers
    {
        // a fresh start: no settings files, the hidden form on this thread, an empty queue
        public static notify_queue setup()
        {
            clean();
            Program.container = new Container();
            Program.form = new Form1();
            return new notify_queue();
        }

        public static void clean()
        {
            string p = Program.get_appdata_path();
            // Adding a name gives the folder p lies in, whether p ends in a separator or is a
            // file-name prefix; StartsWith then keeps only files under p.
            foreach (string f in Directory.GetFiles(Path.GetDirectoryName(p + "x")))
                if (f.StartsWith(p) && f != p + "trace.txt")     // the logger wants it kept
                    File.Delete(f);
        }

        public static void pump_until(Func<bool> done)
        {
            // Gives up after 30 seconds without failing, so the caller has to test done itself.
            for (DateTime end = DateTime.Now.AddSeconds(30); !done() && DateTime.Now < end; Thread.Sleep(20))
                Application.DoEvents();
        }

        // runs a, answering the dialogs it opens: fills an input box's text boxes and presses OK,
        // closes a message box; gives the texts of the message boxes
        public static List<string> answer_dialogs(Action a, params string[] texts)
        {
            var shown = new List<string>();
            // A Forms timer ticks on this thread's message loop, so it only fires while a() pumps
            // messages, as a modal dialog does.
            var t = new System.Windows.Forms.Timer { Interval = 100 };
            t.Tick += delegate {
                foreach (Form f in Application.OpenForms) {
                    if (f is Form1 || !f.Visible || f.IsDisposed)
                        continue;
                    // A private field of Mono's message box form; found only on Mono.
                    var msg = f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);    // Mono's MessageBox
                    if (msg != null) {
                        shown.Add((string)msg.GetValue(f));
                        f.Close();
                        return;
                    }
                    if (f.AcceptButton == null)     // a balloon
                        continue;
                    int i = 0;
                    // Text boxes get the texts in Controls order. Boxes beyond the given texts
                    // keep their text.
                    foreach (Control c in f.Controls)
                        if (c is TextBox && i < texts.Length)
                            c.Text = texts[i++];
                    ((Button)f.AcceptButton).PerformClick();
                    // One dialog per tick; a dialog opened after it is answered on a later tick.
                    return;
                }
            };
            t.Start();
            try {
                a();
            } finally {
                t.Stop();
            }
            return shown;
        }

        // the title of the newest balloon (Mono's NotifyIcon.BalloonWindow)
        public static string balloon_title()
        {
            string s = null;
            foreach (Form f in Application.OpenForms)
                if (f.GetType().Name == "BalloonWindow")
                    s = (string)f.GetType().GetField("title", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f);
            return s;
        }

        public static ToolStripItem find(ToolStripItemCollection items, string text)
        {
            foreach (ToolStripItem i in items)
                if (i.Text.StartsWith(text))
                    return i;
            return null;
        }

        public static string rss(string title, params string[] items)
        {
            // The title and items go in unescaped. Each item uses its text as title, guid and the
            // end of its link. Its date is now in RFC 1123 form, which DateTime.TryParse reads.
            var sb = new StringBuilder("<?xml version=\"1.0\"?><rss version=\"2.0\"><channel><title>" + title + "</title>");
            foreach (string i in items)
                sb.Append("<item><title>" + i + "</title><link>http://example.org/" + i + "</link><guid>" + i + "</guid>"
                    + "<pubDate>" + DateTime.UtcNow.ToString("r") + "</pubDate></item>");
            return sb.Append("</channel></rss>").ToString();
        }
    }

    // serves feeds on 127.0.0.1: path and query -> body; any other path answers 404
    class feed_server : IDisposable
    {
        HttpListener l = new HttpListener();
        public Dictionary<string, string> feeds = new Dictionary<string, string>();
        public List<string> requests = new List<string>();
        public string url;

        public feed_server()
        {
            // Port 0 lets the system pick a free port. It is released at once so the HttpListener
            // can take it.
            var tl = new TcpListener(IPAddress.Loopback, 0);
            tl.Start();
            url = "http://127.0.0.1:" + ((IPEndPoint)tl.LocalEndpoint).Port + "/";
            tl.Stop();
            l.Prefixes.Add(url);
            l.Start();
            new Thread(serve) { IsBackground = true }.Start();
        }

        void serve()
        {
            try {
                while (true) {
                    // Throws once Dispose closes the listener; the empty catch then ends the
                    // thread.
                    var c = l.GetContext();
                    string body;
                    // The test thread reads requests and feeds while this thread serves.
                    lock (this) {
                        requests.Add(c.Request.Url.PathAndQuery);
                        feeds.TryGetValue(c.Request.Url.PathAndQuery, out body);
                    }
                    c.Response.StatusCode = body == null ? 404 : 200;
                    byte[] b = Encoding.UTF8.GetBytes(body ?? "not found");
                    c.Response.OutputStream.Write(b, 0, b.Length);
                    c.Response.Close();
                }
            } catch {
            }
        }

        public int hits(string path)
        {
            lock (this)
                return requests.FindAll(r => r == path).Count;
        }

        public void Dispose()
        {
            l.Close();
        }
    }
}
