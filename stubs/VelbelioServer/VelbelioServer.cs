// Stand-in for the product's back-end server, which is not part of this code. It is a plain echo
// server for the client stack (VELBELIO.MsgControl Request / HttpRequest), listening on 127.0.0.1 only:
//   UDP  - the project's own GARVEVAN Word in server mode; a request that waits for a reply gets its
//          own Params back on the same packet number, one that waits for none is pushed back to the
//          client as a server message of the same Fenum and Params.
//   HTTP - POST /Default.aspx with form field ZNParams; MessageEnum.Conn answers true, anything else
//          its Params list, as base64 text of the serialized reply.
// Usage: mono VelbelioServer.exe UDPPORT HTTPPORT
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web;
using VELBELIO.GARVEVAN;
using VELBELIO.Msg;

namespace VelbelioServer
{
    public class Server : IDisposable
    {
        public Word Udp;
        HttpListener http;

        public Server(int udpPort, int httpPort)
        {
            if (udpPort > 0)
            {
                Udp = new Word("127.0.0.1", udpPort, true);
                Udp.ReceiveEnd += Udp_ReceiveEnd;
            }
            if (httpPort > 0)
            {
                http = new HttpListener();
                http.Prefixes.Add("http://127.0.0.1:" + httpPort + "/");
                http.Start();
                new Thread(HttpLoop) { IsBackground = true }.Start();
            }
        }

        void Udp_ReceiveEnd(uint key, uint bnum, byte[] data, DataBuffEnum dbf)
        {
            Information inf = (Information)Serialized.Deserialize(data);
            Console.WriteLine("UDP " + key + "/" + bnum + ": " + inf.Fenum + " (" + inf.Params.Count + " params)");
            if (Udp.conn[key].ReceiveData.ContainsKey(bnum))
                Udp.Send(Serialized.Serialize(inf.Params), key, false, true, DataBuffEnum.Resive, bnum);
            else
                Udp.Send(Serialized.Serialize(inf), key, false, true, DataBuffEnum.Send, 0);
        }

        void HttpLoop()
        {
            while (http.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = http.GetContext(); }
                catch { return; }
                string form = new StreamReader(ctx.Request.InputStream).ReadToEnd();
                Information inf = (Information)Serialized.Deserialize(Convert.FromBase64String(HttpUtility.ParseQueryString(form)["ZNParams"]));
                Console.WriteLine("HTTP: " + inf.Fenum + " (" + inf.Params.Count + " params)");
                object reply = inf.Fenum == MessageEnum.Conn ? (object)true : inf.Params;
                byte[] body = Encoding.ASCII.GetBytes(Convert.ToBase64String(Serialized.Serialize(reply)));
                ctx.Response.ContentLength64 = body.Length;
                ctx.Response.OutputStream.Write(body, 0, body.Length);
                ctx.Response.Close();
            }
        }

        public void Dispose()
        {
            if (http != null) http.Close();
            if (Udp != null) Udp.Dispose();
        }

        static void Main(string[] args)
        {
            int udp = args.Length > 0 ? int.Parse(args[0]) : 6900;
            int httpPort = args.Length > 1 ? int.Parse(args[1]) : 8080;
            new Server(udp, httpPort);
            Console.WriteLine("Stand-in server on 127.0.0.1, UDP " + udp + ", HTTP " + httpPort);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
