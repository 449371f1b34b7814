/*
 * Prints and previews a list of RTF fragments as one numbered list, through a static
 * RichTextBoxPrintCtrl that every instance shares. The static Preview and Print methods create an
 * instance, call Rtfpostion to merge the fragments, set the font, and then open the preview or the
 * page-setup and print dialogs. InitPrint resets the page position and applies the font, and each
 * PrintPage event then lays out one page from that position until the whole text is printed.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Printing;
using RichTextBoxPrintCtrl;


namespace VELBELIO.Interaction
{
    public class TextPrinter
    {
        /// <summary>
        /// 字体 
        /// </summary>
        Font m_Font;
        /// <summary>
        /// Character index where the next page starts. pd_PrintPage advances it, and InitPrint sets
        /// it back to 0 so each run begins at the first character.
        /// </summary>
        int checkPrint;
        //记载打印状态
        private static PrintDialog printDialog1;//打印窗口
        private static PrintPreviewDialog pdlg;//打印预览窗口
        private PrintDocument printDocument1;
        /// <summary>
        /// 默认构造函数
        /// </summary>
        public TextPrinter()
        {
            printDocument1 = new PrintDocument();
            printDocument1.PrintPage += new PrintPageEventHandler(this.pd_PrintPage);
            //实例化打印预览
            pdlg = new PrintPreviewDialog();
            // This handler is attached only to the dialog made here, because Preview stores a new
            // dialog in the same static field without it.
            pdlg.FormClosing += new FormClosingEventHandler(printPreviewDialog1_FormClosing);
            m_Font = SystemFonts.DefaultFont;
        }
        private void printPreviewDialog1_FormClosing(object sender, FormClosingEventArgs e)
        {
            MessageBox.Show("关闭前");
            pdlg.Dispose();
            pdlg.Close();
        }

        /// <summary>
        /// 字体
        /// </summary>
        public Font Font
        {
            get
            {
                return m_Font;
            }
            set
            {
                m_Font = value;
            }
        }

        private void InitPrint()
        {
            checkPrint = 0;
            // The chosen font applies to the whole text when it is laid out on the pages.
            richTextBoxPrintCtrl1.Font = m_Font;
        }
        /// <summary>
        /// 页面布局
        /// </summary>
        public void PageSetting()
        {
            //页面布局
            PageSetupDialog pageDlg = new PageSetupDialog();
            // The settings chosen here stay on printDocument1, so the later Print uses them.
            pageDlg.Document = printDocument1;
            pageDlg.ShowDialog();
        }
        /// <summary>
        /// 打印预览
        /// </summary>
        public void Preview()
        {
            InitPrint();
            // A fresh dialog per preview; it is disposed once it has closed.
            pdlg = new PrintPreviewDialog();
            pdlg.Document = printDocument1;
            pdlg.WindowState = FormWindowState.Normal;
            pdlg.PrintPreviewControl.Zoom = 1;
            try
            {
                //调用预览对话框
                pdlg.ShowDialog();
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message,"打印出错",MessageBoxButtons.OK,MessageBoxIcon.Error);
               
            }
            // Runs after the dialog returns, including after the catch has handled an error.
            pdlg.Dispose();
        }
        /// <summary>
        /// 打印
        /// </summary>
        public void Print()
        {
            InitPrint();
            printDialog1 = new PrintDialog();
            printDialog1.Document = printDocument1;
            if (printDialog1.ShowDialog() == DialogResult.OK)
            {
                printDocument1.Print();
            }

        }


        #region 打印页面
        /// <summary>
        /// 打印页面
        /// </summary>
        private void pd_PrintPage(object sender, PrintPageEventArgs e)
        {
            // Prints from checkPrint up to the end of the text and keeps the returned position as
            // the next page's start. For example, with 3000 characters and 1200 fitting on each
            // page, the positions go 0, 1200, 2400, 3000, which gives three pages.
            checkPrint = richTextBoxPrintCtrl1.Print(checkPrint, richTextBoxPrintCtrl1.TextLength, e);

            // Check for more pages 
            if ( checkPrint < richTextBoxPrintCtrl1.TextLength)
                e.HasMorePages = true;
            else
                e.HasMorePages = false;


        }
        #endregion
      /// <summary>
      /// 预览
      /// </summary>
        public static void Preview(List<string> RTF)
        {
            TextPrinter pd = new TextPrinter();
          //首先从接收到的RTF填充控件
            pd.Rtfpostion(RTF);
            // The size is in pixels, and InitPrint applies this font to the whole text.
            pd.Font = new Font("宋体", 16, FontStyle.Regular, GraphicsUnit.Pixel);
            pd.Preview();
        }

        /// <summary>
        /// 打印
        /// </summary>
        public static void Print(List<string> RTF)
        {
            TextPrinter pd = new TextPrinter();
            pd.Rtfpostion(RTF);
            pd.Font = new Font("宋体", 16, FontStyle.Regular, GraphicsUnit.Pixel);
            // Page setup is shown before the print dialog, and both act on the same PrintDocument.
            pd.PageSetting();
            pd.Print();
        }
        private static RichTextBoxPrintCtrl.RichTextBoxPrintCtrl richTextBoxPrintCtrl1 = new RichTextBoxPrintCtrl.RichTextBoxPrintCtrl();
        /// <summary>
        /// 这个是单纯的打印,在哪都是编号重新开始.
        /// </summary>
        /// <param name="RTF"></param>
        private void Rtfpostion ( List<string> RTF)
        {
            Control.CheckForIllegalCrossThreadCalls = false;  //关闭线程安全检查
            // Clears the text left from an earlier call before the new list is built.
            richTextBoxPrintCtrl1.Rtf = null;
            for (int i = 0; i < RTF.Count; i++)
            {
                // Each fragment is loaded into a temporary control so its RTF can be inserted
                // whole, and that control is disposed at the end of the iteration.
                RichTextBoxPrintCtrl.RichTextBoxPrintCtrl r = new RichTextBoxPrintCtrl.RichTextBoxPrintCtrl();//声明
                r.Rtf = RTF[i];//赋值
              
              
                    // Entries after the first start on a new line, so two fragments become "1、",
                    // the first fragment, a line break, "2、", then the second fragment.
                    if (i == 0)
                    {
                        richTextBoxPrintCtrl1.SelectedText = (i + 1) + "、" + richTextBoxPrintCtrl1.SelectedText;
                    }
                    else {
                        richTextBoxPrintCtrl1.SelectedText = "\r\n" + (i + 1) + "、" + richTextBoxPrintCtrl1.SelectedText;
                    }
                    
                // Moves the caret to the end so the fragment's RTF goes after its number and keeps
                // its own formatting.
                richTextBoxPrintCtrl1.Select(richTextBoxPrintCtrl1.Text.Length, 0);//光标位置
                richTextBoxPrintCtrl1.SelectedRtf = r.Rtf;
                r.Dispose();
            }
        }
        
    }

    /// <summary>
    /// 页码位置类型
    /// </summary>
    public enum FooterType { None, OnlyPageNum, PageNumOfTotal };
}
