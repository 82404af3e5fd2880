using System.Drawing;
using System.Windows.Forms;

namespace OutlookAddIn2010
{
    public static class TopMostMessageBox
    {
        public static DialogResult Show(string message)
        {
            // Empty title, exclamation icon and a single OK button.
            return Show(message, string.Empty, MessageBoxIcon.Exclamation, MessageBoxButtons.OK);
        }

        public static DialogResult Show(string message, string title, MessageBoxIcon icon = MessageBoxIcon.Exclamation, MessageBoxButtons buttons = MessageBoxButtons.OK)
        {
            // A hidden owner form; a message box owned by a top-most form stays above other
            // windows.
            Form MessageBoxTopMostForm = new Form();

            // We gonna keep our Invisible Parent Form Size  = 1, 1 - just in case
            MessageBoxTopMostForm.Size = new Size(1, 1);
            // We place it outside of the visible screen area
            MessageBoxTopMostForm.StartPosition = FormStartPosition.Manual;
            Rectangle ret = SystemInformation.VirtualScreen;
            MessageBoxTopMostForm.Location = new Point(ret.Bottom + 10, ret.Right + 10);

            // The owner must be shown before it can be made top-most and own the box.
            MessageBoxTopMostForm.Show();

            // We make it TopMost, so it will Hide everyone else below it
            MessageBoxTopMostForm.Focus();
            MessageBoxTopMostForm.BringToFront();
            MessageBoxTopMostForm.TopMost = true;

            // Send it to actual MessageBox
            // Keep in mind now we are passing MessageBoxTopMostForm 
            // as the Parent of this MessageBox
            DialogResult dr = MessageBox.Show(MessageBoxTopMostForm, message, title, buttons, icon);
            // Disposed only after the modal box closes, since it is the box's owner.
            MessageBoxTopMostForm.Dispose();

            return dr;

        }

    }
}
