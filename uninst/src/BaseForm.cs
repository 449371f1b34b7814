/*
 * Draws a borderless Windows Forms window by hand: a rounded outline, a vertical gradient
 * background, a glossy minimize/maximize/close button group when ControlBox is set, an icon and a
 * caption. OnPaint renders all of this to an off-screen bitmap. Painting also records the button
 * and title rectangles. The mouse handlers test the last cursor position against those rectangles
 * to highlight buttons, close, minimize or toggle maximize. Pressing a mouse button and moving
 * drags the form using screen offsets captured on mouse down. Edge resizing is handed to Windows
 * by answering WM_NCHITTEST with border codes inside a 5-pixel band, and the window region is
 * rebuilt from the rounded path when the size changes.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;
namespace uninst
{
    /// <summary>
    /// Base class for custom-drawn windows; subclasses inherit the painting, hit testing, dragging
    /// and the rounded region, and can override the protected virtual Draw* methods to change
    /// single layers of the picture.
    /// </summary>
    public class BaseForm : System.Windows.Forms.Form
    {
        /// <summary>
        /// Win32 import that releases the mouse capture held by a window of the calling thread;
        /// exposed as a public static member of the form.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern bool ReleaseCapture();

        [DllImport("user32.dll")]
        public static extern bool SendMessage(IntPtr hwnd, int wMsg, int wParam, int lParam);

        /// <summary>
        /// Returns true at design time in either of two ways: the license manager reports
        /// design-time usage, or the current process name, upper-cased, equals DEVENV.
        /// </summary>
        public bool IsInDesignMode()
        {
            bool isInDesignMode = false;

            if (LicenseManager.UsageMode == LicenseUsageMode.Designtime)
            {
                isInDesignMode = true;
            }
            else if (System.Diagnostics.Process.GetCurrentProcess().ProcessName.ToUpper().Equals("DEVENV"))
            {
                isInDesignMode = true; 
            }

            return isInDesignMode;
        }

        /// <summary>
        /// Width in pixels of the band along each client edge that WndProc reports as a resize
        /// border, and the half-width of the tolerance in snapHitTest.
        /// </summary>
        private const int snapPixels = 5;
        #region Define

        /// <summary>
        /// Win32 message and hit-test codes. WndProc returns HTLEFT through HTBOTTOMRIGHT as the
        /// result of WM_NCHITTEST, so Windows performs the resize itself even though the form has
        /// no border.
        /// </summary>
        public const int WM_SYSCOMMAND = 0x0112;
        public const int SC_MOVE = 0xF010;
        public const int HTCAPTION = 0x0002;
        public const int WM_NCHITTEST = 0x84;
        public const int HTLEFT = 10;
        public const int HTRIGHT = 11;
        public const int HTTOP = 12;
        public const int HTTOPLEFT = 13;
        public const int HTTOPRIGHT = 14;
        public const int HTBOTTOM = 15;
        public const int HTBOTTOMLEFT = 16;
        public const int HTBOTTOMRIGHT = 17;

		/// <summary>
		/// Signature used by OnMinForm; it matches the standard sender-plus-EventArgs handler
		/// shape.
		/// </summary>
		public delegate void BaseFormEvent(object sender, EventArgs age);

        public string HidentFrmKey = "";

        /// <summary>
        /// Raised from OnMouseUp right after the minimize button has set WindowState to Minimized.
        /// It is not raised when minimizing happens some other way.
        /// </summary>
        public event BaseFormEvent OnMinForm;

        #endregion

        #region Field Region

        /// <summary>
        /// titlerect, minrect, maxrect and closerect are assigned only while painting, in
        /// DrawCmdButton. Hit tests therefore use the layout of the last paint. A button that has
        /// never been drawn keeps an empty rectangle, and its IsMouseIn* property answers false.
        /// </summary>
        Rectangle titlerect;
        Rectangle iconrect;
        Rectangle minrect;
        Rectangle maxrect;
        Rectangle closerect;
        Rectangle bodyrect;
        Rectangle resizerect;

        private Point ptMouseCurrrnetPos;
        private Point ptMouseNewPos;
        private Point ptFormPos;
        private Point ptFormNewPos;

        /// <summary>
        /// Rounded outline of the whole form in client coordinates. The same path fills the
        /// background and becomes the window Region. OnSizeChanged disposes and replaces it, so it
        /// always matches the last size above 100 pixels.
        /// </summary>
        private GraphicsPath m_Region = null;
        /// <summary>
        /// Corner radius; CreateRoundRectangle doubles it, so each corner arc is drawn in a 12 by
        /// 12 box.
        /// </summary>
        private int m_edgeRadius = 6;
        /// <summary>
        /// Left inset for the icon and caption. With the defaults the icon starts at x = 6 + 1 + 2
        /// = 9 and the caption at x = 6 + 2 + 16 + 5 = 29.
        /// </summary>
        private int m_padding = 6;
        private float m_outborderLineWidth = 1.0f;
        private int m_titleHeight = 30;
        private Bitmap m_icon = null;
        private Size m_iconSize = new Size(16, 16);

        private Color m_outBorderColor = Color.FromArgb(0x3b, 0x44, 0x4c);
        private Color m_captionColor = Color.FromArgb(0, 0, 0);
        private Color m_cmdButtonMainColor = Color.FromArgb(118, 156, 195);
        private Color m_cmdButtonShineColor = Color.FromArgb(51, 163, 255);
        private Color m_cmdColseButtonShineColor = Color.FromArgb(250, 86, 45);
        private Color m_cmdCloseButtonNormalColor = Color.FromArgb(201, 71, 39);

        private Font m_captionFont = new Font("Arial", 9, FontStyle.Bold);
        /// <summary>
        /// Button geometry used by DrawCmdButton: minimize and maximize are 32 wide, close is 38,
        /// all are 16 high, and the group ends 10 pixels from the right edge.
        /// </summary>
        private int m_cmdButtonWidth = 32;
        private int m_cmdButtonHeight = 16;
        private int m_cmdCloseButtonWidth = 38;
        private int m_cmdButtonEndWidth = 10;
        
        /// <summary>
        /// The three m_isMouseIn*Button flags are set in OnMouseMove and read while painting to
        /// pick the highlight or the normal colour. They only change when the left button is up.
        /// </summary>
        private bool m_isMouseMoving = false;
        private bool m_isMouseDown = false;
        private bool m_isWindowResizing = false;
        private bool m_isMouseInCloseButton = false;
        private bool m_isMouseInMaxSizeButton = false;
        private bool m_isMouseInMinSizeButton = false;
        private bool m_isMouseInIconButton = false;
        private bool m_isMouseInTitleArea = false;
        /// <summary>
        /// With the default true, the resize branch in OnMouseMove is entered on any left-button
        /// drag while IsResizable holds, whether or not the cursor is in resizerect.
        /// </summary>
        private bool m_isWindowInSnappable = true;
        private bool m_isResizable = true;     

        /// <summary>
        /// Cursor position in client coordinates from the last mouse-down or mouse-move. All
        /// IsMouseIn* properties test this point, not the live cursor.
        /// </summary>
        private Point m_mousePos = new Point(0, 0);

        /// <summary>
        /// When false, DrawCaption returns at once and no title text is painted.
        /// </summary>
        public bool showText = true;

        /// <summary>
        /// Set on mouse down and cleared on mouse up for any button. While it is true, OnMouseMove
        /// moves the form with the cursor.
        /// </summary>
        private bool isdown = false;

        private System.ComponentModel.IContainer components = null;
        #endregion

        /// <summary>
        /// The order matters: InitializeComponent sets the 207 by 117 size before MakeRoundForm
        /// builds the first rounded region from Width and Height.
        /// </summary>
        public BaseForm()
        {
            InitializeComponent();
            MakeRoundForm();
            // UserPaint, AllPaintingInWmPaint and Opaque make OnPaint the only painter and skip
            // background erasing. This works because OnPaint copies a bitmap covering the whole
            // form. ResizeRedraw repaints the whole form on every size change.
            this.SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint, true);
            this.SetStyle(ControlStyles.Selectable, true);
            this.SetStyle(ControlStyles.StandardClick, true);
            this.SetStyle(ControlStyles.StandardDoubleClick, true);
            this.SetStyle(ControlStyles.DoubleBuffer, true);
            this.SetStyle(ControlStyles.ResizeRedraw, true);
            this.SetStyle(ControlStyles.Opaque, true);
            this.SetStyle(ControlStyles.SupportsTransparentBackColor, false);
            this.UpdateStyles();
            // Maximizing a borderless form would otherwise cover the whole screen; bounding it by
            // the primary screen's working area keeps the taskbar visible. The value is taken
            // once, at construction.
            MaximizedBounds = Screen.PrimaryScreen.WorkingArea;
        }

        #region Property Region
        /// <summary>
        /// 显示图标尺寸
        /// </summary>
        public Size IconSize
        {
            get
            {
                return m_iconSize;
            }
            set
            {
                m_iconSize = value;
            }
        }

        /// <summary>
        /// 显示的图标
        /// </summary>
        public Bitmap ImageIcon
        {
            get
            {
                return m_icon;
            }
            set
            {
                m_icon = value;
            }
        }

        /// <summary>
        /// 全局文字颜色
        /// </summary>
        public Color CaptionColor
        {
            get
            {
                return m_captionColor;
            }
            set
            {
                m_captionColor = value;
            }
        }

        /// <summary>
        /// 标题栏文字字体
        /// </summary>
        public Font CaptionFont
        {
            get
            {
                return m_captionFont;
            }
            set
            {
                m_captionFont = value;
            }
        }     

        /// <summary>
        /// 鼠标是否位于关闭按钮之上
        /// </summary>
        protected bool IsMouseInCloseButton
        {
            get
            {
                // Before the first paint, or when ControlBox is off, the rectangle is empty and
                // the answer is false.
                if (closerect.IsEmpty)
                    return false;

                if (closerect.Contains(m_mousePos))
                {
                    return true;
                }
                else
                    return false;
            }
        }

        /// <summary>
        /// 鼠标是否位于最小化按钮之上
        /// </summary>
        protected bool IsMouseInMinButton
        {
            get
            {
                if (minrect.IsEmpty)
                    return false;

                if (minrect.Contains(m_mousePos))
                {
                    return true;
                }
                else 
                    return false;
            }
        }

        /// <summary>
        /// 鼠标是否为于最大化按钮之上
        /// </summary>
        protected bool IsMouseInMaxButton
        {
            get
            {
                if (maxrect.IsEmpty)
                    return false;

                if (maxrect.Contains(m_mousePos))
                {
                    return true;
                }
                else
                    return false;
            }
        }

        /// <summary>
        /// 鼠标是否位于标题栏内
        /// </summary>
        protected bool IsMouseInTitleBar
        {
            get
            {
                // titlerect spans from after the icon to just before the button group, so a point
                // over a button is not in the title bar.
                if (titlerect.IsEmpty) return false;
                if (titlerect.Contains(m_mousePos))
                {
                    return true;
                }
                else
                    return false;
            }
        }

        /// <summary>
        /// 窗口是否允许自动吸附动作
        /// </summary>
        protected bool IsWindowSnappable
        {
            get
            {
                return m_isWindowInSnappable;
            }
            set
            {
                m_isWindowInSnappable = value;
            }
        }

        /// <summary>
        /// True when value lies strictly within snapPixels of snapValue. With snapValue 100 this
        /// means 96 through 104: 104 gives true, while 105 and 95 give false.
        /// </summary>
        private bool snapHitTest(int value, int snapValue)
        {
            if (value > snapValue - snapPixels && value < snapValue + snapPixels)
            {
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// 鼠标是否位于窗口缩放区
        /// </summary>
        protected bool IsMouseInResizeArea
        {
            get
            {
                if (resizerect.IsEmpty)
                    return false;

                if (resizerect.Contains(m_mousePos))
                    return true;
                else
                    return false;
            }
        }

        /// <summary>
        /// 窗口是否允许被缩放
        /// </summary>
        public bool IsResizable
        {
            get
            {
                return m_isResizable;
            }

            // The form is repainted only on an actual change. Turning resizing off pins
            // MinimumSize and MaximumSize to the current size; turning it back on frees them.
            set
            {
                if (m_isResizable != value)
                    this.Invalidate();

                if (!value)
                    this.MaximumSize = this.MinimumSize = this.Size;
                else if (!m_isResizable)
                    this.MaximumSize = this.MinimumSize = Size.Empty;
                m_isResizable = value;
            }
        }

        /// <summary>
        /// 标题栏高度
        /// </summary>
        public int TitleHeight
        {
            get
            {
                return m_titleHeight;
            }
            set
            {
                // Heights of 16 or less are ignored silently; 16 keeps the old value, 17 is
                // accepted. The height sets the vertical centring of the icon and caption and the
                // height of titlerect, but not the button height, which stays 16.
                if (value <= 16)
                    return;

                m_titleHeight = value;
            }
        }

        /// <summary>
        /// 命令按钮背景色
        /// </summary>
        public Color CmdButtonBackColor
        {
            get
            {
                return m_cmdButtonMainColor;
            }
            set
            {
                m_cmdButtonMainColor = value;
            }
        }

        /// <summary>
        /// 命令按钮的闪烁色
        /// </summary>
        public Color CmdButtonMoveColor
        {
            get
            {
                return m_cmdButtonShineColor;
            }
            set
            {
                m_cmdButtonShineColor = value;
            }
        }

        /// <summary>
        /// 关闭按钮的闪烁色
        /// </summary>
        public Color CmdCloseButtonMoveColor
        {
            get
            {
                return m_cmdColseButtonShineColor;
            }
            set
            {
                m_cmdColseButtonShineColor = value;
            }
        }

        /// <summary>
        /// 关闭按钮的正常色
        /// </summary>
        public Color CmdCloseButtonNormalColor
        {
            get
            {
                return m_cmdCloseButtonNormalColor;
            }
            set
            {
                m_cmdCloseButtonNormalColor = value;
            }
        }

        /// <summary>
        /// 窗体外边框颜色
        /// </summary>
        public Color FormOutBorderColor
        {
            get
            {
                return m_outBorderColor;
            }
            set
            {
                m_outBorderColor = value;
            }
        }
        #endregion

        #region Util Method Region
        /// <summary>
        /// 获得正常状态下图标的尺寸
        /// </summary>
        /// <returns>图标尺寸</returns>
        protected virtual Size MeasureNormalIconSize()
        {
            if (null != Icon)
                return new Size(Icon.Width, this.Height);
            else
                if (Icon == null && m_icon != null)
                    return new Size(m_icon.Width, m_icon.Height);
                else
                    return new Size(0, 0);
        }

        /// <summary>
        /// 绘制圆角矩形路径
        /// </summary>
        /// <param name="rectangle">圆角矩形</param>
        /// <param name="radius">圆角半径</param>
        /// <returns>圆角矩形路径</returns>
        protected virtual GraphicsPath CreateRoundRectangle(Rectangle rectangle, int radius)
        {
            GraphicsPath path = new GraphicsPath();
            int l = rectangle.Left;
            int t = rectangle.Top;
            int w = rectangle.Width;
            int h = rectangle.Height;
            // Shifting left by one doubles the radius to get the arc diameter; radius 6 gives 12.
            int d = radius << 1;

            path.AddArc(l, t, d, d, 180, 90);
            path.AddLine(l + radius, t, l + w - radius, t);
            path.AddArc(l + w - d, t, d, d, 270, 90);
            path.AddLine(l + w, t + radius, l + w, t + h - radius);
            path.AddArc(l + w - d, t + h - d, d, d, 0, 90);
            path.AddLine(l + w - radius, t + h, l + radius, t + h);
            path.AddArc(l, t + h - d, d, d, 90, 90);
            path.AddLine(l, t + h - radius, l, t + radius);

            path.CloseFigure();

            return path;
        }

        /// <summary>
        /// Same clockwise outline as CreateRoundRectangle, but only the two top corners get arcs;
        /// the right, bottom and left edges meet at square corners.
        /// </summary>
        private GraphicsPath CreateTopRoundRectangle(Rectangle rectangle, int radius)
        {
            GraphicsPath path = new GraphicsPath();
            int l = rectangle.Left;
            int t = rectangle.Top;
            int w = rectangle.Width;
            int h = rectangle.Height;
            int d = radius << 1;

            path.AddArc(l, t, d, d, 180, 90);
            path.AddLine(l + radius, t, l + w - radius, t);
            path.AddArc(l + w - d, t, d, d, 270, 90);
            path.AddLine(l + w, t + radius, l + w, t + h);
            path.AddLine(l + w, t + h, l, t + h);
            path.AddLine(l, t + h, l, t + radius);

            path.CloseFigure();

            return path;
        }

        /// <summary>
        /// Builds an ellipse larger than the rectangle, shifted left and up. A 100 by 20 rectangle
        /// at the origin becomes an ellipse box at (-35, -3), 170 wide and 46 high.
        /// </summary>
        private GraphicsPath CreateBottomRadialPath(Rectangle rectangle)
        {
            GraphicsPath path = new GraphicsPath();
            RectangleF rect = rectangle;
            rect.X -= rectangle.Width * 0.35f;
            rect.Y -= rectangle.Height * 0.15f;
            rect.Width *= 1.7f;
            rect.Height *= 2.3f;
            path.AddEllipse(rect);
            path.CloseFigure();

            return path;
        }


        /// <summary>
        /// 使窗体变为圆角
        /// </summary>
        protected virtual void MakeRoundForm()
        {
            // The path is created only when missing; after a resize OnSizeChanged has already
            // replaced it, so the existing path is reused here.
            if (null == m_Region)
                m_Region = CreateRoundRectangle(new Rectangle(0, 0, this.Width, this.Height), m_edgeRadius);

            // The old Region is disposed before a new one is assigned, so resizing does not leave
            // old region handles behind.
            if (null != this.Region)
            {
                this.Region.Dispose();
                this.Region = null;
            }

            this.Region = new Region(m_Region);
        }

        /// <summary>
        /// 绘制背景色
        /// </summary>
        /// <param name="g">绘图句柄</param>
        /// <param name="brush">绘图刷子</param>
        protected virtual void DrawBackGroundColor(Graphics g, Brush brush)
        {
            // The brush argument is replaced, not used. The gradient runs from BackColor at the
            // top to white at the bottom of the form and fills only the rounded path, so the
            // corners outside it stay unpainted.
            brush = new LinearGradientBrush(new Point(0, 0), new Point(0, this.Height), this.BackColor, Color.White);
            g.FillPath(brush, m_Region);
            brush.Dispose();
            brush = null;            
        }

        /// <summary>
        /// 绘制外边框,白边
        /// </summary>
        /// <param name="g">绘图句柄</param>
        /// <param name="pen">绘图画笔</param>
        /// <param name="width">画笔宽度</param>
        protected virtual void DrawOutBorderLine(Graphics g, Pen pen, float width)
        {
            // The pen argument is replaced. The outer outline uses Width - 1 and Height - 1 so
            // that a 1-pixel line at the right and bottom still falls inside the bitmap.
            pen = new Pen(m_outBorderColor, width);
            g.SmoothingMode = SmoothingMode.HighQuality;
            using (GraphicsPath path = CreateRoundRectangle(new Rectangle(0, 0, this.Width - 1, this.Height - 1), m_edgeRadius))
                g.DrawPath(pen, path);
            pen.Dispose();
            pen = null;

            // A white line inset by one pixel on each side lies just inside the dark outline and
            // gives a double edge.
            pen = new Pen(Color.White);

            using (GraphicsPath path = CreateRoundRectangle(new Rectangle(1, 1, this.Width - 3, this.Height - 3), m_edgeRadius))
                g.DrawPath(pen, path);
            // Smoothing is reset because the later layers (icon, caption) set their own mode or
            // expect the default.
            g.SmoothingMode = SmoothingMode.Default;
            pen.Dispose();
            pen = null;
        }

        /// <summary>
        /// 绘制窗体图标
        /// </summary>
        /// <param name="g">绘图句柄</param>
        /// <param name="bmpIcon">叠加图标</param>
        protected virtual void DrawIcon(Graphics g, Bitmap bmpIcon)
        {
            // Nothing is drawn without a bitmap or when ShowIcon is off. The caption still keeps
            // its icon-width offset.
            if (bmpIcon == null || !this.ShowIcon)
                return;

            // Centres the icon vertically in the title bar; with a 30-pixel title and 16-pixel
            // icon, y = (30 - 16) / 2 = 7.
            int y = (m_titleHeight - m_iconSize.Height) / 2;
            g.SmoothingMode = SmoothingMode.HighQuality;
            g.DrawImage(bmpIcon, new Rectangle(m_padding + (int)m_outborderLineWidth + 2, y,
                        m_iconSize.Width, m_iconSize.Height), 0, 0, bmpIcon.Width + 1, bmpIcon.Height + 1, GraphicsUnit.Pixel);
            g.SmoothingMode = SmoothingMode.Default;
        }

        /// <summary>
        /// 绘制窗体标题
        /// </summary>
        /// <param name="g">绘图句柄</param>
        /// <param name="brush">绘图刷子</param>
        protected virtual void DrawCaption(Graphics g, Brush brush)
        {
            if (!showText)
                return;
            // Empty or whitespace-only text draws nothing.
            if (Text == String.Empty || Text.Trim() == "")
                return;

            SizeF titleSize = g.MeasureString(Text, m_captionFont);

            int x = m_padding + 2 + m_iconSize.Width + 5;
            int y = (m_titleHeight - (int)titleSize.Height) / 2;
            // The layout box is narrowed when the form is narrow. With text 80 pixels wide on a
            // 207-wide form, 207 < 130 is false, so width = 85. On a 120-wide form the same text
            // gets 120 - 110 = 10 and is cut off by the box.
            int width = this.Width < (int)titleSize.Width + 50 ? this.Width - 110 : (int)titleSize.Width + 5;
            int height = (int)titleSize.Height;
            brush = new SolidBrush(m_captionColor);
            
            g.DrawString(Text, m_captionFont, brush, new Rectangle(x, y, width, height));
            brush.Dispose();
            brush = null;
        }

        /// <summary>
        /// 绘制命令按钮
        /// </summary>
        /// <param name="g">绘图句柄</param>
        /// <param name="brush">绘图刷子</param>
        /// <param name="pen">绘图画笔</param>
        protected virtual void DrawCmdButton(Graphics g, Brush brush, Pen pen)
        {
            // Without a control box no buttons are drawn, and the title bar runs from past the
            // icon to the right edge.
            if (!ControlBox)
            {
                titlerect = new Rectangle(m_padding + m_iconSize.Width + 10, 0,
                            this.Width - (m_padding + m_iconSize.Width + 10), m_titleHeight);
            }
            else
            {
                int xpos = 0;
                int xpos1 = 0;
                int cmdButtonEndWidth = m_cmdButtonEndWidth;
                int buttonStartPos = 0;
                int boxWidth = 0;
                bool hasMaxButton = false;

                //绘制关闭按钮
                xpos = this.Width - (m_cmdCloseButtonWidth+cmdButtonEndWidth);
                buttonStartPos = xpos;
                boxWidth += m_cmdCloseButtonWidth;
                DrawCmdButton(2, g, pen, brush, xpos);
                //最大化按钮
                if (this.MaximizeBox)
                {
                    // Maximize sits one pixel further left than its width; on a 207-wide form it
                    // starts at 126.
                    xpos1 = this.Width - (m_cmdCloseButtonWidth + m_cmdButtonWidth+1+cmdButtonEndWidth);
                    buttonStartPos = xpos1;
                    boxWidth += m_cmdButtonWidth;
                    DrawCmdButton(1, g, pen, brush, xpos1);
                    hasMaxButton = true;
                }
                else
                    boxWidth--;
                //绘制最小化按钮
                if (this.MinimizeBox)
                {
                    // With maximize present, minimize starts at Width - 114, which is 93 on a
                    // 207-wide form; without maximize it takes maximize's slot at Width - 81.
                    if (hasMaxButton)
                        xpos = this.Width - (m_cmdCloseButtonWidth + m_cmdButtonWidth + 2 + cmdButtonEndWidth + m_cmdButtonWidth);
                    else
                        xpos = this.Width - (m_cmdCloseButtonWidth + m_cmdButtonWidth + 1+cmdButtonEndWidth);
                    
                    
                    buttonStartPos = xpos;
                    boxWidth += m_cmdButtonWidth;
                    DrawCmdButton(0, g, pen, brush, xpos);
                }
                else
                    boxWidth--;
                
                // The title region begins after the icon (16 + 5 + 6 = 27) and stops before the
                // button group. With all three buttons, boxWidth = 102 and the width is 207 - 143
                // = 64 on a 207-wide form.
                titlerect = new Rectangle(m_iconSize.Width + (5) + m_padding,
                            0, this.Width - (m_iconSize.Width + (3 + 2) + m_padding + boxWidth+cmdButtonEndWidth+4), m_titleHeight);     
            
                //绘制按钮组外边框
                DrawCmdButtonAllOutBorder(g,pen,buttonStartPos,boxWidth);
            }
        }

        /// <summary>
        /// 绘制按钮按键被按下时的图标
        /// </summary>
        /// <param name="g">绘图句柄</param>
        /// <param name="btnNumber">按钮号,0为最小化键，1为最大化键，2为关闭键</param>
        protected virtual void DrawCmdButtonImage(Graphics g,int btnNumber)
        {
            if (!ControlBox)
                return;

            int imgxpos;
            int imgypos;
            // Each branch checks that its rectangle was set, so this must run after DrawCmdButton
            // has assigned it.
            if (2 == btnNumber && !closerect.IsEmpty)
            {
                // Centres a 16-pixel span inside wider buttons. For closerect (159, 1, 38, 16):
                // (38 - 16) / 2 = 11, plus 159 gives x 170. The height is not above 16, so y takes
                // closerect.Top = 1.
                imgxpos = closerect.Width > 16 ? (closerect.Width-16)/2 : closerect.X;
                imgxpos += closerect.Left;
                imgypos = closerect.Height > 16 ? (closerect.Height-16)/2 : closerect.Top;
                g.DrawImage(uninst.Properties.Resources.close,
                            imgxpos, imgypos);
            }

            if (1 == btnNumber && !maxrect.IsEmpty)
            {
                imgxpos = maxrect.Width > 16 ? (maxrect.Width-16)/2 : maxrect.X;
                imgxpos += maxrect.Left;
                imgypos = maxrect.Height > 16 ? (maxrect.Height-16)/2 : maxrect.Top;
                // The maximize glyph switches to the restore glyph in any state other than Normal,
                // including while maximized.
                if (WindowState == FormWindowState.Normal)
                    g.DrawImage(uninst.Properties.Resources.maximize,
                                imgxpos, imgypos);
                else
                    g.DrawImage(uninst.Properties.Resources.restore, 
                                imgxpos, imgypos);
            }

            if (0 == btnNumber && !minrect.IsEmpty)
            {
                imgxpos = minrect.Width > 16 ? (minrect.Width-16)/2 : minrect.X;
                imgxpos += minrect.Left;
                imgypos = minrect.Height > 16 ? (minrect.Height-16)/2 : minrect.Top;
                g.DrawImage(uninst.Properties.Resources.minimize,
                            imgxpos, imgypos);
            }
        }

        /// <summary>
        /// 绘制命令按钮(图标)
        /// </summary>
        /// <param name="btnNumber">按钮号,0为最小化键，1为最大化键，2为关闭键</param>
        /// <param name="g">绘图句柄</param>
        /// <param name="pen">绘图画笔</param>
        /// <param name="brush">绘图刷子</param>
        /// <param name="xpos">按钮的位置</param>
        protected virtual void DrawCmdButton(int btnNumber, Graphics g, Pen pen, Brush brush, int xpos)
        {
            if (0 == btnNumber)
            {
                if (m_isMouseInMinSizeButton)
                {
                    brush = new SolidBrush(m_cmdButtonShineColor);
                }
                else
                {
                    brush = new SolidBrush(m_cmdButtonMainColor);
                }
                
                // Assigning the rectangle here is what makes the button clickable; the hit tests
                // in OnMouseUp and OnMouseMove read it.
                minrect = new Rectangle(xpos, 1, m_cmdButtonWidth, m_cmdButtonHeight);
                g.FillRectangle(brush, minrect);
                
                Color Color1 = Color.FromArgb(200, Color.White);
                Color Color2 = Color.FromArgb(20, Color.White);

                using (LinearGradientBrush brush1 = new LinearGradientBrush(new Rectangle(xpos, 1, m_cmdButtonWidth, 8), Color1, Color2, LinearGradientMode.Vertical))
                {
                    g.FillRectangle(brush1, new Rectangle(xpos, 1, m_cmdButtonWidth, 8));
                }

                // Refilling from y 7 repaints the last two gloss rows, so only rows 1 to 6 keep
                // the shine and its lower edge is hard.
                g.FillRectangle(brush, new Rectangle(xpos, 7, m_cmdButtonWidth, m_cmdButtonHeight - 7));
                pen = new Pen(m_outBorderColor, 1f);
                // The outline is one pixel wider than the button, so it overlaps the neighbouring
                // button's left border and the two share a single line.
                g.DrawRectangle(pen, new Rectangle(xpos, 1, m_cmdButtonWidth+1, m_cmdButtonHeight));
                brush.Dispose();
                brush = null;
                pen.Dispose();
                pen = null;

            }
            else if (1 == btnNumber)
            {
                if (m_isMouseInMaxSizeButton)
                {
                    brush = new SolidBrush(m_cmdButtonShineColor);
                }
                else
                {
                    brush = new SolidBrush(m_cmdButtonMainColor);
                }
                
                maxrect = new Rectangle(xpos, 1, m_cmdButtonWidth, m_cmdButtonHeight);
                g.FillRectangle(brush, maxrect);

                Color Color1 = Color.FromArgb(200, Color.White);
                Color Color2 = Color.FromArgb(20, Color.White);

                using (LinearGradientBrush brush1 = new LinearGradientBrush(new Rectangle(xpos, 1, m_cmdButtonWidth, 8), Color1, Color2, LinearGradientMode.Vertical))
                {
                    g.FillRectangle(brush1, new Rectangle(xpos, 1, m_cmdButtonWidth, 8));
                }

                g.FillRectangle(brush, new Rectangle(xpos, 7, m_cmdButtonWidth, m_cmdButtonHeight - 7));
                pen = new Pen(m_outBorderColor, 1f);
                
                g.DrawRectangle(pen, new Rectangle(xpos, 1, m_cmdButtonWidth+1, m_cmdButtonHeight));
                brush.Dispose();
                brush = null;
                pen.Dispose();
                pen = null;

            }
            else
            {
                if (m_isMouseInCloseButton)
                {
                    brush = new SolidBrush(m_cmdColseButtonShineColor);
                }
                else
                {
                    brush = new SolidBrush(m_cmdCloseButtonNormalColor);
                }

                closerect = new Rectangle(xpos, 1, m_cmdCloseButtonWidth, m_cmdButtonHeight);
                g.FillRectangle(brush, closerect);
                Color Color1 = Color.FromArgb(200, Color.White);
                Color Color2 = Color.FromArgb(20, Color.White);

                using (LinearGradientBrush brush1 = new LinearGradientBrush(new Rectangle(xpos, 1, m_cmdCloseButtonWidth, 8), Color1, Color2, LinearGradientMode.Vertical))
                {
                    g.FillRectangle(brush1, new Rectangle(xpos, 1, m_cmdCloseButtonWidth, 8));
                }

                g.FillRectangle(brush, new Rectangle(xpos, 7, m_cmdCloseButtonWidth, m_cmdButtonHeight - 7));
                pen = new Pen(m_outBorderColor, 1f);
                // Unlike minimize and maximize, the close outline uses the exact button width,
                // because it is the right-most button.
                g.DrawRectangle(pen, new Rectangle(xpos, 1, m_cmdCloseButtonWidth, m_cmdButtonHeight));
                brush.Dispose();
                brush = null;
                pen.Dispose();
                pen = null;
            }

            DrawCmdButtonImage(g, btnNumber);

        }

        /// <summary>
        /// 绘制命令按钮的分隔栏,好看点
        /// </summary>
        /// <param name="g">绘图句柄</param>
        /// <param name="btnNumber">按钮号,0为最小化键，1为最大化键，2为关闭键</param>
        /// <param name="xpos">按钮的位置</param>
        protected virtual void DrawCmdButtonSpliter(Graphics g, int btnNumber,int xpos)
        {
            // Draws faint horizontal gradient strips at button edges: 4 pixels wide just left of
            // close (only when another button exists), and 4 or 5 pixels wide at the right edges
            // of maximize and minimize.
            if (!ControlBox)
                return;

            Color Color1 = Color.FromArgb(50, Color.White);
            Color Color2 = Color.FromArgb(10, Color.White);
            

            if (2 == btnNumber && (MaximizeBox || MinimizeBox))
            {
                Rectangle rect = new Rectangle(xpos - 1, 1, 4, m_cmdButtonHeight);
                using (LinearGradientBrush brush = new LinearGradientBrush(rect, Color1, Color2, LinearGradientMode.Horizontal))
                {
                    g.FillRectangle(brush, rect);
                }
            }

            if (1 == btnNumber)
            {
                Rectangle rect = new Rectangle(xpos + (m_cmdButtonWidth - 3), 1, 4, m_cmdButtonHeight);
                using (LinearGradientBrush brush = new LinearGradientBrush(rect, Color2, Color1, LinearGradientMode.Horizontal))
                {
                    g.FillRectangle(brush, rect);
                }
            }

            if (0 == btnNumber)
            {
                Rectangle rect = new Rectangle(xpos + (m_cmdButtonWidth - 2), 1, 5, m_cmdButtonHeight);
                using (LinearGradientBrush brush = new LinearGradientBrush(rect, Color2, Color1, LinearGradientMode.Horizontal))
                {
                    g.FillRectangle(brush, rect);
                }
            }
        }

        /// <summary>
        /// 给这个按钮加一个外边框
        /// </summary>
        /// <param name="g">绘图句柄</param>
        /// <param name="pen">绘图画笔</param>
        /// <param name="xpos">按钮的起始位置</param>
        /// <param name="boxWidth">按钮的长度</param>
        protected virtual void DrawCmdButtonAllOutBorder(Graphics g, Pen pen, int xpos, int boxWidth)
        {
            if (!ControlBox)
                return;

            // The pen argument is replaced. The frame starts one pixel left of the first button
            // and is 4 pixels wider and 1 taller than the group. With all three buttons on a
            // 207-wide form it is (92, 1, 106, 17).
            pen = new Pen(Color.WhiteSmoke, 1f);
            Rectangle rect = new Rectangle(xpos - 1, 1, boxWidth + 4, m_cmdButtonHeight + 1);
            g.DrawRectangle(pen, rect);
            pen.Dispose();
            pen = null;
        }
        #endregion

        #region overrides
        /// <summary>
        /// The window region is rebuilt from the new size, because a Region is fixed in pixels and
        /// would clip a resized form to its old outline. Sizes of 100 or less in either direction
        /// keep the previous region; the size change is still passed on to the base class.
        /// </summary>
        protected override void OnSizeChanged(EventArgs e)
        {
            // Sizes of 100 or less leave m_Region and the window region as they were.
            if (this.Width <= 100 || this.Height <= 100) { base.OnSizeChanged(e); return; }

            // The old path is disposed before being replaced, because each GraphicsPath holds an
            // unmanaged handle. MakeRoundForm then finds it non-null and builds the Region from
            // the new one.
            if (m_Region != null) m_Region.Dispose();
             m_Region = CreateRoundRectangle(new Rectangle(0, 0, this.Width, this.Height), m_edgeRadius);
             
            MakeRoundForm();
            base.OnSizeChanged(e);
        }

        /// <summary>
        /// Cursor offset from the form's top-left in screen coordinates, captured on mouse down and
        /// compared on each move to drag the form.
        /// </summary>
        private int mouseX;
        private int mouseY;

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g;
            Bitmap offsetImage = null;
            Bitmap bmpIcon = null;
            Brush brush = null;
            Pen pen = null;

            // All layers are composed on a bitmap the size of the form and copied in one call, so
            // the screen never shows a half-drawn frame.
            offsetImage = new Bitmap(this.Width, this.Height);
            g = Graphics.FromImage(offsetImage); 
            
            
            g.SmoothingMode = SmoothingMode.HighSpeed;
            g.CompositingQuality = CompositingQuality.HighQuality;
            g.InterpolationMode = InterpolationMode.High;

            // ImageIcon takes priority over the form Icon. The form Icon is converted to a new
            // bitmap only when ImageIcon is null.
            if (null != m_icon)
                bmpIcon = m_icon;

            if (Icon != null && null == m_icon)
                bmpIcon = this.Icon.ToBitmap();

            //绘制窗体背景色
            DrawBackGroundColor(g, brush);
            //绘制命令按钮
            DrawCmdButton(g, brush, pen);
            //绘制外边框
            DrawOutBorderLine(g, pen, m_outborderLineWidth);
            //绘制图标
            DrawIcon(g, bmpIcon);
            //绘制标题栏文字
            DrawCaption(g, brush);
            e.Graphics.DrawImageUnscaled(offsetImage, 0, 0, this.Width, this.Height);
            g.Dispose();
            g = null;
            // Only the bitmap converted from Icon in this call is disposed. ImageIcon belongs to
            // whoever assigned it and is reused on the next paint.
            if (bmpIcon != null && null == m_icon)
                bmpIcon.Dispose();

            offsetImage.Dispose();
            offsetImage = null;
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            this.isdown = true;

            // Stores where in the form the cursor was grabbed, for any mouse button, before the
            // left-button checks.
            this.mouseX = MousePosition.X - this.Location.X;
            this.mouseY = MousePosition.Y - this.Location.Y;



            // Only the left button updates the hit-test point and starts the resize state used by
            // OnMouseMove.
            if (e.Button == MouseButtons.Left)
            {
                m_mousePos = new Point(e.X, e.Y);
                m_isMouseDown = true;
                ptMouseCurrrnetPos = Control.MousePosition;
                ptFormPos = this.Location;
            }
        }

        /// <summary>
        /// 鼠标弹起事件
        /// </summary>
        /// <param name="e">事件参数</param>
        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            // Clearing this for any button stops the drag in OnMouseMove.
            this.isdown = false;

            if (e.Button == MouseButtons.Left)
            {
                m_isMouseDown = false;
                m_isMouseMoving = false;
                m_isWindowResizing = false;
            }

            // The button actions run whichever mouse button was released. They test m_mousePos
            // from the last move or press, so a press that leaves a button and is released
            // elsewhere does not trigger it. Close runs first, and the later checks still run
            // after it.
            if (IsMouseInCloseButton)
                this.Close();

            if (IsMouseInMinButton)
            {
                // The hover flag is cleared before minimizing so the button is not painted
                // highlighted when the window is restored.
                m_isMouseInMinSizeButton = false;
                this.WindowState = FormWindowState.Minimized;
                if (this.OnMinForm != null)
                    this.OnMinForm(this, new EventArgs());
            }

            if (IsMouseInMaxButton)
            {
                m_isMouseInMaxSizeButton = false;
                // Acts as a toggle: Maximized goes to Normal; any other state goes to Maximized,
                // within MaximizedBounds.
                if (this.WindowState == FormWindowState.Maximized)
                    this.WindowState = FormWindowState.Normal;
                else
                    this.WindowState = FormWindowState.Maximized;
            }

            

        }

        /// <summary>
        /// Screen cursor position at the previous move event. It is updated on every move, dragged
        /// or not, so the next delta measures only the latest step.
        /// </summary>
        int oldX = 0;
        int oldY = 0;

        #region final
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);

            // Current offset of the cursor from the form's top-left, in screen coordinates.
            int ifinalNewX = MousePosition.X - this.Location.X;
            int ifinalNewY = MousePosition.Y - this.Location.Y;

            // Move step: the screen distance the cursor travelled since the last event, plus how
            // far its offset from the form has drifted from the offset captured on mouse down.
            int ifinalDestX = MousePosition.X - oldX + ifinalNewX - mouseX;
            int ifinalDestY = MousePosition.Y - oldY + ifinalNewY - mouseY;

            if (this.isdown)
            {
                
                this.Location = new Point(this.Location.X+ifinalDestX, this.Location.Y+ifinalDestY);
            }

            oldX = MousePosition.X;
            oldY = MousePosition.Y;

            int newx, newy, diffx, diffy;
            int changex, changey;

            Point ptCurrnetPos = new Point(e.X, e.Y);
            // Updates the hit-test point on every move. The IsMouseIn* checks below and the button
            // actions on mouse up read this point.
            m_mousePos = new Point(e.X, e.Y);

            if (m_isMouseDown)
            {
                // resizing part
                if ((IsMouseInResizeArea || m_isWindowInSnappable) && this.IsResizable)
                {
                    changex = ptCurrnetPos.X - m_mousePos.X;
                    changey = ptCurrnetPos.Y - m_mousePos.Y;
                    newx = changex + this.Size.Width;
                    newy = changey + this.Size.Height;

                    // Both sizes are clamped to at least 100, matching the limit in OnSizeChanged.
                    // Only the first dimension found below 100 is clamped in a given event.
                    if (newx < 100)
                    {
                        newx = 100;
                        this.m_isWindowResizing = false;
                    }
                    else if (newy < 100)
                    {
                        newy = 100;
                        this.m_isWindowResizing = false;
                    }
                    else
                    {
                        this.m_isWindowResizing = true;
                    }
                    this.Size = new Size(newx, newy);
                    m_mousePos = ptCurrnetPos;
                    
                }
            }
            else // normal mouse movement that needs changing appearance upon mouse in various region
            {
                // if mouse is in resize area change its cursor appearance
                if (IsMouseInResizeArea && this.IsResizable)
                    this.Cursor = Cursors.SizeNWSE;
                else
                    this.Cursor = Cursors.Arrow;

                // Only the button's own rectangle is invalidated, and only on entry, while inside,
                // and once on leaving, so the rest of the form is not repainted.
                if (IsMouseInCloseButton)
                {
                    m_isMouseInCloseButton = true;
                    this.Invalidate(closerect, false);
                }
                else
                {
                    if (m_isMouseInCloseButton)
                        this.Invalidate(closerect, false);
                    m_isMouseInCloseButton = false;
                }

                if (IsMouseInMinButton)
                {
                    m_isMouseInMinSizeButton = true;
                    this.Invalidate(minrect, false);
                }
                else
                {
                    if (m_isMouseInMinSizeButton)
                        this.Invalidate(minrect, false);
                    m_isMouseInMinSizeButton = false;
                }

                if (IsMouseInMaxButton)
                {
                    m_isMouseInMaxSizeButton = true;
                    this.Invalidate(maxrect, false);
                }
                else
                {
                    if (m_isMouseInMaxSizeButton)
                        this.Invalidate(maxrect, false);
                    m_isMouseInMaxSizeButton = false;
                }
            }
            

            

        }
        #endregion 

        private void panel1_MouseDown(object sender, MouseEventArgs e)
        {

        }

        private void panel1_MouseUp(object sender, MouseEventArgs e)
        {

        }

        private void panel1_MouseMove(object sender, MouseEventArgs e)
        {

        }

        protected override void OnDoubleClick(EventArgs e)
        {
            base.OnDoubleClick(e);
            // titlerect comes from the last paint and excludes the icon and the buttons, so
            // double-clicking a button does not toggle the window.
            if (IsMouseInTitleBar)
            {
                // Without a maximize box, double-clicking the title does nothing, consistent with
                // no maximize button being drawn.
                if (!this.MaximizeBox)
                    return;

                WindowState = WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized;
            }            
        }

        protected override void WndProc(ref Message m)
        {
            // The default handler runs first. Its hit-test result is kept for interior points and
            // replaced only inside the edge band.
            base.WndProc(ref m);
            switch (m.Msg)
            {
                case WM_NCHITTEST:
                    // For WM_NCHITTEST, LParam packs the cursor's screen coordinates: X in the low
                    // 16 bits and Y in the high 16 bits, each signed (negative left of or above the
                    // primary monitor). They must be converted to client
                    // coordinates before being compared with ClientSize.
                    Point vPoint = new Point((short)((int)m.LParam & 0xFFFF), (short)(((int)m.LParam >> 16) & 0xFFFF));
                    // Example with ClientSize 207 by 117: a client point (3, 115) has X <= 5 and Y
                    // >= 112, giving HTBOTTOMLEFT. Point (100, 2) gives HTTOP. Point (100, 50)
                    // keeps the default result.
                    vPoint = PointToClient(vPoint);
                    if (vPoint.X <= snapPixels)
                        if (vPoint.Y <= snapPixels)
                            m.Result = (IntPtr)HTTOPLEFT;
                        else if (vPoint.Y >= ClientSize.Height - snapPixels)
                            m.Result = (IntPtr)HTBOTTOMLEFT;
                        else m.Result = (IntPtr)HTLEFT;
                    else if (vPoint.X >= ClientSize.Width - snapPixels)
                        if (vPoint.Y <= snapPixels)
                            m.Result = (IntPtr)HTTOPRIGHT;
                        else if (vPoint.Y >= ClientSize.Height - snapPixels)
                            m.Result = (IntPtr)HTBOTTOMRIGHT;
                        else m.Result = (IntPtr)HTRIGHT;
                    else if (vPoint.Y <= snapPixels)
                        m.Result = (IntPtr)HTTOP;
                    else if (vPoint.Y >= ClientSize.Height - snapPixels)
                        m.Result = (IntPtr)HTBOTTOM;
                    break;
            }
        }

        /// <summary>
        /// Runs on the first Shown event, replacing any caption set earlier, for example in a
        /// subclass constructor, with a fixed string.
        /// </summary>
        private void BaseForm_Shown(object sender, EventArgs e)
        {
            this.Text = "卸载智能学堂";
        }

        #endregion
        #region BATU
        /// <summary>
        /// 由资源管理器析构
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // components is disposed only on an explicit Dispose, not from the finalizer path,
            // before the base form releases its own resources.
            try
            {
                if (disposing && (components != null))
                {
                    components.Dispose();
                }
                base.Dispose(disposing);
            }
            catch (Exception)
            {
                // ignored
            }
        }

        /// <summary>
        /// 布局组件
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();
            // 
            // BaseForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = Color.FromArgb(185, 209, 234);
            this.ClientSize = new System.Drawing.Size(180 + 27, 100+17);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Name = "BaseForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Shown += new System.EventHandler(this.BaseForm_Shown);
            this.ResumeLayout(false);
        }
        #endregion
    }
}
