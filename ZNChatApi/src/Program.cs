using System;
using ZNChatApi;

namespace ZNChatApi
{
    class Program
    {
        /// <summary>
        /// Reads the user's own id and one target id, logs in, then sends every typed line to that
        /// target until the input ends.
        /// </summary>
        static void Main(string[] args)
        {
            Console.WriteLine("输入登陆的id:");
            var str_id = Console.ReadLine();
            Console.WriteLine("输入对方的id:");
            string str_target_id = Console.ReadLine();
            IMChatManager manager = new IMChatManager();

            // Login returns without waiting for the login result, so sending can begin before
            // LoginSuccess arrives.
            manager.Login(str_id);
            int msg_id = 0;

            while (true)
            {
                // msg_id starts at 1 and rises by one per message, so send results can be matched
                // to lines.
                msg_id++;
                Console.WriteLine("输入要发送的消息:");
                var msg_content = Console.ReadLine();
                if (msg_content == null) break;
                manager.SendMsg(msg_content, str_target_id, msg_id);
            }
        }
    }
}
