using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using System.IO;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace norbeza
{
    class rss_notifier : notifier
    {
        /// <summary>
        /// Cap on the items kept per feed; check sorts newest first and drops everything past the
        /// 300th.
        /// </summary>
        static int max_items = 300;
        public class rss_user_data : user_data
        {
            public class _item
            {
                public string title;
                public string link;
                public DateTime date;
                public string id;   // guid, else link

                /// <summary>
                /// Set only when the feed's submenu is opened or by start_app; save_all keeps only
                /// items with this set.
                /// </summary>
                public bool read = false;
            };

            public string url;
            public List<_item> items = new List<_item>();
            public override void save()
            {
                JavaScriptSerializer ser = new JavaScriptSerializer();
                string js = ser.Serialize(this);
                StreamWriter f = new StreamWriter(filename);
                f.Write(js);
                f.Close();
            }
        }

        public settings_t settings;
        public class settings_t
        {
            public List<string> filenames = new List<string>();
        };

        private string settings_fn;
        private string data_fn;
        protected string add_text = "Add feed...";
        protected string add_prompt = "Feed URL";

        public List<rss_user_data> ud = new List<rss_user_data>();        // one per feed

        /// <summary>
        /// Settings go to "rss.txt" in the app data folder, and each feed's file name is built from
        /// "rss_data".
        /// </summary>
        public rss_notifier(notify_queue nq) : this(nq, "rss", "notification_rss.ico", new settings_t())
        {
        }

        // fn: name of the settings file, and of the feeds' files; s: the settings when there is no file yet
        protected rss_notifier(notify_queue nq, string fn, string icon_fn, settings_t s) : base(nq)
        {
            check_interval = 5 * 60;
            icon = Program.load_icon(icon_fn);

            settings_fn = Program.get_appdata_path() + fn + ".txt";
            // A base name, not a file: get_new_filename turns it into one file name per feed.
            data_fn = Program.get_appdata_path() + fn + "_data";
            settings = s;
            if (File.Exists(settings_fn)) {
                var f = new StreamReader(settings_fn);
                var js = f.ReadToEnd();
                var ser = new JavaScriptSerializer();
                // Reading into the type of s keeps a subclass's own settings fields (twitter's
                // api_url), which the cast in twitter.feed_url needs. Fields the file lacks keep
                // the initial values of a new instance.
                settings = (settings_t)ser.Deserialize(js, s.GetType());
                f.Close();
            }

            foreach (string filename in settings.filenames) {
                rss_user_data u;
                // A listed file that is gone gives an empty feed with no url; its name stays
                // listed, so the next save writes it again.
                if (File.Exists(filename)) {
                    var f = new StreamReader(filename);
                    u = new JavaScriptSerializer().Deserialize<rss_user_data>(f.ReadToEnd());
                    f.Close();
                }
                else {
                    u = new rss_user_data();
                }
                // n and filename are set here on every load, never taken from the file.
                u.n = this;
                u.filename = filename;
                ud.Add(u);
            }
        }

        void save_settings()
        {
            var ser = new JavaScriptSerializer();
            var js = ser.Serialize(settings);
            StreamWriter f = new StreamWriter(settings_fn);
            f.Write(js);
            f.Close();
        }

        /*
          overload this:
            - the address the feed is read from
         */
        protected virtual string feed_url(rss_user_data u)
        {
            return u.url;
        }

        /*
          overload this:
            - a new feed from what the user typed
         */
        protected virtual void set_feed(rss_user_data u, string s)
        {
            u.url = s;
        }

        public override void check()
        {
            // The menu handlers add and remove feeds under the same lock, so the list cannot
            // change during this loop.
            lock (ud) {
                foreach (var u in ud) {
                    // new_msg holds only this check's new items; a feed that fails keeps it empty
                    // and is not notified.
                    u.new_msg.Clear();
                    string url = feed_url(u);
                    try {
                        var r = Program.http_request(url, "GET", null, null);
                        if (r["Status"] != "OK") {
                            string err;
                            r.TryGetValue("last_error", out err);
                            Program.log(name() + " feed " + url + ": " + r["Status"] + " " + err);
                            // Skips only this feed; the others are still checked.
                            continue;
                        }
                        var feed = (rss)new XmlSerializer(typeof(rss)).Deserialize(new StringReader(r["Body"]));
                        // Only the first channel is read. Malformed XML throws, and the catch
                        // below logs it.
                        var ch = feed.channel[0];
                        // The name is taken from the channel only while empty. Twitter sets it to
                        // the screen name, which its feed_url is built from, so it must not be
                        // replaced.
                        if (String.IsNullOrEmpty(u.name)) {
                            u.name = ch.title ?? url;
                        }
                        foreach (var it in ch.item ?? new rssChannelItem[0]) {
                            // An item already kept with this id is neither stored nor notified
                            // again.
                            string id = (it.guid != null && it.guid.Length > 0) ? it.guid[0].Value : it.link;
                            if (u.items.FindIndex(i => i.id == id) != -1) {
                                continue;
                            }
                            var m = new rss_user_data._item();
                            m.id = id;
                            m.title = it.title;
                            m.link = it.link;
                            // A date that cannot be parsed, or lies ahead, becomes now, so no item
                            // is dated in the future.
                            if (!DateTime.TryParse(it.pubDate, out m.date) || m.date > DateTime.Now) {
                                m.date = DateTime.Now;
                            }
                            u.items.Add(m);

                            var ms = new notify_queue.n_msg();
                            ms.text = u.name + " \n" + m.title;
                            // Index of the newline in text: for the name "News" the text is "News
                            // \n…" and dt_idx is 5.
                            ms.dt_idx = u.name.Length + 1;
                            ms.dt = m.date;
                            ms.id = id;
                            u.new_msg.Add(ms);
                        }

                        // Sorting comes after the adding, so a new item older than the 300 newest
                        // is notified but not kept.
                        u.items.Sort((it1, it2) => it2.date.CompareTo(it1.date));
                        if (u.items.Count > max_items) {
                            u.items.RemoveRange(max_items, u.items.Count - max_items);
                        }
                        if (u.new_msg.Count > 0) {
                            nq.notify(u);
                        }
                    }
                    catch (Exception e) {
                        Program.log(name() + " feed " + url + ": " + e.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Replaces the feed's pending messages with nd and notifies them again.
        /// </summary>
        public override void re_notify(user_data u, List<notify_queue.n_msg> nd)
        {
            lock (ud) {
                u.new_msg = nd;
                nq.notify(u);
            }
        }

        // false: empty, or already there
        public bool add_feed(string s)
        {
            var user = new rss_user_data();
            // For twitter this sets the name rather than the url; the duplicate test compares
            // feed_url, so it works for both.
            set_feed(user, s);
            lock (ud) {
                // An empty string is refused before anything is saved. The caller trims it first.
                if (String.IsNullOrEmpty(s) || ud.FindIndex(u => feed_url(u) == feed_url(user)) != -1) {
                    return false;
                }
                user.n = this;
                user.filename = get_new_filename(data_fn);
                // The feed's file is written before the settings list it.
                user.save();
                ud.Add(user);
                settings.filenames.Add(user.filename);
                // Saved here so the new feed is loaded again at the next start.
                save_settings();
            }
            return true;
        }

        ToolStripMenuItem option_add_feed()
        {
            return new ToolStripMenuItem(add_text, null, delegate (object _o, EventArgs _e)
            {
                string s = "";
                if (Program.input_box(name(), add_prompt, ref s) == DialogResult.OK && add_feed(s.Trim())) {
                    // Checks at once only when a feed was added.
                    trigger_check();
                }
            });
        }

        public override void do_build_menu(ref ContextMenuStrip cm)
        {
            lock (ud) {
                foreach (var u in ud) {
                    int new_cnt = nq.get_new_cnt(u);
                    string n = u.name ?? feed_url(u);
                    var mi = new ToolStripMenuItem(n);
                    var mc = new ContextMenuStrip();
                    int cnt = 0;
                    foreach (var t in u.items) {
                        // A local copy per item, so each handler opens its own item's link.
                        string link = t.link;
                        mc.Items.Add(Program.ago_short(t.date) + " " + t.title, null, delegate (object o, EventArgs e)
                        {
                            Program.open_url(link);
                        });
                        // Stops after the 31st item is added, since cnt is raised before the test.
                        if (++cnt > 30) {
                            break;
                        }
                    }
                    if (u.items.Count == 0) {
                        mc.Items.Add("<none>");
                    }
                    if (new_cnt > 0) {
                        mi.Text = mi.Text + " (" + new_cnt + " new)";
                        make_bold(mi);
                        // if user sees notification - reset feed's new counter
                        mc.Opened += new EventHandler(delegate (object o, EventArgs e) {
                            // Marking the items read is what lets save_all keep them.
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
                // With feeds present, the add entry is only in the options menu.
                if (ud.Count == 0) {
                    cm.Items.Add(option_add_feed());
                }
            }
        }

        public override ContextMenuStrip options_menu()
        {
            var cm = new ContextMenuStrip();
            lock (ud) {
                foreach (var u in ud) {
                    string n = u.name ?? feed_url(u);
                    var it = new ToolStripMenuItem(n);
                    var mc = new ContextMenuStrip();
                    u.add_notification_options(mc);
                    mc.Items.Add("Remove " + n, null, delegate (object o, EventArgs e)
                    {
                        // The handler runs later, from the menu, so it takes the lock again. A
                        // file that cannot be deleted does not stop the removal.
                        lock (ud) {
                            try {
                                File.Delete(u.filename);
                            }
                            catch { }
                            settings.filenames.Remove(u.filename);
                            ud.Remove(u);
                            save_settings();
                        }
                    });
                    it.DropDown = mc;
                    cm.Items.Add(it);
                }
                cm.Items.Add(option_add_feed());
                return cm;
            }
        }

        public override void clear_all()
        {
            // The next check finds every item in the feeds new and notifies it again.
            lock (ud) {
                foreach (rss_user_data u in ud) {
                    u.items.Clear();
                }
            }
        }

        public override void save_all()
        {
            foreach (rss_user_data u in ud) {
                // Unread items are not stored, so a feed that still lists them notifies them again
                // after a restart.
                u.items.RemoveAll(i => !i.read);
                u.save();
            }
        }

        // opens the newest unread item; its feed counts as read
        public override void start_app()
        {
            try {
                rss_user_data nu = null;
                rss_user_data._item ni = null;
                foreach (var u in ud) {
                    foreach (var m in u.items) {
                        if (!m.read && (ni == null || m.date > ni.date)) {
                            nu = u;
                            ni = m;
                        }
                    }
                }
                // Nothing unread: opens nothing.
                if (ni == null) {
                    return;
                }
                foreach (var m in nu.items) {
                    m.read = true;
                }
                nq.reset_new_cnt(nu);
                Program.open_url(ni.link);
            }
            catch (Exception e) {
                Program.log("open " + name() + " item: " + e.Message);
            }
        }

        public override string name()
        {
            return "RSS";
        }
    }
}
