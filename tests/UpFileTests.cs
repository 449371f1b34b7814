/*
 * Tests the updater. RangeServer is an HttpListener that serves in-memory files by path, honours
 * Range headers and records each request's path and range, so tests can see how a file was
 * fetched. Through http_proxy or WebRequest.DefaultWebProxy it also acts as the proxy for absolute
 * URLs. The end-to-end test runs the updater as a child process in a temp folder and checks
 * downloads, backups, skipped files, the restart and the registry version. Other tests drive
 * DownLoad, the file swap, the version check, shortcut writing and the ciphers directly, using
 * reflection or uninitialized objects.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using Microsoft.Win32;
using UpFile;
using Xunit;

namespace VELBELIO.Tests
{
    /// <summary>
    /// Test helper: serves files by path with byte ranges, also as an HTTP proxy for absolute URLs.
    /// </summary>
    public class RangeServer : IDisposable
    {
        /// <summary>
        /// Keyed by URL path, such as "/files/big.bin". A proxy request carries an absolute URL,
        /// but AbsolutePath drops the scheme, host and port, so the same key matches.
        /// </summary>
        public Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
        /// <summary>
        /// Each entry is the path, a space and the raw Range header, such as "/big.bin
        /// bytes=409600-499999"; an empty range part means the whole file was requested.
        /// </summary>
        public List<string> Ranges = new List<string>();
        public int Port = ServerFixture.FreePort(false);
        HttpListener listener = new HttpListener();

        public RangeServer()
        {
            // The * host accepts any Host header, which proxied requests need because they carry
            // the target's host name.
            listener.Prefixes.Add("http://*:" + Port + "/");
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    HttpListenerContext ctx;
                    // GetContext throws once Dispose closes the listener, and that ends this
                    // thread.
                    try { ctx = listener.GetContext(); } catch { return; }
                    byte[] body;
                    if (!Files.TryGetValue(ctx.Request.Url.AbsolutePath, out body))
                    {
                        ctx.Response.StatusCode = 404;
                        ctx.Response.Close();
                        continue;
                    }
                    string range = ctx.Request.Headers["Range"];
                    lock (Ranges) Ranges.Add(ctx.Request.Url.AbsolutePath + " " + range);
                    long from = 0, to = body.Length - 1;
                    if (range != null)
                    {
                        // Skips the six-character "bytes=" prefix and splits on '-'. An open end
                        // such as "bytes=100000-" serves up to the last byte, and an end past the
                        // file is clamped. Example: on a 500000-byte file, bytes=409600- gives
                        // from 409600 and to 499999, answered with a 206 and Content-Range bytes
                        // 409600-499999/500000.
                        string[] r = range.Substring(6).Split('-');
                        from = long.Parse(r[0]);
                        if (r[1] != "") to = Math.Min(to, long.Parse(r[1]));
                        ctx.Response.StatusCode = 206;
                        ctx.Response.AddHeader("Content-Range", "bytes " + from + "-" + to + "/" + body.Length);
                    }
                    ctx.Response.ContentLength64 = to - from + 1;
                    // Write errors are ignored, so a client that hangs up in the middle of a body
                    // does not stop the loop.
                    try { ctx.Response.OutputStream.Write(body, (int)from, (int)(to - from + 1)); ctx.Response.Close(); } catch { }
                }
            }) { IsBackground = true }.Start();
        }

        public string Url(string path) { return "http://127.0.0.1:" + Port + path; }
        public void Dispose() { listener.Close(); }
    }

    public class UpFileTests
    {
        /// <summary>
        /// The tests create this key under LocalMachine, so the updater's version value has a
        /// parent key.
        /// </summary>
        const string Uninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

        static byte[] Payload(int size, int seed) { var b = new byte[size]; new Random(seed).NextBytes(b); return b; }

        /// <summary>
        /// A new folder named by a GUID for each call, so tests never share files.
        /// </summary>
        static string TempDir() { string d = Path.Combine(Path.GetTempPath(), "upfile-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(d); return d; }

        /// <summary>Closes every open window (message boxes included) while a call runs.</summary>
        internal static void WithWindowsClosed(Action action)
        {
            // A WinForms timer closes every open form every 300 ms while the action runs, so a
            // modal message box cannot block the test.
            var timer = new System.Windows.Forms.Timer { Interval = 300 };
            timer.Tick += (s, e) => { foreach (Form f in Application.OpenForms.Cast<Form>().ToList()) f.Close(); };
            timer.Start();
            try { action(); } finally { timer.Stop(); }
        }

        /// <summary>
        /// Runs one DownLoad with UPForm.thcount threads and returns the success flag and message
        /// joined by a space. The .upchk file next to the target holds the resume state.
        /// </summary>
        static string Download(RangeServer server, string path, string dest, string md5)
        {
            string result = null;
            var done = new ManualResetEventSlim();
            var dl = new DownLoad(server.Url(path), dest, md5, dest + ".upchk");
            dl.DownEnd += (s, str, ok) => { result = ok + " " + str; done.Set(); };
            dl.ThreadStrat(UPForm.thcount);
            Assert.True(done.Wait(30000));
            return result;
        }

        static string List(RangeServer server, string must, params string[] files)
        {
            // Each named file points to /files/<name> on the server, with the lowercase MD5 of the
            // served bytes as its check string and checkisMust as given.
            string items = string.Join("", files.Select(f => "<Fileitem FileSAddress=\"" + server.Url("/files/" + f) + "\" FileDAddress=\"/" + f + "\" Scheckstr=\"" + UpFile.MD5.GetMd5Hash(server.Files["/files/" + f]).ToLower() + "\" checkisMust=\"" + must + "\" Titleid=\"1\" />"));
            return "<UpdateXml Versions=\"2.0." + files.Length + "\" checkisBackground=\"false\"><Uptitles><Uptitle id=\"1\" title=\"t\" /></Uptitles><Files>" + items + "</Files><HTFiles /></UpdateXml>";
        }

        [Fact]
        public void UpdaterDownloadsOutOfDateFilesSwapsThemAndRestartsMainProgram()
        {
            string app = TempDir();
            string bin = Path.GetDirectoryName(typeof(UpFileTests).Assembly.Location);
            // The updater runs from the app folder, so it is copied there together with the
            // assemblies it loads.
            foreach (string f in new[] { "UpFile.exe", "uninst.dll", "IWshRuntimeLibrary.dll" }.Concat(Directory.GetFiles(bin, "System.*.dll").Select(Path.GetFileName)))
                File.Copy(Path.Combine(bin, f), Path.Combine(app, f));
            Registry.LocalMachine.CreateSubKey(Uninstall).Close();
            using (var server = new RangeServer())
            {
                server.Files["/files/big.bin"] = Payload(600000, 1);
                // The served executable, once the updater restarts it, is expected to print the
                // arguments it received to standard output.
                server.Files["/files/VELBELIO.exe"] = File.ReadAllBytes(Path.Combine(bin, "../../../../stubs/MainProgram/bin/Debug/net48/VELBELIO.exe"));
                server.Files["/files/current.txt"] = new byte[] { 1, 2, 3 };
                server.Files["/UpdateJH.txt"] = System.Text.Encoding.UTF8.GetBytes(List(server, "true", "big.bin", "VELBELIO.exe", "current.txt"));
                // big.bin exists locally with different bytes, so it must be replaced. current.txt
                // already matches its MD5, so it must never be requested.
                File.WriteAllBytes(Path.Combine(app, "big.bin"), new byte[] { 9 });
                File.WriteAllBytes(Path.Combine(app, "current.txt"), new byte[] { 1, 2, 3 });

                var psi = new ProcessStartInfo("mono", "UpFile.exe") { WorkingDirectory = app, UseShellExecute = false, RedirectStandardOutput = true };
                // http_proxy sends the updater's requests for the list and the files through the
                // RangeServer, whose lookup ignores the host.
                psi.EnvironmentVariables["http_proxy"] = "http://127.0.0.1:" + server.Port;
                var p = Process.Start(psi);
                // Reading standard output to the end before WaitForExit keeps a full pipe from
                // blocking the child process.
                string output = p.StandardOutput.ReadToEnd();
                Assert.True(p.WaitForExit(60000));

                Assert.Contains("VELBELIO.exe started with: noup", output);
                Assert.Equal(server.Files["/files/big.bin"], File.ReadAllBytes(Path.Combine(app, "big.bin")));
                Assert.Equal(new byte[] { 9 }, File.ReadAllBytes(Path.Combine(app, "oldfile", "big.bin")));
                Assert.DoesNotContain(server.Ranges, r => r.StartsWith("/files/current.txt"));
                // The 600000-byte file is fetched in ranged parts, and the last request runs from
                // 409600 to the final byte.
                Assert.Contains("/files/big.bin bytes=409600-599999", server.Ranges);
                Assert.Equal("2.0.3", before.GetRegistData("Versions"));
            }
        }

        [Fact]
        public void UpdateListIsRead()
        {
            var doc = new XmlDocument();
            doc.LoadXml("<UpdateXml Versions=\"1.2\" checkisMust=\"true\" checkisBackground=\"true\"><Uptitles><Uptitle id=\"7\" title=\"新功能\" /></Uptitles>" +
                "<Files><Fileitem FileSAddress=\"http://x/a\" FileDAddress=\"/a.dll\" Scheckstr=\"abc\" checkisMust=\"true\" Titleid=\"7\" /></Files>" +
                "<HTFiles><Fileitem FileSAddress=\"http://x/b\" FileDAddress=\"/b.dll\" Scheckstr=\"DEF\" /></HTFiles></UpdateXml>");
            var ux = new UpdateXml(doc);
            Assert.Equal("1.2", ux.Versions);
            Assert.True(ux.checkisMust && ux.checkisBackground);
            Assert.Equal("新功能", ux.Uptitles["7"].title);
            // Titles load with enabled false.
            Assert.False(ux.Uptitles["7"].enabled);
            Assert.Equal("/a.dll", ux.Files[0].FileDAddress);
            // Check strings are upper-cased on load, so abc becomes ABC.
            Assert.Equal("ABC", ux.Files[0].Scheckstr);
            Assert.True(ux.Files[0].checkisMust);
            Assert.Equal("http://x/b", ux.HTFiles[0].FileSAddress);
            // checkisMust is false when the attribute is missing, as in HTFiles entries.
            Assert.False(ux.HTFiles[0].checkisMust);
        }

        [Fact]
        public void DownloadUsesRangesResumesAndReportsCorruptFiles()
        {
            string dir = TempDir();
            using (var server = new RangeServer())
            {
                byte[] big = Payload(500000, 2);
                server.Files["/big.bin"] = big;
                // The whole file is fetched in ranged parts, and the check file is deleted once
                // the MD5 matches.
                Assert.Equal("True 下载完成", Download(server, "/big.bin", dir + "/big.bin", UpFile.MD5.GetMd5Hash(big)));
                Assert.Equal(big, File.ReadAllBytes(dir + "/big.bin"));
                Assert.Contains("/big.bin bytes=409600-499999", server.Ranges);
                Assert.False(File.Exists(dir + "/big.bin.upchk"));

                // A partial file with its check file is resumed from where it stopped.
                File.WriteAllBytes(dir + "/part.bin", big.Take(100000).ToArray());
                // The check file holds the encrypted join of the full file's MD5 and the partial
                // file's MD5. With it present, the download asks for bytes=100000- and appends the
                // rest.
                File.WriteAllText(dir + "/part.bin.upchk", UpFile.MD5.Encrypt(UpFile.MD5.GetMd5Hash(big) + UpFile.MD5.GetMd5Hash(big.Take(100000).ToArray())));
                server.Files["/part.bin"] = big;
                Assert.Equal("True 下载完成", Download(server, "/part.bin", dir + "/part.bin", UpFile.MD5.GetMd5Hash(big)));
                Assert.Equal(big, File.ReadAllBytes(dir + "/part.bin"));
                Assert.Contains("/part.bin bytes=100000-", server.Ranges);

                // Good bytes checked against a wrong expected MD5 end with false and the
                // corrupt-file message.
                Assert.Equal("False 文件已损坏", Download(server, "/big.bin", dir + "/bad.bin", UpFile.MD5.GetMd5Hash(new byte[] { 1 })));
            }

            // Replies without a length, or that end early, end the download with an error.
            foreach (string reply in new[] { "HTTP/1.1 200 OK\r\nTransfer-Encoding: chunked\r\n\r\n1\r\nA\r\n0\r\n\r\n", "HTTP/1.1 206 Partial\r\nContent-Length: 100\r\n\r\n0123456789" })
                foreach (bool threads in new[] { true, false })
                {
                    // Each bad reply is tried with the threaded download and with the
                    // single-stream download, and both must report failure. The 206 reply promises
                    // 100 bytes but sends 10.
                    var done = new ManualResetEventSlim();
                    bool ok = true;
                    var dl = new DownLoad("http://127.0.0.1:" + TransportTests.RawHttp(reply) + "/f", dir + "/f" + Guid.NewGuid(), "00", dir + "/f.upchk");
                    dl.DownEnd += (sender, str, isok) => { ok = isok; done.Set(); };
                    ThreadPool.QueueUserWorkItem(o => { if (threads) dl.ThreadStrat(UPForm.thcount); else dl.Start(); });
                    Assert.True(done.Wait(30000), reply + threads);
                    Assert.False(ok);
                }
        }

        static void SwapFiles(string app, List<Fileitem> files)
        {
            // filedirectory is static and is set to the app folder before the private UpFile
            // method runs on an UPStart whose constructor is never called; windows are closed
            // meanwhile, so a message box cannot block.
            typeof(UPStart).GetField("filedirectory").SetValue(null, app);
            var up = (UPStart)System.Runtime.Serialization.FormatterServices.GetUninitializedObject(typeof(UPStart));
            WithWindowsClosed(() => typeof(UPStart).GetMethod("UpFile", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(up, new object[] { files, false }));
        }

        static Fileitem Item(string path)
        {
            var doc = new XmlDocument();
            doc.LoadXml("<Fileitem FileDAddress=\"" + path + "\" />");
            // A Fileitem built from an element that carries only its destination path.
            return new Fileitem(doc.DocumentElement);
        }

        [Fact]
        public void SwapMovesOldFilesAsideAndRollsBackOnError()
        {
            string app = TempDir();
            Directory.CreateDirectory(app + "/newfile/sub");
            File.WriteAllText(app + "/a.txt", "old a");
            File.WriteAllText(app + "/newfile/a.txt", "new a");
            File.WriteAllText(app + "/newfile/sub/b.txt", "new b");
            // New files are staged under newfile with the same relative paths. The swap must put
            // them in place, create sub where needed and keep the old a.txt under oldfile.
            SwapFiles(app, new List<Fileitem> { Item("/a.txt"), Item("/sub/b.txt") });
            Assert.Equal("new a", File.ReadAllText(app + "/a.txt"));
            Assert.Equal("new b", File.ReadAllText(app + "/sub/b.txt"));
            Assert.Equal("old a", File.ReadAllText(app + "/oldfile/a.txt"));

            // The second new file is missing, so the swap fails and everything goes back.
            File.WriteAllText(app + "/newfile/a.txt", "newer a");
            // missing.txt has no staged copy, so the swap fails. a.txt keeps its previous content,
            // the staged newer copy stays in newfile, and oldfile ends up with no a.txt.
            SwapFiles(app, new List<Fileitem> { Item("/a.txt"), Item("/missing.txt") });
            Assert.Equal("new a", File.ReadAllText(app + "/a.txt"));
            Assert.Equal("newer a", File.ReadAllText(app + "/newfile/a.txt"));
            Assert.False(File.Exists(app + "/oldfile/a.txt"));
        }

        [Fact]
        public void RegistryVersionDecidesWhetherToUpdate()
        {
            Registry.LocalMachine.CreateSubKey(Uninstall).Close();
            // Writing Versions and then deleting it leaves the LanraNor key in place with no
            // value, so GetRegistData returns null.
            before.VeRegedit("Versions", "0");
            Registry.LocalMachine.OpenSubKey(Uninstall + @"\LanraNor\", true).DeleteValue("Versions");
            Assert.Null(before.GetRegistData("Versions"));
            using (var server = new RangeServer())
            {
                server.Files["/UpdateJH.txt"] = System.Text.Encoding.UTF8.GetBytes("<UpdateXml Versions=\"3.1\"><Files /></UpdateXml>");
                IWebProxy proxy = WebRequest.DefaultWebProxy;
                // Is_update reaches the update list through WebRequest's default proxy, which is
                // pointed at the RangeServer here and restored in finally.
                WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + server.Port);
                try
                {
                    // With no stored version, Is_update returns true and records 1.0.0.0. It stays
                    // true while the stored version differs from the list's 3.1.
                    Assert.True(before.Is_update());
                    Assert.Equal("1.0.0.0", before.GetRegistData("Versions"));
                    Assert.True(before.Is_update());
                    before.VeRegedit("Versions", "3.1");
                    // It turns false once the versions match, and it is also false when the list
                    // can no longer be fetched.
                    Assert.False(before.Is_update());
                    Assert.Null(before.GetRegistData("Nothing"));
                    server.Files.Clear();
                    Assert.False(before.Is_update());
                }
                finally { WebRequest.DefaultWebProxy = proxy; }
            }
        }

        [Fact]
        public void ShortcutIsWrittenOrItsFailureCaught()
        {
            string dir = TempDir();
            var up = (UPStart)System.Runtime.Serialization.FormatterServices.GetUninitializedObject(typeof(UPStart));
            // The .lnk is written as text. Target and icon paths use backslashes, the icon index 0
            // follows a comma, and the working directory keeps forward slashes.
            up.Kjfs(dir, "m", "/opt/app/", "VELBELIO.exe", "智能学堂");
            string lnk = File.ReadAllText(dir + "/智能学堂.lnk");
            Assert.Contains(@"TargetPath=\opt\app\VELBELIO.exe", lnk);
            Assert.Contains(@"IconLocation=\opt\app\VELBELIO.exe,0", lnk);
            Assert.Contains("WorkingDirectory=/opt/app/", lnk);
            // Writing into a folder that does not exist fails; the failure is caught, windows are
            // closed meanwhile, and no file appears.
            WithWindowsClosed(() => up.Kjfs(dir + "/missing", "m", "/opt/app/", "VELBELIO.exe", "x"));
            Assert.False(File.Exists(dir + "/missing/x.lnk"));
        }

        [Fact]
        public void ProgressArgsClampAndCiphersRoundTrip()
        {
            // Progress is the second argument as a percentage of the first: 512 of 2048 gives 25%,
            // and 11 of 10 is clamped to 100.
            Assert.Equal("25%", new DownLoadEventAges(2048, 512).ToString());
            Assert.Equal(25, new DownLoadEventAges(2048, 512).Value);
            Assert.Equal("100%", new DownLoadEventAges(10, 11).ToString());
            Assert.Equal(100, new DownLoadEventAges(10, 11).Value);

            string aesKey = "0123456789abcdef0123456789abcdef";
            Assert.Equal("升级", AES.Decode(AES.Encode("升级", aesKey), aesKey));
            // Decoding with the wrong key gives an empty string. DES does the same, while
            // Encryption.DesDecrypt gives null.
            Assert.Equal("", AES.Decode(AES.Encode("升级", aesKey), "fedcba9876543210fedcba9876543210"));
            Assert.Equal("升级", UpFile.DES.Decode(UpFile.DES.Encode("升级", "12345678"), "12345678"));
            Assert.Equal("", UpFile.DES.Decode(UpFile.DES.Encode("升级", "12345678"), "87654321"));
            // Keys longer than the base length still round trip.
            Assert.Equal("升级", AES.Decode(AES.Encode("升级", aesKey + "++"), aesKey + "++"));
            Assert.Equal("升级", UpFile.DES.Decode(UpFile.DES.Encode("升级", "12345678++"), "12345678++"));
            Assert.Equal("升级", UpFile.Encryption.DesDecrypt(UpFile.Encryption.DesEncrypt("升级")));
            Assert.Null(UpFile.Encryption.DesDecrypt(UpFile.Encryption.DesEncrypt("升级"), "zzzzzzzz"));
            Assert.Equal("900150983CD24FB0D6963F7D28E17F72", UpFile.Encryption.Encrypt("abc"));
            // MD5.Encrypt returns the digest as Base64, while GetMd5Hash and GetMD5HashFromFile
            // return uppercase hex.
            Assert.Equal("kAFQmDzST7DWlj99KOF/cg==", UpFile.MD5.Encrypt("abc"));
            Assert.Equal("900150983CD24FB0D6963F7D28E17F72", UpFile.MD5.GetMd5Hash(System.Text.Encoding.ASCII.GetBytes("abc")));
            string file = TempDir() + "/f";
            File.WriteAllText(file, "abc");
            Assert.Equal("900150983CD24FB0D6963F7D28E17F72", UpFile.MD5.GetMD5HashFromFile(file));
        }
    }
}
