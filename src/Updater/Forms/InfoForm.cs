/*
 * A fixed dialog with no icon, centred on screen, that sizes itself to fit a single auto-sized
 * label showing the given text.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Updater.Forms
{
    public class InfoForm : Form
    {
        private Label lbText;

        public InfoForm(string text)
        {
            lbText = new Label();
            lbText.AutoSize = true;
            lbText.Location = new Point(12, 12);
            lbText.Text = text;
            Controls.Add(lbText);
            AutoSize = true;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            ShowIcon = false;
            StartPosition = FormStartPosition.CenterScreen;
        }

        public static void ShowForm(string text)
        {
            // Application.Run runs a message loop on the calling thread and returns only after
            // this form closes, so ShowForm blocks its caller until then.
            Application.Run(new InfoForm(text));
        }
    }
}
