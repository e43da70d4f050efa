/*
 * Asks for one line of text in a small modal, always-on-top dialog, with the text box prefilled
 * with value.
 */
using System.Windows.Forms;

namespace CastCommandCompanion
{
    static class Prompt
    {
        public static string Show(string title, string text, string value)
        {
            using (var f = new Form { Width = 460, Height = 230, Text = title, StartPosition = FormStartPosition.CenterScreen,
                       FormBorderStyle = FormBorderStyle.FixedDialog, MinimizeBox = false, MaximizeBox = false, TopMost = true })
            {
                var lab = new Label { Left = 14, Top = 12, Width = 420, Height = 90, Text = text };
                var box = new TextBox { Left = 14, Top = 108, Width = 420, Text = value };
                var ok = new Button { Text = "OK", Left = 334, Width = 100, Top = 142, DialogResult = DialogResult.OK };
                f.Controls.AddRange(new Control[] { lab, box, ok });
                f.AcceptButton = ok;
                // Returns the box text when OK is clicked or Enter triggers the AcceptButton;
                // closing the dialog any other way returns null.
                return f.ShowDialog() == DialogResult.OK ? box.Text : null;
            }
        }
    }
}
