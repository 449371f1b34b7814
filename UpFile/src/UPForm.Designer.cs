namespace UpFile
{
    partial class UPForm
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.pictureButton1 = new PictureButton();
            this.uPprogress21 = new UPprogress2();
            this.uPprogress22 = new UPprogress2();
            this.label1 = new System.Windows.Forms.Label();
            this.toolTip1 = new System.Windows.Forms.ToolTip(this.components);
            this.label2 = new System.Windows.Forms.Label();
            this.pictureButton2 = new PictureButton();
            this.notifyIcon1 = new System.Windows.Forms.NotifyIcon(this.components);
            this.timer1 = new System.Windows.Forms.Timer(this.components);
            ((System.ComponentModel.ISupportInitialize)(this.pictureButton1)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureButton2)).BeginInit();
            this.SuspendLayout();
            // 
            // pictureButton1
            // 
            this.pictureButton1.BackColor = System.Drawing.Color.Transparent;
            this.pictureButton1.BackgroundImage = global::UpFile.Properties.Resources.zxh;
            this.pictureButton1.Location = new System.Drawing.Point(434, 1);
            this.pictureButton1.Name = "pictureButton1";
            this.pictureButton1.Size = new System.Drawing.Size(46, 35);
            this.pictureButton1.TabIndex = 0;
            this.pictureButton1.TabStop = false;
            this.pictureButton1.Tag = "zxh";
            this.pictureButton1.Click += new System.EventHandler(this.pictureButton1_Click);
            // 
            // uPprogress21
            // 
            this.uPprogress21.BackColor = System.Drawing.Color.Transparent;
            this.uPprogress21.Location = new System.Drawing.Point(22, 64);
            this.uPprogress21.MaxVal = 100;
            this.uPprogress21.Name = "uPprogress21";
            this.uPprogress21.Size = new System.Drawing.Size(438, 16);
            this.uPprogress21.TabIndex = 1;
            this.uPprogress21.Text = "uPprogress21";
            this.uPprogress21.Val = 0;
            // 
            // uPprogress22
            // 
            this.uPprogress22.BackColor = System.Drawing.Color.Transparent;
            this.uPprogress22.Location = new System.Drawing.Point(22, 108);
            this.uPprogress22.MaxVal = 100;
            this.uPprogress22.Name = "uPprogress22";
            this.uPprogress22.Size = new System.Drawing.Size(438, 16);
            this.uPprogress22.TabIndex = 6;
            this.uPprogress22.Text = "uPprogress22";
            this.uPprogress22.Val = 0;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.BackColor = System.Drawing.Color.Transparent;
            this.label1.Location = new System.Drawing.Point(94, 45);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(0, 12);
            this.label1.TabIndex = 7;
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.BackColor = System.Drawing.Color.Transparent;
            this.label2.Location = new System.Drawing.Point(94, 91);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(0, 12);
            this.label2.TabIndex = 8;
            // 
            // pictureButton2
            // 
            this.pictureButton2.BackColor = System.Drawing.Color.Transparent;
            this.pictureButton2.BackgroundImage = global::UpFile.Properties.Resources.qx;
            this.pictureButton2.Location = new System.Drawing.Point(385, 135);
            this.pictureButton2.Name = "pictureButton2";
            this.pictureButton2.Size = new System.Drawing.Size(75, 31);
            this.pictureButton2.TabIndex = 9;
            this.pictureButton2.TabStop = false;
            this.pictureButton2.Tag = "qx";
            this.pictureButton2.Click += new System.EventHandler(this.pictureButton2_Click);
            // 
            // notifyIcon1
            // 
            this.notifyIcon1.Text = "正在更新";
            this.notifyIcon1.Visible = true;
            this.notifyIcon1.DoubleClick += new System.EventHandler(this.notifyIcon1_DoubleClick);
            // 
            // timer1
            // 
            this.timer1.Enabled = true;
            this.timer1.Interval = 200;
            this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
            // 
            // UPForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackgroundImage = global::UpFile.Properties.Resources.xzjd;
            this.ClientSize = new System.Drawing.Size(480, 188);
            this.Controls.Add(this.pictureButton2);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.pictureButton1);
            this.Controls.Add(this.uPprogress22);
            this.Controls.Add(this.uPprogress21);
            this.MaximumSize = new System.Drawing.Size(480, 188);
            this.MinimumSize = new System.Drawing.Size(480, 188);
            this.Name = "UPForm";
            this.Text = "下载进度";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.UPForm_FormClosing);
            this.Shown += new System.EventHandler(this.UPForm_Shown);
            ((System.ComponentModel.ISupportInitialize)(this.pictureButton1)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureButton2)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private PictureButton pictureButton1;
        private UPprogress2 uPprogress21;
        private UPprogress2 uPprogress22;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.ToolTip toolTip1;
        private System.Windows.Forms.Label label2;
        private PictureButton pictureButton2;
        private System.Windows.Forms.NotifyIcon notifyIcon1;
        private System.Windows.Forms.Timer timer1;
    }
}
