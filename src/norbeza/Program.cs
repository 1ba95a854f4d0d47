/*
 * Static entry point and shared helpers for a tray notifier. Main wraps main, which claims a
 * per-user mutex so only one copy runs per user. It then builds the notify_queue with three
 * notifiers and starts a thread that waits on a named event. Finally it runs the tray form until
 * the event or form closing triggers shutdown through on_closing. The rest is helpers used by the
 * notifiers: file logging, the tray context menu, small input and browser dialogs, HTTP requests
 * returned as string dictionaries, DPAPI string protection, data paths, relative-time strings and
 * tray icon text.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Web;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Collections.Generic;

namespace norbeza
{
    static class Program
    {
        /// <summary>
        /// Held for the process lifetime; a second start for the same user cannot take it and exits
        /// at once. Kept in a static field so it stays reachable while the program runs.
        /// </summary>
        static Mutex load_mtx = null;
        /// <summary>
        /// Version resource of the running module, read in main; create_menu reads it, so the menu
        /// must not be built before main fills it.
        /// </summary>
        static FileVersionInfo version = null;
        /// <summary>
        /// Query string with the file version, appended to every website link opened from the menu.
        /// </summary>
        static string url_add = null;
        /// <summary>
        /// Queue owning the notifier array and the silence deadline; the menu, shutdown and startup
        /// all go through it.
        /// </summary>
        static notify_queue nq = null;

        public static string title = "pelbeFen Notifier";
        /// <summary>
        /// Name of a machine-wide manual-reset event; setting it from any process (for example a
        /// second start with -d) makes unload_wait_proc end this instance.
        /// </summary>
        static string evt_name = "pelbefen notifier event";

        public static System.ComponentModel.Container container = null;
        public static Form form = null;

        class logger
        {
            /// <summary>
            /// Full path of the active log; path keeps the folder so the rotated copy lands next to
            /// it.
            /// </summary>
            private string fn;
            private string path;
            /// <summary>
            /// Calls since the last size check, so the file size is only examined on every eleventh
            /// call.
            /// </summary>
            private int cnt;

            public logger() {
                path = get_appdata_path();
                fn = path + "trace.txt";
            }

            /// <summary>
            /// Appends one timestamped UTF-8 line. When the size check runs and the file exceeds 1
            /// MiB, any existing trace_old.txt is deleted and the current log is renamed to it, so
            /// at most about two files are kept. Any failure is shown in a message box rather than
            /// thrown.
            /// </summary>
            public void log(string s) {
                try {
                    lock(this) {
                        // Counter goes 1..10 without checking; the eleventh call resets it to 0
                        // and checks the size.
                        if(++cnt > 10) {
                            cnt = 0;
                            FileInfo fi = new FileInfo(fn);
                            if(fi.Length > 1024*1024) {
                                File.Delete(path + "trace_old.txt");
                                File.Move(fn, path + "trace_old.txt");
                            }
                        }
                        using(StreamWriter writer = new StreamWriter(fn, true, Encoding.UTF8)) {
                            writer.WriteLine(DateTime.Now.ToString() + "   " + s);
                        }
                    }
                } catch(Exception e) {
                    MessageBox.Show("log exception: " + e.Message + "\nsrc: " + e.Source + "\nstack: " + e.StackTrace, title);
                }
            }
        };

        /// <summary>
        /// Created during type initialisation, so the data folders are created before main runs.
        /// </summary>
        static logger lgr = new logger();

        public static void log(string s) {
            // Locks the same object logger.log locks on; Monitor is reentrant, so the nested lock
            // does not block and callers on any thread are serialized.
            lock(lgr) {
                lgr.log(s);
            }
        }

        /// <summary>
        /// Rebuilds the whole tray menu from current state: the about and website entries, one
        /// section per notifier, a Silence submenu, an Options submenu, help and exit. Any
        /// exception is logged, shown, and replaced by an empty menu so the tray stays usable.
        /// HandleProcessCorruptedStateExceptions lets the catch also see corrupted-state
        /// exceptions.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        public static System.Windows.Forms.ContextMenuStrip create_menu() {
            try {
                ContextMenuStrip menu = new ContextMenuStrip();

                menu.Items.Add("pelbeFen Notifier v" + version.FileVersion, null, delegate(Object _o, EventArgs _e) {
                    MessageBox.Show(version.ProductName + " v" + version.FileVersion + "\n\n" + version.FileDescription + " Freeware.\n\nWebsite: http://www.pelbefen.example\n\n" + version.LegalCopyright, version.ProductName);
                });
                menu.Items.Add("www.pelbefen.example", null, delegate(Object _o, EventArgs _e) {
                    open_url("http://www.pelbefen.example" + url_add);
                });

                // A separator comes before each notifier, and each notifier appends its own items
                // to the shared menu.
                foreach(notifier n in nq.notifiers) {
                    menu.Items.Add("-");
                    n.build_menu(ref menu);
                }

                menu.Items.Add("-");

                ContextMenuStrip silence_menu = new ContextMenuStrip();
                // While silence is active the choices extend the current deadline instead of
                // restarting from now. For example, silenced until 14:00, "for another hour" moves
                // it to 15:00 whenever it is clicked. Otherwise each choice sets the deadline to
                // now plus the span.
                if(nq.silence_until >= DateTime.Now) {
                    silence_menu.Items.Add("Turn off silence (until " + String.Format("{0:HH:mm}", nq.silence_until) + ")", null, delegate(Object o, EventArgs e) {
                        // Ending silence sets the deadline to the current time, which the strict
                        // check below treats as not silenced.
                        nq.silence_until = DateTime.Now;
                    });
                    silence_menu.Items.Add("for another 30mins", null, delegate(Object o, EventArgs e) {
                        nq.silence_until += new TimeSpan(0, 30, 0);
                    });
                    silence_menu.Items.Add("for another hour", null, delegate(Object o, EventArgs e) {
                        nq.silence_until += new TimeSpan(1, 0, 0);
                    });
                    silence_menu.Items.Add("for another 2 hours", null, delegate(Object o, EventArgs e) {
                        nq.silence_until += new TimeSpan(2, 0, 0);
                    });
                    silence_menu.Items.Add("for another 4 hours", null, delegate(Object o, EventArgs e) {
                        nq.silence_until += new TimeSpan(4, 0, 0);
                    });
                    silence_menu.Items.Add("for another 8 hours", null, delegate(Object o, EventArgs e) {
                        nq.silence_until += new TimeSpan(8, 0, 0);
                    });
                } else {
                    silence_menu.Items.Add("for the next 30mins", null, delegate(Object o, EventArgs e) {
                        nq.silence_until = DateTime.Now + new TimeSpan(0, 30, 0);
                    });
                    silence_menu.Items.Add("for the next hour", null, delegate(Object o, EventArgs e) {
                        nq.silence_until = DateTime.Now + new TimeSpan(1, 0, 0);
                    });
                    silence_menu.Items.Add("for the next 2 hours", null, delegate(Object o, EventArgs e) {
                        nq.silence_until = DateTime.Now + new TimeSpan(2, 0, 0);
                    });
                    silence_menu.Items.Add("for the next 4 hours", null, delegate(Object o, EventArgs e) {
                        nq.silence_until = DateTime.Now + new TimeSpan(4, 0, 0);
                    });
                    silence_menu.Items.Add("for the next 8 hours", null, delegate(Object o, EventArgs e) {
                        nq.silence_until = DateTime.Now + new TimeSpan(8, 0, 0);
                    });
                }
                ToolStripMenuItem tsi = new ToolStripMenuItem("Silence");
                // Strictly later than now, so a deadline equal to the current time shows as off.
                if(nq.silence_until > DateTime.Now)
                    tsi.Checked = true;
                tsi.DropDown = silence_menu;
                menu.Items.Add(tsi);

                List<ContextMenuStrip> options_menus = new List<ContextMenuStrip>();
                foreach(notifier n in nq.notifiers) {
                    ContextMenuStrip options_menu = n.options_menu();
                    if(options_menu != null) {
                        // Each delegate captures its own copy, so every "Clear all" item clears
                        // the notifier it was built for.
                        notifier n2 = n;
                        options_menu.Items.Add("Clear all", null, delegate(Object o, EventArgs e) {
                            n2.clear_all();
                            // After clearing, a new check is triggered so the notifier refreshes
                            // its state at once.
                            n2.trigger_check();
                        });
                        // The menu's Text carries the notifier name; it becomes the submenu
                        // caption when there are several option menus.
                        options_menu.Text = n.name();
                        options_menus.Add(options_menu);
                    }
                }
                if(options_menus.Count > 0) {
                    tsi = new ToolStripMenuItem("Options");
                    // A single notifier's options hang directly under Options; with two or more,
                    // each gets a named submenu.
                    if(options_menus.Count == 1) {
                        tsi.DropDown = options_menus[0];
                    } else {
                        ContextMenuStrip options_top_menu = new ContextMenuStrip();
                        foreach(ContextMenuStrip cms in options_menus) {
                            ToolStripMenuItem tsi2 = new ToolStripMenuItem(cms.Text);
                            tsi2.DropDown = cms;
                            options_top_menu.Items.Add(tsi2);
                        }
                        tsi.DropDown = options_top_menu;
                    }
                    menu.Items.Add(tsi);
                }

                // "&&" shows one literal ampersand, since a single & would mark a mnemonic key.
                menu.Items.Add("Help && Download", null, delegate(Object _o, EventArgs _e) {
                    open_url("http://www.pelbefen.example/en/pelbefen-notifier/pelbefen-notifier.htm" + url_add);
                });
                menu.Items.Add("Exit", null, delegate(Object _o, EventArgs _e) {
                    // Exit only signals the named event; the waiting thread then closes the
                    // application on the form's thread.
                    set_unload_event();
                });
                return menu;
            } catch(Exception e) {
                string s = "create_menu exception: " + e.Message + "\n" + e.StackTrace;
                log(s);
                MessageBox.Show(s, Program.title);
                return new ContextMenuStrip();
            }
        }

        /// <summary>
        /// Signals the shutdown event if it exists in any process. If no instance created it,
        /// OpenExisting throws, and that is ignored so -d with nothing running is harmless.
        /// </summary>
        static void set_unload_event() {
            try {
                EventWaitHandle ewh = EventWaitHandle.OpenExisting(evt_name);
                ewh.Set();
            } catch {
            }
        }

        /// <summary>
        /// Runs on its own thread. It creates or opens the manual-reset event, blocks until some
        /// process sets it, then asks the UI thread to exit.
        /// </summary>
        static void unload_wait_proc() {
            try {
                EventWaitHandle ewh = new EventWaitHandle(false, EventResetMode.ManualReset, evt_name);
                ewh.WaitOne();
                form.Invoke(new MethodInvoker(Application.Exit));    // on the form's thread: Mono's tray icons go only there
            } catch(Exception e) {
                string s = "unload_wait_proc: " + e.Message + "\n" + e.StackTrace;
                log(s);
                MessageBox.Show(s, Program.title);
            }
        }

        /// <summary>
        /// Returns a new icon: a plain clone when the count is below 1. Otherwise the number is
        /// drawn in bold blue at the top-left of the bitmap, the bitmap is scaled to 64×64 and made
        /// transparent, and an icon is built from it. The caller owns the returned icon.
        /// </summary>
        public static Icon get_overlay_icon(Icon icon, int icon_overlay_num) {
            Icon _ret = icon.Clone() as Icon;
            if(icon_overlay_num < 1)
                return _ret;

            // The clone here is only needed to get the bitmap, so it is disposed along with the
            // drawing objects.
            using(_ret)
            using(Bitmap b = _ret.ToBitmap())
            using(Graphics g = Graphics.FromImage(b))
            using(Font f = new Font("Segoe UI", 18.0f, FontStyle.Bold))
            using(SolidBrush br = new SolidBrush(Color.Blue)) {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                string s = icon_overlay_num.ToString();
                // The slightly negative origin pushes the digits into the corner, trimming the
                // font's built-in padding.
                g.DrawString(s, f, br, new PointF(-2.0f, -5.0f));
                g.Flush();
                using(Bitmap b2 = (Bitmap)b.GetThumbnailImage(64, 64, null, IntPtr.Zero)) {
                    b2.MakeTransparent();

                    return Icon.FromHandle(b2.GetHicon());    // its handle stays: the tray icon shows it while the program runs
                }
            }
        }

        static int one_test(string url, int len) {
            DateTime dt1 = DateTime.Now;
            url += "?" + new Random().Next();
            HttpWebRequest req1 = create_http_request(url, "GET");
            req1.AddRange(0, len - 1);
            WebResponse resp1 = req1.GetResponse();
            MemoryStream ms = new MemoryStream();
            resp1.GetResponseStream().CopyTo(ms);
            byte[] buf = ms.ToArray();
            return (int)((DateTime.Now - dt1).TotalMilliseconds);
        }
        static void speed_test() {
            MessageBox.Show("Start");
            int len = 1024 * 64;
            string url = "http://www.google.com";

            int dt_min = 1000000000;
            int dt_min_cp = 1000000000;
            for(int i = 0; i < 20; i++) {
                int dt;
                dt = one_test(url, 1);
                if(dt < dt_min)
                    dt_min = dt;

                dt = one_test(url, len);
                if(dt < dt_min_cp)
                    dt_min_cp = dt;
            }
            MessageBox.Show(dt_min + "\n" + dt_min_cp + "\n" + (len / (dt_min_cp - dt_min) * 1000 / 1024) + "kb/sec");
        }

        /// <summary>
        /// Runs twice on a normal exit: from FormClosing and again after Application.Run returns.
        /// It first sets the shutdown event so the waiting thread is released and cannot keep the
        /// process alive. It then stops each notifier before the queue.
        /// </summary>
        static void on_closing() {
            set_unload_event();
            log("stopping notifiers");
            foreach(notifier n in nq.notifiers)
                n.stop();
            log("shutdown");
            nq.stop();
            log("end");
        }
        /// <summary>
        /// Opens an OAuth implicit-flow page in the embedded browser and returns the token read
        /// from the redirect fragment. It returns null when the dialog is cancelled or no token
        /// appeared.
        /// </summary>
        static String get_fb_access_token() {
            string app_id = "YOUR_FACEBOOK_APP_ID";
            string redir = "https://www.facebook.com/connect/login_success.html";
            string authorization_url = "https://www.facebook.com/dialog/oauth?client_id=" + app_id + "&redirect_uri=";
            authorization_url += redir;
            authorization_url += "&response_type=token";
            authorization_url += "&scope=read_stream";

            string access_token = null;
            // The callback returns true to keep browsing and false to close the dialog with OK.
            DialogResult dr = Program.web_browser("Authorize pelbeFen Notifier on facebook", new Size(800, 600), ref authorization_url, delegate(string s) {
                if(s == "https://www.facebook.com/connect/blank.html#_=_")
                    return false;
                // Pages outside the redirect address (login, consent) are part of the flow and
                // keep the dialog open.
                if(!s.StartsWith(redir))
                    return true;
                string url = s.Substring(redir.Length);
                if(!String.IsNullOrEmpty(url)) {
                    // For example, a fragment "#access_token=abc&expires_in=5183" yields "abc":
                    // the text after the prefix, up to the first '&'.
                    if(url.StartsWith("#access_token=")) {
                        access_token = url.Substring("#access_token=".Length);
                        int n = access_token.IndexOf('&');
                        if(n != -1)
                            access_token = access_token.Substring(0, n);
                    }
                }
                return false;
            });
            if(dr != DialogResult.OK)
                return null;
            return access_token;
        }

        /// <summary>
        /// Startup in order: logging and visual styles, argument handling, the single-instance
        /// mutex, version info, building the queue and notifiers, resetting the shutdown event,
        /// starting the wait thread, creating the form, starting notifiers, then the message loop.
        /// </summary>
        static void main(string[] args) {
            log("startup");
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            container = new System.ComponentModel.Container();

            if(args.Length >= 1) {
                // -msg_box only shows a box and then starts normally; -d signals a running
                // instance to exit and starts nothing.
                if(args[0].Trim() == "-msg_box") {
                    MessageBox.Show("Startup", title);
                }
                else if(args[0].Trim() == "-d") {
                    set_unload_event();
                    return;
                }
            }
            // Identity used to scope the mutex: the user name on Unix, the owner SID on Windows.
            // Different users can each run one copy.
            string sid = Environment.OSVersion.Platform == PlatformID.Unix ? Environment.UserName : System.Security.Principal.WindowsIdentity.GetCurrent().Owner.ToString();
            load_mtx = new Mutex(false, "Global\\pelbeFen Notifier loaded for " + sid);
            // Zero timeout: if another process holds the mutex this returns false at once and the
            // program quits silently.
            if(!load_mtx.WaitOne(0)) {
                return;
            }

            Module[] ml = Assembly.GetExecutingAssembly().GetModules(false);
            version = FileVersionInfo.GetVersionInfo(ml[0].FullyQualifiedName);

            url_add = "?twn_ver=" + version.FileVersion;

            nq = new notify_queue();
            nq.silence_until = DateTime.Now;
            nq.notifiers = new notifier[] {
                new twitter(nq),
                new rss_notifier(nq),
                new mail_notifier(nq)
            };

            try {
                // If a previous instance left the manual-reset event signalled, clear it;
                // otherwise the new wait thread would end the program at once. The exception when
                // no event exists is ignored.
                EventWaitHandle ewh = EventWaitHandle.OpenExisting(evt_name);
                ewh.Reset();
            } catch {
            }
            Thread td1 = new Thread(unload_wait_proc);
            td1.Start();

            form = new Form1();
            form.FormClosing += delegate(Object o, FormClosingEventArgs e) {
                on_closing();
            };

            // Notifiers start only after the form exists and the wait thread runs, just before the
            // message loop.
            foreach(notifier n in nq.notifiers)
                n.start();
            log("run");
            Application.Run(form);
            on_closing();
        }

        /// <summary>
        /// Outer guard: any exception escaping main, including corrupted-state ones, is logged and
        /// shown instead of crashing silently. STAThread is required for Windows Forms and the
        /// WebBrowser control.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        [STAThread]
        static void Main(string[] args) {
            try {
                main(args);
            } catch(Exception e) {
                string s = "main exception: " + e.Message + "\n" + e.StackTrace;
                log(s);
                MessageBox.Show(s, Program.title);
            }
        }

        /// <summary>
        /// Extra entropy for DPAPI; the same bytes must be used to decrypt, so changing them makes
        /// stored values unreadable.
        /// </summary>
        static byte[] entropy = Encoding.Unicode.GetBytes("ENTROPY_PLACEHOLDER");
        /// <summary>
        /// Encrypts with DPAPI in the CurrentUser scope, so only the same Windows user account can
        /// decrypt it. The result is Base64 so it can be stored as text.
        /// </summary>
        public static string EncryptString(string input) {
            byte[] encryptedData = ProtectedData.Protect(Encoding.Unicode.GetBytes(input), entropy, DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(encryptedData);
        }
        /// <summary>
        /// Inverse of EncryptString. Invalid Base64, data from another account or different entropy
        /// all yield "" instead of an exception.
        /// </summary>
        public static string DecryptString(string encryptedData) {
            try {
                byte[] decryptedData = ProtectedData.Unprotect(Convert.FromBase64String(encryptedData), entropy, DataProtectionScope.CurrentUser);
                return Encoding.Unicode.GetString(decryptedData);
            } catch {
                return "";
            }
        }

        /// <summary>
        /// Appends the platform separator if it is missing; "" becomes a bare separator.
        /// </summary>
        public static string add_bslash(string s) {
            if(!s.EndsWith(Path.DirectorySeparatorChar.ToString()))
                return s + Path.DirectorySeparatorChar;
            return s;
        }

        /// <summary>
        /// Per-machine local data folder plus pelbefen and notify, created on demand. It is
        /// returned with a trailing backslash so callers can append a file name; the logger relies
        /// on this for trace.txt.
        /// </summary>
        public static string get_appdata_path() {
            string s = add_bslash(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)) + "pelbefen";
            if(!Directory.Exists(s))
                Directory.CreateDirectory(s);
            s += "\\notify";
            if(!Directory.Exists(s))
                Directory.CreateDirectory(s);
            return s + "\\";
        }
        /// <summary>
        /// Same layout as get_appdata_path but under the roaming profile folder.
        /// </summary>
        public static string get_roaming_path() {
            string s = add_bslash(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)) + "pelbefen";
            if(!Directory.Exists(s))
                Directory.CreateDirectory(s);
            s += "\\notify";
            if(!Directory.Exists(s))
                Directory.CreateDirectory(s);
            return s + "\\";
        }
        static string ago_str(DateTime dt) {
            Func<string, double, String> f = delegate(string n, double d) {
                if(d == 1)
                    return "1 " + n;
                return "" + d + " " + n + "s";
            };
            TimeSpan ts = DateTime.Now.ToUniversalTime().Subtract(dt.ToUniversalTime());
            if(ts.TotalMilliseconds < 0)
                return "0 sec";
            string s;
            if(ts.TotalDays != 0)
                s = f("day", ts.TotalDays);
            else if(ts.TotalHours != 0)
                s = f("hour", ts.TotalHours);
            else if(ts.TotalMinutes != 0)
                s = "" + ts.TotalMinutes + "min";
            else
                s = f("sec", ts.TotalSeconds);
            return s;
        }
        static string short_ago_str(DateTime dt) {
            TimeSpan ts = DateTime.Now.ToUniversalTime().Subtract(dt.ToUniversalTime());
            if(ts.TotalMilliseconds < 0)
                return "0s";
            string s;
            if(ts.TotalDays != 0)
                s = "" + ts.TotalDays + "d";
            else if(ts.TotalHours != 0)
                s = "" + ts.TotalHours + "h";
            else if(ts.TotalMinutes != 0)
                s = "" + ts.TotalMinutes + "m";
            else
                s = "" + ts.TotalSeconds + "s";
            return s;
        }

        /// <summary>
        /// Builds a modal form from prompt codes, one per entry, where the first character picks
        /// the control. Empty adds 7px of space; '#' is a text box and '?' a password box; '+' is a
        /// checkbox labelled by the rest; '\'' is a label without the code; any other character is
        /// a label including it. Initial values are taken from values in order by text boxes and
        /// checkboxes. On OK all text box results are written first, then the checkbox results as
        /// "1" or "0", whatever the order of the prompts.
        /// </summary>
        public static DialogResult input_box(string title, List<string> prompt_texts, ref List<string> values) {
            Form form = new Form();
            form.Text = title;

            int ix = 0;
            List<TextBox> tbctrls = new List<TextBox>();
            List<CheckBox> cbctrls = new List<CheckBox>();

            List<Control> ctrls = new List<Control>();
            int y = 10;
            foreach(string k in prompt_texts) {
                string s = k;
                char c = String.IsNullOrEmpty(s) ? ' ' : s[0];
                s = String.IsNullOrEmpty(s) ? s : s.Substring(1);

                switch(c) {
                    case ' ':
                        y += 7;
                        break;
                    case '#':
                    case '?': {
                            TextBox tb = new TextBox();
                            tb.Location = new Point(12, y);
                            tb.Height = 20;
                            // ix advances only when a value exists, so missing values leave
                            // controls empty or unchecked.
                            tb.Text = ix < values.Count ? values[ix++] : "";
                            if(c == '?')
                                tb.UseSystemPasswordChar = true;
                            tbctrls.Add(tb);
                            ctrls.Add(tb);
                            y += 28;
                            break;
                        }
                    case '+': {
                            CheckBox cb = new CheckBox();
                            cb.Location = new Point(12, y);
                            cb.Height = 20;
                            string v = ix < values.Count ? values[ix++] : "";
                            cb.Text = s;
                            cb.Checked = v == "1";
                            cbctrls.Add(cb);
                            ctrls.Add(cb);
                            y += 28;
                            break;
                        }
                    case '\'':
                    default: {
                            Label l = new Label();
                            l.Location = new Point(9, y);
                            l.Height = 14;
                            l.Text = c == '\'' ? s : c + s;
                            ctrls.Add(l);
                            y += 14;
                            break;
                        }
                }
            }
            // Every control is widened to the widest one, at least 200px, so all rows line up.
            int max_x = 0;
            foreach(Control c in ctrls) {
                if(c.Width > max_x)
                    max_x = c.Width;
            }
            if(max_x < 200)
                max_x = 200;
            foreach(Control c in ctrls)
                c.SetBounds(c.Left, c.Top, max_x, c.Bottom - c.Top);

            Button cancel = new Button();
            cancel.Text = "Cancel";
            cancel.DialogResult = DialogResult.Cancel;
            // Buttons are right-aligned on the final row: Cancel at the right edge and OK 80px to
            // its left.
            cancel.SetBounds(max_x - 75, y, 75, 23);
            cancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            ctrls.Add(cancel);
            Button ok = new Button();
            ok.Text = "OK";
            ok.DialogResult = DialogResult.OK;
            ok.SetBounds(max_x - 75 - 75 - 5, y, 75, 23);
            ok.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            ctrls.Add(ok);
            y += 23;

            // Example: prompts {"'Name", "#"} put the label at y=10, the text box at 24 and the
            // buttons at 52, giving a client height of 85.
            form.ClientSize = new Size(20 + max_x, y + 10);
            foreach(Control c in ctrls) {
                form.Controls.Add(c);
            }

            form.ClientSize = new Size(form.ClientSize.Width + 10, form.ClientSize.Height);
            form.FormBorderStyle = FormBorderStyle.FixedDialog;
            form.StartPosition = FormStartPosition.CenterScreen;
            form.MinimizeBox = false;
            form.MaximizeBox = false;
            form.AcceptButton = ok;
            form.CancelButton = cancel;

            DialogResult r = form.ShowDialog();
            if(r == DialogResult.OK) {
                for(int i = 0; i < tbctrls.Count; i++) {
                    if(i < values.Count)
                        values[i] = tbctrls[i].Text;
                    else
                        values.Add(tbctrls[i].Text);
                }
                for(int i = 0; i < cbctrls.Count; i++) {
                    // Checkbox results start right after the text box results; with 2 text boxes
                    // the first checkbox goes to index 2.
                    ix = tbctrls.Count + i;
                    if(ix < values.Count)
                        values[ix] = cbctrls[i].Checked ? "1" : "0";
                    else
                        values.Add(cbctrls[i].Checked ? "1" : "0");
                }
            }
            return r;
        }

        /// <summary>
        /// Single-field wrapper: one label plus one text box. value changes only when OK is
        /// pressed.
        /// </summary>
        public static DialogResult input_box(string title, string prompt_text, ref string value) {
            List<string> values = new List<string>() { value };
            var v = input_box(title, new List<string>() { "'" + prompt_text, "#" }, ref values);
            if(v == DialogResult.OK)
                value = values[0];
            return v;
        }

        /// <summary>
        /// Modal browser dialog. When navigating is given, it is called with each completed URL and
        /// a false result closes the dialog as OK. On return, url holds the page last shown.
        /// </summary>
        public static DialogResult web_browser(string title, Size sz, ref string url, Func<string, bool> navigating) {
            Form form = new Form();
            form.Text = title;
            form.ClientSize = sz;
            WebBrowser wb = new WebBrowser();
            wb.ScriptErrorsSuppressed = true;
            // Cleared after the dialog ends so late navigation events no longer call the callback
            // or touch the closed form.
            bool is_nav = true;
            if(navigating != null)
                wb.Navigated += delegate(Object o, WebBrowserNavigatedEventArgs e) {
                    if(is_nav) {
                        if(!navigating(e.Url.ToString())) {
                            form.DialogResult = DialogResult.OK;
                            form.Close();
                        }
                    }
                };
            wb.Url = new Uri(url);
            // 45px below the browser is kept for the OK and Cancel row.
            wb.Size = new Size(sz.Width, sz.Height - 45);
            wb.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            form.Controls.Add(wb);

            Button cancel = new Button();
            cancel.Text = "Cancel";
            cancel.DialogResult = DialogResult.Cancel;
            cancel.SetBounds(sz.Width - 75 - 10, sz.Height - 35, 75, 23);
            cancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            form.Controls.Add(cancel);
            Button ok = new Button();
            ok.Text = "OK";
            ok.DialogResult = DialogResult.OK;
            ok.SetBounds(sz.Width - 75 - 75 - 5 - 10, sz.Height - 35, 75, 23);
            ok.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            form.Controls.Add(ok);

            form.FormBorderStyle = FormBorderStyle.SizableToolWindow;
            form.StartPosition = FormStartPosition.CenterScreen;
            form.MinimizeBox = false;
            form.MaximizeBox = false;
            form.AcceptButton = ok;
            form.CancelButton = cancel;

            DialogResult r = form.ShowDialog();
            is_nav = false;
            url = wb.Url.ToString();
            return r;
        }

        /// <summary>
        /// Shared request setup. The URL is path-encoded, and the user agent carries the assembly
        /// version. The Expect header and 100-continue are turned off so a body is sent at once,
        /// and default credentials are not sent.
        /// </summary>
        public static HttpWebRequest create_http_request(string u, string verb) {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(HttpUtility.UrlPathEncode(u));
            request.Method = verb;
            request.UserAgent = "pelbeFen Notifier/" + Assembly.GetExecutingAssembly().GetName().Version;
            request.Accept = "*/*";
            request.Expect = "";
            request.ServicePoint.Expect100Continue = false;
            request.UseDefaultCredentials = false;
            return request;
        }
        /// <summary>
        /// Sends a request and always returns a dictionary with "Status" and "Body", plus every
        /// response header and "last_error" on failure. Status is the HttpStatusCode name, for
        /// example "OK" or "NotFound", taken from an error response too. When no response exists at
        /// all it is "503" with an empty body.
        /// </summary>
        public static Dictionary<string, string> http_request(string u, string verb, string data, string content_type) {
            HttpWebRequest request = create_http_request(u, verb);
            if(!String.IsNullOrEmpty(content_type))
                request.ContentType = content_type;

            Dictionary<string, string> ret = new Dictionary<string, string>();
            if(!String.IsNullOrEmpty(data)) {
                var byteArray = Encoding.UTF8.GetBytes(data);
                // Body is sent as UTF-8 with an exact Content-Length.
                request.ContentLength = byteArray.Length;

                Stream requestStream = null;
                try {
                    requestStream = request.GetRequestStream();
                    requestStream.Write(byteArray, 0, byteArray.Length);
                    requestStream.Close();
                } catch(WebException e) {
                    if(requestStream != null)
                        requestStream.Close();
                    request.Abort();
                    ret["last_error"] = "http request send data error (" + e.Status + "): " + e.Message;
                    ret["Status"] = "503";
                    ret["Body"] = "";
                    return ret;
                }
            }

            bool has_abort = false;
            HttpWebResponse response;
            try {
                response = (HttpWebResponse)request.GetResponse();
            } catch(WebException e) {
                has_abort = true;
                string s = "http request error";
                if(e.Status == WebExceptionStatus.TrustFailure)
                    s = "Certificate problem for " + u;
                else if(e.Status == WebExceptionStatus.SecureChannelFailure)
                    s = "Could not establish SSL connection to " + u;
                ret["last_error"] = s + " (" + e.Status + "): " + e.Message;
                // Errors such as 404 still carry a response, so its headers and body are read
                // below.
                response = e.Response != null ? (HttpWebResponse)e.Response : null;
            }
            if(response != null) {
                // get headers
                for(int i = 0; i < response.Headers.Count; i++) {
                    // Repeated headers are joined with commas. A header named Status or Body is
                    // overwritten by the entries set next.
                    ret[response.Headers.GetKey(i)] = string.Join(",", response.Headers.GetValues(i));
                }
                // http status code
                ret["Status"] = Convert.ToString(response.StatusCode);
                // get results
                Stream stream = response.GetResponseStream();
                ret["Body"] = new StreamReader(stream).ReadToEnd();
                stream.Close();
                response.Close();
            } else {
                has_abort = true;
                ret["last_error"] = "no http response";
                ret["Status"] = "503";
                ret["Body"] = "";
            }
            // Failed requests are aborted so the connection is not left open.
            if(has_abort)
                request.Abort();
            return ret;
        }

        /// <summary>
        /// True when the current Windows user is in the Administrators role.
        /// </summary>
        public static bool is_process_elevated() {
            WindowsIdentity user = WindowsIdentity.GetCurrent();
            WindowsPrincipal principal = new WindowsPrincipal(user);
            return principal.IsInRole (WindowsBuiltInRole.Administrator);
        }

        public static void open_url(string u) {
            if(!Program.is_process_elevated()) {
                if(Environment.OSVersion.Platform == PlatformID.Unix)
                    Process.Start("xdg-open", u);   // Mono's shell execute of a URL fails
                else
                    Process.Start(u);
            } else {
                // if the notifier was elevated to root, the browser will also be started as root, which is bad
                // so let's lower the privilege on this special case
                string sys = System.Environment.GetFolderPath(Environment.SpecialFolder.System);
                // The Windows folder is the parent of the system folder, for example
                // C:\Windows\System32 gives C:\Windows\explorer.exe.
                string explorer = Path.Combine(Directory.GetParent(sys).FullName, "explorer.exe");

                string tmp = System.Environment.GetFolderPath(Environment.SpecialFolder.InternetCache);
                // A fixed file name, so each call overwrites the previous shortcut.
                string s = Path.Combine(tmp, "twn_link.url");
                using(StreamWriter file = new StreamWriter(s)) {
                    file.WriteLine("[InternetShortcut]");
                    file.WriteLine("URL=" + u);
                    file.Flush();
                }
                Process.Start(explorer, s);
            }
        }

        /// <summary>
        /// Examples: 45 seconds gives "45s", 12 minutes "12m", 5 hours "5h"; a day or more gives a
        /// date like "3 Mar". A time in the future gives a negative count of seconds.
        /// </summary>
        public static string ago_short(DateTime d) { // to be used in mail list etc, e.g. "2mins"
            var ts = DateTime.Now.ToUniversalTime() - d.ToUniversalTime();
            if(ts.TotalSeconds == 0)
                return "0";
            if(ts.TotalSeconds < 60)
                return "" + (int)ts.TotalSeconds + "s";
            if(ts.TotalMinutes < 60)
                return "" + (int)ts.TotalMinutes + "m";
            if(ts.TotalHours < 24)
                return "" + (int)ts.TotalHours + "h";
            return d.ToString("d MMM");
        }

        /// <summary>
        /// Examples: (1, "mail") gives "1 mail"; 0 or 3 add an "s".
        /// </summary>
        public static string cnt_str(int cnt, string n) {
            if(cnt != 1)
                return "" + cnt + " " + n + "s";
            return "" + cnt + " " + n;
        }

        /// <summary>
        /// Loads an icon from the executable's folder. When run from bin\debug, the trailing
        /// "bin\debug\" (10 characters) is removed so files beside the project folder are found.
        /// Failure is logged and returns null.
        /// </summary>
        public static Icon load_icon(string fn) {
            string s = add_bslash(Path.GetDirectoryName(Application.ExecutablePath));
            if(s.ToLower().EndsWith(@"\bin\debug\"))
                s = s.Remove(s.Length - 10);
            try {
                return new Icon(s + fn);
            }catch {
                log("unable to load icon: " + s + fn);
            }
            return null;
        }
        /// <summary>
        /// Same folder logic and null-on-failure as load_icon, for images.
        /// </summary>
        public static Image load_image(string fn) {
            string s = add_bslash(Path.GetDirectoryName(Application.ExecutablePath));
            if(s.ToLower().EndsWith(@"\bin\debug\"))
                s = s.Remove(s.Length - 10);
            try {
                return Image.FromFile(s + fn);
            }catch {
                log("unable to load image: " + s + fn);
            }
            return null;
        }

        /// <summary>
        /// Sets the tray tooltip by writing NotifyIcon's private text field through reflection, so
        /// the public Text setter's length check is skipped. It then asks the icon to refresh.
        /// </summary>
        public static void SetNotifyIconText(NotifyIcon ni, string text)
        {
            if (text.Length >= 128)
                { log("Icon text too long [" + text + "]"); text = text.Substring(0, 127); }  // Text can be a maximum of 127 characters.
            Type t = typeof(NotifyIcon);
            const BindingFlags hidden = BindingFlags.NonPublic | BindingFlags.Instance;
            t.GetField("text", hidden).SetValue(ni, text);
            // Without an "added" field the Mono refresh method is used. On .NET the icon is
            // updated only once it is in the tray; before that the new text is used when it is
            // added.
            if (t.GetField("added", hidden) == null) {     // Mono
                t.GetMethod("UpdateSystray", hidden).Invoke(ni, null);
            } else if ((bool)t.GetField("added", hidden).GetValue(ni)) {
                t.GetMethod("UpdateIcon", hidden).Invoke(ni, new object[] { true });
            }
        }
    }
}
