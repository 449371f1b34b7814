namespace UpFile
{
    partial class DownXml
    {
        /// <summary>
        /// 必需的设计器变量。
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// 清理所有正在使用的资源。
        /// </summary>
        /// <param name="disposing">如果应释放托管资源，为 true；否则为 false。</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows 窗体设计器生成的代码

        /// <summary>
        /// 设计器支持所需的方法 - 不要修改
        /// 使用代码编辑器修改此方法的内容。
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.uPprogress31 = new UpFile.UPprogress3();
            this.uPprogress32 = new UpFile.UPprogress3();
            this.timer1 = new System.Windows.Forms.Timer(this.components);
            this.pictureButton1 = new UpFile.PictureButton();
            ((System.ComponentModel.ISupportInitialize)(this.pictureButton1)).BeginInit();
            this.SuspendLayout();
            // 
            // uPprogress31
            // 
            this.uPprogress31.BackColor = System.Drawing.Color.Transparent;
            this.uPprogress31.Location = new System.Drawing.Point(183, 82);
            this.uPprogress31.Margin = new System.Windows.Forms.Padding(4);
            this.uPprogress31.MaxVal = 100;
            this.uPprogress31.Name = "uPprogress31";
            this.uPprogress31.Size = new System.Drawing.Size(156, 8);
            this.uPprogress31.TabIndex = 0;
            this.uPprogress31.Text = "uPprogress31";
            this.uPprogress31.Val = 0;
            // 
            // uPprogress32
            // 
            this.uPprogress32.BackColor = System.Drawing.Color.Transparent;
            this.uPprogress32.Location = new System.Drawing.Point(183, 134);
            this.uPprogress32.Margin = new System.Windows.Forms.Padding(4);
            this.uPprogress32.MaxVal = 100;
            this.uPprogress32.Name = "uPprogress32";
            this.uPprogress32.Size = new System.Drawing.Size(156, 8);
            this.uPprogress32.TabIndex = 1;
            this.uPprogress32.Text = "uPprogress32";
            this.uPprogress32.Val = 0;
            // 
            // timer1
            // 
            this.timer1.Enabled = true;
            this.timer1.Interval = 10;
            this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
            // 
            // pictureButton1
            // 
            this.pictureButton1.BackColor = System.Drawing.Color.Transparent;
            this.pictureButton1.BackgroundImage = global::UpFile.Properties.Resources.XXTSbt;
            this.pictureButton1.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Stretch;
            this.pictureButton1.Location = new System.Drawing.Point(459, 6);
            this.pictureButton1.Margin = new System.Windows.Forms.Padding(4);
            this.pictureButton1.Name = "pictureButton1";
            this.pictureButton1.Size = new System.Drawing.Size(28, 26);
            this.pictureButton1.TabIndex = 2;
            this.pictureButton1.TabStop = false;
            this.pictureButton1.Tag = "XXTSbt";
            this.pictureButton1.Click += new System.EventHandler(this.pictureButton1_Click);
            // 
            // DownXml
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 15F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackgroundImage = global::UpFile.Properties.Resources.getxml;
            this.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Stretch;
            this.ClientSize = new System.Drawing.Size(507, 246);
            this.Controls.Add(this.pictureButton1);
            this.Controls.Add(this.uPprogress32);
            this.Controls.Add(this.uPprogress31);
            this.DoubleBuffered = true;
            this.Margin = new System.Windows.Forms.Padding(5);
            this.Name = "DownXml";
            this.Text = "获取版本信息...";
            this.Load += new System.EventHandler(this.DownXml_Load);
            this.Shown += new System.EventHandler(this.DownXml_Shown);
            ((System.ComponentModel.ISupportInitialize)(this.pictureButton1)).EndInit();
            this.ResumeLayout(false);

        }

        #endregion

        private UPprogress3 uPprogress31;
        private UPprogress3 uPprogress32;
        private System.Windows.Forms.Timer timer1;
        private PictureButton pictureButton1;
    }
}
