using System.Windows.Forms;

namespace norbeza
{
    /*
      the main form: keeps Application.Run alive and is the target of Program.form.Invoke,
      so its handle is made at once; it stays minimized, with no taskbar entry
      (Mono fires no timer while the main form is hidden)
    */
    public class Form1 : Form
    {
        public Form1()
        {
            ShowInTaskbar = false;
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            WindowState = FormWindowState.Minimized;
            CreateHandle();
        }
    }
}
