using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace norbeza
{
    public class program_tests
    {
        [Fact]
        public void start_logs_and_checks_at_once()
        {
            using (var feed = new feed_server()) {
                feed.feeds["/f"] = helpers.rss("Feed", "a");
                helpers.clean();
                // With no queue this only saves the feed to appdata, where the started program
                // picks it up.
                new rss_notifier(null).add_feed(feed.url + "f");     // the program's rss_notifier loads it at start
                string trace = Program.get_appdata_path() + "trace.txt";
                // Emptied so that only lines from this run are found.
                File.WriteAllText(trace, "");
                var psi = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "pelbeFenNotifier.exe") + "\"");
                psi.UseShellExecute = false;
                psi.RedirectStandardError = true;
                var p = Process.Start(psi);
                try {
                    string log = "";
                    // Polls the trace every 100 ms until the line shows, the process exits, or 30
                    // seconds pass.
                    for (DateTime end = DateTime.Now.AddSeconds(30); !log.Contains("New RSS msg") && !p.HasExited && DateTime.Now < end; log = File.ReadAllText(trace))
                        Thread.Sleep(100);
                    // On exit the message carries the log and stderr.
                    Assert.False(p.HasExited, "exited: " + log + (p.HasExited ? p.StandardError.ReadToEnd() : ""));
                    Assert.Contains("startup", log);
                    Assert.Contains("run", log);
                    Assert.Contains("New RSS msg", log);     // the form is there before the first check
                } finally {
                    // Killed in finally so a failed assert leaves no process running.
                    if (!p.HasExited)
                        p.Kill();
                }
            }
        }

        [Fact]
        public void a_notifier_does_not_check_while_silenced()
        {
            using (var feed = new feed_server()) {
                feed.feeds["/f"] = helpers.rss("Feed", "a");
                var nq = helpers.setup();
                var rn = new rss_notifier(nq);
                rn.add_feed(feed.url + "f");
                // Silenced for an hour, so starting must not fetch the feed.
                nq.silence_until = DateTime.Now.AddHours(1);
                rn.start();
                // Gives the worker time to fetch if it wrongly would.
                Thread.Sleep(1000);
                Assert.Equal(0, feed.hits("/f"));

                // Silence ends now, and trigger_check wakes the worker without waiting for its
                // interval.
                nq.silence_until = DateTime.Now;
                rn.trigger_check();
                helpers.pump_until(() => nq.get_new_cnt(rn.ud[0]) == 1);
                rn.stop();
                Assert.Equal(1, feed.hits("/f"));
            }
        }

        /// <summary>
        /// The check always throws; ran is set first so the test knows it was called.
        /// </summary>
        class failing_feeds : rss_notifier
        {
            public volatile bool ran;
            public failing_feeds(notify_queue nq) : base(nq) { }
            public override void check() { ran = true; throw new InvalidOperationException("broken check"); }
        }

        [Fact]
        public void a_check_that_throws_is_shown_and_the_menu_and_stop_still_work()
        {
            var n = new failing_feeds(helpers.setup());
            Func<bool> busy = () => {
                var cm = new ContextMenuStrip();
                n.build_menu(ref cm);
                return helpers.find(cm.Items, "RSS: update in progress") != null;
            };
            // Waits until the check ran and the busy item is gone, so the worker left its busy
            // state despite the exception; the exception text comes up in a dialog.
            var shown = helpers.answer_dialogs(() => { n.start(); helpers.pump_until(() => n.ran && !busy()); });
            Assert.Contains("broken check", shown[0]);
            Assert.False(busy());
            n.stop();     // returns: the worker has said it stopped
        }

        static notify_queue.tray_icon tray_icon(notify_queue nq, string key)
        {
            // Reads the private tray_icons dictionary; null when no icon has that key.
            var d = (Dictionary<string, notify_queue.tray_icon>)typeof(notify_queue).GetField("tray_icons", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(nq);
            notify_queue.tray_icon ti;
            return d.TryGetValue(key, out ti) ? ti : null;
        }

        [Fact]
        public void notify_counts_switches_icons_and_a_left_click_starts_the_app()
        {
            using (var feed = new feed_server()) {
                feed.feeds["/f"] = helpers.rss("Feed", "a", "b");
                var nq = helpers.setup();
                var rn = new rss_notifier(nq);
                rn.add_feed(feed.url + "f");
                var u = rn.ud[0];
                var main = tray_icon(nq, "__main");
                var idle = main.ni.Icon;

                rn.check();
                Assert.Equal(2, nq.get_new_cnt(u));
                Assert.Equal("Feed (2 new)", helpers.balloon_title());
                Assert.StartsWith("Feed ", main.ni.Text);     // the tooltip
                Assert.Same(rn.get_icon(), main.ni.Icon);
                // Resetting the count puts the idle icon back.
                nq.reset_new_cnt(u);
                Assert.Equal(0, nq.get_new_cnt(u));
                Assert.Same(idle, main.ni.Icon);

                // Only c is new; a and b were already seen.
                feed.feeds["/f"] = helpers.rss("Feed", "a", "b", "c");
                rn.check();
                Assert.Equal(1, nq.get_new_cnt(u));

                // overlay 1: the notification moves to an icon of its own
                u.icon_overlay_num = 1;
                nq.switch_icon(u, -1);
                var own = tray_icon(nq, "RSS1");
                Assert.NotNull(own);
                Assert.Equal(3, own.nd[0].msgs.Count);     // re-issued there
                Assert.DoesNotContain(main.nd, n => n.u == u);

                Assert.False(nq.end_notification(own, true));    // left click: start_app opens the newest item
                Assert.True(u.items.TrueForAll(i => i.read));
                Assert.Equal(0, nq.get_new_cnt(u));
            }
        }
    }
}
