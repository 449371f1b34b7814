/*
 * Writes diagnostic text with a timestamp to the console and appends it to log.txt, test.txt or
 * debug.txt in the current working directory. One overload can show a message box instead of
 * writing to the console. All errors while writing are caught, so logging never throws to the
 * caller.
 */
using System;
using System.Windows.Forms;

namespace VELBELIO.GARVEVAN
{
    public class DebugControl
    {
        public static void Log(string str)
        {
            try
            {
                // The timestamp uses hyphens in the time part and is joined to the text with no
                // separator.
                Console.WriteLine("\r\n\r\n" + DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss") + str + "\r\n\r\n");
                System.IO.File.AppendAllText("log.txt", "\r\n\r\n" + DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss") + str + "\r\n\r\n");
            }
            catch { }
        }
        public static void test(string str)
        {
            try
            {
                Console.WriteLine("\r\n\r\n" + DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss") + str + "\r\n\r\n");
                System.IO.File.AppendAllText("test.txt", "\r\n\r\n" + DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss") + str + "\r\n\r\n");
            }
            catch { }
        }

        public static void ThrowException(Exception ex,string text)
        {
            try
            {
                
                    Console.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss") + text + "异常内容：\r\n" + ex.Message + "\r\n" + ex.StackTrace + "\r\n");
                System.IO.File.AppendAllText("debug.txt", DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss") + text + "异常内容：\r\n" + ex.Message + "\r\n" + ex.StackTrace + "\r\n");
            }
            catch { }
        }

        /// <summary>
        /// With isform true the message goes to a MessageBox instead of the console; debug.txt gets
        /// it either way.
        /// </summary>
        public static void ThrowException(Exception ex,string text, bool isform)
        {
            try
            {
                if (isform)
                    MessageBox.Show(DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss") + text + "异常内容：\r\n" + ex.Message + "\r\n" + ex.StackTrace + "\r\n");
                else
                    Console.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss") + text + "异常内容：\r\n" + ex.Message + "\r\n" + ex.StackTrace + "\r\n");
                System.IO.File.AppendAllText("debug.txt", DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss") + text + "异常内容：\r\n" + ex.Message + "\r\n" + ex.StackTrace + "\r\n");
            }
            catch { }
        }

        public static void ShowTestMsg(string msg)
        {
            Console.WriteLine("\r\n" + msg + "\r\n");
        }
    }
}
