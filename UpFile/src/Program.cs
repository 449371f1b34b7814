/*
 * Creates the DownXml window, keeps it in the public static dx field where other code can reach
 * it, and runs it as the main form.
 */
using System;
using System.Windows.Forms;

namespace UpFile
{
    static class Program
    {
        /// <summary>
        /// 获取版本信息窗口
        /// </summary>
        public static DownXml dx;

        [STAThread]
        static void Main()
        {
            dx = new DownXml();
            Application.Run(dx);
        }
    }
}
