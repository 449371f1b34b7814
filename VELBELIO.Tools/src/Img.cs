/*
 * Scales an encoded image to a given size and re-encodes it as JPEG, with a 64×64 shortcut.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;

namespace VELBELIO.Tools
{
    /// <summary>
    /// 图片操作类,包括压缩图片
    /// </summary>
    public class Img
    {
        /// <summary>
        /// 图片压缩64X64
        /// </summary>
        /// <param name="bt">图片</param>
        /// <returns>压缩图片</returns>
        public static byte[] ImageCompress_64_64(byte[] bt)
        {
            return ImageCompress(bt, 64, 64);
        }

        /// <summary>
        /// 图片无损压缩
        /// </summary>
        /// <param name="bt">字节数组</param>
        /// <param name="width">压缩宽度</param>
        /// <param name="height">压缩高度</param>
        /// <returns>压缩图片</returns>
        public static byte[] ImageCompress(byte[] bt, int width, int height)
        {
            try
            {
                MemoryStream ms = new MemoryStream(bt);
                Image myimage = Image.FromStream(ms);

                Bitmap image = new Bitmap(width, height);
                Graphics g = Graphics.FromImage(image);
                // The whole source is stretched onto the whole target, so the aspect ratio is not
                // kept: 200×100 scaled to 64×64 shrinks 3.125× horizontally but only 1.5625×
                // vertically.
                g.DrawImage(myimage, new Rectangle(0, 0, image.Width, image.Height),
                  new Rectangle(0, 0, myimage.Width, myimage.Height), GraphicsUnit.Pixel);

                MemoryStream msm = new MemoryStream();

                // The output is always JPEG, whatever the input format, so transparency is lost.
                image.Save(msm, System.Drawing.Imaging.ImageFormat.Jpeg);
                byte[] newbt = msm.ToArray();

                g.Dispose();
                image.Dispose();
                myimage.Dispose();
                ms.Dispose();
                msm.Dispose();
                return newbt;
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message + "——" + e.StackTrace);
                // On failure, such as undecodable bytes or a non-positive size, the input is
                // returned unchanged, so the return value alone does not show that the resize
                // failed.
                return bt;
            }
        }
    }
}
