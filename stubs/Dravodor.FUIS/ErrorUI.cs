// Small working replacement for Dravodor.FUIS.ErrorUI: a modal error dialog with the message and
// its details.
using System.Drawing;
using System.Windows.Forms;

namespace Dravodor.FUIS.ErrorUI
{
    public class ExceptionForm : Form
    {
        private ExceptionForm(string message, string details, string caption)
        {
            Text = caption;
            ClientSize = new Size(480, 300);
            StartPosition = FormStartPosition.CenterParent;
            var okButton = new Button { Name = "OkButton", Text = "OK", DialogResult = DialogResult.OK, Dock = DockStyle.Bottom };
            var detailsTextBox = new TextBox { Name = "DetailsTextBox", Text = details, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, Dock = DockStyle.Fill };
            var messageLabel = new Label { Name = "MessageLabel", Text = message, Dock = DockStyle.Top, Height = 48 };
            Controls.Add(detailsTextBox);
            Controls.Add(messageLabel);
            Controls.Add(okButton);
            AcceptButton = okButton;
        }

        /// <summary>
        /// Shows the error and waits until it is closed.
        /// </summary>
        public static void ShowException(string message, string details, string caption)
        {
            using (var form = new ExceptionForm(message, details, caption))
            {
                form.ShowDialog();
            }
        }
    }
}
