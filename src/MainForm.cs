using System.Windows.Forms;

namespace BraneTec
{
    /// <summary>
    /// The program's main window.
    /// </summary>
    internal class MainForm : Form
    {
        /// <summary>
        /// Set by Program before an update download; a close while it is set does not ask.
        /// </summary>
        internal bool isClosingDueToUpdate;

        public MainForm()
        {
            Text = "PelroNor Configura";
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (!isClosingDueToUpdate && MessageBox.Show("Are you sure you want to exit?", "PelroNor Configura",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.No)
                e.Cancel = true;
            base.OnFormClosing(e);
        }
    }
}
