/*
 * PictureBox used as an image button. Its Tag names a base image resource, and mouse and
 * enabled-state events swap the background to variants of that name.
 */
using System;
using System.Windows.Forms;

namespace UpFile
{
    public class PictureButton : PictureBox
    {
        /// <summary>
        /// 用图片替换按钮
        /// </summary>
        public PictureButton()
        {
            this.BackColor = System.Drawing.Color.Transparent;
            // Tag must be set before any of these events fire, because each handler calls
            // Tag.ToString().
            this.MouseDown += new MouseEventHandler(BTMouseDown);
            this.MouseEnter += new EventHandler(BTMouseEnter);
            this.MouseLeave += new EventHandler(BTMouseLeave);
            this.MouseUp += new MouseEventHandler(BTMouseUp);
            this.EnabledChanged += new EventHandler(BTEnabledChanged);
        }
        /// <summary>
        /// 按钮控制
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public void BTMouseDown(object sender, MouseEventArgs e)
        {
            // Suffix 3 is the pressed image and suffix 2 the hover image; the bare Tag name is the
            // normal image, restored on leave and on mouse up. A missing resource yields null and
            // clears the background.
            if (this.Enabled) this.BackgroundImage = Properties.ImageResources.GetImage(this.Tag.ToString() + "3");
        }
        public void BTMouseEnter(object sender, EventArgs e)
        {
            if (this.Enabled) this.BackgroundImage = Properties.ImageResources.GetImage(this.Tag.ToString() + "2");
        }
        public void BTMouseLeave(object sender, EventArgs e)
        {
            if (this.Enabled) this.BackgroundImage = Properties.ImageResources.GetImage(this.Tag.ToString());
        }
        public void BTMouseUp(object sender, MouseEventArgs e)
        {
            if (this.Enabled) this.BackgroundImage = Properties.ImageResources.GetImage(this.Tag.ToString());
        }
        public void BTEnabledChanged(object sender, EventArgs e)
        {
            if (this.Enabled)
            {
                this.BackgroundImage = Properties.ImageResources.GetImage(this.Tag.ToString());
            }
            else
            {
                showProhibitImg();
            }
        }
        /// <summary>
        /// 显示禁止图片
        /// </summary>
        private void showProhibitImg()
        {
            // Unlike the other states, a missing X-suffixed image keeps the current background
            // instead of clearing it.
            System.Drawing.Bitmap lb_srcimage = Properties.ImageResources.GetImage(this.Tag + "X");
            if (lb_srcimage != null)
            {
                this.BackgroundImage = lb_srcimage;
            }
        }
    }
}
