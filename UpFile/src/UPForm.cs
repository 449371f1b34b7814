/*
 * Downloads a list of files one at a time in a WinForms progress window with a tray icon. Once the
 * form is shown, DownStart runs on the UI thread and starts a DownLoad for the item at nowindex;
 * its DownEnd callback moves the index on and calls DownStart again, so the files are fetched in
 * sequence. When a pass reaches the end, finished items are removed from the shared files list and
 * the rest are retried from index 0. Success writes version data to the registry and sets IsOK;
 * too many failed passes or a cancel shows a failure balloon and closes the form.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using uninst;
using UpFile.Properties;

namespace UpFile
{
    public partial class UPForm : BaseForm
    {
        /// <summary>
        /// True only after a pass ends with every file done; it stays false on failure or cancel,
        /// so callers read it once the form has closed.
        /// </summary>
        public bool IsOK
        {
            get { return isok; }
        }

        /// <summary>
        /// Shared work list: DownStart removes finished items from it between passes, and d_DownEnd
        /// marks items done and uses its count for overall progress.
        /// </summary>
        List<Fileitem> files = null;
        int nowindex = 0;
        readonly string chkpostfix = ".upchk";
        public readonly string Ddirectory = "newfile/";
        string nowfilename = "";
        String Versions = "";
        DownLoad nowdl = null;
        bool isqx = false;
        bool isshow = true;
        public const int thcount = 10;//下载一个文件开启的线程数
        /// <summary>
        /// Counts passes, not single errors: each pass that ends with files still left adds one to
        /// nowerrornum.
        /// </summary>
        readonly int errornum = 10;//一个文件出错次数超过该值就不在更新了
        int nowerrornum = 0;
        bool isok = false;//是否更新完毕
        private int iconindex = 0;
        
        public UPForm()
        {
            InitializeComponent();

            
        }
        /// <summary>
        /// The new thread only marshals DownStart onto the UI thread through Invoke, so the
        /// download setup and every later DownStart call run on the UI thread.
        /// </summary>
        private void UPForm_Shown(object sender, EventArgs e)
        {
            System.Threading.Thread th=null;
            th = new Thread(
                    () =>
                    {
                        this.Invoke(
                            new EventHandler(
                                delegate { DownStart(); }
                            )
                        );
                           
                        th.Abort();
                    }
                );
            th.IsBackground = true;
            th.Priority = System.Threading.ThreadPriority.Highest;
            th.Start();
        }

        public UPForm(List<Fileitem> files, String versions, String ddirectory):this()
        {
            
            this.files = files;
            Versions = versions;
            this.Ddirectory = ddirectory;
        }

        //是否显示界面
        public UPForm(List<Fileitem> files, String versions, String ddirectory, bool isshow)
            : this(files, versions, ddirectory)
       {
            // Hidden mode keeps the form alive without showing it: zero size and opacity, no
            // taskbar entry, no tray icon and no icon animation.
            this.isshow = isshow;
            //不显示则放到后台更新
            if (!isshow)
            {
                this.Size = new Size(0, 0);
                this.Opacity = 0;
                this.ShowInTaskbar = false;
                timer1.Enabled = false;
                this.notifyIcon1.Visible = false;
            }
        }

        //开始下载文件
        void DownStart()
        {
            // A pass is over. An empty list at the start also lands here and counts as success
            // right away.
            if (nowindex >= files.Count)
            {
                //从files里面移除掉更新完毕的文件
                for (int i = files.Count - 1; i > -1; i--)
                {
                    if (files[i].isOk)
                    {
                        files.RemoveAt(i);
                    }
                }

                
                //如果已经没有需要更新的文件则说明更新完毕
                if (files.Count == 0)
                {
                    this.isok = true;

                    this.Invoke(
                                    new System.EventHandler(
                                        delegate
                                        {
                                            notifyIcon1.BalloonTipTitle = "更新提示：";
                                            notifyIcon1.BalloonTipText = "更新完毕";
                                            notifyIcon1.ShowBalloonTip(2000);
                                        }
                                    )
                                );
                    //注册表写入智能学堂6信息
                    if (before.Is_Regist("智能学堂初中版6"))
                    {
                        before.DeleteRegist("JHSmartSchool");
                        // Takes the folder of the registered DisplayIcon value, e.g.
                        // "C:\App\old.exe" gives "C:\App", and points the new entries at ZN.exe
                        // and uninst.exe in that folder.
                        string startsmartpre = System.IO.Directory.GetParent(before.GetRegistData("DisplayIcon")).FullName;
                        before.WTRegedit("DisplayIcon", startsmartpre + "\\ZN.exe");
                        before.WTRegedit("DisplayName", "智能学堂初中版6.0");
                        before.WTRegedit("UninstallString", startsmartpre + "\\uninst.exe");
                        before.WTRegedit("Publisher", "金思路教育科技有限公司");
                        
                        before.VeRegedit("Version", "6.0");
                        before.VeRegedit("Versions", Versions);
                        
                    }
                    else
                    {
                        //存储版本
                        before.VeRegedit("Versions", Versions);
                    }
                    // The form is hidden first; after a 3-second pause on this thread, the tray
                    // icon is disposed and the form closes.
                    this.Hide();


                    Thread.Sleep(3000);
                    notifyIcon1.Dispose();
                    this.Close();
                    return;
                }
                else
                {
                    //如果文件更新出错次数过多则不在更新，更新失败！
                    if (++nowerrornum >= this.errornum)
                    {
                        this.isok = false;
                        this.Invoke(
                                        new System.EventHandler(
                                            delegate
                                            {
                                                notifyIcon1.BalloonTipTitle = "更新提示：";
                                                notifyIcon1.BalloonTipText = "更新失败！！！";
                                                notifyIcon1.ShowBalloonTip(2000);
                                            }
                                        )
                                    );


                        this.Hide();
                        Thread.Sleep(3000);
                        notifyIcon1.Dispose();
                        this.Close();
                        return;
                    }
                    else
                    {
                        //再次更细
                        nowindex = 0;
                    }
                }
            }

            //名称加个后缀
            String ckfn = Path.GetFileNameWithoutExtension(files[nowindex].FileDAddress) + chkpostfix;

            // The checkpoint file keeps only the base name plus ".upchk", e.g. "bin/a.dll" becomes
            // StartupPath + "/newfile/a.upchk" with the default directory, while the target keeps
            // the full relative path.
            DownLoad dl = new DownLoad(files[nowindex].FileSAddress, Application.StartupPath + "/" + Ddirectory + files[nowindex].FileDAddress, files[nowindex].Scheckstr, Application.StartupPath + "/" + Ddirectory + ckfn);
            dl.DownLoading += new DownLoadEvent(d_DownLoading);
            dl.DownEnd += new DownLoadErrorEvent(d_DownEnd);
            label1.Text = nowfilename = Path.GetFileName(files[nowindex].FileDAddress);
            toolTip1.SetToolTip(label1, Application.StartupPath + "/" + files[nowindex].FileDAddress);
            nowdl = dl;
            // Only one DownLoad runs at a time; nowdl keeps it so the cancel button can stop it.
            dl.ThreadStrat(thcount);
        }


        /// <summary>
        /// Progress events are marshaled to the UI thread before they touch the bar and the label.
        /// </summary>
        void d_DownLoading(object sender, DownLoadEventAges e)
        {
            this.Invoke(
                new System.EventHandler(delegate
                {
                        uPprogress21.Val = e.Value;
                        label1.Text = nowfilename + "   当前进度" + e.ToString();
                }
                ));
        }

        void d_DownEnd(object sender, string str, bool isok)
        {
            DownLoad dl = (DownLoad)sender;
            // This 100 ms pause runs on the calling thread before the UI work is marshaled.
            Thread.Sleep(100);
            this.Invoke(
                new System.EventHandler(delegate { 
                    if (isok)
                    {
                        files[nowindex].isOk = true;
                        uPprogress21.Val = 100;
                        // Moving the index on before DownStart is what chains to the next file.
                        nowindex++;
                        dl.Dispose();

                        label1.Text = nowfilename + "   下载完成";
                        // Overall progress uses the current list size, which shrinks after each
                        // pass. For example, on a retry pass with 2 files left, the first success
                        // shows 50%.
                        uPprogress22.Val = Convert.ToInt32((float)nowindex / (float)files.Count * 100);
                        label2.Text = uPprogress22.Val + "%";
                        //执行取消的
                        if (isqx)
                        {
                            this.Invoke(
                                new System.EventHandler(
                                    delegate
                                    {
                                        notifyIcon1.BalloonTipTitle = "更新提示：";
                                        notifyIcon1.BalloonTipText = "更新失败！！！";
                                        notifyIcon1.ShowBalloonTip(2000);
                                    }
                                )
                            );
                            this.Hide();
                            Thread.Sleep(3000);
                            notifyIcon1.Dispose();
                            this.Close();
                            return;
                        }
                        //下载下一个 
                        DownStart();

                    }
                    else
                    {
                        label1.Text = nowfilename + "   " + str;
                        //执行取消的
                        if (isqx)
                        {
                            this.Invoke(
                                new System.EventHandler(
                                    delegate
                                    {
                                        notifyIcon1.BalloonTipTitle = "更新提示：";
                                        notifyIcon1.BalloonTipText = "更新失败！！！";
                                        notifyIcon1.ShowBalloonTip(2000);
                                    }
                                )
                            );
                            this.Hide();
                            Thread.Sleep(3000);
                            notifyIcon1.Dispose();
                            this.Close();
                            return;
                        }
                        //这里休息1秒在执行下一步    
                        System.Threading.Thread.Sleep(1000);
                        //更新错误文件重新更新
                        nowindex++;
                        DownStart();
                    }
                }));
        }

        /// <summary>
        /// Only hides the window; the download keeps running, and a double-click on the tray icon
        /// shows it again.
        /// </summary>
        private void pictureButton1_Click(object sender, EventArgs e)
        {
            this.Hide();
        }

        private void pictureButton2_Click(object sender, EventArgs e)
        {
            isqx = true;
            // If no download is active or the current one has finished, only the flag is set, and
            // d_DownEnd acts on it.
            if (nowdl != null && !nowdl.IsOK)
            {
                nowdl.Unexpectedlyterminated("取消下载",false);
            }
        }

        //最小化后转动图标
        private void timer1_Tick(object sender, EventArgs e)
        {
            try
            {
                // Cycles through the icon resources Down0 to Down5. Any error while loading one is
                // swallowed, so the previous icon stays.
                if (iconindex == 6)
                    iconindex = 0;
                this.notifyIcon1.Icon =UpFile.Properties.ImageResources.GetIcon(string.Concat("Down", iconindex++));
            }
            catch (Exception)
            {
            }
        }

        private void notifyIcon1_DoubleClick(object sender, EventArgs e)
        {
            this.Show();
        }

        private void UPForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Removes the tray icon on every close, including a user close that bypasses
            // DownStart.
            notifyIcon1.Dispose();
        }
    }
}
