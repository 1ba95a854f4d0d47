/*
 * Keeps a set of system tray icons, one main icon plus optional per-notifier overlay icons, and
 * the pending messages shown on each. notify runs on the UI thread and merges a subscription's new
 * messages into its entry on the matching icon. It pops up a balloon, tooltip and sound only when
 * the visible message list changed. Clicks go through end_notification, which either launches the
 * app for the first entry with unread messages or lets the context menu open. Locking tray_icons
 * guards the notification lists, and a separate mutex guards the silence deadline that swaps the
 * idle image between inactive and paused.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Threading;
using System.Drawing;
using System.Reflection;
using System.Media;

namespace norbeza
{
    public class notify_queue
    {
        /// <summary>
        /// Images for the idle main icon and for the main icon while notifications are silenced;
        /// icon swaps compare against these exact instances by reference.
        /// </summary>
        private Icon inactive_ico, paused_ico;
        public notifier[] notifiers;
        /// <summary>
        /// Keyed by "__main" for the main icon, otherwise by notifier name followed by the overlay
        /// number, so overlay 3 of a notifier named mail gives "mail3"; the dictionary also serves
        /// as the lock object for the notification lists.
        /// </summary>
        Dictionary<string, tray_icon> tray_icons = new Dictionary<string, tray_icon>();
        /// <summary>
        /// Guards _silence_until together with the icon swaps that depend on it.
        /// </summary>
        Mutex silence_mtx = new Mutex();
        DateTime _silence_until;

        public DateTime silence_until
        {
            // Besides returning the deadline, a read reverts any visible icon still showing the
            // paused image to the inactive image once the deadline has passed.
            get
            {
                silence_mtx.WaitOne();
                DateTime s = _silence_until;
                foreach (var kvp in tray_icons)
                {
                    NotifyIcon n = kvp.Value.ni;
                    if (n.Visible && n.Icon == paused_ico && _silence_until <= DateTime.Now)
                        n.Icon = inactive_ico;
                }
                silence_mtx.ReleaseMutex();
                return s;
            }
            set
            {
                // Storing a future deadline turns visible inactive icons into paused ones, and
                // storing a past one turns paused icons back to inactive; icons showing a
                // notifier's image are left alone.
                silence_mtx.WaitOne();
                _silence_until = value;
                foreach (var kvp in tray_icons)
                {
                    NotifyIcon n = kvp.Value.ni;
                    if (n.Visible)
                    {
                        if (n.Icon == inactive_ico && _silence_until >= DateTime.Now)
                            n.Icon = paused_ico;
                        else if (n.Icon == paused_ico && _silence_until <= DateTime.Now)
                            n.Icon = inactive_ico;
                    }
                }
                silence_mtx.ReleaseMutex();
            }
        }

        /// <summary>
        /// Main icon changes go through here so that a request for the inactive image becomes the
        /// paused image while silence lasts; the icon is reassigned only when it actually differs.
        /// </summary>
        void set_main_icon(NotifyIcon ni, Icon i)
        {
            silence_mtx.WaitOne();
            if (i == inactive_ico && _silence_until > DateTime.Now)
                i = paused_ico;
            if (i != ni.Icon)
                ni.Icon = i;
            silence_mtx.ReleaseMutex();
        }

        /// <summary>
        /// The main icon is created at construction and is visible from the start, with -1 marking
        /// it as the main one.
        /// </summary>
        public notify_queue()
        {
            inactive_ico = Program.load_icon("no_notification.ico");
            paused_ico = Program.load_icon("notification_pause.ico");
            tray_icons["__main"] = create_icon(null, -1);
        }

        /// <summary>
        /// Hides every tray icon and forgets them; a later notify call would create fresh icons.
        /// </summary>
        public void stop()
        {
            foreach (var kvp in tray_icons)
                kvp.Value.ni.Visible = false;
            tray_icons.Clear();
        }

        /// <summary>
        /// One message line: dt_idx is the character position in text where a rendered timestamp is
        /// inserted, and id is the key used to drop duplicates.
        /// </summary>
        public class n_msg
        {
            public string text;
            public string id;
            public DateTime dt;
            public int dt_idx;
        }
        /// <summary>
        /// A subscription's entry on one tray icon. msgs holds at most five messages, newest first.
        /// ids records their id order as last announced, and new_cnt accumulates unread counts
        /// until reset.
        /// </summary>
        public class notification
        {
            public user_data u;
            public List<n_msg> msgs;
            public List<string> ids;
            public int new_cnt;
        }

        /// <summary>
        /// Builds a visible tray icon wired to the click, balloon and hover handlers. An
        /// icon_overlay_num of -1 makes it the main icon with the inactive image; any other value
        /// draws that overlay number on the given notifier icon.
        /// </summary>
        tray_icon create_icon(Icon icon, int icon_overlay_num)
        {
            tray_icon ti = new tray_icon();
            ti.nq = this;
            NotifyIcon ni = new NotifyIcon(Program.container);
            ContextMenuStrip cm = new ContextMenuStrip();
            ni.ContextMenuStrip = cm;
            ni.Visible = true;
            ni.MouseUp += delegate(object sender, MouseEventArgs e)
            {
                if (e.Button == MouseButtons.Left || e.Button == MouseButtons.Right)
                    icon_clicked(ti, e.Button == MouseButtons.Left);
            };
            ni.Text = "Waiting for updates...";
            if (icon_overlay_num == -1)
            {
                ti.is_main = true;
                set_main_icon(ni, inactive_ico);
            }
            else
                ni.Icon = Program.get_overlay_icon(icon, icon_overlay_num);
            // Clicking the balloon while the right button is held acts as a right click on the
            // icon; otherwise it behaves like a left click and marks the balloon as gone.
            ni.BalloonTipClicked += delegate
            {
                if ((Control.MouseButtons & MouseButtons.Right) == MouseButtons.Right)
                    icon_clicked(ti, false);
                else
                {
                    end_notification(ti, true);
                    ti.is_balloon = false;
                }
            };
            // is_balloon tracks whether a balloon is on screen, so make_balloon can update it in
            // place instead of showing a new one.
            ni.BalloonTipClosed += delegate { ti.is_balloon = false; };
            ni.BalloonTipShown += delegate { ti.is_balloon = true; };
            ni.MouseMove += delegate { ti.make_tooltip(); };
            ti.ni = ni;

            return ti;
        }

        /// <summary>
        /// One tray icon with its notification list nd; nd[0] is the entry whose messages the
        /// tooltip and balloon show.
        /// </summary>
        public class tray_icon
        {
            public notify_queue nq;
            public NotifyIcon ni;
            public volatile bool is_balloon;
            public List<notification> nd = new List<notification>();
            public bool is_main;
            SoundPlayer player = new SoundPlayer();

            /// <summary>
            /// Builds the balloon and tooltip texts from the first three messages, inserting a
            /// timestamp at each message's dt_idx. The tooltip always uses the relative ago_short
            /// form. The balloon shows HH:mm for messages under 24 hours old and the relative form
            /// otherwise. Item1 is the balloon text and Item2 the tooltip.
            /// </summary>
            Tuple<string, string> make_tooltip_strings(notification noti)
            {
                string str_tooltip = "", str_balloon = "";
                for (int i = 0; i < Math.Min(noti.msgs.Count, 3); i++)
                {
                    if (i > 0)
                    {
                        str_tooltip += "\n\n";
                        str_balloon += "\n\n";
                    }
                    string str = noti.msgs[i].text;
                    str = str.Insert(noti.msgs[i].dt_idx, Program.ago_short(noti.msgs[i].dt));
                    str_tooltip += str;

                    str = noti.msgs[i].text;
                    string str_time = (DateTime.Now - noti.msgs[i].dt).TotalHours < 24 ?
                        string.Format("{0:HH:mm}", noti.msgs[i].dt) : Program.ago_short(noti.msgs[i].dt);
                    str = str.Insert(noti.msgs[i].dt_idx, str_time);
                    str_balloon += str;
                }
                // Tooltips over 127 characters are cut to 125 plus "..", giving exactly 127.
                if (str_tooltip.Length > 127)
                    str_tooltip = str_tooltip.Substring(0, 125) + "..";
                // Longer tooltips are rewrapped at spaces: words are rejoined with spaces until
                // the text passes 64 characters, and the next separator becomes one newline. Only
                // one break is added, and since the newline replaces a space the length does not
                // grow.
                if (str_tooltip.Length > 64)
                {
                    string[] sa = str_tooltip.Split(' ');
                    bool nl_enabled = false;
                    str_tooltip = "";
                    foreach (string s in sa)
                    {
                        if (str_tooltip.Length > 0)
                        {
                            if (!nl_enabled && str_tooltip.Length > 64)
                            {
                                nl_enabled = true;
                                str_tooltip += "\n";
                            }
                            else
                                str_tooltip += " ";
                        }
                        str_tooltip += s;
                    }
                }
                return new Tuple<string,string>(str_balloon, str_tooltip);
            }
            /// <summary>
            /// Refreshes the hover text from the front entry and does nothing while nd is empty;
            /// the text is set only when it changed.
            /// </summary>
            public void make_tooltip()
            {
                if (nd.Count == 0)
                    return;
                var o = make_tooltip_strings(nd[0]);
                if (ni.Text != o.Item2)
                    Program.SetNotifyIconText(ni, o.Item2);
            }
            /// <summary>
            /// The title reads like "inbox (3 new)" from the subscription name and unread count. An
            /// open balloon gets its title and text replaced in place. Otherwise the main icon
            /// first switches to the notifier's image and a new balloon is requested for 30
            /// seconds.
            /// </summary>
            public void make_balloon()
            {
                if (nd.Count == 0)
                    return;
                notification noti = nd[0];
                var o = make_tooltip_strings(noti);
                string str = string.Format("{0} ({1} new)", noti.u.name, noti.new_cnt);
                if (is_balloon)
                {
                    ni.BalloonTipTitle = str;
                    ni.BalloonTipText = o.Item1;
                }
                else
                {
                    if (is_main)
                        nq.set_main_icon(ni, noti.u.n.get_icon());
                    ni.ShowBalloonTip(30000, str, o.Item1, ToolTipIcon.Info);
                }
            }
            /// <summary>
            /// Shows the front entry by balloon, or, for a main icon without balloons, by switching
            /// to the notifier's image. It then refreshes the tooltip and plays the sound: "-" is
            /// silent, null or empty plays the system exclamation, and anything else is loaded as a
            /// sound file path.
            /// </summary>
            public void popup(user_data u)
            {
                if (u.use_balloon)
                    make_balloon();
                else if (is_main)
                    nq.set_main_icon(ni, u.n.get_icon());
                make_tooltip();
                string sound = u.sound;
                if (sound != "-")
                {
                    if (string.IsNullOrEmpty(sound))
                        SystemSounds.Exclamation.Play();
                    else
                    {
                        player.SoundLocation = sound;
                        player.Play();
                    }
                }
            }
            public void clear()
            {
                nd.Clear();
            }
        }

        /// <summary>
        /// Overlay -2 means notifications are off, so nothing happens. Calls from other threads are
        /// re-run synchronously on the form's thread before any icon is touched.
        /// </summary>
        public void notify(user_data u)
        {
            if (u.icon_overlay_num == -2)
                return;
            if (Program.form.InvokeRequired)
            {
                Program.form.Invoke(new MethodInvoker(delegate { notify(u); }));
                return;
            }
            bool notifi = false;
            lock (tray_icons)
            {
                var noti = new notification();
                var n = u.n;
                string key = u.icon_overlay_num == -1 ?
                    "__main" :
                    n.name() + u.icon_overlay_num;
                tray_icon ti;
                // The icon for this key is created on first use and kept afterwards.
                if (!tray_icons.TryGetValue(key, out ti))
                {
                    ti = create_icon(n.get_icon(), u.icon_overlay_num);
                    tray_icons[key] = ti;
                }

                ti.ni.Visible = true;
                // An existing entry for the same subscription keeps its messages and adds to its
                // unread count; otherwise a new entry is appended at the end of nd.
                int idx = ti.nd.FindIndex(delegate(notification e) { return e.u == u; });
                if (idx != -1)
                {
                    noti = ti.nd[idx];
                    noti.new_cnt += u.new_msg.Count;
                }
                else
                {
                    noti.new_cnt = u.new_msg.Count;
                    noti.u = u;
                    noti.msgs = new List<n_msg>();
                    noti.ids = new List<string>();
                    ti.nd.Add(noti);
                    idx = ti.nd.Count - 1;
                }
                int max_msg = 5;
                List<string> new_msg_ids = new List<string>();
                // Messages whose id is already stored are skipped and the rest are merged. The
                // list is then sorted newest first and trimmed to five, so with four stored and
                // three new, the two oldest of the seven are dropped.
                foreach (var m in u.new_msg)
                {
                    if (noti.msgs.FindIndex(delegate(n_msg e) { return e.id == m.id; }) == -1)
                    {
                        noti.msgs.Add(m);
                        new_msg_ids.Add(m.id);
                    }
                }
                noti.msgs.Sort(delegate(n_msg m1, n_msg m2) { return m2.dt.CompareTo(m1.dt); });
                if (noti.msgs.Count > max_msg)
                    noti.msgs.RemoveRange(max_msg, noti.msgs.Count - max_msg);
                // Only messages that arrived in this call and survived the trim are logged.
                for (int i = 0; i < noti.msgs.Count; i++)
                    if (new_msg_ids.FindIndex(delegate(string e) { return e == noti.msgs[i].id; }) != -1)
                        Program.log("New " + n.name() + " msg: " + noti.msgs[i].dt + " " + noti.msgs[i].text);

                // A popup is due only when the surviving ids differ in order or content from the
                // snapshot in ids, which keeps repeated deliveries of the same messages quiet; the
                // snapshot is then replaced.
                for (int i = 0; i < noti.msgs.Count; i++)
                {
                    if (i >= noti.ids.Count || noti.msgs[i].id != noti.ids[i])
                    {
                        notifi = true;
                        noti.ids.Clear();
                        foreach (var m in noti.msgs)
                            noti.ids.Add(m.id);
                        break;
                    }
                }
                // The announced entry moves to the front because the tooltip and balloon render
                // nd[0].
                if (notifi)
                {
                    ti.nd.RemoveAt(idx);
                    ti.nd.Insert(0, noti);
                    ti.popup(u);
                }
            }
        }

        /// <summary>
        /// Called after a subscription's overlay setting has changed. Its entry is removed from the
        /// icon of the old setting, which may then go idle or hide. The removed messages are passed
        /// to the notifier's re_notify outside the lock.
        /// </summary>
        public void switch_icon(user_data u, int old_icon_overlay_num)
        {
            if (u.icon_overlay_num == old_icon_overlay_num)
                return;
            List<n_msg> msgs = null;
            lock (tray_icons)
            {
                string key = old_icon_overlay_num == -1 ?
                    "__main" :
                    u.n.name() + old_icon_overlay_num;
                tray_icon ti;
                if (tray_icons.TryGetValue(key, out ti))
                {
                    int idx = ti.nd.FindIndex(delegate(notification noti) { return noti.u == u; });
                    if (idx != -1)
                    {
                        msgs = ti.nd[idx].msgs;
                        ti.nd.RemoveAt(idx);
                    }
                    check_icon(ti);
                }
            }
            if (msgs != null)
                u.n.re_notify(u, msgs);
        }

        /// <summary>
        /// Runs on left and right clicks and on a right-button balloon click. A fresh context menu
        /// is built each time, and it opens only when end_notification returns true, which a left
        /// click that launched an app prevents.
        /// </summary>
        public void icon_clicked(tray_icon ti, bool is_left)
        {
            if (ti.is_balloon)
                ti.ni.Visible = true;
            ti.ni.ContextMenuStrip.Close();     // Mono shows it on a right click before MouseUp
            ti.ni.ContextMenuStrip = Program.create_menu();
            if (end_notification(ti, is_left))
            {
                // Opens the menu through NotifyIcon's non-public ShowContextMenu method when that
                // method exists, and otherwise shows it at the cursor position.
                MethodInfo mi = typeof(NotifyIcon).GetMethod("ShowContextMenu", BindingFlags.Instance | BindingFlags.NonPublic);
                if (mi == null)     // Mono
                    ti.ni.ContextMenuStrip.Show(Cursor.Position);
                else
                    mi.Invoke(ti.ni, null);
            }
        }
        /// <summary>
        /// When no entry has unread messages, the main icon returns to its idle image (paused if
        /// silenced) and any other icon is hidden; the entries stay in nd.
        /// </summary>
        private void check_icon(tray_icon ti)
        {
            bool notifi = false;
            foreach (var nn in ti.nd)
                if (nn.new_cnt > 0)
                {
                    notifi = true;
                    break;
                }
            if (!notifi)
            {
                if (ti.is_main)
                    set_main_icon(ti.ni, inactive_ico);
                else
                    ti.ni.Visible = false;
            }
        }
        /// <summary>
        /// For the main icon the click is first applied to every other icon. A left click takes the
        /// first entry with unread messages, moves it to the end of nd so repeated clicks cycle
        /// through entries, launches its app and returns false. Unread counts are not cleared here.
        /// With no unread entry, check_icon tidies the icon. The result is false if any visited
        /// icon launched an app, otherwise true.
        /// </summary>
        public bool end_notification(tray_icon ti, bool left_button)
        {
            lock (tray_icons)
            {
                bool notifi = true;
                if (ti.is_main)
                {
                    // These nested calls re-enter the lock already held, which Monitor allows on
                    // the same thread.
                    foreach (var kvp in tray_icons)
                        if (!kvp.Value.is_main)
                            if (!end_notification(kvp.Value, left_button))
                                notifi = false;
                }
                if (left_button)
                {
                    int nnidx = ti.nd.FindIndex(delegate(notification noti) { return noti.new_cnt > 0; });
                    if (nnidx == -1)
                    {
                        check_icon(ti);
                        return notifi;
                    }
                    notification nn = ti.nd[nnidx];
                    ti.nd.RemoveAt(nnidx);
                    ti.nd.Add(nn);

                    nn.u.n.start_app();
                    return false;
                }
                return notifi;
            }
        }
        /// <summary>
        /// Same lookup as get_new_cnt, but it takes no lock of its own; it returns the entry or
        /// null.
        /// </summary>
        notification find(user_data u)
        {
            string key = u.icon_overlay_num == -1 ?
                    "__main" :
                    u.n.name() + u.icon_overlay_num;
            tray_icon ti;
            if (tray_icons.TryGetValue(key, out ti))
            {
                int nidx = ti.nd.FindIndex(delegate(notification noti) { return noti.u == u; });
                if (nidx != -1)
                    return ti.nd[nidx];
            }
            return null;
        }
        /// <summary>
        /// Returns 0 when the subscription has no icon or no entry.
        /// </summary>
        public int get_new_cnt(user_data u)
        {
            lock (tray_icons)
            {
                string key = u.icon_overlay_num == -1 ?
                        "__main" :
                        u.n.name() + u.icon_overlay_num;
                tray_icon ti;
                if (tray_icons.TryGetValue(key, out ti))
                {
                    int nidx = ti.nd.FindIndex(delegate(notification noti) { return noti.u == u; });
                    if (nidx != -1)
                        return ti.nd[nidx].new_cnt;
                }
                return 0;
            }
        }
        /// <summary>
        /// Zeroes the unread count and lets check_icon idle or hide the icon, but only when there
        /// was a positive count to clear.
        /// </summary>
        public void reset_new_cnt(user_data u)
        {
            lock (tray_icons)
            {
                string key = u.icon_overlay_num == -1 ?
                    "__main" :
                    u.n.name() + u.icon_overlay_num;
                tray_icon ti;
                if (tray_icons.TryGetValue(key, out ti))
                {
                    int nidx = ti.nd.FindIndex(delegate(notification noti) { return noti.u == u; });
                    if (nidx != -1 && ti.nd[nidx].new_cnt > 0)
                    {
                        ti.nd[nidx].new_cnt = 0;
                        check_icon(ti);
                    }
                }
            }
        }
    }
}
