using System;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace norbeza
{
    public class rss_tests
    {
        [Fact]
        public void add_feed_notifies_its_new_items_once_and_the_menu_marks_them_read()
        {
            using (var feed = new feed_server()) {
                feed.feeds["/f"] = helpers.rss("Feed", "a", "b");
                var nq = helpers.setup();
                var rn = new rss_notifier(nq);
                rn.start();
                // The dialog is answered with the feed URL.
                helpers.answer_dialogs(() => helpers.find(rn.options_menu().Items, "Add feed...").PerformClick(), feed.url + "f");
                // The feed is added and checked in the background; wait for both items.
                helpers.pump_until(() => rn.ud.Count == 1 && nq.get_new_cnt(rn.ud[0]) == 2);
                var u = rn.ud[0];
                Assert.Equal(2, nq.get_new_cnt(u));
                Assert.Equal("Feed", u.name);

                // Same content again, so nothing new.
                rn.check();
                Assert.Empty(u.new_msg);
                // c added in front; only c is new, and the count adds up to 3 since it was not
                // reset.
                feed.feeds["/f"] = helpers.rss("Feed", "c", "a", "b");
                rn.check();
                Assert.Single(u.new_msg);
                Assert.Equal(3, nq.get_new_cnt(u));

                var cm = new ContextMenuStrip();
                rn.do_build_menu(ref cm);
                // The menu text carries the count while items are unread and goes back to the name
                // once opened.
                var mi = (ToolStripMenuItem)helpers.find(cm.Items, "Feed (3 new)");
                Assert.True(mi.Font.Bold);
                Assert.Equal(3, mi.DropDownItems.Count);
                mi.DropDown.Show();     // opening the submenu marks them read
                Assert.Equal(0, nq.get_new_cnt(u));
                Assert.True(u.items.TrueForAll(i => i.read));
                Assert.Equal("Feed", mi.Text);
                rn.stop();
            }
        }

        [Fact]
        public void a_failing_feed_is_logged_and_the_others_go_on()
        {
            using (var feed = new feed_server()) {
                feed.feeds["/bad"] = "this is no feed";
                feed.feeds["/f"] = helpers.rss("Feed", "a");
                var nq = helpers.setup();
                var rn = new rss_notifier(nq);
                // Missing answers NotFound and bad is not a feed; the third must still be checked.
                rn.add_feed(feed.url + "missing");
                rn.add_feed(feed.url + "bad");
                rn.add_feed(feed.url + "f");

                rn.check();
                // Index 2 is the good feed, added last.
                Assert.Equal(1, nq.get_new_cnt(rn.ud[2]));
                string log = File.ReadAllText(Program.get_appdata_path() + "trace.txt");
                Assert.Contains("RSS feed " + feed.url + "missing: NotFound", log);
                Assert.Contains("RSS feed " + feed.url + "bad: ", log);
            }
        }

        [Fact]
        public void twitter_reads_a_followed_users_timeline_from_api_url()
        {
            using (var feed = new feed_server()) {
                string tl = "/1/statuses/user_timeline.rss?screen_name=jack";
                feed.feeds[tl] = helpers.rss("Twitter / jack", "jack: hello", "jack: world");
                var nq = helpers.setup();
                // api_url points the timeline requests at the local server.
                File.WriteAllText(Program.get_appdata_path() + "twitter.txt", "{\"filenames\":[],\"api_url\":\"" + feed.url + "1/\"}");
                var tw = new twitter(nq);
                Assert.True(tw.add_feed("jack"));
                // The same user twice: the second add returns false.
                Assert.False(tw.add_feed("jack"));

                tw.check();
                // One check fetches the timeline once.
                Assert.Equal(1, feed.hits(tl));
                Assert.Equal(2, nq.get_new_cnt(tw.ud[0]));
                Assert.Equal("jack", tw.ud[0].name);
            }
        }
    }
}
