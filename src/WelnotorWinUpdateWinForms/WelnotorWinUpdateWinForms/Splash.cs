/*
 * Splash window that shows progress text while work runs on the UI thread.
 */
using System.Windows.Forms;

namespace Welnotor.WinUpdate
{
    public partial class Splash : Form
    {
        public Splash()
        {
            InitializeComponent();
        }

        public void SetStatus(string sStatus)
        {
            lblStatus.Text = sStatus;
            // Repaints and pumps messages at once so the new text appears while the caller keeps
            // the thread busy.
            Refresh();
            Application.DoEvents();
        }
    }
}
