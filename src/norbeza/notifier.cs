using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.Drawing;
using System.Diagnostics;
using System.Xml.Serialization;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.IO;
using System.Runtime.ExceptionServices;

namespace norbeza
{
    /// <summary>
    /// Base for one notification source. A worker thread runs check() each time the work event
    /// fires, from the timer or from trigger_check().
    /// </summary>
    public abstract class notifier
    {
        protected System.Drawing.Icon icon;
        protected int   check_interval;

        volatile private bool  stop_thread = false;
        private EventWaitHandle thread_work;
        private EventWaitHandle thread_stopped;
        private EventWaitHandle idle;
        private Thread         th;
        private System.Windows.Forms.Timer timer;

    public        notify_queue nq;

    public notifier(notify_queue _nq)
    {
        nq = _nq;
    }

    /*
      helper:
    */
    protected string get_new_filename(string basename)
{
  // Picks random numbers until the name is unused, e.g. basename + "12345" + ".txt".
  Random RandNum = new Random();
  string filename;
  do
    filename = basename + RandNum.Next().ToString() + ".txt";
  while (File.Exists(filename));
  return filename;
}

    /*
      thread entry proc
     */
    [HandleProcessCorruptedStateExceptions]
    private void thread_proc()
    {
        // With the attribute above, this catch also sees corrupted-state exceptions, so a crash in
        // check() is logged and shown instead of ending the process without a trace.
        try
        {
          while (! stop_thread)
          {
              thread_work.WaitOne();
              // Manual-reset event: a Set during check() makes exactly one more run, and several
              // Sets collapse into one.
              thread_work.Reset();

              // stop() sets the event only to wake this thread, so no check runs after a stop
              // request.
              if (stop_thread)
                  break;

              // While silenced the wake-up is used up with no check; the next tick tries again.
              if (DateTime.Now > nq.silence_until)
              {
                  // Cleared only while check() runs, so build_menu can tell that an update is in
                  // progress.
                  idle.Reset();
                  this.check();
                  idle.Set();
              }
          }
        }
        catch (Exception e)
        {
            string msg = name() + " worker thread exception:\n" + e.Message + "\n" + e.StackTrace;
            Program.log(msg);
            MessageBox.Show(msg, "Notifier");
        }
        finally
        {
          // Both are set on every exit path, or stop() and build_menu would block forever.
          thread_stopped.Set();
          idle.Set();
        }
    }

    /*
      for external usage
     */
    public void start()
    {
        // set up communication with worker thread and start it
        this.thread_stopped = new EventWaitHandle(false, EventResetMode.ManualReset);
        this.thread_work    = new EventWaitHandle(false, EventResetMode.ManualReset);
        // Starts set, so a menu can be built before the first check.
        this.idle           = new EventWaitHandle(true,  EventResetMode.ManualReset);
        this.th             = new Thread(thread_proc);
        this.th.Start();

        // start timer: every x seconds, triggers thread_work event
        this.timer          = new System.Windows.Forms.Timer();
        this.timer.Interval = check_interval * 1000;
        // The Tick handler runs on the UI thread and only signals; the check itself runs on the
        // worker.
        this.timer.Tick    += (o, e) => thread_work.Set();
        this.timer.Start();

        // first checking spree
        this.thread_work.Set();
    }

    /*
      for external usage
     */
    public void stop()
    {
        // A second call returns at once and saves nothing.
        if (stop_thread)
            return;

        // signal stopping, stop timer, wait for worker to finish
        this.stop_thread = true;
        this.timer.Stop();
        // Wakes the worker so it sees stop_thread and leaves its wait.
        this.thread_work.Set();
        // Waits for the worker to end, so save_all() never overlaps a running check().
        this.thread_stopped.WaitOne();

        save_all();
    }

    /*
      for external usage
     */
    public void trigger_check()
    {
        this.thread_work.Set();
    }

    /*
      context menu construction
     */
    public void build_menu(ref ContextMenuStrip cm)
    {
        // Waits at most 100 ms for a running check; otherwise a disabled placeholder entry is
        // shown.
        if (! idle.WaitOne(100))
        {
            ToolStripMenuItem mi = new ToolStripMenuItem(name() + ": update in progress...");
            mi.Enabled = false;
            cm.Items.Add(mi);
            return;
        }

        do_build_menu(ref cm);
    }

    /*
      convenience functions for overloading
     */
    public void make_bold(ToolStripMenuItem mi)
    {
        mi.Font = new Font(mi.Font.FontFamily, mi.Font.Size, FontStyle.Bold);
    }

    public void make_unbold(ToolStripMenuItem mi)
    {
        mi.Font = new Font(mi.Font.FontFamily, mi.Font.Size);
    }

    /*
      icon
    */
    public System.Drawing.Icon get_icon()
    {
        return this.icon;
    }

    /*
      overload this:
        - do the actual check run
     */
    public abstract void check();

    /*
      overload this:
        - adds the notifier's entries to the context menu
     */
    public abstract void do_build_menu(ref ContextMenuStrip cm);

    /*
      overload this:
        - called after program start
     */
    public abstract void start_app();

    /*
      overload this:
        - provide name
     */
    public abstract string name();

    /*
      overload this:
        - provide context menu for purpose-specific options
     */
    public abstract ContextMenuStrip options_menu();

    /*
      overload this:
        - re-issues a finished notification from the notification list (log)
     */
    public abstract void re_notify(user_data u, List<notify_queue.n_msg> nd);

    /*
      overload this:
        - save all persistent state to files
     */
    public abstract void save_all();

    /*
      overload this:
        - deletes all persistent state files (cleanup)
     */
    public abstract void clear_all();
    }

} // namespace norbeza
