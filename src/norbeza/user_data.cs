/*
 * Holds a subscription's notification settings and builds the context-menu items that edit them:
 * the sound, whether a balloon is shown and which tray icon receives its messages. Changing the
 * icon choice calls the notify queue's switch_icon, so pending messages move away from the old
 * icon.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace norbeza
{
    public abstract class user_data
    {
        public string name;

        /// <summary>
        /// Excluded from JavaScriptSerializer output, so the owning notifier is not part of the
        /// saved data.
        /// </summary>
        [ScriptIgnore]
        public notifier n;

        /// <summary>
        /// Empty selects the system exclamation sound, "-" selects silence, and anything else is a
        /// sound file path.
        /// </summary>
        public string sound = "";
        public int icon_overlay_num = -1; //-1=main icon, -2=no notification
        public bool use_balloon = true;
        /// <summary>
        /// Messages handed to notify_queue.notify, which merges them into this subscription's tray
        /// entry.
        /// </summary>
        public List<notify_queue.n_msg> new_msg = new List<notify_queue.n_msg>();
        public string filename;
        public abstract void save();

        /// <summary>
        /// Builds the sound submenu with a check on the current choice; a file path is stored only
        /// when the dialog returns OK.
        /// </summary>
        ContextMenuStrip make_sound_menu(Action<string> set_sound)
        {
            ContextMenuStrip cm3 = new ContextMenuStrip();
            ToolStripMenuItem bi = new ToolStripMenuItem("None", null, delegate { set_sound("-"); });
            if (sound == "-")
                bi.Checked = true;
            cm3.Items.Add(bi);
            bi = new ToolStripMenuItem("Exclamation", null, delegate { set_sound(""); });
            if (string.IsNullOrEmpty(sound))
                bi.Checked = true;
            cm3.Items.Add(bi);
            cm3.Items.Add("Select ...", null, delegate
            {
                OpenFileDialog o = new OpenFileDialog();
                DialogResult r = o.ShowDialog();
                if (r == DialogResult.OK)
                    set_sound(o.FileName);
            });
            return cm3;
        }
        public void add_notification_options(ContextMenuStrip cm)
        {
            ToolStripMenuItem item = new ToolStripMenuItem("Sound");
            item.DropDown = make_sound_menu(delegate(string s) { sound = s; });
            cm.Items.Add(item);

            item = new ToolStripMenuItem("Display balloon", null, delegate { use_balloon = !use_balloon; });
            item.Checked = use_balloon;
            cm.Items.Add(item);

            ContextMenuStrip cm2 = new ContextMenuStrip();
            string[] opts = new[] { "No notifcation", "Main icon", "Normal icon", "Overlay 1", "Overlay 2", "Overlay 3", "Overlay 4", "Overlay 5", "Overlay 6", "Overlay 7", "Overlay 8", "Overlay 9" };
            // Menu position i maps to overlay number i - 2: "No notifcation" is -2, "Main icon"
            // -1, "Normal icon" 0 and "Overlay 9" 9.
            for (int i = 0; i < opts.Length; i++)
            {
                // A per-iteration copy, so each delegate sees its own index rather than the shared
                // loop variable.
                int idx = i;
                item = new ToolStripMenuItem(opts[i], null, delegate
                {
                    int old_icon_overlay_num = icon_overlay_num;
                    icon_overlay_num = idx - 2;
                    n.nq.switch_icon(this, old_icon_overlay_num);
                });
                if (icon_overlay_num == i - 2)
                    item.Checked = true;
                cm2.Items.Add(item);
            }
            item = new ToolStripMenuItem("Icon");
            item.DropDown = cm2;
            cm.Items.Add(item);
        }

        System.Drawing.Icon get_icon()
        {
            return n.get_icon();
        }
    }
}
