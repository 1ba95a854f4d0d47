#!/usr/bin/env python3
"""Stand-in for Twitter's API v1 user-timeline RSS service, which can't be had here.

Holds the tweets posted to it in memory; none are built in.
  POST .../statuses/update.rss?screen_name=NAME&status=TEXT      adds a tweet (time now, a new id)
  GET  .../statuses/user_timeline.rss?screen_name=NAME           RSS 2.0 of NAME's tweets, newest first
Start: python3 twitter_stub.py [port]   (on 127.0.0.1, port 8081 by default);
then api_url in twitter.txt is http://127.0.0.1:8081/1/
"""
import sys
import threading
import time
from email.utils import formatdate
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit
from xml.sax.saxutils import escape

tweets = []     # (id, screen name, text, time), oldest first
lock = threading.Lock()


def timeline(name):
    with lock:
        mine = [t for t in tweets if t[1].lower() == name.lower()]
    items = ""
    for tid, who, text, t in reversed(mine):
        link = "https://twitter.com/%s/status/%d" % (who, tid)
        items += ("<item><title>%s</title><description>%s</description><pubDate>%s</pubDate>"
                  "<guid>%s</guid><link>%s</link></item>\n"
                  % (escape(who + ": " + text), escape(text), formatdate(t, usegmt=True), link, link))
    return ('<?xml version="1.0" encoding="UTF-8"?>\n<rss version="2.0"><channel>'
            "<title>Twitter / %s</title><link>https://twitter.com/%s</link>"
            "<description>Twitter updates from %s.</description>\n%s</channel></rss>\n"
            % (escape(name), escape(name), escape(name), items))


class handler(BaseHTTPRequestHandler):
    def answer(self, code, body, content_type="application/rss+xml; charset=utf-8"):
        data = body.encode("utf-8")
        self.send_response(code)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def args(self):
        u = urlsplit(self.path)
        q = parse_qs(u.query)
        if self.command == "POST":
            n = int(self.headers.get("Content-Length") or 0)
            q.update(parse_qs(self.rfile.read(n).decode("utf-8")))
        return u.path, {k: v[0] for k, v in q.items()}

    def do_GET(self):
        path, q = self.args()
        if not path.endswith("/statuses/user_timeline.rss") or not q.get("screen_name"):
            return self.answer(404, "not found\n", "text/plain")
        self.answer(200, timeline(q["screen_name"]))

    def do_POST(self):
        path, q = self.args()
        if not path.endswith("/statuses/update.rss") or not q.get("screen_name") or not q.get("status"):
            return self.answer(400, "screen_name and status wanted\n", "text/plain")
        with lock:
            tweets.append((len(tweets) + 1, q["screen_name"], q["status"], time.time()))
        self.answer(200, timeline(q["screen_name"]))


if __name__ == "__main__":
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 8081
    ThreadingHTTPServer(("127.0.0.1", port), handler).serve_forever()
