/*
 * Draws a flat progress bar. The bar is a rectangle filled from the left in proportion to Val over
 * MaxVal, and UPprogress2 only swaps the blue fill for a green one.
 */
using System.Drawing;
using System.Windows.Forms;

namespace UpFile
{
    /// <summary>
    /// 进度条：按 Val/MaxVal 填充
    /// </summary>
    public class UPprogress3 : Control
    {
        private int val;
        public int MaxVal = 100;
        protected Color FillColor = Color.FromArgb(0, 150, 220);

        public UPprogress3()
        {
            // UserPaint and AllPaintingInWmPaint leave all drawing to OnPaint, and double
            // buffering avoids flicker when Val changes often.
            SetStyle(ControlStyles.SupportsTransparentBackColor | ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint, true);
        }

        public int Val
        {
            get { return val; }
            // Setting Val repaints at once through Invalidate. MaxVal has no setter logic, so a
            // change to it shows only at the next repaint.
            set { val = value; Invalidate(); }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // Val is clamped to the range 0 to MaxVal before scaling, so values out of range draw
            // an empty or a full bar, and MaxVal of 0 or less draws nothing. The multiply comes
            // before the integer divide to keep precision: Width 200, Val 30 and MaxVal 120 give
            // 200*30/120 = 50 pixels.
            int width = MaxVal > 0 ? Width * System.Math.Min(System.Math.Max(val, 0), MaxVal) / MaxVal : 0;
            using (Brush brush = new SolidBrush(FillColor))
                e.Graphics.FillRectangle(brush, 0, 0, width, Height);
        }
    }

    public class UPprogress2 : UPprogress3
    {
        public UPprogress2()
        {
            FillColor = Color.FromArgb(60, 180, 75);
        }
    }
}
