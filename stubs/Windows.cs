// Stand-in for SharpDX.Windows (SharpDX.Desktop): a plain Windows Forms window and a loop that pumps its messages and calls back once a pass.
using System.Drawing;
using System.Windows.Forms;

namespace SharpDX.Windows
{
    public class RenderForm : Form
    {
        public RenderForm(string text)
        {
            Text = text;
            ClientSize = new Size(800, 600);
        }
    }

    public static class RenderLoop
    {
        public delegate void RenderCallback();

        /// <summary>Shows the form and, until it is disposed (closed), pumps its messages and calls the callback once a pass.</summary>
        public static void Run(Control form, RenderCallback renderCallback, bool useApplicationDoEvents = false)
        {
            if (!form.Visible)
            {
                form.Show();
            }
            while (!form.IsDisposed)
            {
                Application.DoEvents();
                if (form.IsDisposed)
                {
                    break;
                }
                renderCallback();
            }
        }
    }
}
