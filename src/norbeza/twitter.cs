namespace norbeza
{
    /*
      follows Twitter users: each one's timeline is read as RSS (Twitter API v1)
    */
    class twitter : rss_notifier
    {
        public class twitter_settings_t : settings_t
        {
            /// <summary>
            /// Default when the settings file has no api_url; a value in the file takes its place.
            /// </summary>
            public string api_url = "http://api.twitter.com/1/";
        };

        public twitter(notify_queue nq) : base(nq, "twitter", "notification_tweets.ico", new twitter_settings_t())
        {
            add_text = "Follow user...";
            add_prompt = "Screen name";
        }

        protected override string feed_url(rss_user_data u)
        {
            return ((twitter_settings_t)settings).api_url + "statuses/user_timeline.rss?screen_name=" + u.name;
        }

        protected override void set_feed(rss_user_data u, string s)
        {
            // The url stays null: feed_url builds the address from this name.
            u.name = s;
        }

        public override string name()
        {
            return "Twitter";
        }
    }
}
