/*
 * A console client that connects over UDP and then over HTTP, and sends the same three requests on
 * each connection. The first is InvokeToServer with a reply callback, the second is VoidToServer
 * with a callback, and the third is InvokeToServer with no callback. ConsolePro prints the
 * progress events the request layer reports to it. Run waits on a CountdownEvent of four: two
 * signals come from the callbacks and two from pushed server messages on the UDP Request. For an
 * HttpRequest, Run adds the two missing signals itself.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using VELBELIO.Msg;
using VELBELIO.MsgControl;

namespace ClientExample
{
    /// <summary>
    /// Prints the progress that the request layer reports.
    /// </summary>
    class ConsolePro : IPro
    {
        public void AddProItem(uint key, uint num, string Title, string Prostr, int Provalue) { Console.WriteLine("  [" + Title + " " + key + "/" + num + "] " + Prostr + " " + Provalue); }
        public void DelProItem(uint key, uint num) { Console.WriteLine("  [" + key + "/" + num + "] done"); }
        public void SetProItem(uint key, uint num, string Prostr, int Provalue) { Console.WriteLine("  [" + key + "/" + num + "] " + Prostr + " " + Provalue); }
        public void TimeOutProItem(uint key, uint num, string Prostr, object obj, bool notsendto) { Console.WriteLine("  [" + key + "/" + num + "] " + Prostr); }
        public void ShowMsg(string msg) { Console.WriteLine("  " + msg); }
        public void TestMsg(string msg) { Console.WriteLine("  " + msg); }
    }

    /// <summary>
    /// Usage: ClientExample.exe UDPHOST:PORT HTTPHOST:PORT [text]
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            // The first argument must be HOST:PORT. A missing argument or a missing colon makes
            // this line or int.Parse throw.
            string[] udp = args[0].Split(':');
            string text = args.Length > 2 ? args[2] : "hello";
            IPro pro = new ConsolePro();

            Request udpRequest = new Request(udp[0], int.Parse(udp[1]));
            Console.WriteLine("UDP connected, key " + udpRequest.GetKey());
            Run("UDP", udpRequest, pro, text);

            // args[1] is passed whole to HttpRequest, unlike the UDP address, which is split into
            // host and port.
            HttpRequest httpRequest = new HttpRequest(args[1], 1);
            Console.WriteLine("HTTP connected");
            Run("HTTP", httpRequest, pro, text);
        }

        static void Run(string name, IRequest request, IPro pro, string text)
        {
            CountdownEvent done = new CountdownEvent(4);
            RequestOtherEvent push = (key, bnum, obj) =>
            {
                // The cast assumes every push carries an Information. Any other object would throw
                // InvalidCastException inside the handler.
                Information inf = (Information)obj;
                Console.WriteLine(name + " push " + inf.Fenum + ": " + string.Join(", ", inf.Params));
                done.Signal();
            };
            // The handler is attached before any request is sent, so a push that arrives right
            // after the first send is still counted.
            if (request is Request) ((Request)request).OtherRequest += push;

            request.InvokeToServer(MessageEnum.Test, new List<object> { text, 42 }, obj =>
            {
                Console.WriteLine(name + " reply: " + string.Join(", ", (List<object>)obj));
                done.Signal();
            }, pro, "invoke");
            request.VoidToServer(MessageEnum.Login_Exit, new List<object> { text }, obj =>
            {
                Console.WriteLine(name + " void callback: " + (obj is Information ? ((Information)obj).Fenum.ToString() : "sent"));
                done.Signal();
            }, pro, "void");
            request.InvokeToServer(MessageEnum.Say_sayInfoToTeacher, new List<object> { text + " (fire and forget)" });
            // No push handler is attached for HttpRequest, so these two signals let the count
            // reach zero.
            if (!(request is Request)) done.Signal(2);
            // Wait returns false if the count hasn't reached zero after 30000 ms (30 s). The
            // program only prints that and then returns.
            if (!done.Wait(30000)) Console.WriteLine(name + ": timed out");
        }
    }
}
