/*
 * Splash form shown while version information loads. A 10 ms timer animates two progress bars back
 * and forth, and showing the form constructs UPStart.
 */
using UpFile.Properties;
using System;
using System.Windows.Forms;
using uninst;

namespace UpFile
{
    public partial class DownXml : BaseForm
    {
        public DownXml()
        {
            InitializeComponent();
            up = uPprogress31;
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
        }

        private void DownXml_Load(object sender, EventArgs e)
        {
        }

        int num = 0;
        int factor = 1;

        UPprogress3 up = null;
        /// <summary>
        /// num runs from 1 to 100 on the first bar, then from 99 down to 0 on the second, then
        /// switches back. For example, at num 100 factor becomes -1 and the next tick shows 99 on
        /// uPprogress32.
        /// </summary>
        private void timer1_Tick(object sender, EventArgs e)
        {
            if (num == 0)
            {
                up = uPprogress31;
                factor = 1;
            }
            else if (num == 100)
            {
                up = uPprogress32;
                factor = -1;
            }
            num = num + factor;
            up.Val = num;
        }

        private void pictureButton1_Click(object sender, EventArgs e)
        {
            this.Close();
            Application.ExitThread();
            Application.Exit();
        }

        private void DownXml_Shown(object sender, EventArgs e)
        {
            new UPStart();
        }
    }
}
