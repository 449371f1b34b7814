/*
 * Checks a remote update manifest against the local files and swaps in changed files. Constructing
 * the class starts everything: it kills other copies of this updater, then a foreground thread
 * loads the manifest XML (Inserurl when before.Exists reports it, otherwise url), retrying after
 * failures. That thread drops entries whose MD5 already matches and picks a mandatory, background
 * or ask-the-user path. Each path shows UPForm to stage downloads in the newfile folder; UpFile
 * then backs up current files into oldfile and moves the new ones in, with rollback, and HTUP
 * repeats this for the second list. The manifest thread fills the shared fields ux, fis, htfis and
 * isup before any path method reads them, and dispose ends the run.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Windows.Forms;
using System.Xml;
using System.Threading;
using System.Diagnostics;
using IWshRuntimeLibrary;
using File = System.IO.File;

namespace UpFile
{
    /// <summary>
    /// One instance drives a whole update run, because the constructor starts it; the work
    /// continues on th2 after the constructor returns.
    /// </summary>
    public class UPStart
    {
        /// <summary>
        /// 进程名
        /// </summary>
        public static readonly string processname = "VELBELIO";
        /// <summary>
        /// 文件目录地址
        /// </summary>
        public static readonly string filedirectory = Application.StartupPath;
        /// <summary>
        /// 新版本目录
        /// </summary>
        public static readonly string newDdirectory = "/newfile/";
        /// <summary>
        /// 旧版本目录
        /// </summary>
        public static readonly string oldDdirectory = "/oldfile/";
        /// <summary>
        /// 主程序地址
        /// </summary>
        public static readonly string filename = Application.StartupPath + "/VELBELIO.exe";
        /// <summary>
        /// 更新Url地址
        /// </summary>
        public static readonly string url = "http://downloads.example/UpdateJH.txt";

        /// <summary>
        /// Manifest address tried first; url is used only when before.Exists(Inserurl) returns
        /// false.
        /// </summary>
        public static readonly string Inserurl = "http://downloads.example/FileUpdateJH.txt";


        /// <summary>
        /// Move list for the main update, copied from ux.Files. It is trimmed only when the
        /// installed copy already matches, so an entry whose file is already staged in newfile
        /// stays here to be moved into place.
        /// </summary>
        private List<Fileitem> fis = new List<Fileitem>();
        /// <summary>
        /// Move list for ux.HTFiles, trimmed the same way and passed to UpFile with ishtup set to
        /// true.
        /// </summary>
        private List<Fileitem> htfis = new List<Fileitem>();
        /// <summary>
        /// Null until a manifest loads, and set back to null once retries run out; the no-update
        /// branch uses this to tell a failed fetch from "already latest".
        /// </summary>
        private UpdateXml ux = null;
        /// <summary>
        /// 控制更新后是否自动打开程序
        /// </summary>
        private bool isauto = false;
        /// <summary>
        /// 控制是否进行更新
        /// </summary>
        private bool isup = true;

        /// <summary>
        /// Cleared when the manifest cannot be fetched.
        /// </summary>
        public static bool isshowDX = false;
        /// <summary>
        /// Failure count at which the manifest loop gives up. There is no delay between tries, so
        /// all 100 attempts can happen quickly.
        /// </summary>
        private int errornum = 100;
        private int error = 0;

        /// <summary>
        /// 构造方法
        /// </summary>
        public UPStart()
        {
            StartUP();
        }

        /// <summary>
        /// Runs the manifest check and then the chosen update path.
        /// </summary>
        private Thread th2 = null;
        private Thread th = null;

        private object lockobj = new object();
        /// <summary>
        /// 开始更新
        /// </summary>
        public void StartUP()
        {
            try
            {
                // Kills every other process that has this application's product name, keeping only
                // the current process id.
                Process cp = Process.GetCurrentProcess();
                Process[] ps = Process.GetProcessesByName(Application.ProductName);//获取进程列表中名字为应用进程名的进程
                foreach (Process p in ps)//遍历所有名字为应用进程名的进程
                {
                    if (p.Id != cp.Id)//在本进程pid和具有应用名称的进程pid都素的情况下，关闭另一个进程
                    {
                        p.Kill();//关闭进程
                        p.Close();
                    }
                }
                th2 = new Thread(new ThreadStart(() =>
                    {

                        // The loop is left only by break: after a successful pass, or after
                        // errornum failures. Any exception from loading, parsing or hashing is
                        // counted and retried.
                        while (true)
                        {
                            try
                            {
                                XmlDocument doc = new XmlDocument();
                                // With no resolver, external resources such as DTDs are not
                                // fetched while the manifest loads.
                                doc.XmlResolver = null;
                                if (before.Exists(Inserurl))
                                {
                                    doc.Load(Inserurl);
                                }
                                else
                                {
                                    doc.Load(url);
                                }
                                //文件读取
                                ux = new UpdateXml(doc);
                                //检查更新
                                fis.Clear(); htfis.Clear();//重试时不重复加入
                                fis.AddRange(ux.Files);
                                htfis.AddRange(ux.HTFiles);

                                string newfile = filedirectory + newDdirectory;
                                string oldfile = filedirectory;
                                // Walks backward so that RemoveAt does not shift the indexes still
                                // to be visited. fis stays aligned with ux.Files at every index
                                // below i, because removals only ever happen at i or above.
                                for (int i = ux.Files.Count - 1; i > -1; i--)
                                {
                                    string checkstr;
                                    // The installed path is filedirectory joined to FileDAddress
                                    // with no separator added, so it only forms a valid path when
                                    // FileDAddress starts with one.
                                    if (File.Exists(oldfile + ux.Files[i].FileDAddress))
                                    {
                                        checkstr = MD5.GetMD5HashFromFile(oldfile + ux.Files[i].FileDAddress);
                                        if (checkstr.Equals(ux.Files[i].Scheckstr))
                                        {
                                            // A matching installed copy needs neither a download
                                            // nor a move, so it leaves both ux.Files (the list
                                            // UPForm downloads) and fis.
                                            ux.Files.RemoveAt(i);
                                            fis.RemoveAt(i);
                                        }
                                        
                                    }
                                    else if (File.Exists(newfile + ux.Files[i].FileDAddress))
                                    {
                                        checkstr = MD5.GetMD5HashFromFile(newfile + ux.Files[i].FileDAddress);
                                        if (checkstr.Equals(ux.Files[i].Scheckstr))
                                        {
                                            // Already downloaded with the right hash, so it is
                                            // skipped for download. It is kept in fis so that
                                            // UpFile still moves it into place.
                                            ux.Files.RemoveAt(i);
                                        }
                                    }
                                }
                                for (int i = ux.HTFiles.Count - 1; i > -1; i--)
                                {
                                    string checkstr;
                                    if (File.Exists(oldfile + ux.HTFiles[i].FileDAddress))
                                    {
                                        checkstr = MD5.GetMD5HashFromFile(oldfile + ux.HTFiles[i].FileDAddress);
                                        if (checkstr.Equals(ux.HTFiles[i].Scheckstr))
                                        {
                                            ux.HTFiles.RemoveAt(i);
                                            htfis.RemoveAt(i);
                                        }
                                    }
                                    else if (File.Exists(newfile + ux.HTFiles[i].FileDAddress))
                                    {
                                        checkstr = MD5.GetMD5HashFromFile(newfile + ux.HTFiles[i].FileDAddress);
                                        if (checkstr.Equals(ux.HTFiles[i].Scheckstr))
                                        {
                                            ux.HTFiles.RemoveAt(i);
                                        }
                                    }
                                }
                                // Recomputed from what remains. If any remaining item is flagged,
                                // the whole update becomes mandatory.
                                ux.checkisMust = false;
                                foreach (Fileitem f in fis)
                                {
                                    if (f.checkisMust)
                                    {
                                        ux.checkisMust = true;
                                    }
                                    // Marks each title whose id still has a pending file, so it
                                    // shows up in the change list.
                                    if (ux.Uptitles.ContainsKey(f.Titleid))
                                    {
                                        ux.Uptitles[f.Titleid].enabled = true;
                                    }
                                }
                                // Builds a numbered list such as "1、A\r\n2、B\r\n" from the enabled
                                // titles, in the order Uptitles holds them.
                                StringBuilder sb = new StringBuilder();
                                int index = 1;
                                foreach (var item in ux.Uptitles)
                                {
                                    if (item.Value.enabled)
                                    {
                                        sb.Append(index.ToString());
                                        sb.Append("、");
                                        sb.Append(item.Value.title);
                                        sb.Append("\r\n");
                                        index++;
                                    }
                                }
                                // When no titles are enabled, UpTitle keeps whatever value the
                                // manifest gave it.
                                if (sb.Length > 0)
                                {
                                    ux.UpTitle = sb.ToString();
                                }
                                // isup stays true only if it was already true and either list
                                // still has work. Once it is false, it stays false for this
                                // instance.
                                if ((htfis.Count > 0 || fis.Count > 0) && isup)
                                {
                                    isup = true;
                                }
                                else
                                {
                                    isup = false;
                                }
                                break;
                            }
                            catch
                            {
                                // After the hundredth failure the user is told, ux is cleared and
                                // the loop ends, which leads to dispose below.
                                error++;
                                if (error >= errornum)
                                {
                                    MessageBox.Show("无法获取更新信息", "更新失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
                                    isup = false;
                                    ux = null;//未取得完整的更新信息
                                    UPStart.isshowDX = false;
                                    break;
                                }
                                else
                                {
                                    continue;
                                }
                            }
                        }
                        try
                        {
                            // Hides Program.dx on its own thread through Invoke. Any failure here
                            // is ignored so the update still goes ahead.
                            Program.dx.Invoke(new EventHandler((sender, e) =>
                            {
                                Program.dx.Hide();
                            }));
                        }
                        catch { }
                        // ux is non-null whenever isup is true here, because the failure path
                        // clears isup as well.
                        if (isup)//更新
                        {
                            if (ux.checkisMust)//必要
                            {
                                MustUP();
                            }
                            else//不是必要
                            {
                                if (ux.checkisBackground)//后台
                                {
                                    BackgroundUP();
                                }
                                else//询问
                                {
                                    SelectUP();
                                }
                            }
                        }
                        else//不更新
                        {
                            if (ux != null)
                            {
                                // Stores the manifest's Versions through before.VeRegedit, but
                                // only when a manifest was actually read.
                                before.VeRegedit("Versions", ux.Versions);
                                MessageBox.Show("已经是最新版本", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                            }
                            dispose();
                        }
                    }));
                // A foreground thread keeps the process alive until it finishes, even if the UI
                // thread ends first.
                th2.IsBackground = false;//设置为前台线程
                th2.Priority = ThreadPriority.Highest;//设置优先级
                th2.Start();
            }
            catch (Exception ex)
            {
                MessageBox.Show("线程异常" + ex.Message);
                dispose();
            }
        }

        /// <summary>
        /// Closes Program.dx on its own thread and then exits the message loops. Every update path
        /// ends here.
        /// </summary>
        private void dispose()
        {
            Program.dx.Invoke(new EventHandler((sender, e) =>
            {
                Program.dx.Close();
            }));
            Application.ExitThread();
            Application.Exit();
        }
        /// <summary>
        /// 更新必要
        /// </summary>
        private void MustUP()
        {
            try
            {
                // Kills the configured main program before the download dialog appears.
                CloseProcess(processname);
                Program.dx.Invoke(new EventHandler((sender, e) =>
                {
                    // Invoke returns as soon as the work is queued, so the dialog and file moves
                    // run on a pool thread while the manifest thread finishes.
                    ThreadPool.QueueUserWorkItem(new WaitCallback(obj =>
                    {
                        isauto = true;
                        UPForm up = new UPForm(ux.Files, ux.Versions, newDdirectory);
                        up.ShowDialog();
                        //更新程序
                        if (up.IsOK)
                        {
                            // Files are moved only when the dialog reports IsOK; HTUP and dispose
                            // run either way.
                            UpFile(fis,false);//更新文件
                        }
                        HTUP();
                        dispose();
                    }));
                }));
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message);
                throw;
            }
        }

        /// <summary>
        /// 询问更新
        /// </summary>
        private void SelectUP()
        {
            // When only ux.HTFiles has pending entries, the main dialog is skipped and HTUP runs
            // directly.
            if (fis.Count > 0)
            {
                Program.dx.Invoke(new EventHandler((sender, e) =>
                {
                    ThreadPool.QueueUserWorkItem(new WaitCallback(obj =>
                    {
                        isauto = true;
                        // Like MustUP, this closes the main program before the dialog is shown.
                        CloseProcess(processname);
                        UPForm up = new UPForm(ux.Files, ux.Versions, newDdirectory, true);
                        up.ShowDialog();
                        //更新程序
                        if (up.IsOK)
                        {
                            UpFile(fis,false);//更新文件
                        }
                        HTUP();
                        dispose();
                    }));
                }));
            }
            else
            {
                HTUP();
                dispose();
            }
        }

        /// <summary>
        /// 后台更新
        /// </summary>
        private void BackgroundUP()
        {
            if (fis.Count > 0)
            {
                // The dialog runs directly on the manifest thread. If it is declined, HTUP is
                // skipped as well and the run ends.
                UPForm up = new UPForm(ux.Files, ux.Versions, newDdirectory, false);
                up.ShowDialog();
                if (up.IsOK)
                {
                    // On acceptance, the moves and HTUP run inside Invoke, on Program.dx's thread.
                    Program.dx.Invoke(new EventHandler((sender, e) =>
                    {
                        isauto = true;
                        CloseProcess(processname);
                        UpFile(fis, false);//更新文件
                        HTUP();
                        dispose();
                    }));
                }
                else
                {
                    dispose();
                }
            }
            else
            {
                HTUP();
                dispose();
            }
        }
        /// <summary>
        /// 热提更新
        /// </summary>
        void HTUP()
        {
            // Downloads and moves the second list. Because ishtup is true, UpFile does not
            // relaunch the main program afterwards.
            if (ux.HTFiles.Count > 0)
            {
                UPForm htup = new UPForm(ux.HTFiles, ux.Versions, newDdirectory, false);
                htup.ShowDialog();
                if (htup.IsOK)
                {
                    UpFile(htfis, true);//更新文件
                }
            }
        }
        /// <summary>
        /// 关闭进程
        /// </summary>
        /// <param name="name"></param>
        public static void CloseProcess(string name)
        {
            // Kills every process with that name, from last to first, without waiting for them to
            // exit.
            Process[] processes = Process.GetProcessesByName(name);
            for (int i = processes.Length - 1; i >= 0; i--)
            {
                processes[i].Kill();//强制关闭进程
                processes[i].Close();
            }
        }
        /// <summary>
        /// Works in three phases: validate every path, move current files into oldfile as backups,
        /// then move the staged files from newfile into the program folder. A failure in either
        /// move phase undoes the earlier steps and is reported by the outer catch.
        /// </summary>
        private void UpFile(List<Fileitem> upfiles,bool ishtup)
        {
            string oldfile = filedirectory + oldDdirectory;
            string newfile = filedirectory + newDdirectory;

            try
            {
                foreach (var item in upfiles)
                {
                    // Each address is checked in all four joined forms that the later steps build,
                    // with and without "/". A path that escapes its base, for example through
                    // "..", throws before any file is touched.
                    if (!IsUnderDirectory(filedirectory, filedirectory + "/" + item.FileDAddress)
                        || !IsUnderDirectory(filedirectory, filedirectory + item.FileDAddress)
                        || !IsUnderDirectory(oldfile, oldfile + item.FileDAddress)
                        || !IsUnderDirectory(newfile, newfile + item.FileDAddress))
                    {
                        throw new InvalidOperationException("文件路径无效：" + item.FileDAddress);
                    }
                }
                //获取并创建旧文件夹
                if (!Directory.Exists(oldfile))
                {
                    Directory.CreateDirectory(oldfile);
                }
                // Counts the items started, so rollback only touches those. The count includes the
                // item that failed.
                int num = 0;
                try
                {
                    //旧文件转移
                    foreach (var item in upfiles)
                    {
                        num++;
                        // A file that does not exist yet, such as a newly added one, is simply not
                        // backed up.
                        string oldfile_ = filedirectory + "/" + item.FileDAddress;
                        if (File.Exists(oldfile_))
                        {
                            string newfile_ = oldfile + item.FileDAddress;
                            string mlu = Path.GetDirectoryName(newfile_);//得到目录文件夹名
                            if (!Directory.Exists(mlu))
                            {
                                Directory.CreateDirectory(mlu);
                            }
                            //旧文件删除
                            if (File.Exists(newfile_))
                            {
                                // Removes an older backup first, because File.Move fails when the
                                // target already exists.
                                File.Delete(newfile_);
                            }
                            File.Move(oldfile_, newfile_);
                        }
                    }
                }
                catch (Exception e)
                {
                    // Restores the backups of the first num items to their original locations,
                    // then rethrows to the outer catch.
                    for (int j = 0; j < num; j++)
                    {
                        string newfile_ = oldfile  + upfiles[j].FileDAddress;
                        if (File.Exists(newfile_))
                        {
                            string oldfile_ = filedirectory + "/" + upfiles[j].FileDAddress;
                            string mlu = Path.GetDirectoryName(newfile_);//得到目录文件夹名
                            if (!Directory.Exists(mlu))
                            {
                                Directory.CreateDirectory(mlu);
                            }
                            File.Move(newfile_, oldfile_);
                        }
                    }
                    throw e;
                }
                try
                {
                    num = 0;
                    //文件转移
                    foreach (var item in upfiles)
                    {
                        // The current file was moved out during the backup step, so the target is
                        // normally free. File.Move does not overwrite an existing file.
                        num++;
                        string newfile_ = newfile + item.FileDAddress;
                        string oldfile_ = filedirectory + item.FileDAddress;
                        if (!Directory.Exists(Path.GetDirectoryName(oldfile_)))
                        {
                            Directory.CreateDirectory(Path.GetDirectoryName(oldfile_));
                        }
                        //文件移到目录并覆盖
                        File.Move(newfile_, oldfile_);
                    }
                }
                catch (Exception e)
                {
                    // The placed new files go back to newfile first and the backups are restored
                    // second. Restoring a backup onto a spot that still holds the new file would
                    // fail.
                    for (int j = 0; j < num; j++)
                    {
                        string oldfile_ = filedirectory + upfiles[j].FileDAddress;
                        string newfile_ = newfile + upfiles[j].FileDAddress;
                        if (File.Exists(oldfile_))
                            File.Move(oldfile_, newfile_);
                    }
                    for (int j = 0; j < num; j++)
                    {
                        string newfile_ = oldfile + upfiles[j].FileDAddress;
                        if (File.Exists(newfile_))
                        {
                            string oldfile_ = filedirectory + "/" + upfiles[j].FileDAddress;
                            string mlu = Path.GetDirectoryName(newfile_);//得到目录文件夹名
                            if (!Directory.Exists(mlu))
                            {
                                Directory.CreateDirectory(mlu);
                            }
                            File.Move(newfile_, oldfile_);
                        }
                    }
                    throw e;
                }

                // Relaunches the main program with the "noup" argument only after the main update.
                // Each path sets isauto before calling this.
                if (!ishtup)
                {
                    if (isauto)
                    {
                        Process.Start(filename, "noup");
                    }
                }
               
            }
            catch (Exception e)
            {
                // Any validation or move failure ends here with the message and stack trace.
                // Nothing is rethrown, so callers continue to HTUP and dispose.
                MessageBox.Show(e.Message + "\r\n" + e.StackTrace, "更新失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        /// <summary>
        /// Both paths are normalized, and the root gets exactly one trailing separator so that a
        /// sibling with the same prefix is rejected. Example: with base C:\app, the root is
        /// "C:\app\" and C:\app2\x gives false. The check ignores case, and the base itself also
        /// gives false.
        /// </summary>
        private static bool IsUnderDirectory(string baseDir, string path)
        {
            string root = Path.GetFullPath(baseDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(path);
            return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        ///路径生成/路径名/文件名/应用程序名称/图文件路径/图标名称
        /// </summary>
        /// <param name="path"></param>
        /// <param name="filepath"></param>
        /// <param name="filename"></param>
        /// <param name="Title"></param>
        public void Kjfs(string path,string Msg, string filepath, string filename, string Title)
        {
            // The shortcut target is filepath followed by filename, with "/" turned into "\" to
            // form a Windows path.
            string strTargetFile = filepath + filename;
            strTargetFile = strTargetFile.Replace("/", "\\").Replace("//", "\\");
            try
            {
                IWshShell_ClassClass wshShell = new IWshShell_ClassClass();
                // Creates the .lnk file named after Title inside path. The working directory is
                // set to filepath.
                IWshShortcut_Class shortcut = wshShell.CreateShortcut(path + @"/" + Title + ".lnk") as IWshShortcut_Class;
                shortcut.Description = Title;
                shortcut.WorkingDirectory = filepath;
                shortcut.TargetPath = strTargetFile;
                // ",0" selects the first icon inside the target file.
                shortcut.IconLocation = strTargetFile + ",0";
                shortcut.Save();
            }
            catch (System.Runtime.InteropServices.COMException)
            {
                // Only COM failures are caught, and they are shown as a warning prefixed with Msg.
                // Other exceptions pass to the caller.
                System.Windows.Forms.MessageBox.Show(Msg + "快捷方式生成失败", "提示", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
            }
        }
    }
}
