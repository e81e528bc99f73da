using System.Windows.Forms;

namespace C4updater
{
    /// <summary>
    /// Shows a message box over the program's window.
    /// </summary>
    public static class FlexibleMessageBox
    {
        /// <param name="owner">the window the box belongs to; null for none.</param>
        /// <param name="defaultFirstButton">true focuses the first button (Yes, OK), false the second.</param>
        public static DialogResult Show(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon, IWin32Window owner, bool defaultFirstButton)
        {
            MessageBoxDefaultButton defaultButton = defaultFirstButton ? MessageBoxDefaultButton.Button1 : MessageBoxDefaultButton.Button2;
            return MessageBox.Show(owner, text, caption, buttons, icon, defaultButton);
        }
    }
}
