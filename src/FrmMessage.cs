/*
 * Builds a fixed-size, centred, right-to-left dialog in code with a message label and an OK
 * button, and ShowMessage shows it modally and waits for it to close.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace JALSATIX
{
    /// <summary>
    /// A small modal window that shows a Persian message right to left with an OK button.
    /// </summary>
    class FrmMessage : Form
    {
        public FrmMessage(string sMessage)
        {
            Text = "JALSATIX";
            RightToLeft = RightToLeft.Yes;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MinimizeBox = false;
            MaximizeBox = false;
            ClientSize = new Size(360, 120);

            Label lblMessage = new Label();
            lblMessage.Text = sMessage;
            lblMessage.TextAlign = ContentAlignment.MiddleCenter;
            lblMessage.SetBounds(10, 10, 340, 60);
            Controls.Add(lblMessage);

            Button btnOK = new Button();
            btnOK.Text = "تایید";
            // Setting DialogResult closes the modal dialog when the button is clicked, and
            // AcceptButton below lets Enter do the same.
            btnOK.DialogResult = DialogResult.OK;
            btnOK.SetBounds(140, 80, 80, 28);
            Controls.Add(btnOK);
            AcceptButton = btnOK;
        }

        public static void ShowMessage(string sMessage)
        {
            // ShowDialog does not dispose the form when it closes, so the using block frees it
            // once the user dismisses it.
            using (FrmMessage frm = new FrmMessage(sMessage))
            {
                frm.ShowDialog();
            }
        }
    }
}
