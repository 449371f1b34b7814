/*
 * An end-to-end test of the chat client stack. It starts the ChatServer relay on a port the OS
 * picks, publishes that port in ZNCHAT_SERVER, and launches ZNChatApi.exe under mono as a second
 * client, which inherits the variable and is driven through its standard input and output.
 * RecordingChat turns each callback into a text line in a shared list, and WaitFor blocks until a
 * line matches. This keeps the steps in order: login, online states, text, quiver, a message to an
 * absent user, a file round trip, and three failure cases. The finally block kills the child
 * process and stops the listener even when an assertion fails.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;
using ZNChatApi;

namespace VELBELIO.Tests
{
    class RecordingChat : ChatApIInterface
    {
        public List<string> Events = new List<string>();
        /// <summary>
        /// Callbacks may come from other threads, so adding an event and calling PulseAll both
        /// happen under the lock that WaitFor holds. Each add wakes every waiter to rescan the
        /// list.
        /// </summary>
        void Add(string e) { lock (Events) { Events.Add(e); Monitor.PulseAll(Events); } }

        public string WaitFor(Func<string, bool> match)
        {
            // The deadline is fixed once, so repeated wake-ups with no match still end near 20
            // seconds. When Monitor.Wait returns false, the test fails and lists every event
            // received so far.
            DateTime end = DateTime.Now.AddSeconds(20);
            lock (Events)
                while (true)
                {
                    // This scans the whole list, so an event recorded before WaitFor was called
                    // still matches.
                    string found = Events.FirstOrDefault(match);
                    if (found != null) return found;
                    Assert.True(Monitor.Wait(Events, end - DateTime.Now), "no event; got: " + string.Join(" | ", Events));
                }
        }

        public override void OnNetEventCallBack(NetEvent net_event) { Add("net " + net_event); }
        public override void OnUpdateOnlineState(string states_str) { Add("states " + states_str); }
        public override void OnLoginCallBack(LoginResult ls, string des) { Add("login " + ls + " " + des); }
        public override void OnRecvMsgCallBack(string des) { Add("recv " + des); }
        public override void OnSendMsgCallBack(string to_id, string msg_type, int is_send_ok, int msg_id, string send_time) { Add("sent " + to_id + " " + msg_type + " " + is_send_ok + " " + msg_id); }
        public override void OnSendFilePercentCallBack(double percent, int msg_id) { Add("sendpct " + msg_id + " " + percent); }
        public override void OnRecvFilePercentCallBack(double percent, string file_id) { Add("recvpct " + file_id + " " + percent); }
        public override void OnRecvFileEndCallBack(string file_id, FileTransmitEvent result_code) { Add("recvend " + file_id + " " + result_code); }
    }

    public class ChatTests
    {
        [Fact]
        public void ChatClientsTalkAndTransferFiles()
        {
            var server = new ChatServer.Server(0);
            Environment.SetEnvironmentVariable("ZNCHAT_SERVER", "127.0.0.1:" + server.Port);
            string bin = Path.GetDirectoryName(typeof(ChatTests).Assembly.Location);
            var psi = new ProcessStartInfo("mono", "ZNChatApi.exe") { WorkingDirectory = bin, UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
            var console = Process.Start(psi);
            var printed = new List<string>();
            console.OutputDataReceived += (s, e) => { if (e.Data != null) lock (printed) printed.Add(e.Data); };
            console.BeginOutputReadLine();
            Func<string, string> waitPrinted = text =>
            {
                for (int i = 0; i < 200; i++) { lock (printed) { string l = printed.FirstOrDefault(p => p.Contains(text)); if (l != null) return l; } Thread.Sleep(100); }
                throw new Exception("not printed: " + text);
            };
            try
            {
                var me = new RecordingChat();
                me.Login("2");
                me.WaitFor(e => e == "login LoginSuccess {\"uid\":\"2\",\"name\":\"2\"}");
                // Checks that NetConnecting was recorded before NetConnected.
                Assert.True(me.Events.IndexOf("net NetConnecting") < me.Events.IndexOf("net NetConnected"));
                console.StandardInput.WriteLine("3");
                console.StandardInput.WriteLine("2");
                waitPrinted("LoginSuccess");
                me.InitUsersForOnlineState("2,3");
                // Both ids show 1 because user 2 and the console client, which sent "3", are both
                // logged in to the relay.
                me.WaitFor(e => e == "states {\"2\":1,\"3\":1}");

                me.SendMsg("你好 \"3\"", "3", 1);
                me.WaitFor(e => e == "sent 3 text 1 1");
                waitPrinted("\"from\":\"2\",\"to\":\"3\",\"msg\":\"你好 \\\"3\\\"\",\"msgtype\":\"text\"");
                console.StandardInput.WriteLine("hi two");
                me.WaitFor(e => e.StartsWith("recv {\"from\":\"3\",\"to\":\"2\",\"msg\":\"hi two\",\"msgtype\":\"text\""));
                me.SendQuiver("3", 2);
                me.WaitFor(e => e == "sent 3 quiver 1 2");
                waitPrinted("\"msgtype\":\"quiver\"");
                // Id 99 never logs in, so the relay can't deliver the message and the send
                // callback reports is_send_ok 0 for message id 3.
                me.SendMsg("anyone?", "99", 3);
                me.WaitFor(e => e == "sent 99 text 0 3");

                string dir = Path.Combine(Path.GetTempPath(), "chat-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(dir + "/in");
                // Uses 30000 bytes from a fixed seed, so every run sends the same data. This is
                // more than the relay's 8192-byte download chunk, so the download arrives in four
                // pieces: 3 × 8192 + 5424.
                byte[] data = new byte[30000];
                new Random(3).NextBytes(data);
                File.WriteAllBytes(dir + "/photo.jpg", data);
                me.SendFile(dir + "/photo.jpg", "3", 4);
                me.WaitFor(e => e == "sendpct 4 100");
                me.WaitFor(e => e == "sent 3 file 1 4");
                string line = waitPrinted("\"msgtype\":\"file\"");
                // The +6 skips the six characters of "msg":. The substring runs up to ,"msgtype"
                // and yields the file node the relay sent to the console client, including the
                // server name that RecvFile downloads.
                int start = line.IndexOf("\"msg\":") + 6;
                string node = line.Substring(start, line.IndexOf(",\"msgtype\"") - start);
                Assert.Contains("\"filesize\":30000", node);
                me.RecvFile(dir + "/in", node, "f1");
                me.WaitFor(e => e == "recvend f1 TransmitOk");
                // WaitFor scans every recorded event, so awaiting recvend before recvpct 100
                // doesn't require them to arrive in that order.
                me.WaitFor(e => e == "recvpct f1 100");
                Assert.Equal(data, File.ReadAllBytes(dir + "/in/photo.jpg"));

                // The local file does not exist, so the send of message id 5 reports is_send_ok 0.
                me.SendFile(dir + "/missing.jpg", "3", 5);
                me.WaitFor(e => e == "sent 3 file 0 5");
                // Changing the server-name prefix means the relay has no stored file under that
                // name, and the client reports TransmitFailed_ServerRefush.
                me.RecvFile(dir + "/in", node.Replace("FSCFile_", "Unknown_"), "f2");
                me.WaitFor(e => e == "recvend f2 TransmitFailed_ServerRefush");
                // The target directory does not exist, so saving the file fails and the client
                // reports TransmitFailed_SaveFileError.
                me.RecvFile(dir + "/no/such/dir", node, "f3");
                me.WaitFor(e => e == "recvend f3 TransmitFailed_SaveFileError");
            }
            finally
            {
                console.Kill();
                server.Stop();
            }
        }
    }
}
