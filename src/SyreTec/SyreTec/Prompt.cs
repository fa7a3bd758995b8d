/*
 * Shows a modal window with a label, a text box and an Ok button, and returns the text box
 * contents once the window closes. The Ok button and the window's own close button both return the
 * text the same way.
 */
using System.Windows.Forms;

namespace SyreTec
{
    class Prompt
    {
        public static string ShowDialog(string text, string caption, string defaultText = "")
        {
            Form prompt = new Form()
            {
                Width = 440,
                Height = 140,
                Text = caption,
            };

            Label textLabel = new Label() { Left = 10, Top = 10, Width = 400, Text = text };
            TextBox textBox = new TextBox() { Left = 10, Top = 40, Width = 400 };
            Button confirmation = new Button() { Text = "Ok", Left = 350, Width = 60, Top = 60 };
            // Ok only closes the form and sets no DialogResult.
            confirmation.Click += (sender, e) => { prompt.Close(); };

            textBox.Text = defaultText;
            textLabel.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            prompt.Controls.Add(confirmation);
            prompt.Controls.Add(textLabel);
            prompt.Controls.Add(textBox);

            // Focus and selection are applied when the form becomes visible, so typing at once
            // replaces the preset default text.
            prompt.VisibleChanged += (sender, e) =>
            {
                textBox.Focus();
                textBox.SelectAll();
            };
            prompt.ShowDialog();
            // After ShowDialog returns, the closed form's text box still holds the entered text,
            // which is read here.
            return textBox.Text;
        }
    }
}
