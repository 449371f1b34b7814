/*
 * A command-line demo that runs one text and one DES key through the VELBELIO.Tools helpers and
 * prints each result. It shows a DES round trip, MD5, a random number, the Flash invoke XML
 * encoder and its two parsers, serialization through a hex string, and option parsing of tagged
 * text.
 */
using System;
using System.Collections.Generic;
using System.Text;
using VELBELIO.Tools;

namespace ToolsExample
{
    /// <summary>
    /// Runs a few VELBELIO.Tools calls on the text and DES key given as arguments.
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            string text = args.Length > 0 ? args[0] : "hello";
            string key = args.Length > 1 ? args[1] : "12345678";

            string des = Encryption.DesEncrypt(text, key);
            // A null result is reported as a bad key, and decryption is then skipped. The default
            // key "12345678" has the eight characters the message asks for.
            Console.WriteLine("DES(" + key + "): " + (des ?? "null (bad key; DES needs 8 characters)"));
            if (des != null) Console.WriteLine("DES back: " + Encryption.DesDecrypt(des, key));
            Console.WriteLine("MD5: " + Encryption.Encrypt(text));
            Console.WriteLine("Random: " + Encryption.RandomNumber());
            string xml = FlashXML.EncodeInvoke("echo", new List<string>(text.Split(' ')));
            Console.WriteLine("Invoke: " + xml + " -> " + FlashXML.FlashCallComand(xml) + ", " + FlashXML.FlshCallXmlNodeList(xml).Count + " argument(s)");
            byte[] zipped = Serialized.Serialize(text);
            Console.WriteLine("Serialized hex: " + ZipHelp.Bytes2Hex(zipped));
            // The bytes go to hex and back before deserializing, so a correct echo of the text
            // also shows that Hex2Bytes reverses Bytes2Hex.
            Console.WriteLine("Deserialized: " + Serialized.Deserialize(ZipHelp.Hex2Bytes(ZipHelp.Bytes2Hex(zipped))));
            // Builds two opt elements with sort attributes A and B. The second holds the UTF-8
            // byte count, for example "5 bytes" for "hello"; a Chinese character counts as three
            // bytes.
            foreach (var kv in ResolveHelper.ResolveContent("<opt sort='A'>" + text + "</opt><opt sort='B'>" + Encoding.UTF8.GetByteCount(text) + " bytes</opt>", "opt"))
                Console.WriteLine("Option " + kv.Key + ": " + kv.Value);
        }
    }
}
