/*
 * Joins both text lines with CRLF into one standard message box that carries the given title and
 * buttons.
 */
using System.Windows.Forms;

namespace RENSALIN
{
    /// <summary>
    /// Meldungsfenster mit zwei Textzeilen
    /// </summary>
    public static class MsgBox
    {
        public static DialogResult Show(string title, MessageBoxButtons buttons, string text1, string text2)
        {
            return MessageBox.Show(text1 + "\r\n" + text2, title, buttons);
        }
    }
}
