/*
 * Tests TextPrinter through reflection on its private static RichTextBox, its private
 * PrintDocument and its private Rtfpostion method. Rtfpostion fills the shared RichTextBox with
 * the given RTF items, each preceded by its running number. Pages prints to a preview controller,
 * so no printer is needed, and counts the pages. Because the RichTextBox is static, each fill
 * replaces what the previous one left, and the numbering test relies on that.
 */
using System.Collections.Generic;
using System.Drawing.Printing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using VELBELIO.Interaction;
using Xunit;

namespace VELBELIO.Tests
{
    public class PrinterTests
    {
        /// <summary>
        /// Reaches private members, both static and instance.
        /// </summary>
        static readonly BindingFlags Any = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

        static RichTextBox Shared()
        {
            // The field is static, so GetValue takes null.
            return (RichTextBox)typeof(TextPrinter).GetField("richTextBoxPrintCtrl1", Any).GetValue(null);
        }

        static TextPrinter Filled(List<string> items)
        {
            var printer = new TextPrinter();
            typeof(TextPrinter).GetMethod("Rtfpostion", Any).Invoke(printer, new object[] { items });
            return printer;
        }

        static int Pages(TextPrinter printer)
        {
            var doc = (PrintDocument)typeof(TextPrinter).GetField("printDocument1", Any).GetValue(printer);
            var controller = new PreviewPrintController();
            doc.PrintController = controller;
            doc.Print();
            // After printing, checkPrint must equal the text length, which shows the print pass
            // reached the end of the text.
            Assert.Equal(Shared().TextLength, (int)typeof(TextPrinter).GetField("checkPrint", Any).GetValue(printer));
            return controller.GetPreviewPageInfo().Length;
        }

        [Fact]
        public void PreviewShowsItemsNumberedInOrder()
        {
            UpFileTests.WithWindowsClosed(() => TextPrinter.Preview(new List<string> { @"{\rtf1 apple}", @"{\rtf1 \b pear\b0}" }));
            string text = Shared().Text;
            Assert.True(text.IndexOf("1、") < text.IndexOf("apple") && text.IndexOf("apple") < text.IndexOf("2、") && text.IndexOf("2、") < text.IndexOf("pear"), text);
        }

        [Fact]
        public void NumberingRestartsAndPagingCoversAllText()
        {
            // Fills with three items first, so the next fill must start numbering again at 1.
            Filled(new List<string> { @"{\rtf1 a}", @"{\rtf1 b}", @"{\rtf1 c}" });
            string words = string.Join(" ", Enumerable.Range(0, 3000).Select(i => "word" + i));
            var printer = Filled(new List<string> { @"{\rtf1 " + words + "}" });
            Assert.StartsWith("1、", Shared().Text);
            Assert.DoesNotContain("2、", Shared().Text);
            Assert.True(Pages(printer) > 1);

            printer = Filled(new List<string>());
            Assert.Equal("", Shared().Text);
            // Empty content still prints one page.
            Assert.Equal(1, Pages(printer));
        }
    }
}
