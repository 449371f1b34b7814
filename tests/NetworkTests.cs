/*
 * Runs the messaging stack end to end against a real server in the same process. It covers UDP
 * calls through Request and HTTP calls through HttpRequest, plus header encoding, packet
 * reassembly, download endings, logging and JSON lookup. xUnit's class fixture gives every
 * NetworkTests test the same ServerFixture, so those tests share one server on two free ports and
 * one connection store file. Replies and pushes arrive through callbacks, so tests block on events
 * that have timeouts and fail rather than hang. Tests that lower global Config timeouts restore
 * them in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using VELBELIO.GARVEVAN;
using VELBELIO.Msg;
using VELBELIO.MsgControl;
using Xunit;

namespace VELBELIO.Tests
{
    /// <summary>
    /// Implements IPro by writing each add, set and delete call into Seen as text, and by
    /// signalling TimedOut when a request times out.
    /// </summary>
    public class RecordingPro : IPro
    {
        /// <summary>
        /// Every write locks the list, so callbacks that arrive together cannot corrupt it; entries
        /// look like "add 1", "set 100" or "del".
        /// </summary>
        public List<string> Seen = new List<string>();
        public ManualResetEventSlim TimedOut = new ManualResetEventSlim();
        public uint TimeOutNum;
        public void AddProItem(uint key, uint num, string Title, string Prostr, int Provalue) { lock (Seen) Seen.Add("add " + Provalue); }
        public void DelProItem(uint key, uint num) { lock (Seen) Seen.Add("del"); }
        public void SetProItem(uint key, uint num, string Prostr, int Provalue) { lock (Seen) Seen.Add("set " + Provalue); }
        /// <summary>
        /// The number is stored before the event is set, so a test that waits on TimedOut and then
        /// reads TimeOutNum sees this request's number.
        /// </summary>
        public void TimeOutProItem(uint key, uint num, string Prostr, object obj, bool notsendto) { TimeOutNum = num; TimedOut.Set(); }
        public void ShowMsg(string msg) { }
        public void TestMsg(string msg) { }
    }

    public class ServerFixture : IDisposable
    {
        /// <summary>
        /// Both ports are chosen once when the fixture is built, and the same numbers are given to
        /// the server and to every client in the class.
        /// </summary>
        public int UdpPort = FreePort(true), HttpPort = FreePort(false);
        public VelbelioServer.Server Server;

        public ServerFixture()
        {
            // Removes the connection store file before the server starts, so each fixture begins
            // without an earlier run's saved file.
            File.Delete("conndb.dll");
            Server = new VelbelioServer.Server(UdpPort, HttpPort);
        }

        /// <summary>
        /// Binding to port 0 lets the OS choose an unused port. UDP reads the port from the socket
        /// and TCP from a loopback listener; both close before returning, so the port is free but
        /// not held.
        /// </summary>
        public static int FreePort(bool udp)
        {
            if (udp) using (var c = new UdpClient(0)) return ((IPEndPoint)c.Client.LocalEndPoint).Port;
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public void Dispose() { Server.Dispose(); }
    }

    public class NetworkTests : IClassFixture<ServerFixture>
    {
        ServerFixture fx;
        public NetworkTests(ServerFixture fx) { this.fx = fx; }

        /// <summary>
        /// Turns a callback-style call into a blocking one. start receives a setter that stores the
        /// result and sets done, and the test fails with "no answer" after 20 seconds. For example,
        /// Wait&lt;object&gt;(cb =&gt; req.InvokeToServer(..., o =&gt; cb(o), ...)) returns
        /// whatever object the reply callback received.
        /// </summary>
        static T Wait<T>(Action<Action<T>> start)
        {
            T result = default(T);
            var done = new ManualResetEventSlim();
            start(r => { result = r; done.Set(); });
            Assert.True(done.Wait(20000), "no answer");
            return result;
        }

        [Fact]
        public void RequestOverUdpGetsRepliesPushesAndVoidCallback()
        {
            // Building a Request connects to the fixture's UDP port; RequestToSilentPortThrows
            // shows the constructor throws when nothing answers.
            var req = new Request("127.0.0.1", fx.UdpPort);
            var pro = new RecordingPro();
            // The Test message must come back with its parameter list unchanged, and the progress
            // sink must have received an add, a set and a delete.
            var reply = Wait<object>(cb => req.InvokeToServer(MessageEnum.Test, new List<object> { "abc", 7 }, o => cb(o), pro, "t"));
            Assert.Equal(new List<object> { "abc", 7 }, reply);
            Assert.Contains("add 1", pro.Seen);
            Assert.Contains("set 100", pro.Seen);
            Assert.Contains("del", pro.Seen);

            // 5000 random bytes from seed 1 are the same on every run and check that a larger
            // binary parameter comes back byte for byte.
            var big = new byte[5000];
            new Random(1).NextBytes(big);
            var bigReply = (List<object>)Wait<object>(cb => req.InvokeToServer(MessageEnum.Test, new List<object> { big }, o => cb(o), null, ""));
            Assert.Equal(big, (byte[])bigReply[0]);

            var pushes = new List<Information>();
            var twoPushes = new CountdownEvent(2);
            // Server pushes arrive through OtherRequest on another thread, so pushes is locked;
            // the countdown lets the test go on after exactly two pushes.
            req.OtherRequest += (key, bnum, obj) => { lock (pushes) pushes.Add((Information)obj); twoPushes.Signal(); };
            // On UDP, VoidToServer's callback receives the sent Information itself rather than a
            // reply, as the Fenum check shows.
            var sent = Wait<object>(cb => req.VoidToServer(MessageEnum.Login_Exit, new List<object> { "bye" }, o => cb(o), null, ""));
            Assert.Equal(MessageEnum.Login_Exit, ((Information)sent).Fenum);
            // This overload has no callback. Both this message and the earlier Login_Exit are then
            // expected back as pushes.
            req.InvokeToServer(MessageEnum.Say_sayInfoToTeacher, new List<object> { "hi" });
            Assert.True(twoPushes.Wait(20000));
            Assert.Contains(pushes, p => p.Fenum == MessageEnum.Say_sayInfoToTeacher && (string)p.Params[0] == "hi");
            Assert.Contains(pushes, p => p.Fenum == MessageEnum.Login_Exit && (string)p.Params[0] == "bye");

            // The store is deleted first, so the text read below comes only from this save() call.
            // The file lists keys separated by commas, and this connection's key must be among
            // them.
            File.Delete("conndb.dll");
            fx.Server.Udp.conn.save();
            Assert.Contains(req.GetKey().ToString(), File.ReadAllText("conndb.dll").Split(','));
            // A Connect built with true loads the saved store, and indexing it by the key must
            // find this connection.
            var reloaded = new Connect("127.0.0.1", 0, true);
            Assert.NotNull(reloaded[req.GetKey()]);
            reloaded.Dispose();
            // Removes the store again so later fixtures don't start with it.
            File.Delete("conndb.dll");
        }

        [Fact]
        public void RequestToSilentPortThrows()
        {
            // Both settings are global, so they are saved and restored in finally. Lowering them
            // to 100 and 3 makes the connect attempt give up quickly.
            int timeout = Config.LinkTimeOut, count = Config.LinkTimeOutCount;
            Config.LinkTimeOut = 100; Config.LinkTimeOutCount = 3;
            try
            {
                // A port just freed by FreePort has no listener. The constructor's attempts all go
                // unanswered, and it throws a plain Exception carrying the fixed message.
                var ex = Assert.Throws<Exception>(() => new Request("127.0.0.1", ServerFixture.FreePort(true)));
                Assert.Equal("连接失败", ex.Message);
            }
            finally { Config.LinkTimeOut = timeout; Config.LinkTimeOutCount = count; }
        }

        [Fact]
        public void HttpRequestInvokesVoidsAndThrowsWhenNoServer()
        {
            // The number passed here is the value later given as the first argument to
            // SendTimeOutBag and RemoveRequest (13 in the resend test); each test uses its own.
            var req = new HttpRequest("127.0.0.1:" + fx.HttpPort, 11);
            var reply = Wait<object>(cb => req.InvokeToServer(MessageEnum.Test, new List<object> { "x", 1 }, o => cb(o), null, ""));
            Assert.Equal(new List<object> { "x", 1 }, reply);
            // On HTTP, VoidToServer's callback receives null. The lambda turns that into a string,
            // so Wait<string> can report which case happened.
            var voidDone = Wait<string>(cb => req.VoidToServer(MessageEnum.Test, new List<object>(), o => cb(o == null ? "null" : "obj"), null, ""));
            Assert.Equal("null", voidDone);
            // A TCP port with no listener and a host string that can't be used both fail in the
            // constructor with the same message.
            var ex = Assert.Throws<Exception>(() => new HttpRequest("127.0.0.1:" + ServerFixture.FreePort(false), 12));
            Assert.Equal("连接失败", ex.Message);
            Assert.Equal("连接失败", Assert.Throws<Exception>(() => new HttpRequest("bad host", 15)).Message);
        }

        [Fact]
        public void HttpRequestKeepsFailedRequestAndResendsIt()
        {
            int port = ServerFixture.FreePort(false);
            // A private server on its own port can be stopped and started again without touching
            // the shared fixture.
            var server = new VelbelioServer.Server(0, port);
            var req = new HttpRequest("127.0.0.1:" + port, 13);
            // Disposing right after the connect leaves req pointing at a port with no server, so
            // the next call cannot complete.
            server.Dispose();

            var pro = new RecordingPro();
            object reply = null;
            var got = new ManualResetEventSlim();
            req.InvokeToServer(MessageEnum.Test, new List<object> { "again" }, o => { reply = o; got.Set(); }, pro, "");
            // With no server the request times out. The sink gets TimeOutProItem with the
            // request's number, and the reply callback never runs.
            Assert.True(pro.TimedOut.Wait(20000));
            Assert.False(got.IsSet);

            // A new server on the same port lets the kept request be sent again.
            server = new VelbelioServer.Server(0, port);
            try
            {
                // SendTimeOutBag(key, number) sends the stored request again and returns true; the
                // original callback then receives the echoed parameters.
                Assert.True(req.SendTimeOutBag(13, pro.TimeOutNum));
                Assert.True(got.Wait(20000));
                Assert.Equal(new List<object> { "again" }, reply);
                // After RemoveRequest the stored request is gone, so a second resend returns
                // false.
                req.RemoveRequest(13, pro.TimeOutNum);
                Assert.False(req.SendTimeOutBag(13, pro.TimeOutNum));
            }
            finally { server.Dispose(); }
        }
    }

    public class TransportTests
    {
        //每个连接都回同一个原始HTTP响应的服务器
        internal static int RawHttp(string response)
        {
            // The listener binds port 0 and is never stopped. Its accept loop runs on a background
            // thread, so it ends with the test process. Each request is read once, up to 64 KiB,
            // and ignored; the fixed reply is written and the using block closes the connection.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            new Thread(() =>
            {
                while (true)
                    using (var c = l.AcceptTcpClient())
                    {
                        c.GetStream().Read(new byte[65536], 0, 65536);
                        byte[] b = System.Text.Encoding.ASCII.GetBytes(response);
                        c.GetStream().Write(b, 0, b.Length);
                    }
            }) { IsBackground = true }.Start();
            return ((IPEndPoint)l.LocalEndpoint).Port;
        }

        [Fact]
        public void HttpDownloadsEndOnUnsizedShortOrErrorReplies()
        {
            // The chunked reply has no Content-Length. The second reply promises 100 bytes but
            // sends 10. Each must end the download with a DownEnum other than DownEnd.
            foreach (string reply in new[] { "HTTP/1.1 200 OK\r\nTransfer-Encoding: chunked\r\n\r\n1\r\nA\r\n0\r\n\r\n",
                "HTTP/1.1 200 OK\r\nContent-Length: 100\r\n\r\n0123456789" })
            {
                var dl = new DownData.DownLoad("http://127.0.0.1:" + RawHttp(reply) + "/Default.aspx", new byte[] { 1 }, 1);
                var ended = new ManualResetEventSlim();
                // result starts as DownEnd, so the check below passes only if the event reported
                // some other value.
                DownData.DownEnum result = DownData.DownEnum.DownEnd;
                dl.DownEnd += (sender, de, isok, num, msg) => { result = de; ended.Set(); };
                // Start is queued to the thread pool, which leaves the test thread free to wait on
                // DownEnd with a timeout.
                ThreadPool.QueueUserWorkItem(o => dl.Start());
                Assert.True(ended.Wait(30000), reply);
                Assert.NotEqual(DownData.DownEnum.DownEnd, result);
            }
            // A server that answers with an unexpected 4-byte body must make the HttpRequest
            // constructor fail within 30 seconds instead of hanging.
            var watch = System.Diagnostics.Stopwatch.StartNew();
            var ex = Assert.Throws<Exception>(() => new HttpRequest("127.0.0.1:" + RawHttp("HTTP/1.1 200 OK\r\nContent-Length: 4\r\n\r\n!!!!"), 14));
            Assert.Equal("连接失败", ex.Message);
            Assert.True(watch.ElapsedMilliseconds < 30000);
        }

        [Fact]
        public void HeaderRoundTripFlipsDirection()
        {
            // CreateHread encodes a DataBag into header bytes and Analysis decodes them. Command,
            // index, key, packet number and data survive the round trip, but the direction comes
            // back flipped: Send becomes Resive.
            var bag = DataAnalysis.Analysis(DataAnalysis.CreateHread(new DataBag(CommandEnum.DataInfo, DataBuffEnum.Send, 5, 7, 9, new byte[] { 1, 2 })));
            Assert.Equal(CommandEnum.DataInfo, bag.Comm);
            Assert.Equal(5u, bag.Index);
            Assert.Equal(7u, bag.Key);
            Assert.Equal(9u, bag.Bagnum);
            Assert.Equal(DataBuffEnum.Resive, bag.SendOrResive);
            Assert.Equal(new byte[] { 1, 2 }, bag.Data);

            // The largest key and packet number, with null data, check that the header holds the
            // maximum values and that an empty payload decodes as null; here Resive flips to Send.
            bag = DataAnalysis.Analysis(DataAnalysis.CreateHread(new DataBag(CommandEnum.ReviceOver, DataBuffEnum.Resive, 0, Config.MaxKey, Config.MaxBagNum, null)));
            Assert.Equal(CommandEnum.ReviceOver, bag.Comm);
            Assert.Equal(Config.MaxKey, bag.Key);
            Assert.Equal(Config.MaxBagNum, bag.Bagnum);
            Assert.Equal(DataBuffEnum.Send, bag.SendOrResive);
            Assert.Null(bag.Data);
            // A one-byte input decodes to Unknown rather than throwing.
            Assert.Equal(CommandEnum.Unknown, DataAnalysis.Analysis(new byte[] { 1 }).Comm);
        }

        [Fact]
        public void WordLinkReturnsWhenDisposed()
        {
            var w = new Word("127.0.0.1", 0, false);
            // Link runs on a task against a UDP port with no listener, and would otherwise keep
            // trying.
            var link = System.Threading.Tasks.Task.Run(() => w.Link("127.0.0.1", ServerFixture.FreePort(true)));
            Thread.Sleep(500);
            // Disposing the Word after half a second must make Link return 0 within 15 seconds.
            w.Dispose();
            Assert.True(link.Wait(15000));
            Assert.Equal(0u, link.Result);
        }

        [Fact]
        public void BufferReassemblesOutOfOrderAndListsMissingPackets()
        {
            var buf = new DataBuffer(0, false);
            // Before RCount is set, the missing list is "-1,".
            Assert.Equal("-1,", buf.GetNotReceiveNum());
            buf.RCount = 3;
            Assert.Null(buf.AddReceiveData(2, new byte[] { 5 }, false));
            // With RCount 3 and only packet 2 received, packets 0 and 1 are listed, each followed
            // by a comma.
            Assert.Equal("0,1,", buf.GetNotReceiveNum());
            Assert.Null(buf.AddReceiveData(0, new byte[] { 1, 2 }, false));
            // The call that fills the last gap returns the payloads joined in index order: {1,2} +
            // {3,4} + {5} gives {1,2,3,4,5}. Calls before that return null.
            Assert.Equal(new byte[] { 1, 2, 3, 4, 5 }, buf.AddReceiveData(1, new byte[] { 3, 4 }, false));
            Assert.True(buf.ReceviesBag);
            Assert.Null(buf.GetNotReceiveNum());
            // Once the message is complete, the missing list is null and a repeated packet returns
            // null.
            Assert.Null(buf.AddReceiveData(1, new byte[] { 3, 4 }, false));
        }

        [Fact]
        public void DebugLogAppends()
        {
            // Deleting log.txt first means the order found below comes from these two calls.
            File.Delete("log.txt");
            DebugControl.Log("first");
            DebugControl.Log("second");
            string text = File.ReadAllText("log.txt");
            Assert.True(text.IndexOf("first") < text.IndexOf("second") && text.IndexOf("first") >= 0);
        }

        [Fact]
        public void JsonParsersFindValues()
        {
            var json = new JsonControl();
            // GetValue_SimpleJson finds flat string values by key, and the colon inside 12:30 must
            // not cut the value short.
            Assert.Equal("12:30", json.GetValue_SimpleJson("{\"a\":\"1\",\"time\":\"12:30\"}", "time"));
            Assert.Equal("1", json.GetValue_SimpleJson("{\"a\":\"1\",\"time\":\"12:30\"}", "a"));
            // A missing key gives an empty string.
            Assert.Equal("", json.GetValue_SimpleJson("{\"a\":\"1\"}", "b"));
            string nested = "{\"a\":\"x\",\"arr\":[1,2],\"b\":\"y\"}";
            // GetValue_SecondaryJson returns non-string values as raw text, so an array keeps its
            // brackets. Keys that come after nested objects or arrays are still found.
            Assert.Equal("[1,2]", json.GetValue_SecondaryJson(nested, "arr"));
            Assert.Equal("y", json.GetValue_SecondaryJson(nested, "b"));
            Assert.Equal("x", json.GetValue_SecondaryJson(nested, "a"));
            string deep = "{\"o\":{\"p\":1,\"q\":2},\"b\":\"y\",\"t\":\"12:30\",\"arr\":[\"a\",\"b\"]}";
            Assert.Equal("y", json.GetValue_SecondaryJson(deep, "b"));
            Assert.Equal("12:30", json.GetValue_SecondaryJson(deep, "t"));
            Assert.Equal("[\"a\",\"b\"]", json.GetValue_SecondaryJson(deep, "arr"));
        }
    }
}
