using System.Drawing;
using System.Windows.Forms;

namespace norbeza
{
    /*
      the main form: keeps Application.Run alive and is the target of Program.form.Invoke,
      so its handle is made at once; it stays off the screen, with no taskbar entry
      (it is not hidden: Mono fires no timer while the main form is hidden)
    */
    public class Form1 : Form
    {
        public Form1()
        {
            ShowInTaskbar = false;
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            StartPosition = FormStartPosition.Manual;
            // Far off every screen, so the form is shown by Application.Run yet never seen.
            Location = new Point(-32000, -32000);
            Size = new Size(1, 1);
            CreateHandle();
        }
    }
}
