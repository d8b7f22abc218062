using System.Drawing;
using System.Windows.Forms;

namespace Elsa.PasswordAgent.UI
{
    /// <summary>
    /// Asks the user for a document's password in a small modal, top-most dialog.
    /// </summary>
    internal sealed class PasswordPromptService
    {
        private readonly bool _candidatePromptEnabled;
        private readonly string _productName;

        public PasswordPromptService(bool candidatePromptEnabled, string productName)
        {
            _candidatePromptEnabled = candidatePromptEnabled;
            _productName = productName;
        }

        /// <summary>
        /// Returns the confirmed password, or null when the user cancels. With the candidate prompt
        /// on, the box starts filled with the stored password, if there is one.
        /// </summary>
        public string PromptForPassword(string documentPath, string storedPassword)
        {
            using (var form = new Form())
            using (var label = new Label())
            using (var passwordBox = new TextBox())
            using (var okButton = new Button())
            using (var cancelButton = new Button())
            {
                form.Text = _productName;
                form.FormBorderStyle = FormBorderStyle.FixedDialog;
                form.StartPosition = FormStartPosition.CenterScreen;
                form.MinimizeBox = false;
                form.MaximizeBox = false;
                form.TopMost = true;
                form.ClientSize = new Size(420, 110);

                label.Text = "Enter the password for " + documentPath;
                label.AutoEllipsis = true;
                label.SetBounds(12, 12, 396, 20);

                passwordBox.UseSystemPasswordChar = true;
                passwordBox.SetBounds(12, 38, 396, 20);
                passwordBox.Text = _candidatePromptEnabled ? storedPassword ?? string.Empty : string.Empty;

                okButton.Text = "OK";
                okButton.DialogResult = DialogResult.OK;
                okButton.SetBounds(252, 72, 75, 26);
                // An empty box can't be confirmed.
                okButton.Enabled = passwordBox.TextLength > 0;
                passwordBox.TextChanged += (sender, e) => okButton.Enabled = passwordBox.TextLength > 0;

                cancelButton.Text = "Cancel";
                cancelButton.DialogResult = DialogResult.Cancel;
                cancelButton.SetBounds(333, 72, 75, 26);

                form.Controls.AddRange(new Control[] { label, passwordBox, okButton, cancelButton });
                form.AcceptButton = okButton;
                form.CancelButton = cancelButton;

                return form.ShowDialog() == DialogResult.OK ? passwordBox.Text : null;
            }
        }
    }
}
