// Stand-in for the outside RichTextBoxPrintCtrl control, which formats a RichTextBox onto a printer
// page through a native message that Mono lacks. This replacement lays the control's plain text,
// wrapped, in the control's font onto the page's margin bounds.
using System.Drawing;
using System.Drawing.Printing;
using System.Windows.Forms;

namespace RichTextBoxPrintCtrl
{
    public class RichTextBoxPrintCtrl : RichTextBox
    {
        /// <summary>
        /// As on Windows, null clears the control (Mono's RichTextBox throws on it).
        /// </summary>
        public new string Rtf
        {
            get { return base.Rtf; }
            set { if (value == null) Clear(); else base.Rtf = value; }
        }

        /// <summary>
        /// Prints the characters from charFrom up to charTo that fit on the page and returns the
        /// offset of the first character that did not fit (charTo when all fitted).
        /// </summary>
        public int Print(int charFrom, int charTo, PrintPageEventArgs e)
        {
            string text = Text.Substring(charFrom, charTo - charFrom);
            RectangleF area = e.MarginBounds;
            int fitted, lines;
            using (StringFormat format = new StringFormat(StringFormat.GenericTypographic) { Trimming = StringTrimming.Word })
            {
                format.FormatFlags |= StringFormatFlags.LineLimit;
                e.Graphics.MeasureString(text, Font, area.Size, format, out fitted, out lines);
                if (fitted == 0 && text.Length > 0)
                    fitted = 1;
                e.Graphics.DrawString(text.Substring(0, fitted), Font, Brushes.Black, area, format);
            }
            return charFrom + fitted;
        }
    }
}
