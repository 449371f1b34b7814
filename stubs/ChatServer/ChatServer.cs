// Stand-in for the chat server, which is not part of this code: a small relay on 127.0.0.1 for the
// native chat library stand-in (stubs/znchat). It keeps logins and online states, relays text and
// quiver messages, and stores uploaded files under a server name for download. Lines are
// tab-separated; message text and file data travel as hex.
// Usage: mono ChatServer.exe [PORT]   (default 9100)
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace ChatServer
{
    public class Server
    {
        class Client
        {
            public string Id;
            public StreamWriter Out;
            public string[] Watch = new string[0];
            public Dictionary<string, MemoryStream> Uploads = new Dictionary<string, MemoryStream>();
            public void Send(string line) { lock (this) { Out.Write(line + "\n"); Out.Flush(); } }
        }

        readonly Dictionary<string, Client> online = new Dictionary<string, Client>();
        readonly Dictionary<string, byte[]> files = new Dictionary<string, byte[]>();
        readonly TcpListener listener;
        public int Port { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }

        public Server(int port)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient tcp;
                    try { tcp = listener.AcceptTcpClient(); } catch { return; }
                    new Thread(() => Serve(tcp)) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop() { listener.Stop(); }

        static string Json(string s)
        {
            var sb = new StringBuilder("\"");
            foreach (char c in s)
            {
                if (c == '"' || c == '\\') sb.Append('\\').Append(c);
                else if (c < ' ') sb.AppendFormat("\\u{0:x4}", (int)c);
                else sb.Append(c);
            }
            return sb.Append('"').ToString();
        }

        static byte[] Hex(string hex)
        {
            var b = new byte[hex.Length / 2];
            for (int i = 0; i < b.Length; i++) b[i] = Convert.ToByte(hex.Substring(2 * i, 2), 16);
            return b;
        }

        static string Now() { return DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"); }

        string States(string[] ids)
        {
            lock (online) return "{" + string.Join(",", ids.Select(id => Json(id) + ":" + (online.ContainsKey(id) ? 1 : 0))) + "}";
        }

        void PushStates()
        {
            List<Client> all;
            lock (online) all = online.Values.ToList();
            foreach (Client c in all) if (c.Watch.Length > 0) c.Send("STATES\t" + States(c.Watch));
        }

        /// <summary>Relays a message to its target; returns whether the target is online.</summary>
        bool Relay(Client from, string to, string type, string msgJson)
        {
            Client target;
            lock (online) online.TryGetValue(to, out target);
            if (target == null) return false;
            target.Send("RECV\t{\"from\":" + Json(from.Id) + ",\"to\":" + Json(to) + ",\"msg\":" + msgJson + ",\"msgtype\":" + Json(type) + ",\"time\":" + Json(Now()) + "}");
            return true;
        }

        void Serve(TcpClient tcp)
        {
            var client = new Client { Out = new StreamWriter(tcp.GetStream(), new UTF8Encoding(false)) };
            var reader = new StreamReader(tcp.GetStream(), new UTF8Encoding(false));
            try
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    string[] f = line.Split('\t');
                    switch (f[0])
                    {
                        case "LOGIN":
                            if (f[1] == "") { client.Send("LOGIN\t0\tempty id"); break; }
                            client.Id = f[1];
                            lock (online) online[client.Id] = client;
                            Console.WriteLine("login " + client.Id);
                            client.Send("LOGIN\t1\t{\"uid\":" + Json(client.Id) + ",\"name\":" + Json(client.Id) + "}");
                            PushStates();
                            break;
                        case "STATES":
                            client.Watch = f[1].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                            client.Send("STATES\t" + States(client.Watch));
                            break;
                        case "MSG":
                            bool ok = Relay(client, f[2], f[3], Json(Encoding.UTF8.GetString(Hex(f[4]))));
                            Console.WriteLine(client.Id + " -> " + f[2] + " " + f[3] + (ok ? "" : " (refused)"));
                            client.Send("SENT\t" + f[2] + "\t" + f[3] + "\t" + (ok ? 1 : 0) + "\t" + f[1] + "\t" + Now());
                            break;
                        case "FPUT":
                            if (f[2] == "begin") client.Uploads[f[1]] = new MemoryStream();
                            else { byte[] b = Hex(f[2]); client.Uploads[f[1]].Write(b, 0, b.Length); }
                            break;
                        case "FEND":
                            byte[] data = client.Uploads[f[1]].ToArray();
                            client.Uploads.Remove(f[1]);
                            string server = "FSCFile_" + Guid.NewGuid().ToString("N").Substring(0, 16).ToUpper() + "_" + client.Id + "_" + DateTime.Now.ToString("yyyy-MM-dd-HH");
                            string node = "{\"filetype\":" + Json(Path.GetExtension(f[3]).TrimStart('.')) + ",\"filesize\":" + data.Length + ",\"from\":" + Json(client.Id) +
                                ",\"servername\":" + Json(server) + ",\"sourcename\":" + Json(f[3]) + ",\"type\":\"file\"}";
                            lock (files) files[server] = data;
                            bool sent = Relay(client, f[2], "file", node);
                            Console.WriteLine(client.Id + " -> " + f[2] + " file " + f[3] + " as " + server);
                            client.Send("SENT\t" + f[2] + "\tfile\t" + (sent ? 1 : 0) + "\t" + f[1] + "\t" + Now());
                            break;
                        case "FGET":
                            byte[] file;
                            lock (files) files.TryGetValue(f[2], out file);
                            if (file == null) { client.Send("FERR\t" + f[1]); break; }
                            int off = 0;
                            do
                            {
                                int n = Math.Min(8192, file.Length - off);
                                client.Send("FDATA\t" + f[1] + "\t" + file.Length + "\t" + BitConverter.ToString(file, off, n).Replace("-", ""));
                                off += n;
                            } while (off < file.Length);
                            break;
                    }
                }
            }
            catch (Exception e) { Console.WriteLine("client " + client.Id + ": " + e.Message); }
            if (client.Id != null)
            {
                lock (online) if (online.ContainsKey(client.Id) && online[client.Id] == client) online.Remove(client.Id);
                PushStates();
            }
            tcp.Close();
        }

        static void Main(string[] args)
        {
            var server = new Server(args.Length > 0 ? int.Parse(args[0]) : 9100);
            Console.WriteLine("chat server on 127.0.0.1:" + server.Port);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
